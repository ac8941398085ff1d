using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Serialization;

using ElroTor.CrashLog;
using ECommunicator.Classes;
using ECommunicator.Controls;
using ECommunicator.PluginSDK;

namespace ECommunicator.Forms
{
	/// <summary>
	/// The main window: it opens the profile, creates the PluginHost and fills it, loads the
	/// plugins, keeps the contacts and the ignore list, and drives the chat windows.
	/// </summary>
	public class MainForm : SkinForm
	{
		#region Static
		public static Icon EcIcon = SystemIcons.Application;
		public static PluginHost m_guiHost;
		public static List<Transfer> m_transfers = new List<Transfer>();
		public static List<FixedItem> FixedItems = new List<FixedItem>();

		/// <summary>
		/// A fixed row of the contact list, registered by a plugin.
		/// </summary>
		public class FixedItem
		{
			public string Name;
			internal VoidHandler m_click;
			internal VoidHandler m_toggle;
			internal Bool_Handler m_state;

			public void Click()
			{
				if (m_click != null)
					m_click();
			}

			public void Toggle()
			{
				if (m_toggle != null)
					m_toggle();
			}

			public bool State()
			{
				return m_state != null && m_state();
			}
		}

		/// <summary>
		/// A copy of the bitmap at the size of the skin's default avatar, the size the contact list draws.
		/// </summary>
		public static Bitmap MakeNewAva(Bitmap pBitmap)
		{
			return new Bitmap(pBitmap, Global.Skin.DefaultAvatar.Size);
		}

		/// <summary>
		/// The name the contact list gives the UIN, or the UIN itself.
		/// </summary>
		public static string NameByUinProtocol(string pUin, string pProtocol)
		{
			Contact c = Program.mf == null ? null : Program.mf.GetContact(pUin, pProtocol);
			return c == null ? pUin : c.Name;
		}
		#endregion

		private readonly Storage m_storage;
		private readonly PluginHost m_host;
		private readonly Controls.MainGUI m_gui;
		private readonly string m_profileFolder;
		private readonly Dictionary<string, IPluginProtocol> m_protocols = new Dictionary<string, IPluginProtocol>(StringComparer.InvariantCultureIgnoreCase);
		public Dictionary<string, IPluginProtocol> m_HiddenProtocols = new Dictionary<string, IPluginProtocol>(StringComparer.InvariantCultureIgnoreCase);
		public List<Contact> m_contacts = new List<Contact>();
		private List<Contact> m_ignored = new List<Contact>();
		private readonly List<Contact> m_queue = new List<Contact>();
		private readonly Dictionary<int, frmTabChat> m_multiChats = new Dictionary<int, frmTabChat>();
		private readonly Dictionary<string, Bitmap> m_avatars = new Dictionary<string, Bitmap>();
		private AvatarsFetcher m_avatarsFetcher;
		private frmTabChat m_chat;
		private frmSearch m_search;
		private frmHistorySearch m_historySearch;
		public frmIgnoreList m_ignoreForm;
		private bool m_closing;
		private bool m_autoAway;
		private Status m_status = Status.Online;
		private string m_description = string.Empty;
		private readonly Timer m_idleTimer = new Timer();
		private readonly ContextMenuStrip m_statusMenu = new ContextMenuStrip();

