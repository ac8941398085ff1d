// A stand-in for csammisrun.OscarLib, written for this project (see Session.cs): the buddy list,
// presence, messages, chat rooms and the data the events carry.
using System;
using System.Collections.Generic;
using System.IO;

namespace csammisrun.OscarLib
{
	public delegate void UserStatusReceivedHandler(object sender, UserInfo userinfo);
	public delegate void UserInfoReceivedHandler(object sender, UserInfoResponse info);
	public delegate void UserOfflineHandler(object sender, UserInfo userinfo);
	public delegate void TypingNotificationEventHandler(object sender, TypingNotificationEventArgs e);
	public delegate void MessageReceivedHandler(object sender, MessageReceivedEventArgs e);
	public delegate void ChatRoomJoinedHandler(object sender, ChatRoom newroom);
	public delegate void ChatRoomChangedHandler(object sender, ChatRoomChangedEventArgs e);

	public enum LoginErrorCode
	{
		Unknown, AccountDeleted, AccountExpired, AccountInvalid, AccountSuspended, AccountUnder13, BadAuthorizationInfo,
		IncorrectScreenname, InvalidScreenname, LimitExceeded, ServiceOffline, ServiceUnavailable, TooManyUsersSameIP,
		WarnLevelTooHigh, WrongPassword
	}
	public enum ServerErrorCode { MessageTooLarge }
	[Flags]
	public enum Capabilities { None = 0, SendFile = 1, HasIcon = 2, UTF8 = 4 }
	public enum BasicUserInfoRequest { SendIfOffline }
	public enum TypingNotification { None, TextTyped, TypingFinished }
	public enum MessageFlags { None }
	/// <summary>
	/// The server reports an away user as Free_ICQ, the class the plugin reads as away.
	/// </summary>
	public enum UserClass { AOL_Internet, Free_ICQ }

	/// <summary>
	/// Names one transfer, direct IM session or chat invitation; equal when the text is.
	/// </summary>
	public class Cookie
	{
		private static readonly Random s_random = new Random();
		private readonly string m_value;

		internal Cookie(string pValue)
		{
			m_value = pValue;
		}

		internal static Cookie New()
		{
			lock (s_random)
				return new Cookie(s_random.Next().ToString("x8") + s_random.Next().ToString("x8"));
		}

		public override bool Equals(object obj)
		{
			Cookie c = obj as Cookie;
			return c != null && c.m_value == m_value;
		}

		public override int GetHashCode()
		{
			return m_value.GetHashCode();
		}

		public override string ToString()
		{
			return m_value;
		}
	}

	public class UserInfo
	{
		public string ScreenName;
		public string AvailableMessage;
		public UserClass Class;
	}

	public class UserInfoResponse
	{
		public UserInfo Info;
	}

	public class SSIGroup
	{
		public string Name;
		public ushort ID;
	}

	public class SSIBuddy
	{
		public string Name;
		public string DisplayName;
		public ushort GroupID;
	}

	public class IM
	{
		public string ScreenName;
		public string Message;
	}

	public class MessageReceivedEventArgs : EventArgs
	{
		public IM Message;
	}

	public class TypingNotificationEventArgs : EventArgs
	{
		public TypingNotification Notification;
	}

	public class ChatRoomChangedEventArgs : EventArgs
	{
		public UserInfo User;
	}

	public class Attachment
	{
		public Stream Data;
	}

	public class DirectIM
	{
		public string ScreenName;
		public string Message;
		public readonly List<Attachment> Attachments = new List<Attachment>();
	}

	/// <summary>
	/// The session's copy of its server-side buddy list; group 0 is the master group.
	/// </summary>
	public class SSIManager
	{
		private readonly List<SSIGroup> m_groups = new List<SSIGroup>();
		private readonly List<SSIBuddy> m_buddies = new List<SSIBuddy>();

		public SSIManager(Session pSession)
		{
		}

		public SSIGroup MasterGroup
		{
			get { lock (m_groups) return m_groups.Find(g => g.ID == 0); }
		}

		public List<SSIGroup> GetSSIGroupList()
		{
			lock (m_groups)
				return new List<SSIGroup>(m_groups);
		}

		public SSIGroup GetGroupByName(string pName)
		{
			lock (m_groups)
				return m_groups.Find(g => g.Name == pName);
		}

