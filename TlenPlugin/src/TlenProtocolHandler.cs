/*
 * Keeps one Tlen session. BeginConnection closes any earlier socket and starts a background thread
 * whose Run opens the TCP link, sends the auth query and reads one XML element per line; until the
 * reply with id auth arrives, other lines are skipped. After a result reply it sends the current
 * presence, fires Connected and hands each later line to Dispatch, which turns it into events
 * raised through Fire. Request methods build elements by string concatenation and write them with
 * Send, which shares m_client and m_writer with the reader under a lock on this.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Security;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;
using ECommunicator.PluginSDK;

namespace TlenPlugin
{
	/// <summary>
	/// The connection to the Tlen server: a TCP stream of XML elements, one element a line, with
	/// free text (bodies, descriptions, names, catalogue values) URL-encoded. A reader thread
	/// raises the events; a handler that is a control is called on its own thread.
	/// </summary>
	public class TlenProtocolHandler
	{
		public event MessageRecievedDelegate MessageRecieved;
		public event ContactListRetrievedDelegate ContactListRetrieved;
		public event EventHandler Connected, Disconnected, LoginFailed, AlreadyConnected, ConnectingToServerFailedMiserably;
		public event ContactStatusChangedDelegate ContactStatusOrDescriptionChanged;
		public event SubscriptionChangedDelegate SubscriptionChanged;
		public event SubscriptionRequestDelegate SubscriptionRequest;
		/// <summary>
		/// RoomIDRetrieved carries the id from a p element with tp='c', the answer to
		/// GetChatRoomID.
		/// </summary>
		public event AlertDelegate Alert, ContactRemoved, RoomIDRetrieved;
		public event MyCatalogInfoRetrievedDelegate CardRetrieved;
		public event ChatInvitationDelegate ChatInvitationRetrieved;
		public event MessageFromChatRecievedDelegate ChatPresenceChanged, MessageFromChatRecieved;
		public event UpdateDelegate ContactInfoUpdated;
		public event MailNotificationDelegate MailNotification;
		public event SearchResultRetrievedDelegate SearchResultRetrieved;
		public event TypingStatusDelegate TypingStatusChanged;

		/// <summary>
		/// The user's own id, name@tlen.pl.
		/// </summary>
		public string user = "";

		/// <summary>
		/// The presence names on the wire, indexed by the State values.
		/// </summary>
		private static readonly string[] m_shows = { "invisible", "unavailable", "available", "xa", "away", "dnd", "chat" };
		/// <summary>
		/// An extra entry whose tlenId is this text is appended to a search result when the query
		/// carries end='1'.
		/// </summary>
		private const string C_END = "kuniec listy;)";

		/// <summary>
		/// Set together by Run and cleared together by DisconnectFromServer, always under the lock
		/// on this; a null m_writer makes Send drop elements.
		/// </summary>
		private TcpClient m_client;
		private StreamWriter m_writer;
		/// <summary>
		/// SendPresence indexes m_shows with (int)m_state, so each State value must fall within its
		/// seven entries.
		/// </summary>
		private State m_state;
		private string m_description;

		/// <summary>
		/// Connects and logs in on a thread of its own, closing any earlier connection.
		/// </summary>
		public void BeginConnection(string pAccount, string pPassword)
		{
			// Closing ends the old reader's ReadLine; that thread then finds m_client is not its
			// own client and leaves the new connection alone.
			DisconnectFromServer();
			user = pAccount.Contains("@") ? pAccount : pAccount + "@tlen.pl";
			// The password lives only in this closure and is never stored in a field.
			Thread t = new Thread(delegate() { Run(pPassword); });
			t.IsBackground = true;
			t.Start();
		}

		public void DisconnectFromServer()
		{
			lock (this)
			{
				if (m_client != null)
					m_client.Close();
				m_client = null;
				m_writer = null;
			}
		}

		private void Run(string pPassword)
		{
			TcpClient client;
			StreamReader reader;
			try
			{
				// The tlen.server setting as host:port, with the default when absent; a value
				// without a port makes server[1] throw, which the catch reports as
				// ConnectingToServerFailedMiserably.
				string[] server = ((string)Tools.UserAppDataRegistry.GetValue("tlen.server", "s1.tlen.pl:443")).Split(':');
				client = new TcpClient(server[0], int.Parse(server[1]));
				reader = new StreamReader(client.GetStream(), Encoding.UTF8);
				lock (this)
				{
					m_client = client;
					// UTF8Encoding(false) writes no byte-order mark, so the first bytes on the
					// wire are the auth element itself.
					m_writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false));
				}
			}
			catch (Exception)
			{
				Fire(ConnectingToServerFailedMiserably, this, EventArgs.Empty);
				return;
			}
			// Every login starts from Available with no description; this is what the first
			// presence after a successful auth carries.
			m_state = State.Available;
			m_description = "";
			Send("<iq type='set' id='auth'><query xmlns='jabber:iq:auth'><username>" + EncodeText(user) + "</username><password>" + EncodeText(pPassword) + "</password></query></iq>");
			// Becomes true only on a result reply to auth; it decides both whether lines go to
			// Dispatch and whether Disconnected fires at the end.
			bool online = false;
			try
			{
				string line;
				// Each line must hold one complete element; a line LoadXml cannot parse throws
				// into the empty catch and ends the session just as a closed stream does.
				while ((line = reader.ReadLine()) != null)
				{
					XmlDocument doc = new XmlDocument();
					doc.LoadXml(line);
					XmlElement e = doc.DocumentElement;
					if (online)
						Dispatch(e);
					else if (e.GetAttribute("id") == "auth")
					{
						// Any other type, such as 'error', fires LoginFailed and leaves the loop;
						// since online stays false, Disconnected is not fired.
						if (e.GetAttribute("type") != "result")
						{
							Fire(LoginFailed, this, EventArgs.Empty);
							break;
						}
						online = true;
						// The presence is written before Connected fires.
						SendPresence();
						Fire(Connected, this, EventArgs.Empty);
					}
				}
			}
			catch (Exception)
			{
			}
			// Clears the shared fields only if they still belong to this thread's client; a newer
			// BeginConnection may already have replaced them.
			lock (this)
				if (m_client == client)
					DisconnectFromServer();
			// Closes this thread's own socket in every case, including when the fields were
			// already replaced.
			client.Close();
			if (online)
				Fire(Disconnected, this, EventArgs.Empty);
		}

		private void Dispatch(XmlElement e)
		{
			// GetAttribute gives "" when the attribute is absent, so from is never null.
			string from = e.GetAttribute("from");
			switch (e.Name)
			{
				case "iq":
					// Matched by the id that GetContactList sends.
					if (e.GetAttribute("id") == "GetRoster")
					{
						List<TlenContact> contacts = new List<TlenContact>();
						foreach (XmlElement i in e.GetElementsByTagName("item"))
						{
							TlenContact c = new TlenContact();
							c.id = i.GetAttribute("jid");
							// An empty name attribute gives null rather than "", and a missing
							// group child gives a null group.
							c.name = i.GetAttribute("name") == "" ? null : DecodeText(i.GetAttribute("name"));
							c.group = i["group"] == null ? null : DecodeText(i["group"].InnerText);
							c.subscriptionType = i.GetAttribute("subscription");
							contacts.Add(c);
						}
						Fire(ContactListRetrieved, contacts);
					}
					else if (e["query"] != null && e["query"].NamespaceURI == "jabber:iq:search")
					{
						List<TlenCatalogEntry> entries = new List<TlenCatalogEntry>();
						foreach (XmlElement i in e.GetElementsByTagName("item"))
							entries.Add(ReadEntry(i));
						// 'tr' is the id GetMyCatalogData sends: only the first entry goes to
						// CardRetrieved, nothing fires when there are none, and the break skips
						// SearchResultRetrieved.
						if (e.GetAttribute("id") == "tr")
						{
							if (entries.Count > 0)
								Fire(CardRetrieved, entries[0]);
							break;
						}
						if (e["query"].GetAttribute("end") == "1")
							entries.Add(new TlenCatalogEntry() { tlenId = C_END });
						Fire(SearchResultRetrieved, entries);
					}
					break;
				case "presence":
					switch (e.GetAttribute("type"))
					{
						case "subscribe":
							Fire(SubscriptionRequest, from, SubscriptionRequestType.Subscribe);
							break;
						case "subscribed":
							Fire(SubscriptionRequest, from, SubscriptionRequestType.Subscribed);
							break;
						// No type attribute means an ordinary presence.
						case "":
							// The show text is looked up in m_shows: 'away' gives index 4, which
							// is cast to State; a missing show or unknown text gives -1 and is
							// reported as Available.
							int state = e["show"] == null ? -1 : Array.IndexOf(m_shows, e["show"].InnerText);
							Fire(ContactStatusOrDescriptionChanged, from, new StatusAndDescription(state < 0 ? State.Available : (State)state,
								e["status"] == null ? "" : DecodeText(e["status"].InnerText)));
							break;
						// Any other type value is reported as an Unsubscribe request.
						default:
							Fire(SubscriptionRequest, from, SubscriptionRequestType.Unsubscribe);
							break;
					}
					break;
				case "message":
					TlenMessage m = new TlenMessage();
					m.from = from;
					// Only 'normal' gives Normal; any other type, or none, gives Chat.
					m.TypeOfMessage = e.GetAttribute("type") == "normal" ? MessageType.Normal : MessageType.Chat;
					m.messageID = e.GetAttribute("id");
					m.messageBody = e["body"] == null ? "" : DecodeText(e["body"].InnerText);
					// The stamp attribute of the first x child is passed on undecoded, and is ""
					// when there is no x.
					m.date = e["x"] == null ? "" : e["x"].GetAttribute("stamp");
					Fire(MessageRecieved, m);
					break;
				case "p":
					// The tp attribute picks the meaning: 'c' answers GetChatRoomID with the id in
					// i, 'i' is an invitation from user u to room from, and anything else reports
					// u's presence s in that room.
					if (e.GetAttribute("tp") == "c")
						Fire(RoomIDRetrieved, e.GetAttribute("i"));
					else if (e.GetAttribute("tp") == "i")
						Fire(ChatInvitationRetrieved, e.GetAttribute("u"), from);
					else
						Fire(ChatPresenceChanged, e.GetAttribute("u"), from, e.GetAttribute("s"), new FontParameters());
					break;
				case "m":
					Fire(MessageFromChatRecieved, e.GetAttribute("u"), from, DecodeText(e["b"].InnerText), new FontParameters());
					break;
				case "n":
					Fire(MailNotification, DecodeText(e.GetAttribute("f")), DecodeText(e.GetAttribute("s")), DecodeText(e.GetAttribute("c")), DecodeText(e.GetAttribute("u")));
					break;
			}
		}

		/// <summary>
		/// Fills a catalogue entry from an item whose children are named after its fields.
		/// </summary>
		private static TlenCatalogEntry ReadEntry(XmlElement pItem)
		{
			TlenCatalogEntry c = new TlenCatalogEntry();
			foreach (XmlElement f in pItem.SelectNodes("*"))
			{
				// Children are matched case-insensitively to public instance fields, so <tlenid>
				// fills tlenId; a child with no matching field is ignored.
				FieldInfo fi = typeof(TlenCatalogEntry).GetField(f.Name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
				string v = DecodeText(f.InnerText);
				if (fi != null)
					fi.SetValue(c, fi.FieldType.IsEnum ? Enum.ToObject(fi.FieldType, int.Parse(v)) : (object)v);
			}
			return c;
		}

		public void GetContactList()
		{
			Send("<iq type='get' id='GetRoster'><query xmlns='jabber:iq:roster'/></iq>");
		}

		public void AddContact(string pId, string pName, string pGroup)
		{
			// The jid is XML-escaped, while name and group are URL-encoded, matching how Dispatch
			// decodes roster items.
			Send("<iq type='set' id='SetRoster'><query xmlns='jabber:iq:roster'><item jid='" + EscapeXml(pId) + "' name='" + EncodeText(pName) + "'><group>" + EncodeText(pGroup) + "</group></item></query></iq>");
		}

		public void MakeSubscriptionRequest(string pWho)
		{
			Send("<presence to='" + EscapeXml(pWho) + "' type='subscribe'/>");
		}

		public void MakeSubscriptionResponse(bool pGrant, string pWho)
		{
			Send("<presence to='" + EscapeXml(pWho) + "' type='" + (pGrant ? "subscribed" : "unsubscribed") + "'/>");
		}

		public void SendMessage(string pBody, string pTo, MessageType pType)
		{
			Send("<message to='" + EscapeXml(pTo) + "' type='" + (pType == MessageType.Chat ? "chat" : "normal") + "'><body>" + EncodeText(pBody) + "</body></message>");
		}

		public void ChangeState(State pState)
		{
			m_state = pState;
			// While offline, Send drops the element and Run resets the state on the next login.
			SendPresence();
		}

		public void ChangeDescription(string pDescription)
		{
			m_description = pDescription;
			SendPresence();
		}

		private void SendPresence()
		{
			// Show and status always go together, so changing either one resends both.
			Send("<presence><show>" + m_shows[(int)m_state] + "</show><status>" + EncodeText(m_description) + "</status></presence>");
		}

		/// <summary>
		/// Asks for a new room; the server answers with its id (RoomIDRetrieved).
		/// </summary>
		public void GetChatRoomID()
		{
			Send("<p tp='c'/>");
		}

		public void SendChatInvitation(string pRoom, string pUin)
		{
			Send("<p to='" + EscapeXml(pRoom) + "' tp='i' u='" + EscapeXml(pUin) + "'/>");
		}

		public void AcceptChatInvitation(string pRoom)
		{
			Send("<p to='" + EscapeXml(pRoom) + "' tp='j'/>");
		}

		public void SendChatMessage(string pRoom, string pMessage)
		{
			Send("<m to='" + EscapeXml(pRoom) + "'><b>" + EncodeText(pMessage) + "</b></m>");
		}

		public void LeaveChat(string pRoom)
		{
			Send("<p to='" + EscapeXml(pRoom) + "' tp='l'/>");
		}

		/// <summary>
		/// Asks the catalogue for the entries matching every field set in pEntry (an empty text or
		/// a 0 puts no limit), 20 from pOffset on; the answer comes as SearchResultRetrieved.
		/// </summary>
		public void Search(TlenCatalogEntry pEntry, int pOffset)
		{
			Send(SearchQuery("src", pEntry, pOffset));
		}

		public void SearchByTlenId(string pId)
		{
			Search(new TlenCatalogEntry() { tlenId = pId }, 0);
		}

		/// <summary>
		/// The user's own catalogue entry comes as CardRetrieved.
		/// </summary>
		public void GetMyCatalogData()
		{
			// The 'tr' id makes Dispatch route the answer to CardRetrieved instead of
			// SearchResultRetrieved.
			Send(SearchQuery("tr", new TlenCatalogEntry() { tlenId = user }, 0));
		}

		/// <summary>
		/// Takes the user out of the catalogue.
		/// </summary>
		public void RemoveMyCatalogData()
		{
			Send("<iq type='set' id='tw' to='tuba'><query xmlns='jabber:iq:register'><remove/></query></iq>");
		}

		private static string SearchQuery(string pId, TlenCatalogEntry pEntry, int pOffset)
		{
			StringBuilder q = new StringBuilder();
			// Walks every public field; an enum becomes its number and any other field is cast to
			// string.
			foreach (FieldInfo f in typeof(TlenCatalogEntry).GetFields())
			{
				object v = f.GetValue(pEntry);
				string s = v is Enum ? Convert.ToInt32(v).ToString() : (string)v;
				// Null, "" and "0" add no condition; tlenId 'abc' with all else empty gives just
				// <tlenid>abc</tlenid>, a lower-cased name that ReadEntry matches back
				// case-insensitively.
				if (!string.IsNullOrEmpty(s) && s != "0")
					q.AppendFormat("<{0}>{1}</{0}>", f.Name.ToLower(), EncodeText(s));
			}
			// pId and pOffset go in unescaped; offset 20 gives offset='20'.
			return "<iq type='get' id='" + pId + "' to='tuba'><query xmlns='jabber:iq:search' offset='" + pOffset + "'>" + q + "</query></iq>";
		}

		/// <summary>
		/// Writes one element; nothing is sent while not connected.
		/// </summary>
		private void Send(string pElement)
		{
			// Same lock as Run and DisconnectFromServer, so writes from the UI and the reader do
			// not interleave.
			lock (this)
			{
				if (m_writer == null)
					return;
				try
				{
					// The newline ends the element, as the reading side expects one element per
					// line.
					m_writer.Write(pElement + "\n");
					m_writer.Flush();
				}
				catch (Exception)
				{
					// Closing the socket ends the reader's ReadLine, so Run cleans up and fires
					// Disconnected if logged in.
					m_client.Close();
				}
			}
		}

		private static string EscapeXml(string pValue)
		{
			// SecurityElement.Escape turns & < > " and ' into entities, so a quote cannot end the
			// attribute; null becomes "".
			return SecurityElement.Escape(pValue ?? "");
		}

		private static string EncodeText(string pText)
		{
			// Spaces become '+' and non-ASCII text becomes UTF-8 percent escapes: 'a b' goes out
			// as a+b, which DecodeText turns back.
			return HttpUtility.UrlEncode(pText ?? "");
		}

		private static string DecodeText(string pText)
		{
			return HttpUtility.UrlDecode(pText);
		}

		/// <summary>
		/// Calls each handler of pEvent; a control's handler runs on the control's thread. A
		/// handler's fault is logged and does not stop the reader.
		/// </summary>
		private static void Fire(Delegate pEvent, params object[] pArgs)
		{
			if (pEvent == null)
				return;
			foreach (Delegate d in pEvent.GetInvocationList())
			{
				try
				{
					// A handler on an ISynchronizeInvoke target, such as a control, is queued with
					// BeginInvoke, so the reader does not wait for it.
					ISynchronizeInvoke s = d.Target as ISynchronizeInvoke;
					if (s != null && s.InvokeRequired)
						s.BeginInvoke(d, pArgs);
					else
						d.DynamicInvoke(pArgs);
				}
				catch (Exception e)
				{
					// Logged under the category 'tlen'; the loop goes on with the next handler.
					Debug.WriteLine(e.ToString(), "tlen");
				}
			}
		}
	}
}
