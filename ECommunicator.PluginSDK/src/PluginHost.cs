using System;

namespace ECommunicator.PluginSDK
{
	/// <summary>
	/// What a plugin works against. The main window creates it and fills every member.
	/// </summary>
	public class PluginHost
	{
		private readonly AddItemHandler m_registerItem;

		public PluginHost(AddItemHandler pRegisterItem)
		{
			m_registerItem = pRegisterItem;
		}

		public Storage Storage;
		public readonly MultiChatBox MultiChatBox = new MultiChatBox();

		public ContactChangeHandler ContactChange;
		public ChatMessageHandler AddChatMessage;
		public ContactHandler AddContact;
		public ContactHandler RemoveContact;
		public ContactNameChangeHandler ContactChangeName;
		public ContactGroupChangeHandler ContactChangeGroupName;
		public MyStatusChangeHandler MyStatusChange;
		public ProtocolHandler RegisterProtocol;
		public ProtocolHandler RegisterHiddenProtocol;
		public AddGroupHandler RegisterGroup;
		public RemoveItemHandler UnregisterItem;
		public StringVoidHandler RegisterFixedContact;
		public ContactListHandler GetContactList;
		public Contact_StringStringHandler FindContact;
		public ProtocolReturner GetProtocol;
		public ProtocolListReturner GetProtocols;
		public SkinHandler GetSkin;
		public AvatarHandler GetAvatar;
		public Bool_StringStringHandler IsIgnored;
		public OpenChatWindowHandler OpenChatWindow;
		public ContactBitmapHandler ShowBitmapFromContact;
		public AddTransferHandler AddTransfer;
		/// <summary>
		/// A game packet from a contact, handed to the program's game windows.
		/// </summary>
		public GameHandler HandleGame;
		public InvokeDelegate2 Invoke;
		public InvokeDelegate BeginInvoke;

		/// <summary>
		/// Raised by the host after the contact list changed.
		/// </summary>
		public ContactHandler OnContactAdd;
		public ContactHandler OnContactRemove;
		public ContactChangeHandler OnContactChange;

		public void RegisterItem(BitmapReturner pIcon, IconMenuHandler pClick, Type pGui, string pName, string pParent, object pTag)
		{
			m_registerItem(pIcon, pClick, pGui, pName, pParent, pTag);
		}

		/// <summary>
		/// The icon is a path in the current skin, asked again on each draw.
		/// </summary>
		public void RegisterItem(string pSkinIcon, IconMenuHandler pClick, Type pGui, string pName, string pParent, object pTag)
		{
			RegisterItem(delegate { return GetSkin().GetBitmap(pSkinIcon); }, pClick, pGui, pName, pParent, pTag);
		}
	}

	/// <summary>
	/// The conference windows: RequestWindow gives the id that the other calls take.
	/// </summary>
	public class MultiChatBox
	{
		public Int_StringStringContactListHandler RequestWindow;
		public Bool_IntHandler OpenWindow;
		public IntStringHandler AddUser;
		public IntStringHandler DelUser;
		public IntStringStringHandler AddMessage;
	}
}
