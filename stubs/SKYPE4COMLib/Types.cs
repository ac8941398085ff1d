// Stand-in for SKYPE4COMLib, written for this project: the types of the Skype desktop client's
// COM API that the Skype plugin uses. The client itself is in Skype.cs.
using System;
using System.Collections.Generic;

namespace SKYPE4COMLib
{
	public enum TAttachmentStatus { apiAttachAvailable, apiAttachSuccess, apiAttachNotAvailable }
	public enum TConnectionStatus { conOffline, conOnline }
	public enum TUserStatus { cusUnknown, cusOffline, cusOnline, cusAway, cusNotAvailable, cusDoNotDisturb, cusInvisible, cusLoggedOut, cusSkypeMe }
	public enum TOnlineStatus { olsUnknown, olsOffline, olsOnline, olsAway, olsNotAvailable, olsDoNotDisturb, olsSkypeOut, olsSkypeMe }
	public enum TBuddyStatus { budNeverBeenFriend, budDeletedFriend, budPendingAuthorization, budFriend }
	public enum TUserSex { usexUnknown, usexMale, usexFemale }
	public enum TChatType { chtDialog, chtMultiChat }
	public enum TChatMyStatus { cmsSubscribed, cmsUnsubscribed }
	public enum TChatStatus { chsUnsubscribed, chsMultiSubscribed }
	public enum TChatMessageStatus { cmsReceived }
	public enum TChatMemberRole { }
	/// <summary>
	/// Ringing and in progress are the active states.
	/// </summary>
	public enum TCallStatus { clsRinging, clsInProgress, clsFailed, clsFinished }
	public enum TCallType { cltIncomingPSTN, cltIncomingP2P, cltOutgoingP2P }
	public enum TCallFailureReason { cfrUserIsOffline, cfrBlockedByRecipient, cfrNotAuthorizedByRecipient, cfrRecipientNotFriend }
	public enum TFileTransferStatus { }

	/// <summary>
	/// A Skype user as this client knows it. Profile fields the network does not keep are empty.
	/// </summary>
	public class User
	{
		internal Skype m_skype;
		public string Handle { get; internal set; }
		public string FullName { get; internal set; }
		public string MoodText { get; internal set; }
		public TOnlineStatus OnlineStatus { get; internal set; }
		/// <summary>
		/// The name the user of this client gave the contact; none is given here.
		/// </summary>
		public string DisplayName { get { return ""; } }
		public string Country { get { return ""; } }
		public string Province { get { return ""; } }
		public string City { get { return ""; } }
		public string Language { get { return ""; } }
		public TUserSex Sex { get { return TUserSex.usexUnknown; } }
		public DateTime Birthday { get { return DateTime.MinValue; } }

		/// <summary>
		/// Setting budPendingAuthorization asks the network to add the user to the friends.
		/// </summary>
		public TBuddyStatus BuddyStatus
		{
			get { return m_skype.m_friends.Contains(this) ? TBuddyStatus.budFriend : TBuddyStatus.budNeverBeenFriend; }
			set
			{
				if (value == TBuddyStatus.budPendingAuthorization)
					m_skype.Send("add", Handle);
			}
		}
	}

	public class UserCollection : List<User>
	{
	}

	public class UserCollectionClass : UserCollection
	{
	}

	public class Chat
	{
		internal Skype m_skype;
		public string Name { get; internal set; }
		public TChatType Type { get; internal set; }
		public TChatMyStatus MyStatus { get; internal set; }
		public UserCollection Members { get; internal set; }

		public TChatStatus Status
		{
			get { return Type == TChatType.chtMultiChat && MyStatus == TChatMyStatus.cmsSubscribed ? TChatStatus.chsMultiSubscribed : TChatStatus.chsUnsubscribed; }
		}

		public void SendMessage(string pMessage)
		{
			m_skype.Send("chatmsg", Name, pMessage);
		}

		public void Leave()
		{
			MyStatus = TChatMyStatus.cmsUnsubscribed;
			m_skype.Send("leave", Name);
		}
	}

	public interface IChatMember
	{
		Chat Chat { get; }
		string Handle { get; }
	}

	public class ChatMessage
	{
		public Chat Chat { get; internal set; }
		public string FromHandle { get; internal set; }
		public string Body { get; internal set; }
		public DateTime Timestamp { get; internal set; }

		public string ChatName
		{
			get { return Chat.Name; }
		}
	}

	public class Call
	{
		internal Skype m_skype;
		internal TCallStatus m_status;
		internal TCallFailureReason m_failure;
		public int Id { get; internal set; }
		public TCallType Type { get; internal set; }
		public string PartnerHandle { get; internal set; }
		public string PartnerDisplayName { get; internal set; }

		public void Answer()
		{
			m_skype.Send("answer", Id.ToString());
		}

		public void Finish()
		{
			m_skype.Send("finish", Id.ToString());
		}
	}

	/// <summary>
	/// The profile of the user logged in to this client.
	/// </summary>
	public class Profile
	{
		internal Skype m_skype;

		public string MoodText
		{
			get { return m_skype.CurrentUser.MoodText; }
			set
			{
				m_skype.CurrentUser.MoodText = value;
				m_skype.Send("mood", value);
			}
		}
	}

	public class Application
	{
	}

	public class ApplicationStreamCollection
	{
	}

	public interface IFileTransfer
	{
	}
}
