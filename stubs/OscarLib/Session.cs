// A stand-in for csammisrun.OscarLib, the AIM client library, written for this project: only the
// members that the AIM plugin calls. It talks to the AIM stand-in server (stubs/servers/AimServer.cs)
// in a plain line protocol of its own: one command a line, its fields split by spaces, each field
// with '%', ' ', CR and LF escaped as %25, %20, %0D, %0A. Files and direct IM pictures go through
// the server (as through the AIM proxy), in base64 chunks that the receiver acknowledges.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace csammisrun.OscarLib
{
	/// <summary>
	/// Logon starts a background thread that connects, sends the login line and then reads the
	/// server's lines until the connection closes, unescaping each field and passing the fields to
	/// Handle, which fills the managers and raises the events; an exception while handling one line
	/// is traced and the loop goes on. Pending chat invitations, file transfers and direct IM
	/// sessions are kept in dictionaries keyed by their cookie, from the offer until it is
	/// accepted, declined, completed or cancelled. A file transfer keeps one chunk in flight: the
	/// sender reads the next chunk only when the receiver's acknowledgment of the running byte
	/// count comes back, and both sides raise completion once that count reaches the announced
	/// size.
	/// </summary>
	public delegate void LoginCompletedHandler(Session sess);
	public delegate void LoginFailedHandler(Session sess, LoginErrorCode errorcode);
	public delegate void ErrorMessageHandler(Session sess, ServerErrorCode errorcode);
	public delegate void WarningMessageHandler(Session sess, ServerErrorCode errorcode);
	public delegate void InformationMessageHandler(Session sess, string message);
	public delegate void MasterGroupItemReceivedHandler(Session sess, int numgroups);
	public delegate void GroupItemReceivedHandler(Session sess, SSIGroup group);
	public delegate void BuddyItemReceivedHandler(Session sess, SSIBuddy buddy);
	public delegate void BuddyItemRemovedHandler(Session sess, SSIBuddy buddy);
	public delegate void ContactListFinishedHandler(Session sess, DateTime lastModificationDate);
	public delegate void ChatInvitationReceivedHandler(Session sess, UserInfo sender, string roomname, string message, Encoding encoding, string language, Cookie key);
	public delegate void DirectIMRequestReceivedHandler(Session sess, UserInfo sender, string message, Cookie key);
	public delegate void DirectIMReceivedHandler(Session sess, DirectIM message);
	public delegate void DirectIMSessionChangedHandler(Session sess, UserInfo other, Cookie cookie);
	public delegate void MessageOfTheDayReceivedHandler(Session sess, ushort motdtype, string message);
	public delegate void PopupMessageHandler(Session sess, int width, int height, int delay, string url, string message);
	public delegate void FileTransferRequestReceivedHandler(Session sess, UserInfo sender, string IP, string filename, uint filesize, string message, Cookie key);
	public delegate void FileTransferProgressHandler(Session sess, Cookie cookie, uint BytesTransfered, uint BytesTotal);
	public delegate void FileTransferCompletedHandler(Session sess, Cookie cookie);
	public delegate void FileTransferCancelledHandler(Session sess, UserInfo other, Cookie cookie, string reason);
	public delegate void SearchByEmailResultsHandler(Session sess, string email, string[] results);

	/// <summary>
	/// One login of one screen name. Logon connects in the background; every event is raised on
	/// the connection's own thread.
	/// </summary>
	public class Session
	{
		private const int C_CHUNK = 8192;

		private readonly string m_password;
		private TcpClient m_client;
		private StreamWriter m_writer;
		private bool m_away;
		private string m_message = string.Empty;
		private readonly Dictionary<Cookie, string> m_invitations = new Dictionary<Cookie, string>();
		private readonly Dictionary<string, ChatRoom> m_rooms = new Dictionary<string, ChatRoom>();
		private readonly Dictionary<Cookie, FileTransfer> m_transfers = new Dictionary<Cookie, FileTransfer>();
		private readonly Dictionary<Cookie, string> m_directIMs = new Dictionary<Cookie, string>();

		private class FileTransfer
		{
			public string Peer;
			public string Path;
			public Stream Stream;
			public uint Size;
			public uint Done;
		}

		public Session(string pScreenName, string pPassword)
		{
			ScreenName = pScreenName;
			m_password = pPassword;
			SSI = new SSIManager(this);
			Statuses = new StatusManager(this);
			Messages = new MessageManager(this);
			ChatRooms = new ChatRoomManager(this);
		}

		public bool LoggedIn { get; private set; }
		public Capabilities ClientCapabilities { get; set; }
		public string ScreenName { get; private set; }
		public SSIManager SSI { get; private set; }
		public StatusManager Statuses { get; private set; }
		public MessageManager Messages { get; private set; }
		public ChatRoomManager ChatRooms { get; private set; }

		public event LoginCompletedHandler LoginCompleted;
		public event LoginFailedHandler LoginFailed;
		public event ErrorMessageHandler ErrorMessage;
		public event WarningMessageHandler WarningMessage;
		public event InformationMessageHandler StatusUpdate;
		public event MasterGroupItemReceivedHandler MasterGroupItemReceived;
		public event GroupItemReceivedHandler GroupItemReceived;
		public event BuddyItemReceivedHandler BuddyItemReceived;
		public event BuddyItemRemovedHandler BuddyItemRemoved;
		public event ContactListFinishedHandler ContactListFinished;
		public event ChatInvitationReceivedHandler ChatInvitationReceived;
		public event DirectIMRequestReceivedHandler DirectIMRequestReceived;
		public event DirectIMReceivedHandler DirectIMReceived;
		public event DirectIMSessionChangedHandler DirectIMSessionReady;
		public event DirectIMSessionChangedHandler DirectIMSessionClosed;
		public event FileTransferCancelledHandler DirectIMSessionCancelled;
		public event MessageOfTheDayReceivedHandler MessageOfTheDayReceived;
		public event PopupMessageHandler PopupMessage;
		public event FileTransferRequestReceivedHandler FileTransferRequestReceived;
		public event FileTransferProgressHandler FileTransferProgress;
		public event FileTransferCompletedHandler FileTransferCompleted;
		public event FileTransferCancelledHandler FileTransferCancelled;
		public event SearchByEmailResultsHandler SearchByEmailResults;

		#region Connection
		public void Logon(string pHost, int pPort)
		{
			Thread t = new Thread(delegate() { Run(pHost, pPort); });
			t.IsBackground = true;
			t.Start();
		}

		public void Logoff()
		{
			LoggedIn = false;
			if (m_client != null)
				m_client.Close();
		}

		private void Run(string pHost, int pPort)
		{
			StreamReader reader;
			try
			{
				m_client = new TcpClient(pHost, pPort);
				NetworkStream stream = m_client.GetStream();
				reader = new StreamReader(stream, new UTF8Encoding(false));
				m_writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
				Send("LOGIN", ScreenName, m_password);
			}
			catch (Exception)
			{
				if (LoginFailed != null)
					LoginFailed(this, LoginErrorCode.ServiceUnavailable);
				return;
			}
			try
			{
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					string[] f = line.Split(' ');
					for (int i = 0; i < f.Length; i++)
						f[i] = Uri.UnescapeDataString(f[i]);
					try
					{
						Handle(f);
					}
					catch (Exception e)
					{
						Trace.WriteLine(e.ToString(), "OscarLib " + f[0]);
					}
				}
			}
			catch (IOException)
			{
			}
			catch (ObjectDisposedException)
			{
			}
			LoggedIn = false;
			foreach (FileTransfer ft in m_transfers.Values)
				if (ft.Stream != null)
					ft.Stream.Close();
		}

		/// <summary>
		/// Sends one command line; nothing is sent before the connection is made.
		/// </summary>
		internal void Send(params object[] pFields)
		{
			StringBuilder sb = new StringBuilder();
			foreach (object o in pFields)
			{
				if (sb.Length > 0)
					sb.Append(' ');
				sb.Append(Convert.ToString(o).Replace("%", "%25").Replace(" ", "%20").Replace("\r", "%0D").Replace("\n", "%0A"));
			}
			StreamWriter w = m_writer;
			if (w == null)
				return;
			try
			{
				lock (w)
					w.WriteLine(sb.ToString());
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.Message, "OscarLib send");
			}
		}

		private static UserInfo User(string pScreenName)
		{
			return new UserInfo { ScreenName = pScreenName };
		}

		private static UserInfo User(string pScreenName, string pAway, string pMessage)
		{
			return new UserInfo { ScreenName = pScreenName, AvailableMessage = pMessage, Class = pAway == "1" ? UserClass.Free_ICQ : UserClass.AOL_Internet };
		}

		private void Handle(string[] f)
		{
			Cookie key = f.Length > 1 ? new Cookie(f[1]) : null;
			FileTransfer ft;
			string other;
			switch (f[0])
			{
				case "LOGINOK":
					ScreenName = f[1];
					LoggedIn = true;
					break;
				case "LOGINFAIL":
					Logoff();
					if (LoginFailed != null)
						LoginFailed(this, (LoginErrorCode)Enum.Parse(typeof(LoginErrorCode), f[1]));
					break;
				case "GROUP":
					SSIGroup g = SSI.Put(new SSIGroup { ID = ushort.Parse(f[1]), Name = f[2] });
					if (GroupItemReceived != null)
						GroupItemReceived(this, g);
					break;
				case "BUDDY":
					SSIBuddy b = SSI.Put(new SSIBuddy { Name = f[1], GroupID = ushort.Parse(f[2]), DisplayName = f[3] });
					if (BuddyItemReceived != null)
						BuddyItemReceived(this, b);
					break;
				case "LISTDONE":
					// The date passed is the local time at which the list ended, not a
					// modification date kept by the server as in OscarLib.
					if (ContactListFinished != null)
						ContactListFinished(this, DateTime.Now);
					if (LoginCompleted != null)
						LoginCompleted(this);
					break;
				case "PRESENCE":
					Statuses.OnStatus(User(f[1], f[2], f[3]));
					break;
				case "USERINFO":
					Statuses.OnInfo(new UserInfoResponse { Info = User(f[1], f[2], f[3]) });
					break;
				case "OFFLINE":
					Statuses.OnOffline(User(f[1]));
					break;
				case "MSG":
					Messages.OnMessage(new MessageReceivedEventArgs { Message = new IM { ScreenName = f[1], Message = f[2] } });
					break;
				case "INVITE":
					lock (m_invitations)
						m_invitations[key] = f[2];
					if (ChatInvitationReceived != null)
						ChatInvitationReceived(this, User(f[3]), f[2], f[4], Encoding.UTF8, "en", key);
					break;
				case "JOINED":
					ChatRoom room = new ChatRoom(f[1]) { m_session = this };
					lock (m_rooms)
						m_rooms[f[1]] = room;
					ChatRooms.OnJoined(room);
					break;
				case "ROOMUSER":
				case "ROOMLEFT":
				case "ROOMMSG":
					ChatRoom r;
					lock (m_rooms)
						m_rooms.TryGetValue(f[1], out r);
					if (r != null)
						r.On(f);
					break;
				case "SEARCHRESULT":
					string[] names = new string[f.Length - 2];
					Array.Copy(f, 2, names, 0, names.Length);
					if (SearchByEmailResults != null)
						SearchByEmailResults(this, f[1], names);
					break;
				case "FILE":
					lock (m_transfers)
						m_transfers[key] = new FileTransfer { Peer = f[2], Size = uint.Parse(f[4]) };
					if (FileTransferRequestReceived != null)
						FileTransferRequestReceived(this, User(f[2]), ((System.Net.IPEndPoint)m_client.Client.RemoteEndPoint).Address.ToString(), f[3], uint.Parse(f[4]), string.Empty, key);
					break;
				case "FACCEPT":
					if ((ft = Find(key)) != null)
					{
						ft.Stream = File.OpenRead(ft.Path);
						if (ft.Size == 0)
							Progress(key, ft);
						else
							SendChunk(key, ft);
					}
					break;
				case "FDATA":
					if ((ft = Find(key)) != null && ft.Stream != null)
					{
						byte[] data = Convert.FromBase64String(f[2]);
						ft.Stream.Write(data, 0, data.Length);
						ft.Done += (uint)data.Length;
						Send("FACK", key, ft.Done);
						Progress(key, ft);
					}
					break;
				case "FACK":
					if ((ft = Find(key)) != null && ft.Stream != null)
					{
						ft.Done = uint.Parse(f[2]);
						Progress(key, ft);
						if (ft.Done < ft.Size)
							SendChunk(key, ft);
					}
					break;
				case "FCANCEL":
					if ((ft = Find(key)) != null)
						EndTransfer(key, ft, f[2]);
					break;
				case "DIMREQ":
					lock (m_directIMs)
						m_directIMs[key] = f[2];
					if (DirectIMRequestReceived != null)
						DirectIMRequestReceived(this, User(f[2]), f[3], key);
					break;
				case "DIMACCEPT":
					if ((other = FindDirectIM(key, false)) != null && DirectIMSessionReady != null)
						DirectIMSessionReady(this, User(other), key);
					break;
				case "DIM":
					if ((other = FindDirectIM(key, false)) != null && DirectIMReceived != null)
					{
						DirectIM dim = new DirectIM { ScreenName = other, Message = f[2] };
						for (int i = 3; i < f.Length; i++)
							dim.Attachments.Add(new Attachment { Data = new MemoryStream(Convert.FromBase64String(f[i])) });
						DirectIMReceived(this, dim);
					}
					break;
				case "DIMCANCEL":
					if ((other = FindDirectIM(key, true)) != null && DirectIMSessionCancelled != null)
						DirectIMSessionCancelled(this, User(other), key, "cancelled");
					break;
				case "DIMCLOSE":
					if ((other = FindDirectIM(key, true)) != null && DirectIMSessionClosed != null)
						DirectIMSessionClosed(this, User(other), key);
					break;
			}
		}
		#endregion

		#region Buddy list and presence
		/// <summary>
		/// Shows this login to the buddies that list it and asks for their presence.
		/// </summary>
		public void ActivateBuddyList()
		{
			Send("ACTIVATE");
		}

		public void AddMasterGroup(string pName)
		{
			SSI.Put(new SSIGroup { ID = 0, Name = pName });
			Send("ADDGROUP", 0, pName);
		}

		public void AddGroup(string pName)
		{
			ushort id = 1;
			foreach (SSIGroup g in SSI.GetSSIGroupList())
				id = Math.Max(id, (ushort)(g.ID + 1));
			SSI.Put(new SSIGroup { ID = id, Name = pName });
			Send("ADDGROUP", id, pName);
		}

		/// <summary>
		/// The server keeps the buddy and sends it back as a buddy item.
		/// </summary>
		public void AddBuddy(string pScreenName, ushort pGroupID, string pAlias, string pEmail, string pSMS, string pComment, string pSoundFile, bool pAuthorizationRequired, string pAuthorizationReason)
		{
			// Only the screen name, group and alias reach the server; the email, SMS, comment,
			// sound file and authorization arguments are ignored here, whereas OscarLib sends them
			// with the buddy item.
			Send("ADDBUDDY", pScreenName, pGroupID, pAlias ?? string.Empty);
		}

		/// <summary>
		/// An online user comes back as UserInfoReceived, an offline one as UserOffline.
		/// </summary>
		public void RequestBasicUserInfo(string pScreenName, BasicUserInfoRequest pType)
		{
			// The request type is ignored, so every type sends the same line; OscarLib asks the
			// server for the kind of information that the type names.
			Send("INFO", pScreenName);
		}

		public void SetAvailableMessage(string pMessage)
		{
			m_away = false;
			m_message = pMessage ?? string.Empty;
		}

		internal void SetAwayMessage(string pMessage)
		{
			m_away = true;
			m_message = pMessage ?? string.Empty;
		}

		/// <summary>
		/// Sends the status set by SetAvailableMessage or Statuses.SetAwayMessage.
		/// </summary>
		public void SendStatusReport()
		{
			if (LoggedIn)
				Send("STATUS", m_away ? 1 : 0, m_message);
		}

		public void SearchUsersByEmail(string pEmail)
		{
			Send("SEARCH", pEmail ?? string.Empty);
		}
		#endregion

		#region Files and direct IM
		public void SendFile(string pScreenName, string pPath)
		{
			SendFileProxied(pScreenName, pPath);
		}

		/// <summary>
		/// Offers the file; it goes once the other side accepts.
		/// </summary>
		public Cookie SendFileProxied(string pScreenName, string pPath)
		{
			Cookie key = Cookie.New();
			uint size = (uint)new FileInfo(pPath).Length;
			lock (m_transfers)
				m_transfers[key] = new FileTransfer { Peer = pScreenName, Path = pPath, Size = size };
			Send("FILE", key, pScreenName, Path.GetFileName(pPath), size);
			return key;
		}

		public void AcceptFileTransfer(Cookie pKey, string pPath)
		{
			FileTransfer ft = Find(pKey);
			if (ft == null)
				return;
			ft.Path = pPath;
			ft.Stream = File.Create(pPath);
			Send("FACCEPT", pKey);
			if (ft.Size == 0)
				Progress(pKey, ft);
		}

		/// <summary>
		/// Cancels or refuses the transfer on both sides.
		/// </summary>
		public void CancelFileTransfer(Cookie pKey)
		{
			FileTransfer ft = Find(pKey);
			if (ft == null)
				return;
			Send("FCANCEL", pKey, "cancelled by " + ScreenName);
			EndTransfer(pKey, ft, "cancelled");
		}

		public void AcceptDirectIMSession(Cookie pKey)
		{
			string other = FindDirectIM(pKey, false);
			if (other == null)
				return;
			Send("DIMACCEPT", pKey);
			if (DirectIMSessionReady != null)
				DirectIMSessionReady(this, User(other), pKey);
		}

		public void CancelDirectIMSession(Cookie pKey)
		{
			if (FindDirectIM(pKey, true) != null)
				Send("DIMCANCEL", pKey);
		}

		private FileTransfer Find(Cookie pKey)
		{
			FileTransfer ft;
			lock (m_transfers)
				return pKey != null && m_transfers.TryGetValue(pKey, out ft) ? ft : null;
		}

		private string FindDirectIM(Cookie pKey, bool pRemove)
		{
			string other;
			lock (m_directIMs)
			{
				if (!m_directIMs.TryGetValue(pKey, out other))
					return null;
				if (pRemove)
					m_directIMs.Remove(pKey);
			}
			return other;
		}

		private void SendChunk(Cookie pKey, FileTransfer ft)
		{
			byte[] buf = new byte[C_CHUNK];
			int n = ft.Stream.Read(buf, 0, buf.Length);
			Send("FDATA", pKey, Convert.ToBase64String(buf, 0, n));
		}

		/// <summary>
		/// Raises the progress, and the completion once every byte has gone.
		/// </summary>
		private void Progress(Cookie pKey, FileTransfer ft)
		{
			if (FileTransferProgress != null)
				FileTransferProgress(this, pKey, ft.Done, ft.Size);
			if (ft.Done < ft.Size)
				return;
			ft.Stream.Close();
			lock (m_transfers)
				m_transfers.Remove(pKey);
			if (FileTransferCompleted != null)
				FileTransferCompleted(this, pKey);
		}

		private void EndTransfer(Cookie pKey, FileTransfer ft, string pReason)
		{
			if (ft.Stream != null)
				ft.Stream.Close();
			lock (m_transfers)
				m_transfers.Remove(pKey);
			if (FileTransferCancelled != null)
				FileTransferCancelled(this, User(ft.Peer), pKey, pReason);
		}
		#endregion

		#region Chat rooms
		internal void Join(Cookie pKey)
		{
			string room;
			lock (m_invitations)
				if (m_invitations.TryGetValue(pKey, out room))
				{
					m_invitations.Remove(pKey);
					Send("JOIN", room);
				}
		}

		internal void Decline(Cookie pKey)
		{
			lock (m_invitations)
				m_invitations.Remove(pKey);
		}

		internal void Leave(ChatRoom pRoom)
		{
			lock (m_rooms)
				m_rooms.Remove(pRoom.FullName);
			Send("LEAVE", pRoom.FullName);
		}
		#endregion
	}
}