		public MainForm(string pProfile, string pPass)
		{
			m_storage = new Storage(pProfile, pPass);
			string name = Path.GetFileNameWithoutExtension(pProfile);
			m_profileFolder = Path.Combine(Path.GetDirectoryName(pProfile), name);
			Global.Skin.ProfileName = name;
			Text = name;
			StartPosition = FormStartPosition.Manual;
			Size = new Size(Tools.Clamp(m_storage.GetInt(Consts.LAST_WIDTH), 220, 2000), Tools.Clamp(m_storage.GetInt(Consts.LAST_HEIGHT), 420, 2000));
			MyMessageBox.Show = ShowMessage;
			MyMessageBox.QuestionBox = AskQuestion;
			AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

			m_host = m_guiHost = new PluginHost(delegate(BitmapReturner pIcon, IconMenuHandler pClick, Type pGui, string pName, string pParent, object pTag)
			{
				m_gui.m_mainGuiMenu.AddItem(pIcon, pClick, pGui, pName, pParent, pTag);
			});
			FillHost();
			// Plugins call the host's Invoke while they load.
			CreateHandle();

			m_gui = new Controls.MainGUI();
			m_gui.Tag = m_host;
			Controls.Add(m_gui);
			KeyPreview = true;
			KeyUp += delegate(object sender, KeyEventArgs e) { m_gui.RaiseKeyUp(e); };
			AddButton(Close, string.Empty, @"common\close.png", true, false);
			AddButton(delegate { m_gui.BackToMenu(); }, Tools.GetLocalString("menu"), @"common\menu.png", false, true);
			AddButton(ShowStatusMenu, Tools.GetLocalString("status"), @"userlist\statuses\online.png", false, true);
			Resize += delegate { PlaceGui(); };

			LoadContacts();
			m_host.RegisterGroup(null, "setup", delegate { return Global.Skin.GetBitmap(@"icons\setup.png"); }, null);
			m_host.RegisterItem(@"icons\search.png", delegate { ShowSearch(); }, null, Tools.GetLocalString("search"), null, null);
			new Plugins.BuiltInPlugin().Load(m_host);
			new Userlist.UserlistPlugin().Load(m_host);
			new ECommunicator.MainGUI.Plugins.IgnoreListPlugin().Load2(m_host, this);
			new ECommunicator.MainGUI.Plugins.ClockPlugin().Load(m_host);
			m_host.RegisterItem(@"icons\synchronize.png", delegate { m_gui.ChangeGUI(typeof(Plugins.SynchronizePlugin), m_contacts.GroupBy(c => c.Name).ToDictionary(g => g.Key, g => g.ToList())); }, null, Tools.GetLocalString("synchronize"), null, null);
			LoadPlugins();
			BuildStatusMenu();

			m_description = m_storage.GetString(Consts.LAST_DESC) ?? string.Empty;
			m_idleTimer.Interval = 10000;
			m_idleTimer.Tick += delegate { CheckIdle(); };
			m_idleTimer.Start();
			m_gui.ChangeGUI(typeof(Userlist.UserlistPluginControl), null);
		}

		public Storage Storage
		{
			get { return m_storage; }
		}

		public PluginHost PluginHost
		{
			get { return m_host; }
		}

