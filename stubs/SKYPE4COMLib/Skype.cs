// Stand-in for SKYPE4COMLib, written for this project: in place of the Skype desktop client that
// the real library reaches over COM, this object is the client. Started and attached, it logs in
// to the stand-in Skype network (stubs/servers/SkypeServer.cs; address in the setting
// skype.server) as the Skype name in the setting skype.user (default: the system user name),
// with the full name in skype.fullname, both under the program's registry key. Like a COM object
// of the apartment that created it, it raises its events on the thread that created it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SKYPE4COMLib
{
	public interface ISkype
	{
		Client Client { get; }
	}

	public interface IClient
	{
		bool IsRunning { get; }
		void Start(bool pMinimized, bool pNoSplash);
		void Shutdown();
	}

	/// <summary>
	/// The client program: running once started, until shut down.
	/// </summary>
	public class Client : IClient
	{
		internal Skype m_skype;

		public bool IsRunning { get; private set; }

		/// <summary>
		/// The client comes up and offers itself for attaching.
		/// </summary>
		public void Start(bool pMinimized, bool pNoSplash)
		{
			IsRunning = true;
			m_skype.Attachment(TAttachmentStatus.apiAttachAvailable);
		}

		public void Shutdown()
		{
			IsRunning = false;
			m_skype.Drop();
			m_skype.Attachment(TAttachmentStatus.apiAttachNotAvailable);
		}

		/// <summary>
		/// The client's own send-file dialog; the chosen file goes to the user through the network.
		/// </summary>
		public void OpenFileTransferDialog(string pUsername, string pFolder)
		{
			using (OpenFileDialog d = new OpenFileDialog { InitialDirectory = pFolder, Title = "Send file to " + pUsername })
				if (d.ShowDialog() == DialogResult.OK)
					m_skype.Send("file", pUsername, Path.GetFileName(d.FileName), Convert.ToBase64String(File.ReadAllBytes(d.FileName)));
		}
	}

	public class SkypeClass : Skype
	{
	}

	public class Skype : ISkype
	{
		readonly SynchronizationContext m_context = new WindowsFormsSynchronizationContext();
		readonly Dictionary<string, User> m_users = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);
		readonly Dictionary<string, Chat> m_chats = new Dictionary<string, Chat>();
		readonly Dictionary<int, Call> m_calls = new Dictionary<int, Call>();
		internal readonly UserCollection m_friends = new UserCollection();
		TcpClient m_tcp;
		StreamWriter m_out;
		int m_cookie;
		TUserStatus m_status;

		public event Action<TAttachmentStatus> _ISkypeEvents_Event_AttachmentStatus;
		public event Action<TConnectionStatus> _ISkypeEvents_Event_ConnectionStatus;
		public event Action<User, string> UserMood;
		public event Action<User, TOnlineStatus> OnlineStatus;
		public event Action<TUserStatus> UserStatus;
		public event Action<ChatMessage, TChatMessageStatus> MessageStatus;
		public event Action<Chat, UserCollection> ChatMembersChanged;
		public event Action<IChatMember, TChatMemberRole> ChatMemberRoleChanged;
		public event Action<Call, TCallStatus> CallStatus;
		public event Action<int, UserCollection> AsyncSearchUsersFinished;
		public event Action<Application, UserCollection> ApplicationConnecting;
		public event Action<Application, ApplicationStreamCollection> ApplicationReceiving;
		public event Action<IFileTransfer, TFileTransferStatus> FileTransferStatusChanged;
		public event Action<bool> AutoAway;
		public event Action<string> MessageHistory;

		public Skype()
		{
			Client = new Client { m_skype = this };
			CurrentUserProfile = new Profile { m_skype = this };
			CurrentUser = new User { m_skype = this, Handle = "", FullName = "", MoodText = "" };
		}

		public Client Client { get; private set; }
		public Profile CurrentUserProfile { get; private set; }
		public User CurrentUser { get; private set; }
		/// <summary>
		/// The client shows no windows of its own while set.
		/// </summary>
		public bool SilentMode { get; set; }

		/// <summary>
		/// Offline as the user's own status is off the network; invisible is not.
		/// </summary>
		public TConnectionStatus ConnectionStatus
		{
			get { return m_out != null && m_status != TUserStatus.cusOffline ? TConnectionStatus.conOnline : TConnectionStatus.conOffline; }
		}

		public UserCollection Friends
		{
			get
			{
				UserCollection friends = new UserCollection();
				friends.AddRange(m_friends);
				return friends;
			}
		}

		public List<Call> ActiveCalls
		{
			get { return new List<Call>(m_calls.Values).FindAll(c => c.m_status < TCallStatus.clsFailed); }
		}

		/// <summary>
		/// Logs in to the network; the outcome comes as an AttachmentStatus event.
		/// </summary>
		public void Attach(int pProtocol, bool pWait)
		{
			if (!Client.IsRunning)
				throw new InvalidOperationException("Skype is not running");
			if (m_out != null)
				return;
			m_friends.Clear();
			m_chats.Clear();
			m_calls.Clear();
			m_status = TUserStatus.cusOnline;
			try
			{
				string[] server = Setting("skype.server", "127.0.0.1:18900").Split(':');
				m_tcp = new TcpClient(server[0], int.Parse(server[1]));
				StreamReader reader = new StreamReader(m_tcp.GetStream());
				m_out = new StreamWriter(m_tcp.GetStream()) { AutoFlush = true };
				Send("login", Setting("skype.user", Environment.UserName), Setting("skype.fullname", ""));
				// The friends come first, then "ok" with the user's own record. The friends'
				// statuses are reported once attached.
				string line;
				while (!(line = reader.ReadLine()).StartsWith("ok\t"))
					m_friends.Add(Update(Fields(line), 1));
				CurrentUser = Update(Fields(line), 1);
				Later(delegate
				{
					Raise(_ISkypeEvents_Event_ConnectionStatus, TConnectionStatus.conOnline);
					Raise(_ISkypeEvents_Event_AttachmentStatus, TAttachmentStatus.apiAttachSuccess);
					foreach (User u in Friends)
						if (OnlineStatus != null)
							OnlineStatus(u, u.OnlineStatus);
				});
				TcpClient tcp = m_tcp;
				new Thread(delegate() { Read(tcp, reader); }) { IsBackground = true }.Start();
			}
			catch (Exception)
			{
				Drop();
				Attachment(TAttachmentStatus.apiAttachNotAvailable);
			}
		}

		public User get_User(string pHandle)
		{
			User u;
			if (!m_users.TryGetValue(pHandle, out u))
				m_users[pHandle] = u = new User { m_skype = this, Handle = pHandle, FullName = "", MoodText = "" };
			return u;
		}

		public TOnlineStatus get_UserOnlineStatus(string pHandle)
		{
			return get_User(pHandle).OnlineStatus;
		}

		public TCallFailureReason get_CallFailureReason(string pCallId)
		{
			return m_calls[int.Parse(pCallId)].m_failure;
		}

		/// <summary>
		/// Invisible shows as offline to the others.
		/// </summary>
		public void ChangeUserStatus(TUserStatus pStatus)
		{
			m_status = pStatus;
			TOnlineStatus status;
			if (!Enum.TryParse("ols" + pStatus.ToString().Substring(3), out status))
				status = TOnlineStatus.olsOffline;
			CurrentUser.OnlineStatus = status;
			Send("status", status.ToString());
			Later(delegate { Raise(UserStatus, pStatus); });
		}

		public void SendMessage(string pUsername, string pText)
		{
			Send("msg", pUsername, pText);
		}

		public Chat CreateChatMultiple(UserCollection pMembers)
		{
			Chat c = GetChat("#" + CurrentUser.Handle + "/$" + Guid.NewGuid().ToString("N"), TChatType.chtMultiChat);
			c.Members.Add(CurrentUser);
			c.Members.AddRange(pMembers);
			Send("newchat", c.Name, string.Join(",", c.Members.ConvertAll(u => u.Handle)));
			return c;
		}

		public Call PlaceCall(string pTarget, string pTarget2, string pTarget3, string pTarget4)
		{
			Call c = GetCall(Guid.NewGuid().GetHashCode() & int.MaxValue, pTarget, get_User(pTarget).FullName, false);
			Send("call", c.Id.ToString(), pTarget);
			return c;
		}

		/// <summary>
		/// Searches the network's directory by Skype name or full name.
		/// </summary>
		public int AsyncSearchUsers(string pTarget)
		{
			Send("search", (++m_cookie).ToString(), pTarget);
			return m_cookie;
		}

		internal void Send(params string[] pFields)
		{
			lock (m_users)
				if (m_out != null)
					try
					{
						m_out.WriteLine(string.Join("\t", Array.ConvertAll(pFields, Uri.EscapeDataString)));
					}
					catch (IOException)
					{
					}
		}

		internal void Drop()
		{
			TcpClient tcp = m_tcp;
			m_tcp = null;
			lock (m_users)
				m_out = null;
			if (tcp != null)
				tcp.Close();
		}

		internal void Attachment(TAttachmentStatus pStatus)
		{
			Later(delegate { Raise(_ISkypeEvents_Event_AttachmentStatus, pStatus); });
		}

		void Later(Action pWhat)
		{
			m_context.Post(delegate { pWhat(); }, null);
		}

		static void Raise<T>(Action<T> pEvent, T pValue)
		{
			if (pEvent != null)
				pEvent(pValue);
		}

		/// <summary>
		/// What the network sends is handled on the client's own thread. A lost connection is a
		/// logoff.
		/// </summary>
		void Read(TcpClient pTcp, StreamReader pReader)
		{
			try
			{
				string line;
				while ((line = pReader.ReadLine()) != null)
				{
					string l = line;
					Later(delegate { Handle(l); });
				}
			}
			catch (IOException)
			{
			}
			catch (ObjectDisposedException)
			{
			}
			Later(delegate
			{
				if (m_tcp != pTcp)
					return;
				Drop();
				Raise(_ISkypeEvents_Event_AttachmentStatus, TAttachmentStatus.apiAttachNotAvailable);
			});
		}

		void Handle(string pLine)
		{
			string[] f = Fields(pLine);
			switch (f[0])
			{
				case "friend":
				{
					User u = get_User(f[1]);
					TOnlineStatus status = u.OnlineStatus;
					string mood = u.MoodText;
					Update(f, 1);
					if (!m_friends.Contains(u))
						m_friends.Add(u);
					if (status != u.OnlineStatus && OnlineStatus != null)
						OnlineStatus(u, u.OnlineStatus);
					if (mood != u.MoodText && UserMood != null)
						UserMood(u, u.MoodText);
					break;
				}
				case "chat":
				{
					Chat c = GetChat(f[1], TChatType.chtMultiChat);
					c.Members = new UserCollection();
					foreach (string handle in f[2].Split(','))
						c.Members.Add(get_User(handle));
					c.MyStatus = c.Members.Contains(CurrentUser) ? TChatMyStatus.cmsSubscribed : TChatMyStatus.cmsUnsubscribed;
					if (ChatMembersChanged != null)
						ChatMembersChanged(c, c.Members);
					break;
				}
				case "msg":
				{
					// A chat the network did not announce is a dialog.
					Chat c = GetChat(f[1], TChatType.chtDialog);
					if (c.Members.Count == 0)
						c.Members.AddRange(new User[] { get_User(f[2]), CurrentUser });
					if (MessageStatus != null)
						MessageStatus(new ChatMessage { Chat = c, FromHandle = f[2], Body = f[3], Timestamp = new DateTime(long.Parse(f[4])) }, TChatMessageStatus.cmsReceived);
					break;
				}
				case "call":
				{
					Call c = GetCall(int.Parse(f[1]), f[2], f[3], f[4] == "in");
					c.m_status = (TCallStatus)Enum.Parse(typeof(TCallStatus), f[5]);
					if (f.Length > 6)
						c.m_failure = (TCallFailureReason)Enum.Parse(typeof(TCallFailureReason), f[6]);
					if (CallStatus != null)
						CallStatus(c, c.m_status);
					break;
				}
				case "found":
				{
					UserCollection found = new UserCollection();
					for (int i = 2; i + 3 < f.Length; i += 4)
						found.Add(Update(f, i));
					if (AsyncSearchUsersFinished != null)
						AsyncSearchUsersFinished(int.Parse(f[1]), found);
					break;
				}
				case "file":
				{
					string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Skype received files");
					Directory.CreateDirectory(folder);
					File.WriteAllBytes(Path.Combine(folder, Path.GetFileName(f[2])), Convert.FromBase64String(f[3]));
					break;
				}
			}
		}

		/// <summary>
		/// A user's record: handle, full name, online status, mood.
		/// </summary>
		User Update(string[] pFields, int pAt)
		{
			User u = get_User(pFields[pAt]);
			u.FullName = pFields[pAt + 1];
			u.OnlineStatus = (TOnlineStatus)Enum.Parse(typeof(TOnlineStatus), pFields[pAt + 2]);
			u.MoodText = pFields[pAt + 3];
			return u;
		}

		Chat GetChat(string pName, TChatType pType)
		{
			Chat c;
			if (!m_chats.TryGetValue(pName, out c))
				m_chats[pName] = c = new Chat { m_skype = this, Name = pName, Type = pType, Members = new UserCollection() };
			return c;
		}

		Call GetCall(int pId, string pPartner, string pFullName, bool pIncoming)
		{
			Call c;
			if (!m_calls.TryGetValue(pId, out c))
				m_calls[pId] = c = new Call { m_skype = this, Id = pId };
			c.Type = pIncoming ? TCallType.cltIncomingP2P : TCallType.cltOutgoingP2P;
			c.PartnerHandle = pPartner;
			c.PartnerDisplayName = pFullName == "" ? pPartner : pFullName;
			return c;
		}

		static string[] Fields(string pLine)
		{
			return Array.ConvertAll(pLine.Split('\t'), Uri.UnescapeDataString);
		}

		static string Setting(string pName, string pDefault)
		{
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Torredor\ECommunicator"))
				return key == null ? pDefault : (string)key.GetValue(pName, pDefault);
		}
	}
}