		internal SSIGroup Put(SSIGroup pGroup)
		{
			lock (m_groups)
			{
				m_groups.RemoveAll(g => g.ID == pGroup.ID);
				m_groups.Add(pGroup);
			}
			return pGroup;
		}

		internal SSIBuddy Put(SSIBuddy pBuddy)
		{
			lock (m_buddies)
			{
				m_buddies.RemoveAll(b => b.Name == pBuddy.Name);
				m_buddies.Add(pBuddy);
			}
			return pBuddy;
		}
	}

	public class StatusManager
	{
		private readonly Session m_session;

		internal StatusManager(Session pSession)
		{
			m_session = pSession;
		}

		public event UserStatusReceivedHandler UserStatusReceived;
		public event UserInfoReceivedHandler UserInfoReceived;
		public event UserOfflineHandler UserOffline;

		/// <summary>
		/// Away with this message; SendStatusReport sends it.
		/// </summary>
		public void SetAwayMessage(string pMessage)
		{
			m_session.SetAwayMessage(pMessage);
		}

		internal void OnStatus(UserInfo pInfo)
		{
			if (UserStatusReceived != null)
				UserStatusReceived(this, pInfo);
		}

		internal void OnInfo(UserInfoResponse pInfo)
		{
			if (UserInfoReceived != null)
				UserInfoReceived(this, pInfo);
		}

		internal void OnOffline(UserInfo pInfo)
		{
			if (UserOffline != null)
				UserOffline(this, pInfo);
		}
	}

	public class MessageManager
	{
		private readonly Session m_session;

		internal MessageManager(Session pSession)
		{
			m_session = pSession;
		}

		/// <summary>
		/// This stub never raises TypingNotification, where OscarLib raises it when a buddy's
		/// typing notification arrives.
		/// </summary>
		public event TypingNotificationEventHandler TypingNotification;
		public event MessageReceivedHandler MessageReceived;

		public void SendMessage(string pScreenName, string pMessage)
		{
			m_session.Send("MSG", pScreenName, pMessage);
		}

		/// <summary>
		/// The first invitation to a room creates it, and the server invites the inviter too.
		/// </summary>
		public void InviteToChatRoom(ChatRoom pRoom, string pScreenName, string pMessage)
		{
			m_session.Send("INVITE", pRoom.FullName, pScreenName, pMessage);
		}

		internal void OnMessage(MessageReceivedEventArgs e)
		{
			if (MessageReceived != null)
				MessageReceived(this, e);
		}
	}

	public class ChatRoomManager
	{
		private readonly Session m_session;

		internal ChatRoomManager(Session pSession)
		{
			m_session = pSession;
		}

		public event ChatRoomJoinedHandler ChatRoomJoined;

		public void JoinChatRoom(Cookie pKey)
		{
			m_session.Join(pKey);
		}

		public void DeclineChatInvitation(Cookie pKey)
		{
			m_session.Decline(pKey);
		}

		internal void OnJoined(ChatRoom pRoom)
		{
			if (ChatRoomJoined != null)
				ChatRoomJoined(this, pRoom);
		}
	}

	/// <summary>
	/// A room this session has joined; its events have the room as sender.
	/// </summary>
	public class ChatRoom
	{
		internal Session m_session;

		public ChatRoom(string pName)
		{
			FullName = pName;
		}

		public string FullName { get; private set; }

		public event MessageReceivedHandler MessageReceived;
		public event ChatRoomChangedHandler UserJoined;
		public event ChatRoomChangedHandler UserLeft;

		public void SendMessage(string pMessage)
		{
			if (m_session != null)
				m_session.Send("ROOMMSG", FullName, pMessage);
		}

		public void LeaveRoom()
		{
			if (m_session != null)
				m_session.Leave(this);
		}

		internal void On(string[] f)
		{
			ChatRoomChangedEventArgs e = new ChatRoomChangedEventArgs { User = new UserInfo { ScreenName = f[2] } };
			if (f[0] == "ROOMUSER" && UserJoined != null)
				UserJoined(this, e);
			else if (f[0] == "ROOMLEFT" && UserLeft != null)
				UserLeft(this, e);
			else if (f[0] == "ROOMMSG" && MessageReceived != null)
				MessageReceived(this, new MessageReceivedEventArgs { Message = new IM { ScreenName = f[2], Message = f[3] } });
		}
	}
}