		#region Host
		private void FillHost()
		{
			m_host.Storage = m_storage;
			m_host.GetSkin = delegate { return Global.Skin; };
			m_host.GetContactList = delegate { return new List<Contact>(m_contacts); };
			m_host.FindContact = GetContact;
			m_host.GetProtocol = delegate(string pName)
			{
				IPluginProtocol p;
				return pName != null && m_protocols.TryGetValue(pName, out p) ? p : null;
			};
			m_host.GetProtocols = delegate { return new Dictionary<string, IPluginProtocol>(m_protocols); };
			m_host.GetAvatar = GetAvatar;
			m_host.IsIgnored = HasIgnore;
			m_host.RegisterProtocol = RegisterProtocol;
			m_host.RegisterHiddenProtocol = delegate(IPluginProtocol pProtocol)
			{
				m_HiddenProtocols[pProtocol.GetName()] = pProtocol;
				pProtocol.Init(m_host);
			};
			m_host.RegisterGroup = delegate(string pParent, string pName, BitmapReturner pIcon, IconMenuHandler pClick)
			{
				m_gui.m_mainGuiMenu.AddGroup(pParent, pName, pIcon, pClick);
			};
			m_host.UnregisterItem = delegate(string pParent, string pName)
			{
				m_gui.m_mainGuiMenu.DeleteItem(pParent, pName);
				m_gui.m_mainGuiMenu.Invalidate();
			};
			m_host.RegisterFixedContact = delegate(string pName, VoidHandler pClick, VoidHandler pArrowClick, Bool_Handler pGetState)
			{
				FixedItems.Add(new FixedItem { Name = pName, m_click = pClick, m_toggle = pArrowClick, m_state = pGetState });
			};
			m_host.AddContact = AddContact;
			m_host.RemoveContact = RemoveContact;
			m_host.ContactChange = ContactChange;
			m_host.ContactChangeName = ContactChangeName;
			m_host.ContactChangeGroupName = ContactChangeGroupName;
			m_host.MyStatusChange = delegate(string pDesc, Status pStatus, string pProtocol) { OnUi(delegate { Invalidate(); }); };
			m_host.AddChatMessage = AddChatMessage;
			m_host.OpenChatWindow = delegate(string pUin, string pProtocol) { OnUi(delegate { OpenChat(pUin, pProtocol, null, DateTime.Now, true); }); };
			m_host.ShowBitmapFromContact = delegate(Contact pContact, Bitmap pBitmap)
			{
				OnUi(delegate
				{
					frmImageEditor editor = new frmImageEditor(pContact, m_host.GetProtocol(pContact.Protocol));
					editor.SetupBitmap(pBitmap);
					editor.Show();
				});
			};
			m_host.AddTransfer = AddTransfer;
			m_host.HandleGame = delegate(string pUin, string pProtocol, PluginSDK.Games pGame, string pS1, string pS2)
			{
				OnUi(delegate { Games.GameHandler.Instance.HandleGame(pUin, pProtocol, pGame, pS1, pS2); });
			};
			m_host.Invoke = Invoke;
			m_host.BeginInvoke = BeginInvoke;
			m_host.MultiChatBox.RequestWindow = RequestMultiWindow;
			m_host.MultiChatBox.OpenWindow = delegate(int pId)
			{
				frmTabChat f = GetMulti(pId);
				if (f != null)
					OnUi(f.ShowToScreenAndActivateFocusTrue);
				return f != null;
			};
			m_host.MultiChatBox.AddUser = delegate(int pId, string pUin)
			{
				frmTabChat f = GetMulti(pId);
				if (f != null && pUin != null)
					OnUi(delegate { f.AddMulti(pUin); });
			};
			m_host.MultiChatBox.DelUser = delegate(int pId, string pUin)
			{
				frmTabChat f = GetMulti(pId);
				if (f != null)
					OnUi(delegate
					{
						if (pUin == null)
							f.DelAll();
						else
							f.DelMulti(pUin);
					});
			};
			m_host.MultiChatBox.AddMessage = delegate(int pId, string pFrom, string pMessage)
			{
				frmTabChat f = GetMulti(pId);
				if (f == null)
					return;
				Contact c = GetContact(pFrom, f.OwnerProtocol) ?? new Contact { UIN = pFrom, Name = pFrom, Protocol = f.OwnerProtocol };
				f.AddTalker(c, pMessage, DateTime.Now);
				OnUi(delegate
				{
					if (!f.Visible)
						f.ShowToScreen();
					if (!f.m_active && !Global.Popups.Contains(pId))
						Global.Popups.Add2(pId, Tools.GetString("{0}: {1}", c.Name, pMessage), delegate { f.ShowToScreenAndActivateFocusTrue(); }, PopupLogo(f.OwnerProtocol));
				});
			};
		}

		/// <summary>
		/// Runs on the window's thread, at once when already there; dropped once the window is gone.
		/// </summary>
		private void OnUi(VoidHandler pWhat)
		{
			if (InvokeRequired)
			{
				if (IsHandleCreated)
					BeginInvoke(pWhat);
			}
			else
				pWhat();
		}

		private void ShowMessage(string pText, string pCaption)
		{
			if (InvokeRequired)
				BeginInvoke(new StringStringHandler(ShowMessage), pText, pCaption);
			else
				MessageBox.Show(this, pText, pCaption);
		}

