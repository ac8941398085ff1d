/*
 * Bridges the host and the EC client object. Init attaches a handler to every client event,
 * turning each into a host call, and only then starts the client. Host calls such as connect,
 * status, messages and files are forwarded to the client, and their UINs are parsed to integers
 * first. Two locked tables connect events to host objects. Transfers are keyed by a kind prefix
 * plus an id and are filled when the host accepts a transfer. Conference windows are keyed by
 * their sorted member UINs, so incoming conference messages find a window that is already open.
 * Credentials are read again from host storage before each connect.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using ECommunicator.PluginSDK;

namespace ECPlugin
{
	/// <summary>
	/// The EC protocol as the host sees it: the host's calls go to ElveNexChatPlugin, and its
	/// events come back to the host. Every event is subscribed in Init, before any Connect,
	/// since the client raises them without a null check.
	/// </summary>
	public class Protocol : IPluginProtocol
	{
		/// <summary>
		/// Keys in host storage under which SaveAccountAndPassword writes the credentials and
		/// LoadAccountAndPassword reads them.
		/// </summary>
		public const string C_ACCOUNT = "ec.account";
		public const string C_PASSWORD = "ec.password";

		/// <summary>
		/// A single client for the object's lifetime, so the handlers attached in Init serve every
		/// later connect.
		/// </summary>
		internal readonly ElveNexChatPlugin ec = new ElveNexChatPlugin();
		private PluginHost Host;
		/// <summary>
		/// Transfers by kind and id: "ps"/"pr" pictures sent/received, "fs"/"fr" files.
		/// </summary>
		private readonly Dictionary<string, Transfer> m_transfers = new Dictionary<string, Transfer>();
		/// <summary>
		/// Conference window ids by their members' UINs.
		/// </summary>
		private readonly Dictionary<string, int> m_multi = new Dictionary<string, int>();

		/// <summary>
		/// What the search results show for a status.
		/// </summary>
		public static string StatusText(PresenceStatuses pStatus)
		{
			// The enum name, e.g. "away", is the key looked up among the localized strings.
			return Tools.GetLocalString(pStatus.ToString());
		}

		public string GetName()
		{
			return Tools.C_ELVENEX;
		}

		public void Init(PluginHost pHost)
		{
			Host = pHost;
			ec.onConnecting += delegate { };
			// On connect, every host contact of this protocol is registered with the client
			// through AddContact.
			ec.onConnected += delegate
			{
				foreach (Contact c in MyContacts())
					AddContact(c);
			};
			// On disconnect, every contact of this protocol is shown offline with its description
			// kept.
			ec.onDisconnected += delegate
			{
				foreach (Contact c in MyContacts())
					Host.ContactChange(c.UIN, c.Desc, Status.Offline, GetName());
			};
			// The status number is cast straight to the host's Status, the same numbering
			// SetStatus relies on.
			ec.OnMyStatusChange += delegate(int pUin, string pDesc, PresenceStatuses pStatus) { Host.MyStatusChange(pDesc, (Status)pStatus, GetName()); };
			ec.OnContactChange += delegate(int pUin, string pDesc, PresenceStatuses pStatus) { Host.ContactChange(pUin.ToString(), pDesc, (Status)pStatus, GetName()); };
			ec.OnContactImported += delegate(Contact pContact) { Host.AddContact(pContact); };
			ec.OnChatMessage += delegate(string pUin, string pProtocol, string pMessage, DateTime pTime) { Host.AddChatMessage(pUin, pProtocol, pMessage, pTime); };
			ec.OnMultiMessage += ec_OnMultiMessage;
			ec.OnGamePacket += delegate(string pUin, string pProtocol, Games pGame, string pS1, string pS2) { Host.HandleGame(pUin, pProtocol, pGame, pS1, pS2); };

			// Picture sends are keyed "ps" plus the reported time: time 1234 gives "ps1234", which
			// the update and end events with that time look up.
			ec.OnSendImageStart += delegate(int pTime, int pUin)
			{
				// The entry appears in m_transfers only once the host accepts the transfer, so
				// until then Progress returns null for this key and does nothing.
				AddTransfer("ps" + pTime, delegate { ec.CancelImageSend(pTime); }, Transfer.TransferSide.Sending, pUin, string.Empty, null, null);
			};
			ec.OnSendImageUpdate += delegate(int pTime, int pProgress) { Progress("ps" + pTime, pProgress); };
			ec.OnSendImageEnd += delegate(int pTime) { Progress("ps" + pTime, 100, true); };
			ec.OnRecvImageStart += delegate(int pUin, int pTime)
			{
				AddTransfer("pr" + pTime, delegate { ec.CancelImageRecv(pUin, pTime); }, Transfer.TransferSide.Receiving, pUin, string.Empty,
					delegate { ec.ReceiveImage(pUin, pTime, true); }, delegate { ec.ReceiveImage(pUin, pTime, false); });
			};
			ec.OnRecvImageBegin += delegate { };
			ec.OnRecvImageUpdate += delegate(int pTime, int pProgress) { Progress("pr" + pTime, pProgress); };
			// The picture is saved as PNG only when the host set a filename on the transfer. It is
			// shown either way, under a contact made from the UIN if the sender isn't in the list.
			ec.OnRecvImageEnd += delegate(int pTime, Bitmap pBitmap, int pUin)
			{
				Transfer t = Progress("pr" + pTime, 100, true);
				if (t != null && !string.IsNullOrEmpty(t.Filename))
					pBitmap.Save(t.Filename, ImageFormat.Png);
				Host.ShowBitmapFromContact(Host.FindContact(pUin.ToString(), GetName()) ?? new Contact { UIN = pUin.ToString(), Name = pUin.ToString(), Protocol = GetName() }, pBitmap);
			};

			ec.OnFileSendStart += delegate(int pUin, int pId, string pFile)
			{
				AddTransfer("fs" + pId, delegate { ec.CancelFileSend(pUin, pId); }, Transfer.TransferSide.Sending, pUin, pFile, null, null);
			};
			ec.OnFileSendUpdate += delegate(int pId, int pProgress) { Progress("fs" + pId, pProgress); };
			ec.OnFileSendEnd += delegate(int pId) { Progress("fs" + pId, 100, true); };
			// Accepting passes the filename the host chose to ReceiveFile, while rejecting passes
			// null; pSize goes along in both.
			ec.OnFileRecvStart += delegate(int pUin, int pId, string pFile, long pSize)
			{
				AddTransfer("fr" + pId, delegate { ec.CancelFileRecv(pUin, pId); }, Transfer.TransferSide.Receiving, pUin, pFile,
					delegate(Transfer t) { ec.ReceiveFile(pUin, pId, true, t.Filename, pSize); }, delegate { ec.ReceiveFile(pUin, pId, false, null, pSize); });
			};
			ec.OnFileRecvUpdate += delegate(int pId, int pProgress) { Progress("fr" + pId, pProgress); };
			ec.OnFileRecvEnd += delegate(int pId) { Progress("fr" + pId, 100, true); };

			// The account is read before Autoconnect is set, so autoconnect is on only when a
			// non-empty account is stored.
			ReadAccount();
			ec.Reconnect = true;
			ec.Autoconnect = ec.Account.Length > 0;
			ec.Init();
		}

		private void ReadAccount()
		{
			string account, password;
			LoadAccountAndPassword(out account, out password);
			// A missing stored value becomes an empty string, so the Length check in Init can't
			// meet null.
			ec.Account = account ?? string.Empty;
			ec.Password = password ?? string.Empty;
		}

		private List<Contact> MyContacts()
		{
			// The protocol name is matched without regard to case.
			return Host.GetContactList().FindAll(delegate(Contact c) { return string.Equals(c.Protocol, GetName(), StringComparison.InvariantCultureIgnoreCase); });
		}

		/// <summary>
		/// Shows a transfer in the host; pAccept (may be null) runs when the host starts it.
		/// </summary>
		private void AddTransfer(string pKey, ObjectHandler pCancel, Transfer.TransferSide pSide, int pUin, string pFile, TransferHandler pAccept, TransferHandler pReject)
		{
			// The host gets pReject unchanged and a wrapper as accept. The wrapper records the
			// host's Transfer under pKey before running pAccept, so progress events find it from
			// then on.
			Host.AddTransfer(pCancel, null, pSide, pUin.ToString(), pFile, delegate(Transfer t)
			{
				lock (m_transfers)
					m_transfers[pKey] = t;
				if (pAccept != null)
					pAccept(t);
			}, pReject, GetName());
		}

		/// <summary>
		/// Percent done, -1 for a denied or cancelled transfer; pDone completes it.
		/// </summary>
		private Transfer Progress(string pKey, int pProgress, bool pDone = false)
		{
			// Only the lookup is under the lock; the fields are set outside it. Progress("fr7",
			// 150) sets 100, and -1 marks Denied. pDone then sets Completed even after a negative
			// value.
			Transfer t;
			lock (m_transfers)
				if (!m_transfers.TryGetValue(pKey, out t))
					return null;
			if (pProgress < 0)
				t.State = Transfer.TransferState.Denied;
			else
				t.Progress = Math.Min(pProgress, 100);
			if (pDone)
				t.State = Transfer.TransferState.Completed;
			return t;
		}

		/// <summary>
		/// All members but me, the same on both sides of a conference.
		/// </summary>
		private static string MultiKey(List<Contact> pContacts)
		{
			// Members "30", "100", "2" sort ordinally to "100;2;30", so the order of the list
			// doesn't change the key.
			List<string> uins = pContacts.ConvertAll(delegate(Contact c) { return c.UIN; });
			uins.Sort(StringComparer.Ordinal);
			return string.Join(";", uins.ToArray());
		}

		void ec_OnMultiMessage(string pUin, string pMessage, List<Contact> pUins)
		{
			string key = MultiKey(pUins);
			int id;
			// The first message from a member set with no window asks the host for one and stores
			// its id; later messages reuse it.
			lock (m_multi)
				if (!m_multi.TryGetValue(key, out id))
					m_multi[key] = id = Host.MultiChatBox.RequestWindow(GetName(), GetName(), pUins);
			Host.MultiChatBox.AddMessage(id, pUin, pMessage);
		}

		#region IPluginProtocol Members

		public void Connect()
		{
			ReadAccount();
			ec.Connect();
		}

		public void Disconnect()
		{
			ec.Disconnect();
		}

		/// <summary>
		/// Offline disconnects; the other statuses have the same numbers as PresenceStatuses.
		/// </summary>
		public void SetStatus(Status pStatus)
		{
			// Offline is handled by disconnecting rather than through ec.SetStatus.
			if (pStatus == Status.Offline)
				ec.Disconnect();
			else
				ec.SetStatus((PresenceStatuses)pStatus);
		}

		public void AddContact(Contact pContact)
		{
			int uin;
			// A UIN that isn't an integer is ignored.
			if (int.TryParse(pContact.UIN, out uin))
				ec.RegisterUser(uin);
		}

		public void RemoveContact(Contact pContact)
		{
			int uin;
			if (int.TryParse(pContact.UIN, out uin))
				ec.UnregisterUser(uin);
		}

		/// <summary>
		/// The skin's status icons.
		/// </summary>
		public Bitmap GetStatusIcon(Status pStatus, string pDesc)
		{
			// Only Online and Away have their own icons, e.g. userlist\statuses\away.png; all
			// other statuses, invisible included, use offline.png.
			string name = pStatus == Status.Online || pStatus == Status.Away ? pStatus.ToString().ToLower() : "offline";
			return Host.GetSkin().GetBitmap(@"userlist\statuses\" + name + ".png");
		}

		public bool IsConnected()
		{
			return ec.isConnected;
		}

		public ConnectState State()
		{
			return ec.SocketState;
		}

		public void SendMessage(string pUin, string pMessage)
		{
			int uin;
			if (int.TryParse(pUin, out uin))
				ec.SendMessage(uin, pMessage);
		}

		public ISearchControl GetSearchControl()
		{
			// The search panel is given the client object itself.
			return new SearchControl(ec);
		}

		public void SendMultiMessage(string pMessage, List<Contact> pUins, int pConferenceWindowId)
		{
			ec.SendMultiMessage(pMessage, pUins);
		}

		public int StartMultiChat(List<Contact> pUins)
		{
			// A window the user opens is stored under the same key, so the other members' messages
			// land in it.
			int id = Host.MultiChatBox.RequestWindow(GetName(), GetName(), pUins);
			lock (m_multi)
				m_multi[MultiKey(pUins)] = id;
			return id;
		}

		public void EndMultiChat(int pId, List<Contact> pUins)
		{
			// Every key mapped to pId is removed. The loop walks a copy because removing while
			// enumerating the dictionary itself would throw.
			lock (m_multi)
				foreach (KeyValuePair<string, int> entry in new List<KeyValuePair<string, int>>(m_multi))
					if (entry.Value == pId)
						m_multi.Remove(entry.Key);
		}

		public void SetDescription(string pDesc)
		{
			ec.SetDescription(pDesc);
		}

		public Status GetMyStatus()
		{
			return ec.MyStatus();
		}

		public string GetMyDescription()
		{
			return ec.MyDesc();
		}

		public void SendPicture(Contact pContact, Bitmap pBitmap)
		{
			ec.SendPicture(pContact, pBitmap);
		}

		public void SendFile(Contact pContact, string pFileName)
		{
			int uin;
			if (int.TryParse(pContact.UIN, out uin))
				ec.BeginSendFile(uin, pFileName);
		}

		public void SendGamePacket(string uin, Games gameType, string s1, string s2)
		{
			ec.SendGamePacket(uin, gameType, s1, s2);
		}

		public bool ShowInWizard()
		{
			return true;
		}

		public bool CanRegisterNewAccount()
		{
			return false;
		}

		public WizardControl GetWizardControl()
		{
			return null;
		}

		public void SaveAccountAndPassword(string pAccount, string pPassword)
		{
			// Both values are stored as given. Connect reads them again, so new values take effect
			// at the next connect.
			Host.Storage.SetValue(C_ACCOUNT, pAccount);
			Host.Storage.SetValue(C_PASSWORD, pPassword);
		}

		public void LoadAccountAndPassword(out string pAccount, out string pPassword)
		{
			pAccount = Host.Storage.GetString(C_ACCOUNT);
			pPassword = Host.Storage.GetString(C_PASSWORD);
		}

		public void ImportUserlist()
		{
			ec.ImportContacts();
		}

		#endregion

		/// <summary>
		/// Stores this profile's EC contacts on the server.
		/// </summary>
		internal void ExportUserlist()
		{
			// Only contacts of this protocol are sent.
			ec.ExportContacts(MyContacts());
		}
	}
}