		private void AskQuestion(string pQuestion, VoidHandler pYes, VoidHandler pNo)
		{
			if (InvokeRequired)
			{
				BeginInvoke(new QuestionHandler(AskQuestion), pQuestion, pYes, pNo);
				return;
			}
			if (MessageBox.Show(this, pQuestion, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
			{
				if (pYes != null)
					pYes();
			}
			else if (pNo != null)
				pNo();
		}

		private void RegisterProtocol(IPluginProtocol pProtocol)
		{
			m_protocols[pProtocol.GetName()] = pProtocol;
			pProtocol.Init(m_host);
			foreach (Contact c in m_contacts)
				if (string.Equals(c.Protocol, pProtocol.GetName(), StringComparison.InvariantCultureIgnoreCase))
					pProtocol.AddContact(c);
		}

		private Bitmap GetAvatar(string pUin, bool pCustom)
		{
			Bitmap b;
			lock (m_avatars)
				if (pUin != null && m_avatars.TryGetValue(pUin, out b))
					return b;
			if (!pCustom && pUin != null)
				(m_avatarsFetcher ?? (m_avatarsFetcher = new AvatarsFetcher(m_avatars))).CacheElveNexAvatar(pUin);
			return Global.Skin.DefaultAvatar;
		}
		#endregion

		#region Plugins
		/// <summary>
		/// Loads every IPlugin, internal ones too, from the profile's plugins folder.
		/// </summary>
		private void LoadPlugins()
		{
			string folder = Path.Combine(m_profileFolder, "plugins");
			if (!Directory.Exists(folder))
				return;
			foreach (string file in Directory.GetFiles(folder, "*.dll"))
			{
				try
				{
					foreach (Type t in Assembly.LoadFrom(file).GetTypes())
					{
						if (typeof(IPlugin).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface)
						{
							IPlugin plugin = (IPlugin)Activator.CreateInstance(t, true);
							plugin.Load(m_host);
							Debug.WriteLine(t.FullName, "plugin loaded");
						}
					}
				}
				catch (Exception e)
				{
					Debug.WriteLine(e.ToString(), "plugin " + Path.GetFileName(file));
				}
			}
		}

		/// <summary>
		/// A plugin's own libraries lie in the profile folder.
		/// </summary>
		private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
		{
			string name = new AssemblyName(args.Name).Name + ".dll";
			foreach (string folder in new string[] { m_profileFolder, Path.Combine(m_profileFolder, "plugins") })
			{
				string file = Path.Combine(folder, name);
				if (File.Exists(file))
					return Assembly.LoadFrom(file);
			}
			return null;
		}
		#endregion

		#region Contacts
		private void LoadContacts()
		{
			m_contacts = Deserialize(m_storage.GetString(Consts.CONTACT_LIST));
			m_ignored = Deserialize(m_storage.GetString(Consts.IGNORE_LIST));
		}

		private static List<Contact> Deserialize(string pXml)
		{
			if (string.IsNullOrEmpty(pXml))
				return new List<Contact>();
			using (StringReader r = new StringReader(pXml))
				return (List<Contact>)new XmlSerializer(typeof(List<Contact>)).Deserialize(r);
		}

		private static string Serialize(List<Contact> pList)
		{
			using (StringWriter w = new StringWriter())
			{
				new XmlSerializer(typeof(List<Contact>)).Serialize(w, pList);
				return w.ToString();
			}
		}

		private void SaveContacts()
		{
			lock (m_contacts)
				m_storage.SetValue(Consts.CONTACT_LIST, Serialize(m_contacts));
		}

		public bool HasContact(string pUin, string pProtocol)
		{
			return GetContact(pUin, pProtocol) != null;
		}

		public bool HasContact(Contact pContact)
		{
			return pContact != null && m_contacts.Exists(new ContactByContact(pContact).Match);
		}

		public Contact GetContact(string pUin, string pProtocol)
		{
			return m_contacts.Find(new ContactByUinPlugin(pUin, pProtocol).Match);
		}

		private void AddContact(Contact pContact)
		{
			if (InvokeRequired)
			{
				BeginInvoke(new ContactHandler(AddContact), pContact);
				return;
			}
			if (HasContact(pContact))
				return;
			m_contacts.Add(pContact);
			SaveContacts();
			IPluginProtocol p = m_host.GetProtocol(pContact.Protocol);
			if (p != null)
				p.AddContact(pContact);
			if (m_host.OnContactAdd != null)
				m_host.OnContactAdd(pContact);
			if (m_chat != null)
				m_chat.UpdateAnonIfMatch(pContact);
			RefreshChats(pContact);
		}

		private void RemoveContact(Contact pContact)
		{
			if (InvokeRequired)
			{
				BeginInvoke(new ContactHandler(RemoveContact), pContact);
				return;
			}
			Contact c = m_contacts.Find(new ContactByContact(pContact).Match);
			if (c == null)
				return;
			m_contacts.Remove(c);
			SaveContacts();
			IPluginProtocol p = m_host.GetProtocol(c.Protocol);
			if (p != null)
				p.RemoveContact(c);
			if (m_host.OnContactRemove != null)
				m_host.OnContactRemove(c);
			if (m_chat != null)
				m_chat.UpdateAnonIfMatch(c);
		}

		/// <summary>
		/// A null UIN is the protocol's own status.
		/// </summary>
		private void ContactChange(string pUin, string pDesc, Status pStatus, string pProtocol)
		{
			if (InvokeRequired)
			{
				BeginInvoke(new ContactChangeHandler(ContactChange), pUin, pDesc, pStatus, pProtocol);
				return;
			}
			if (pUin != null)
			{
				Contact c = GetContact(pUin, pProtocol);
				if (c != null)
				{
					c.Status = pStatus;
					c.Desc = pDesc;
					RefreshChats(c);
				}
			}
			if (m_host.OnContactChange != null)
				m_host.OnContactChange(pUin, pDesc, pStatus, pProtocol);
			Invalidate();
		}

		private void ContactChangeName(string pUin, string pProtocol, string pNewDisplay)
		{
			Contact c = GetContact(pUin, pProtocol);
			if (c == null)
				return;
			string old = c.Name;
			c.Name = pNewDisplay;
			SaveContacts();
			if (m_chat != null)
				m_chat.ChangeNameIfMatch(old, pNewDisplay);
		}

		private void ContactChangeGroupName(string pUin, string pProtocol, string pNewGroupName)
		{
			Contact c = GetContact(pUin, pProtocol);
			if (c == null)
				return;
			c.GroupColor = pNewGroupName;
			SaveContacts();
			RefreshChats(c);
		}

		private void RefreshChats(Contact pContact)
		{
			if (m_chat != null && !m_chat.IsDisposed)
				m_chat.RefreshIfMatch(pContact);
		}
		#endregion

		#region Ignore list
		public void AddIgnore(Contact pContact)
		{
			if (HasIgnore(pContact.UIN, pContact.Protocol))
				return;
			m_ignored.Add((Contact)pContact.Clone());
			m_storage.SetValue(Consts.IGNORE_LIST, Serialize(m_ignored));
			Invalidate(true);
		}

		public void RemoveIgnore(string pUin, string pProtocol)
		{
			m_ignored.RemoveAll(new ContactByUinPlugin(pUin, pProtocol).Match);
			m_storage.SetValue(Consts.IGNORE_LIST, Serialize(m_ignored));
			Invalidate(true);
		}

		public bool HasIgnore(string pUin, string pProtocol)
		{
			return m_ignored.Exists(new ContactByUinPlugin(pUin, pProtocol).Match);
		}

		/// <summary>
		/// A copy of the ignored contacts.
		/// </summary>
		public List<Contact> GetIgnored()
		{
			return new List<Contact>(m_ignored);
		}
		#endregion

		#region Chat
		private frmTabChat Chat
		{
			get
			{
				if (m_chat == null || m_chat.IsDisposed)
				{
					m_chat = new frmTabChat(this);
					m_chat.ApplySkin(Global.Skin);
				}
				return m_chat;
			}
		}

		/// <summary>
		/// Puts the message (or only the talker, for a null message) in the chat window.
		/// </summary>
		private void OpenChat(string pUin, string pProtocol, string pMessage, DateTime pTime, bool pFocus)
		{
			Contact c = GetContact(pUin, pProtocol) ?? new Contact { UIN = pUin, Name = pUin, Protocol = pProtocol };
			frmTabChat chat = Chat;
			chat.AddTalker(c, pMessage, pTime);
			if (pFocus)
				chat.ShowToScreenAndActivateFocusTrue();
			else if (!chat.Visible)
				chat.ShowToScreen();
		}

		private void AddChatMessage(string pUin, string pProtocol, string pMessage, DateTime pTimestamp)
		{
			if (InvokeRequired)
			{
				BeginInvoke(new ChatMessageHandler(AddChatMessage), pUin, pProtocol, pMessage, pTimestamp);
				return;
			}
			if (HasIgnore(pUin, pProtocol))
				return;
			m_storage.AddHistory(false, pUin, pMessage, pProtocol, pTimestamp.ToUniversalTime());
			Contact c = GetContact(pUin, pProtocol) ?? new Contact { UIN = pUin, Name = pUin, Protocol = pProtocol };
			bool first = !m_queue.Exists(new ContactByContact(c).Match);
			bool shown = m_chat != null && !m_chat.IsDisposed && m_chat.Visible && m_chat.m_active && m_chat.m_talker != null && m_chat.m_talker.Match(c);
			OpenChat(pUin, pProtocol, pMessage, pTimestamp, false);
			if (shown)
				return;
			if (first)
			{
				m_queue.Add(c);
				Sounds.PlayMessageFirst(m_storage);
			}
			else
				Sounds.PlayMessageAlways(m_storage);
			if (!Global.Popups.Contains(c))
				Global.Popups.Add(c, Tools.GetString("{0}: {1}", c.Name, pMessage), delegate(Contact pContact)
				{
					OpenChat(pContact.UIN, pContact.Protocol, null, DateTime.Now, true);
				}, PopupLogo(pProtocol));
		}

		/// <summary>
		/// A message popup shows the logo of the protocol it came through.
		/// </summary>
		private Bitmap PopupLogo(string pProtocol)
		{
			IPluginProtocol p = m_host.GetProtocol(pProtocol) ?? GetHiddenProtocol(pProtocol);
			return p != null ? p.GetStatusIcon(Status.Online, string.Empty) : Global.Skin.PopUpIcon;
		}

		public void RemoveFromQueue(Contact pContact)
		{
			if (pContact != null)
				m_queue.RemoveAll(new ContactByContact(pContact).Match);
		}

		private int RequestMultiWindow(string pTitle, string pProtocol, List<Contact> pContacts)
		{
			if (InvokeRequired)
				return (int)Invoke(new Int_StringStringContactListHandler(RequestMultiWindow), pTitle, pProtocol, pContacts);
			// An open conference of the protocol with the same participants is the one asked for.
			if (pContacts != null)
				lock (m_multiChats)
					foreach (frmTabChat open in m_multiChats.Values)
						if (!open.IsDisposed && open.OwnerProtocol == pProtocol && open.m_talkers.Count == pContacts.Count
							&& pContacts.TrueForAll(delegate(Contact c) { return open.HaveTalker(c.UIN, pProtocol); }))
							return open.m_multiTag;
			frmTabChat f = new frmTabChat(this);
			f.OwnerProtocol = pProtocol;
			f.Text = pTitle;
			f.SwitchToMulti();
			lock (m_multiChats)
				m_multiChats[f.m_multiTag] = f;
			if (pContacts != null)
				foreach (Contact c in pContacts)
					f.AddMulti(c.UIN);
			return f.m_multiTag;
		}

		private frmTabChat GetMulti(int pId)
		{
			frmTabChat f;
			lock (m_multiChats)
				return m_multiChats.TryGetValue(pId, out f) && !f.IsDisposed ? f : null;
		}

		public IPluginProtocol GetHiddenProtocol(string pName)
		{
			IPluginProtocol p;
			return pName != null && m_HiddenProtocols.TryGetValue(pName, out p) ? p : null;
		}
		#endregion

		#region Transfers
		/// <summary>
		/// An offer from a contact asks where to save it; our own sending starts at once.
		/// </summary>
		private void AddTransfer(ObjectHandler pCancel, object pTag, Transfer.TransferSide pSide, string pUin, string pFileName, TransferHandler pAccept, TransferHandler pReject, string pProtocol)
		{
			if (InvokeRequired)
			{
				BeginInvoke(new AddTransferHandler(AddTransfer), pCancel, pTag, pSide, pUin, pFileName, pAccept, pReject, pProtocol);
				return;
			}
			Transfer t = new Transfer { CancelHandler = pCancel, Tag = pTag, Side = pSide, Uin = pUin, Filename = pFileName, Protocol = pProtocol };
			m_transfers.Add(t);
			if (m_host.OnContactChange != null)
				m_host.OnContactChange(pUin, null, Status.Online, null);
			if (pSide == Transfer.TransferSide.Sending)
			{
				t.State = Transfer.TransferState.Transfering;
				if (pAccept != null)
					pAccept(t);
				return;
			}
			AskQuestion(Tools.GetString("{0} ({1}): {2} {3}?", NameByUinProtocol(pUin, pProtocol), pProtocol, Tools.GetLocalString("accept file"), string.IsNullOrEmpty(pFileName) ? Tools.GetLocalString("picture") : pFileName), delegate
			{
				using (SaveFileDialog d = new SaveFileDialog())
				{
					d.FileName = string.IsNullOrEmpty(pFileName) ? "picture.png" : Path.GetFileName(pFileName);
					if (d.ShowDialog(this) == DialogResult.OK)
					{
						t.Filename = d.FileName;
						t.State = Transfer.TransferState.Transfering;
						if (pAccept != null)
							pAccept(t);
						return;
					}
				}
				Deny(t, pReject);
			}, delegate { Deny(t, pReject); });
		}

		private static void Deny(Transfer pTransfer, TransferHandler pReject)
		{
			pTransfer.State = Transfer.TransferState.Denied;
			if (pReject != null)
				pReject(pTransfer);
		}
		#endregion

		#region Windows
		public void SearchByUin(string pUin, string pProtocol)
		{
			ShowSearch();
			m_search.SearchByUin(pUin, pProtocol);
		}

		private void ShowSearch()
		{
			if (m_search == null || m_search.IsDisposed)
				m_search = new frmSearch(this);
			m_search.ShowToScreen();
		}

		public void ShowHistoryForm()
		{
			if (m_historySearch == null || m_historySearch.IsDisposed)
				m_historySearch = new frmHistorySearch();
			m_historySearch.ShowToScreen();
		}

		private void PlaceGui()
		{
			m_gui.SetBounds(GetLeftAdd() - Global.Skin.AvaX, GetTopAdd() + TopSpace, Width - Global.Skin.MarginLeftRight, Height - GetTopAdd() - TopSpace - BottomSpace - Global.Skin.Margin.Bottom);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			DrawBackground(e.Graphics);
			DrawText(e.Graphics);
			Tools.DrawText(e.Graphics, Tools.GetLocalString(m_status.ToString().ToLower()) + (string.IsNullOrEmpty(m_description) ? string.Empty : ": " + m_description), Skin.SmallFont,
				Global.Skin.Margin.Left + Global.Skin.AvaX, Global.Skin.Margin.Top + Global.Skin.AvaY + 22, false, Width - Global.Skin.Margin.Right, Global.Skin.HintColor, Global.Skin);
			DrawButtons(e.Graphics);
			base.OnPaint(e);
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			PlaceGui();
			// The contact list's saved scroll position holds only once the list has its size.
			Userlist.UserlistPluginControl list = m_gui.m_activeGui as Userlist.UserlistPluginControl;
			if (list != null)
			{
				list.m_top = m_storage.GetInt(Userlist.UserlistPluginControl.C_LAST_TOP);
				list.Invalidate();
			}
		}

		/// <summary>
		/// A user close ends the program, unlike the other skinned windows.
		/// </summary>
		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			if (m_closing)
				return;
			m_skipClose = false;
			m_closing = true;
			SaveSettings();
			foreach (IPluginProtocol p in m_protocols.Values)
			{
				try
				{
					p.Disconnect();
				}
				catch (Exception ex)
				{
					Debug.WriteLine(ex.Message, "disconnect " + p.GetName());
				}
			}
			base.OnFormClosing(e);
			Application.Exit();
		}

		/// <summary>
		/// The window's place and size; it may run after the window is gone.
		/// </summary>
		public void SaveSettings()
		{
			if (IsDisposed || (!Visible && !m_closing))
				return;
			m_storage.SetValue(Consts.LAST_X, Left);
			m_storage.SetValue(Consts.LAST_Y, Top);
			m_storage.SetValue(Consts.LAST_WIDTH, Width);
			m_storage.SetValue(Consts.LAST_HEIGHT, Height);
		}
		#endregion

		#region Status
		private void BuildStatusMenu()
		{
			foreach (Status s in new Status[] { Status.Online, Status.Away, Status.Invisible, Status.Offline })
			{
				Status status = s;
				m_statusMenu.Items.Add(Tools.GetLocalString(s.ToString().ToLower()), null, delegate { SetStatus(status); });
			}
			m_statusMenu.Items.Add("-");
			m_statusMenu.Items.Add(Tools.GetLocalString("description"), null, delegate
			{
				using (InputForm f = new InputForm(Tools.GetLocalString("description"), false))
					if (f.ShowDialog(this) == DialogResult.OK)
						SetDescription(f.EnteredText);
			});
			m_statusMenu.Items.Add(Tools.GetLocalString("connect"), null, delegate { ForEachProtocol(delegate(IPluginProtocol p) { p.Connect(); }); });
			m_statusMenu.Items.Add(Tools.GetLocalString("disconnect"), null, delegate { ForEachProtocol(delegate(IPluginProtocol p) { p.Disconnect(); }); });
			m_statusMenu.Renderer = MenuRenderer.Instance;
		}

		private void ShowStatusMenu()
		{
			m_statusMenu.Show(this, PointToClient(Cursor.Position));
		}

		private void ForEachProtocol(Action<IPluginProtocol> pWhat)
		{
			foreach (IPluginProtocol p in m_protocols.Values)
			{
				try
				{
					pWhat(p);
				}
				catch (Exception e)
				{
					Debug.WriteLine(e.Message, p.GetName());
				}
			}
			Invalidate();
		}

		private void SetStatus(Status pStatus)
		{
			m_status = pStatus;
			m_autoAway = false;
			m_storage.SetValue(Tools.C_STATUS, pStatus.ToString());
			ForEachProtocol(delegate(IPluginProtocol p) { p.SetStatus(pStatus); });
		}

		private void SetDescription(string pDesc)
		{
			m_description = pDesc;
			m_storage.SetValue(Consts.LAST_DESC, pDesc);
			ForEachProtocol(delegate(IPluginProtocol p) { p.SetDescription(pDesc); });
		}

		/// <summary>
		/// Away after five idle minutes when main.auto_away is on, back when the user returns.
		/// </summary>
		private void CheckIdle()
		{
			if (!m_storage.GetBool(Tools.C_AUTOAWAY))
				return;
			bool idle = Global.GetIdleTime() > 5 * 60 * 1000;
			if (idle && m_status == Status.Online)
			{
				SetStatus(Status.Away);
				m_autoAway = true;
			}
			else if (!idle && m_autoAway)
				SetStatus(Status.Online);
		}
		#endregion
	}
}
