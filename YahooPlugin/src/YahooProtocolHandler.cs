using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace YahooPlugin {

	/// <summary>
	/// Represents a class that holds the protocol behavior of the yahoo plugin
	/// Also
	/// Fires events for all the incoming data provided by the core and raises
	/// necessary events.
	/// </summary>
	public class YahooProtocolHandler 
	{
        [DllImport("auth.dll")]
		public static extern void MakeCosTam(int argc,
		  [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr, SizeParamIndex = 0)]
			string[] argv,
			[MarshalAs(UnmanagedType.LPStr)]
			StringBuilder out1 ,
			[MarshalAs(UnmanagedType.LPStr)]
			StringBuilder out2);
		#region events definitions
		public delegate void LoginErrorDelegate(Enums.YahooLoginErrorStatus errorStatus);
		/// <summary>
		/// Called when an error during login occurs
		/// </summary>
		public event LoginErrorDelegate LoginError;

		/// <summary>
		/// Called when a message is recieved from a contact
		/// who - uid
		/// message - message
		/// </summary>
		public delegate void MessageDelegate(string who, string message, string timestamp);	
		/// <summary>
		/// Called when a typing notification is recieved
		/// who - uid
		/// typing - true if is typing false if not
		/// </summary>
		public delegate void TypingNotificationDelegate(string who, bool typing);
		public event TypingNotificationDelegate TypingNotification;
		public event MessageDelegate MessageRecieved;
		public delegate void BuzzDelegate(string who);
		public event BuzzDelegate Buzz;
		public delegate void ConferenceInvitationDelegate(string[] users, string room, string inviter, string message);
		public event ConferenceInvitationDelegate ConferenceInvitation;
		public delegate void ConferenceLogonLogoffDelegate(string room, string who);
		public event ConferenceLogonLogoffDelegate ConferenceLogon;
		public event ConferenceLogonLogoffDelegate ConferenceLogoff;
		public delegate void ConferenceDeclineDelegate(string room,string who, string message);
		public event ConferenceDeclineDelegate ConferenceInvitationDeclined;
		public event ConferenceDeclineDelegate ConferenceMessageRecieved;
		public event BuzzDelegate ContactLoggedOff;
		public delegate void StatusChangedDelegate(string who, Enums.Status status, string message);
		public event StatusChangedDelegate StatusChanged;
		public delegate void AuthorizationRequestDelegate(string who, string message, ContactInfo info);
		public event AuthorizationRequestDelegate AuthorizationRequest;
		public delegate void ContactListDelegate(List<List<DataField>>[] users, string[] groupNames);
		public event ContactListDelegate ContactListRetrieved;
		public delegate void IgnoreAndBuddyListDelegate(List<DataField> list );
		public event IgnoreAndBuddyListDelegate IgnoreListRetrieved;
		public event StatusChangedDelegate BuddyUpdateRetrieved; 
		public delegate void SuccesFailureDelegate(string who);
		public event SuccesFailureDelegate Disconnected;
		public event SuccesFailureDelegate SendingFailed;
		public event SuccesFailureDelegate Connected;
		public event ConferenceLogonLogoffDelegate FileTranferProposition;
		public delegate void FileTransferDetailsDelegate(string who, string[] info);
		public event FileTransferDetailsDelegate FileTransferDetailsRecieved;
		public delegate void PersonalInfoDelegate(string[] data);
		public event PersonalInfoDelegate PersonalInfoRetrieved;
		public delegate void ResultDelegate(Enums.Result result, string who);
		public event ResultDelegate AuthorizationResult;
		public event ResultDelegate UserAddResult;
		public event ResultDelegate UserIgnoreResult;
		public event ResultDelegate UserUnignoreResult;
		public event ResultDelegate UserDelResult;
		public event BuzzDelegate ContactInforRequest;
		public delegate void ContactInfoDelegate(ContactInfo contactInfo, string who);
		public event ContactInfoDelegate ContactInfoRecieved;
		public event MessageDelegate NewMail;
		public event BuzzDelegate UnreadMail;
		#endregion

		#region public
		public string user = "";
		#endregion
		#region private

		/// <summary>
		/// The pass of the user
		/// </summary>
		private string pass = "";
		/// <summary>
		/// Current socket for communicating 
		/// </summary>
		Socket socket;

		/// <summary>
		/// Session id of current socket
		/// </summary>
		byte[] sessionID = new byte[4];
		/// <summary>
		/// A reading thread
		/// </summary>
		private Thread read_thread;
		#endregion 
		#region public methods
		/// <summary>
		/// Sends a message to a contact
		/// </summary>
		/// <param name="who">Uid of contact</param>
		/// <param name="message">Message to send</param>
		public void SendMessage(string who, string message)
		{
			YahooPacket p = new YahooPacket(Enums.ServiceType.Message, Enums.Status.Offline, sessionID);
			p.AddPayload("1", user);
			p.AddPayload("5", who);
			p.AddPayload("14", message);
			p.AddPayload("97", "1");
			p.AddPayload("63", ";0");
			p.AddPayload("64", "0");
			p.AddPayload("206", "0");
			SendPacket(p);
		}

		/// <summary>
		/// Sends a ping request
		/// </summary>
		public void SendPing()
		{
			YahooPacket p = new YahooPacket(Enums.ServiceType.Ping, Enums.Status.Available, sessionID);
			SendPacket(p);
		}

		/// <summary>
		/// Sends a noargs <ding> with type 1. aka buzz
		/// </summary>
		/// <param name="who">Uid of the contact</param>
		public void SendBuzz(string who)
		{
            YahooPacket p = new YahooPacket(Enums.ServiceType.Message, Enums.Status.Offline, sessionID);
			p.AddPayload("1", user);
			p.AddPayload("5", who);
			p.AddPayload("14", "<ding>");
			p.AddPayload("97", "1");
			p.AddPayload("63", ";0");
			p.AddPayload("64", "0");
			p.AddPayload("206", "0");
			SendPacket(p);
		}

		/// <summary>
		/// Sends a typing notificaiton
		/// </summary>
		/// <param name="who">uid of the contact</param>
		/// <param name="typing">True if typing</param>
		public void SendTypingNotify(string who, bool typing)
		{
			YahooPacket p = new YahooPacket(Enums.ServiceType.Notify, Enums.Status.Notify, sessionID);
			p.AddPayload("1", user);
			p.AddPayload("5", who);
			p.AddPayload("14", "");
			if (typing)
				p.AddPayload("13", "1");
			else
				p.AddPayload("13", "0");
			p.AddPayload("49", "TYPING");
			SendPacket(p);
		}

		/// <summary>
		/// Sends a request for joining a conference room
		/// </summary>
		/// <param name="room">Room that to be joined.</param>
		/// <param name="users">Users that should be available in the conference </param>
		public void SendJoinConference(string room, string users) {
			YahooPacket p = new YahooPacket(Enums.ServiceType.ConfLogon, Enums.Status.Available, sessionID);
			p.AddPayload("1", user);
			p.AddPayload("57", room);
			p.AddPayload("3", users);
			SendPacket(p);
		}

		/// <summary>
		/// Send logoff to server, for gentle exit
		/// </summary>
		public void SendLogoff()
		{
			YahooPacket p = new YahooPacket(Enums.ServiceType.Logoff, Enums.Status.Available, sessionID);
			p.AddPayload("0", user);
			SendPacket(p);
		}

		/// <summary>
		/// Leaves a conference room
		/// </summary>
		/// <param name="room">The room</param>
		/// <param name="users">Users present in the conference</param>
		public void SendConferenceLogoff(string room, string[] users)
		{
			YahooPacket p = new YahooPacket(Enums.ServiceType.ConfLogoff, Enums.Status.Available, sessionID);
			p.AddPayload("1", user);
			p.AddPayload("57", room);
			foreach(string who in users)
				p.AddPayload("3", who);
			SendPacket(p);
		}

		/// <summary>
		/// Sends a reject message for conference invitation
		/// </summary>
		/// <param name="room">The room we were invited in</param>
		/// <param name="users">Users that were also invited</param>
		/// <param name="message">Reject mesage</param>
		public void SendRejectConferenceInvitation(string room, string[] users, string message)
		{
			YahooPacket p = new YahooPacket(Enums.ServiceType.ConfDecline, Enums.Status.Available, sessionID);
			p.AddPayload("1", user);
			p.AddPayload("57", room);
			foreach(string who in users)
				p.AddPayload("3", who);
			p.AddPayload("14", message);
			p.AddPayload("97", "1");
			SendPacket(p);
		}

		/// <summary>
		/// Sends a message to a conference
		/// </summary>
		/// <param name="users">Users which are currently present in conference</param>
		/// <param name="room">Room in which we want to send a message</param>
		/// <param name="message">Message to send</param>
		public void SendConferenceMessage(string[] users, string room, string message) {
			YahooPacket p = new YahooPacket(Enums.ServiceType.Confmsg, Enums.Status.Available, sessionID);
			p.AddPayload("1", user);
			p.AddPayload("57", room);
			foreach(string who in users)
				p.AddPayload("53", who);
			p.AddPayload("14", message);
			p.AddPayload("97", "1"); 
			SendPacket(p);
		}

		/// <summary>
		/// Sends a conference invitation 
		/// </summary>
		/// <param name="users">Users to be invited in the conference</param>
		/// <param name="message">A message attached to invitation</param>
		/// <returns></returns>
		public string SendConferenceInvitation(string[] users, string message) {
			YahooPacket p = new YahooPacket(Enums.ServiceType.ConfInvite, Enums.Status.Available, sessionID);
			TimeSpan t = DateTime.Now - new DateTime(1970,1,1,0,0,0,0);
			string room = user + "-" +  Convert.ToString((long)t.TotalSeconds);
			p.AddPayload("1", user);
			p.AddPayload("50", user);
			p.AddPayload("57", room);
			p.AddPayload("58", message);
			p.AddPayload("97", "0");
			foreach(string who in users)
				p.AddPayload("52", who);
			p.AddPayload("13", "0");
			SendPacket(p);
			return room;
		}

		/// <summary>
		/// Sends a status message to a server 
		/// The user will appear as other users with a status to the server (offline or invisible will dissapear)
		/// </summary>
		/// <param name="newStatus">New status of the user</param>
		/// <param name="description">Description (additional message for states as AWAY or IDLE)</param>
		public void SendChangeStatus(Enums.Status newStatus, string description) {
			YahooPacket p = new YahooPacket(Enums.ServiceType.StatusChanged, Enums.Status.Available, sessionID);
			p.AddPayload("10", Convert.ToString((Int16)newStatus));
			p.AddPayload("19", description);
			p.AddPayload("97", "1");
			SendPacket(p);
		}

		/// <summary>
		/// Sets the personal info that are visible (or not) to a buddy
		/// </summary>
		/// <param name="contactInfo">Info that we want to set as visible</param>
		/// <param name="who">Buddy</param>
		public void SendMyInfo(ContactInfo contactInfo, string who) {
			YahooPacket p = new YahooPacket(Enums.ServiceType.ContactDetails, Enums.Status.Available, sessionID);
			p.AddPayload("1", user);
			p.AddPayload("13", "1");
			p.AddPayload("302", "5");
			p.AddPayload("5", who);
			p.AddPayload("303", "5");
			StringBuilder sb = new StringBuilder();
			sb.Append("<contact>..");
            foreach(string s in contactInfo.fields)
				if (s != ""){
					sb.Append(s);
					sb.Append("..");
				}
			sb.Append("</contact>");
			p.AddPayload("280", sb.ToString());
			SendPacket(p);
		}

		/// <summary>
		/// Set as invisible or visible to everyone
		/// </summary>
		/// <param name="visible">True if visible</param>
		public void SendInvisibleToEveryone(bool visible) {
			YahooPacket p = new YahooPacket(Enums.ServiceType.VisibilityToEveryone, Enums.Status.Available, sessionID);
			p.AddPayload("1", user);
			p.AddPayload("31", "3");
			p.AddPayload("13", "1");
			SendPacket(p);
		}

		/// <summary>
		/// Set contacts of list as visible to us or not.
		/// </summary>
		/// <param name="who">Buddy that we want visible</param>
		/// <param name="visible">True if visible</param>
		public void SendChangeMyVisibilityToUser(string[] who, bool visible) {
			YahooPacket p = new YahooPacket(Enums.ServiceType.VisibilityToUser, Enums.Status.Available, sessionID);
			p.AddPayload("1", user);
			if (visible)
				p.AddPayload("31", "2");
			else
				p.AddPayload("31", "1");
			p.AddPayload("13", "1");
			p.AddPayload("302", "319");
			p.AddPayload("300", "319");
			foreach(string s in who){
				p.AddPayload("7", s);
				p.AddPayload("301", "319");
				p.AddPayload("303", "319");
			}
				SendPacket(p);
		}

		/// <summary>
		/// Ignores/Unignores a contact ( you could not see / send messages to ignored)
		/// </summary>
		/// <param name="who">The contact tha is now or not ignored</param>
		/// <param name="ignore">True if is ignored</param>
		public void SendControlIgnoreContact(string who, bool ignore) {
			YahooPacket p = new YahooPacket(Enums.ServiceType.IgnoreContact, Enums.Status.Available, sessionID);
			p.AddPayload("1", user);
			if (ignore)
				p.AddPayload("13", "1");
			else
				p.AddPayload("13", "2");
			p.AddPayload("302", "319");
			p.AddPayload("300", "319");
			p.AddPayload("7", who);
			p.AddPayload("301", "319");
			p.AddPayload("303", "319");
			SendPacket(p);
		}

		/// <summary>
		/// Renames a group in our contact list
		/// </summary>
		/// <param name="oldName">The group that is going to be renamed </param>
		/// <param name="newName">The new name of the group</param>
		public void SendRenameGroup(string oldName, string newName) {
			YahooPacket p = new YahooPacket(Enums.ServiceType.Groupname, Enums.Status.Available, sessionID);
			p.AddPayload("1", user);
			p.AddPayload("65", oldName);
			p.AddPayload("67", newName);
			SendPacket(p);
		}

		/// <summary>
		/// Reject a request for adding contact to our contact list
		/// </summary>
		/// <param name="who">Who is the contact</param>
		/// <param name="message">Message for rejection</param>
		public void SendRejectAnswer(string who, string message) {
			YahooPacket p = new YahooPacket(Enums.ServiceType.RejectContact, Enums.Status.Available, sessionID);
			p.AddPayload("1", user);
			p.AddPayload("7", who);
			if (message != "")
				p.AddPayload("14", message );
			SendPacket(p);
		}


		/// <summary>
		/// Adds a buddy to another group and sends an authorization request
		/// </summary>
		/// <param name="who">Buddyname</param>
		/// <param name="group">Group To add the buddy to</param>
		/// <param name="message">Authorization request</param>
		/// <param name="name">Name of buddy</param>
		/// <param name="surname">Surname of buddy</param>
		public void SendAddBuddy(string who, string group, string message, string name, string surname)
		{
			YahooPacket p = new YahooPacket(Enums.ServiceType.AddBuddy, Enums.Status.Available, sessionID);
			p.AddPayload ("14", message);
			p.AddPayload("65", group );
			p.AddPayload("97", "1");
			p.AddPayload("216", name);
			p.AddPayload("254", surname);
			p.AddPayload("1", user);
			p.AddPayload("302", "319");
			p.AddPayload("300", "319");
			p.AddPayload("7", who);
			p.AddPayload("334", "0");
			p.AddPayload("301", "319");
			p.AddPayload("303", "319");
			SendPacket(p);
		}

		/// <summary>
		/// Removes a buddy from a group
      ///</summary>
     /// <param name="who">Buddyname</param>
      ///<param name="group">Group to remove buddy from</param>
		public void SendRemoveBuddy(string who, string group)
		{
			YahooPacket p = new YahooPacket(Enums.ServiceType.RemBuddy, Enums.Status.Available, sessionID);
			p.AddPayload ("1", user);
			p.AddPayload("7", who);
			p.AddPayload("65", group);
			SendPacket(p);
		}

		/// <summary>
		/// Answers a request for adding a contact, positively or negatively
		/// </summary>
		/// <param name="who">Contact that asked</param>
		/// <param name="accept">True if accepted</param>
		/// <param name="message">Rejection message</param>
		public void SendAuth(string who, bool accept, string message)
		{
			YahooPacket p = new YahooPacket(Enums.ServiceType.UserAuthorizationRequest, Enums.Status.Available, sessionID);
			p.AddPayload("1", user);
			p.AddPayload("5", who);
			if (accept)
			{
				p.AddPayload("13", "1");
			}
			else
			{
				p.AddPayload("13", "2");
				if (message != "")
					p.AddPayload("14", message);
			}
			SendPacket(p);
		}


		/// <summary>
		/// Sends a file transfer response for obtaining ft from contact
		/// </summary>
		/// <param name="who">Contact sending the file</param>
		/// <param name="key">Transfer key</param>
		/// <param name="keylong">Long transfer key</param>
		/// <param name="filename">Name of the file</param>
		public void SendSecondFileTransferResponse(string who, string key, string keylong, string filename) {
			YahooPacket p = new YahooPacket(Enums.ServiceType.FileTransferDetailsResponse, Enums.Status.Available, sessionID);
			p.AddPayload("1", user);
			p.AddPayload("5", who);
			p.AddPayload("241", "0");
			p.AddPayload("265", key);
			p.AddPayload("27", filename);
			p.AddPayload("32", "1");
			p.AddPayload("249", "3");
			p.AddPayload("251", keylong);
			SendPacket(p);
		}
 
		public void SendPeerToPeer(string who) {
			YahooPacket p = new YahooPacket(Enums.ServiceType.Peertopeer, Enums.Status.Available, sessionID);
			p.AddPayload("4", user);
			p.AddPayload("5", who);
			p.AddPayload("241", "0");
			p.AddPayload("13", "2");
			p.AddPayload("49", "PEERTOPEER");
			p.AddPayload("12", "NDk4MjQ3ODcy");
			p.AddPayload("61", "0");
			SendPacket(p);
		}

		/// <summary>
		/// Sends a response for file transfer
		/// </summary>
		/// <param name="who"></param>
		public void SendFirstFileTransferResponse(string who, string key) {
			YahooPacket p = new YahooPacket(Enums.ServiceType.FileTransferProposition, Enums.Status.Available, sessionID);
			p.AddPayload("1", user);
			p.AddPayload("5", who);
			p.AddPayload("241", "0");
			p.AddPayload("265", key);
			p.AddPayload("222", "4");
			SendPacket(p);
		}
		
		/// <summary>
		/// Sends a packet to a server
		/// </summary>
		/// <param name="p">Packet that we wish to send</param>
		private void SendPacket(YahooPacket p)
		{
			try
			{
				int res = socket.Send(p.GetBytes());
				if (res == 0)
					FireEvent<string>(SendingFailed, user);
				
			}
			catch (Exception)
			{
				if (socket != null && socket.Connected)
					socket.Close();
				if(read_thread != null)
					read_thread.Abort();
				FireEvent<string>(Disconnected, user);
			}
		}
		
		/// <summary>
		/// Begins a connection to server ( if the connection is already open closes it and reconnects to server.
		/// </summary>
		/// <param name="_user">Username for account</param>
		/// <param name="_pass">Password for account</param>
		public void BeginConnection(string _user, string _pass)
		{
			if (socket != null)
			{
				if (socket.Connected)
					socket.Close();
			}
			user = _user;
			pass = _pass;
			Thread plugin_connect_thread = new Thread(Connect);
			if(read_thread != null)
				if(read_thread.IsAlive)
					read_thread.Abort();
			plugin_connect_thread.IsBackground = true;
			plugin_connect_thread.Start();
		}

		/// <summary>
		/// Connects to  a server, runs in a thread after reciving login request from core,
		/// if this fails the logging in will fail automatically
		/// </summary>
		/// <param name="o">nothing</param>
		public void Connect(object o)
		{
			try
			{

				socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				string[] server = ((string)ECommunicator.PluginSDK.Tools.UserAppDataRegistry.GetValue("yahoo.server", "scs.msg.yahoo.com:5050")).Split(':');
				socket.Connect(server[0], int.Parse(server[1]));
				byte[] buffer = new byte[65553];
				if (socket.Connected)
				{
					socket.Send(YahooPacket.CreateVerifyPacket().GetBytes());
					int result = socket.Receive(buffer);
					byte[] recv = new byte[result];
					Buffer.BlockCopy(buffer, 0, recv, 0, result);
					if (YahooPacket.ExtractHeader(buffer).serviceType == Enums.ServiceType.Verify)
					{
						socket.Send(YahooPacket.CreateAuthPacket(user).GetBytes());
						result = socket.Receive(buffer);
						recv = new byte[result];
						Buffer.BlockCopy(buffer, 0, recv, 0, result);
						if (YahooPacket.ExtractHeader(buffer).serviceType == Enums.ServiceType.Auth)
						{
							//do crypto
							YahooPacket response = YahooPacket.PacketFromBytes(recv);
							sessionID = response.header.sessionID;
							StringBuilder first;
							StringBuilder second;
							first = new StringBuilder(1024);
							second = new StringBuilder(1024);
							MakeCosTam(2,
								new string[]{response.payloadData.Find( delegate(DataField s) { return s.Field == "94"; }).Data, pass},
								first, second);

							response = new YahooPacket(Enums.ServiceType.AuthResp, Enums.Status.AuthRespNormal, sessionID);
							response.AddPayload("6", first.ToString());
							response.AddPayload("96", second.ToString());
							response.AddPayload("0", user);
							response.AddPayload("2", "1");
							response.AddPayload("192", "-1");
							response.AddPayload("2", "1");
							response.AddPayload("1", user);
							response.AddPayload("135", "8.1.0.249");
							response.AddPayload("148", "360");

							socket.Send(response.GetBytes());
							
							read_thread = new Thread(ReadFunc);
							read_thread.IsBackground = true;
							read_thread.Start();
						}
						else
						{
							FireEvent(this.LoginError, Enums.YahooLoginErrorStatus.SomethingFuckedUp);
						}
					}
					else
					{
						FireEvent(this.LoginError, Enums.YahooLoginErrorStatus.SomethingFuckedUp);
					}
				}
				else
				{
					FireEvent(this.LoginError, Enums.YahooLoginErrorStatus.ConnectionError);
				}
			
			}
			catch (AccessViolationException)
			{
				FireEvent(this.LoginError, Enums.YahooLoginErrorStatus.HashFunctionFailed);
			}
			catch (Exception)
			{
				FireEvent(this.LoginError, Enums.YahooLoginErrorStatus.SomethingFuckedUp);
			}

		}

		/// <summary>
		/// Thread worker, reads data from socket, constantly polls
		/// and sends ping packet every 20 minutes.
		/// </summary>
		/// <param name="o">nothing</param>
		public void ReadFunc(object o)
		{
			byte[] buffer = new byte[65536];
			try
			{
				
				int recved = 0;
				// The bytes of a packet not yet whole, put before the next read.
				byte[] rest = new byte[0];
				
				DateTime pinger = DateTime.Now;

				while (true)
				{
					//timekeeper for pinger
					if ((DateTime.Now - pinger).Minutes == 20)
					{
						SendPing();
						pinger = DateTime.Now;
					}
					bool read = socket.Poll(1000, SelectMode.SelectRead);
					if (!read)
					{
						Thread.Sleep(500);
						continue;	
					}
					recved = socket.Receive(buffer);
					if (recved <= 0)
					{
						FireEvent<string>(Disconnected, user);
						break;
					}
					byte[] final = new byte[rest.Length + recved];
					Buffer.BlockCopy(rest, 0, final, 0, rest.Length);
					Buffer.BlockCopy(buffer, 0, final, rest.Length, recved);
					int used = 0;
					foreach (YahooPacket p in YahooPacket.ExtractPackets(final))
					{
						used += 20 + p.header.length;
						ProcessMessage(p);
					}
					rest = new byte[final.Length - used];
					Buffer.BlockCopy(final, used, rest, 0, rest.Length);
					buffer = new byte[65536];
				}
			}
			catch (Exception)
			{
				FireEvent<string>(Disconnected, user);
			}
		}

		/// <summary>
		/// Processes an incoming server message
		/// </summary>
		/// <param name="packet">Packet to process</param>
		private void ProcessMessage(YahooPacket packet)
		{
			switch (packet.header.serviceType)
			{
				//nothing to do if invalid or null
				case Enums.ServiceType.Unknown:
					break;
				case Enums.ServiceType.None:
					break;
				case Enums.ServiceType.AddBuddy:
					string statusMsg = packet.GetDataFromField("66");
					switch (statusMsg)
					{
						case "0":
							FireEvent(UserAddResult, Enums.Result.Ok, packet.GetDataFromField("7"));
							break;
						case "1":
							FireEvent(UserAddResult, Enums.Result.NoSuchBuddy, packet.GetDataFromField("7"));
							break;
						case "2":
							FireEvent(UserAddResult, Enums.Result.AlreadyPresent, packet.GetDataFromField("7"));
							break;
					}
					break;
				case Enums.ServiceType.Logon:
					break;
				case Enums.ServiceType.Logoff:
					FireEvent(ContactLoggedOff, packet.GetDataFromField("7"));
					break;
				case Enums.ServiceType.IsAway:
					break;
				case Enums.ServiceType.IsBack:
					break;
				case Enums.ServiceType.Idle:
					break;
				case Enums.ServiceType.Message:
					string who = packet.GetDataFromField("4");
					string msg = packet.GetDataFromField("14");
					if (packet.header.status == Enums.Status.NotInOffice)
					{
						string timestamp = packet.GetDataFromField("15");
						timestamp = GetDate(timestamp);
						FireEvent(MessageRecieved, who, msg, timestamp);
					}
					else if (packet.header.status == Enums.Status.BRB)
					{
						if (msg == "<ding>")
							FireEvent(Buzz, who);
						else
							FireEvent(MessageRecieved, who, msg, "");
					}
					break;
				case Enums.ServiceType.IdAct:
					break;
				case Enums.ServiceType.IdDeact:
					break;
				case Enums.ServiceType.StatusChanged:
					{
						UInt32 status = UInt32.Parse(packet.GetDataFromField("10"));
						FireEvent(StatusChanged,
								packet.GetDataFromField("7"),
								(Enums.Status)status,
								(packet.GetDataFromField("10") == "99" ?
									packet.GetDataFromField("19") : "")
							);
					}
					break;
				case Enums.ServiceType.UserAuthorizationRequest:
					if (packet.header.status == Enums.Status.BRB) // reply
					{
						switch (packet.GetDataFromField("13"))
						{
							case "1": // ok
								FireEvent(this.AuthorizationResult, Enums.Result.Accepted, packet.GetDataFromField("4"));
								break;
							default: // n-ok // any other code, rejected
								FireEvent(this.AuthorizationResult, Enums.Result.Rejected, packet.GetDataFromField("4"));
								break;
						}
					}
					else // request
					{
						ContactInfo info = new ContactInfo();
						info.FirstName = packet.GetDataFromField("216");
						info.LastName = packet.GetDataFromField("254");
						FireEvent(this.AuthorizationRequest,
							packet.GetDataFromField("4"),
							(packet.GetDataFromField("14") == "empty") ? "" : packet.GetDataFromField("14"),
							info);
					}
					break;
				case Enums.ServiceType.Groupname:
					break;
				case Enums.ServiceType.Sysmessage:
					break;
				case Enums.ServiceType.List:
					int num_groups = packet.payloadData.FindAll(delegate(DataField f) { return (f.Field == "65"); }).Count;
					bool flagged = false;
					int state = 0;
					string[] groupnames = new string[num_groups];
					List<List<DataField>>[] users = new List<List<DataField>>[num_groups];
					List<DataField> ignored = new List<DataField>();
					int group = 0;
					for (int i = 0; i < packet.payloadData.Count; i++)
					{

						if (packet.payloadData[i].Field == "65")
						{// start packet
							groupnames[group] = packet.payloadData[i].Data;
							int ii = i + 1;
							List<List<DataField>> buddies = new List<List<DataField>>();
							while (ii < packet.payloadData.Count && packet.payloadData[ii].Field != "65")
							{// get database :x				
								List<DataField> buddy = new List<DataField>();
								if (packet.payloadData[ii].Field == "7" && !flagged)
								{
									int jj = ii + 1;
									buddy.Add(packet.payloadData[ii]);
									while (jj < packet.payloadData.Count && packet.payloadData[jj].Field != "7" && packet.payloadData[jj].Field != "65")
									{
										// if there is pseudo buddy 'ignored' with '320' - stop and get ignore list
										if (jj + 1 < packet.payloadData.Count && packet.payloadData[jj + 1].Field == "300" && packet.payloadData[jj + 1].Data == "320")
										{
											state = jj;
											flagged = true;
											break;
										}
										buddy.Add(packet.payloadData[jj]);
										jj++;
									}
									ii = jj - 1;
									buddies.Add(buddy);

								}
								ii++;
							}
							users[group] = buddies;
							group++;
							i = ii - 1;
						}
					}
					// from ignore
					for (int i = state; i < packet.payloadData.Count; i++)
					{
						if (packet.payloadData[i].Field == "7" && packet.payloadData[i - 1].Field == "300" && packet.payloadData[i-1].Data == "320")
						{
							ignored.Add(packet.payloadData[i]);
						}
					
					}
					if (ignored.Count > 0)
						FireEvent(this.IgnoreListRetrieved, ignored);
					if (num_groups > 0)
						FireEvent(this.ContactListRetrieved, users, groupnames);
					break;
				case Enums.ServiceType.BadThingHappenedPacket:
					Clean();
					FireEvent<string>(Disconnected, user);	
					break;
				case Enums.ServiceType.Mailstat:
					break;
				case Enums.ServiceType.Userstat:
					break;
				case Enums.ServiceType.NewMail:
					if (packet.GetDataFromField("9") == "1" && packet.GetDataFromField("42") != "empty")
						FireEvent(NewMail,
							packet.GetDataFromField("43"),
							packet.GetDataFromField("42"),
							packet.GetDataFromField("18"));
					else if(packet.GetDataFromField("9") != "0")
						FireEvent(UnreadMail,
							packet.GetDataFromField("9"));
					break;
				case Enums.ServiceType.ChatInvite:
					break;
				case Enums.ServiceType.Calendar:
					break;
				case Enums.ServiceType.NewPersonalMail:
					break;
				case Enums.ServiceType.NewContact:
					break;
				case Enums.ServiceType.AddIdent:
					break;
				case Enums.ServiceType.AddIgnore:
					break;
				case Enums.ServiceType.RemBuddy:
					string statusMsg2 = packet.GetDataFromField("66");
					switch (statusMsg2)
					{
						case "0":
							FireEvent(UserDelResult, Enums.Result.Ok, packet.GetDataFromField("7"));
							break;
						case "3":
							FireEvent(UserDelResult, Enums.Result.NoSuchBuddy, packet.GetDataFromField("7"));
							break;
					}
					break;
				case Enums.ServiceType.IgnoreContact:
					break;
				case Enums.ServiceType.Ping:
					break;
				case Enums.ServiceType.Passthrough2:
					break;
				case Enums.ServiceType.ConfInvite:
					if (packet.GetDataFromField("50") != this.user)
						FireEvent(ConferenceInvitation,
							packet.GetDataFromMultipleField("52"),
							packet.GetDataFromField("57"),
							packet.GetDataFromField("50"),
							packet.GetDataFromField("58")
							);
					break;
				case Enums.ServiceType.ConfLogon:
					FireEvent(ConferenceLogon,
							packet.GetDataFromField("57"),
							packet.GetDataFromField("53"));
					break;
				case Enums.ServiceType.ConfDecline:
					FireEvent(ConferenceInvitationDeclined,
							packet.GetDataFromField("57"),
							packet.GetDataFromField("54"),
							(packet.GetDataFromField("14") == "empty") ? "" : packet.GetDataFromField("14"));
					break;
				case Enums.ServiceType.ConfLogoff:
					FireEvent(ConferenceLogoff,
							packet.GetDataFromField("57"),
							packet.GetDataFromField("56"));
					break;
				case Enums.ServiceType.Confaddinvite:
					break;
				case Enums.ServiceType.Confmsg:
					FireEvent(this.ConferenceMessageRecieved,
						packet.GetDataFromField("57"),
						packet.GetDataFromField("3"),
						packet.GetDataFromField("14"));
					break;
				case Enums.ServiceType.Chatlogon:
					break;
				case Enums.ServiceType.Chatlogoff:
					break;
				case Enums.ServiceType.Chatmsg:
					break;

				case Enums.ServiceType.Gamelogon:
					break;
				case Enums.ServiceType.Gamelogoff:
					break;
				case Enums.ServiceType.Gamemsg:
					break;

				case Enums.ServiceType.Filetransfer:
					break;

				case Enums.ServiceType.Voicechat:
					break;

				case Enums.ServiceType.Notify:
					if (packet.ContainsField("49")
						&& packet.GetDataFromField("49") == "TYPING")
					{
						string flag = packet.GetDataFromField("13");
						string typed_by = packet.GetDataFromField("4");
						if (flag == "1")
							FireEvent(TypingNotification, typed_by, true);
						else if (flag == "0")
							FireEvent(TypingNotification, typed_by, false);
					}
					break;

				case Enums.ServiceType.Verify:
					break;

				case Enums.ServiceType.P2PFilexfer:
					break;

				case Enums.ServiceType.Peertopeer:
					break;

				case Enums.ServiceType.AuthResp:
					string loginResult = packet.GetDataFromField("66");
					switch (loginResult)
					{
						case "0":
							FireEvent(this.LoginError, Enums.YahooLoginErrorStatus.LoginOk);
							break;
						case "3":
							FireEvent(this.LoginError, Enums.YahooLoginErrorStatus.BadUsername);
							break;
						case "13":
							FireEvent(this.LoginError, Enums.YahooLoginErrorStatus.BadPassword);
							break;
						case "14":
							FireEvent(this.LoginError, Enums.YahooLoginErrorStatus.AccountLocked);
							break;
						case "99":
							FireEvent(this.LoginError, Enums.YahooLoginErrorStatus.DuplicateLogin);
							break;
						case "-1":
							FireEvent(this.LoginError, Enums.YahooLoginErrorStatus.SocketError);
							break;
						case "empty":
							break;
					}
					Clean();
					break;
				case Enums.ServiceType.PersonalInfo:
					FireEvent<string>(Connected, user);
					string[] retrieved_info = packet.GetDataFromMultipleField("59");
					FireEvent(PersonalInfoRetrieved, retrieved_info);
					break;
				case Enums.ServiceType.Auth:
					break;

				case Enums.ServiceType.BuddyUpdate:
					List<List<DataField>> sepBuddies = new List<List<DataField>>();
					for (int i = 0; i < packet.payloadData.Count; i++)
					{
						if (packet.payloadData[i].Field == "7")
						{
							int j = i + 1;
							List<DataField> current = new List<DataField>();
							current.Add(packet.payloadData[i]);
							while (j < packet.payloadData.Count && packet.payloadData[j].Field != "7")
							{
								current.Add(packet.payloadData[j]);
								j++;
							}
							sepBuddies.Add(current);
							i = j - 1;
						}
					}
					foreach (List<DataField> db in sepBuddies)
					{
						uint status = UInt32.Parse(db.Find(delegate(DataField s) { return s.Field == "10"; }).Data);
						FireEvent(this.BuddyUpdateRetrieved, db.Find(delegate(DataField s) { return s.Field == "7"; }).Data, (Enums.Status)status,
						(db.Find(delegate(DataField s) { return s.Field == "10"; }).Data == "99") ? db.Find(delegate(DataField s) { return s.Field == "19"; }).Data : "");
					}
					break;
				case Enums.ServiceType.ContactDetails:
					if (packet.GetDataFromField("13") == "1")
						FireEvent(this.ContactInfoRecieved, new ContactInfo(packet.GetDataFromField("280")), packet.GetDataFromField("0"));
					else if (packet.GetDataFromField("13") == "3") // request packet
						FireEvent(this.ContactInforRequest, packet.GetDataFromField("0"));
					break;
				case Enums.ServiceType.RejectContact:
					break;
				case Enums.ServiceType.LoginUnknown2:
					return;
				case Enums.ServiceType.FileTransferProposition:
					FireEvent(this.FileTranferProposition, packet.GetDataFromField("0"), packet.GetDataFromField("265"));
					break;
				case Enums.ServiceType.FileTransferDetails:
					string[] transferInfo = new string[4];
					transferInfo[0] = packet.GetDataFromField("27"); //filename
					transferInfo[1] = packet.GetDataFromField("250"); //ip address
					transferInfo[2] = packet.GetDataFromField("251"); //magic
					transferInfo[3] = packet.GetDataFromField("265"); //key

					FireEvent(this.FileTransferDetailsRecieved, packet.GetDataFromField("0"), transferInfo);
					break;
				default:
					break;
			}
		}

		private static string GetDate(string timestamp)
		{
			double answer = 0;
			double.TryParse(timestamp, out answer);

			System.DateTime time = new DateTime(1970, 1, 1, 0, 0, 0, 0);
			DateTime dt = time.AddSeconds(answer);
			dt = dt.ToLocalTime();
			timestamp = dt.ToString();
			return timestamp;
		}

		//need function for that, if client crashes it should always terminate properly
		/// <summary>
		/// if destructor fails - me should terminate all the connections
		/// </summary>
		public void Clean()
		{
			if (socket != null && socket.Connected)
				socket.Close();
			if (read_thread != null && read_thread.IsAlive)
				read_thread.Abort();
		}
#endregion
		#region private methods

		/// <summary>
		/// Fires the event in the same thread it was created
		/// </summary>
		/// <typeparam name="T">Anything</typeparam>
		/// <param name="eventToFire">event to invoke</param>
		/// <param name="parameter">anything, string in case</param>
		private void FireEvent<T>(Delegate eventToFire, T parameter)
		{
			if (eventToFire != null)
			{
				Delegate[] invocationList = eventToFire.GetInvocationList();
				foreach (Delegate dele in invocationList)
				{
                    System.ComponentModel.ISynchronizeInvoke syncer =
					dele.Target as System.ComponentModel.ISynchronizeInvoke;
					try
					{
						//handle invalid things (i see no situation)
						if (syncer != null && syncer.InvokeRequired)
                        	syncer.BeginInvoke(dele, new object[] { parameter });
                        else
                            dele.DynamicInvoke(new object[] { parameter });
					}
					catch
					{
					}
				}
			}
		}

		private void FireEvent<T, Y>(Delegate eventToFire, T parameter, Y parameter2)
		{
			if (eventToFire != null)
			{
				Delegate[] invocationList = eventToFire.GetInvocationList();
				foreach (Delegate dele in invocationList)
				{
					System.ComponentModel.ISynchronizeInvoke syncer =
						dele.Target as System.ComponentModel.ISynchronizeInvoke;
					try
					{
						if (syncer != null && syncer.InvokeRequired)
							syncer.Invoke(dele, new object[] { parameter, parameter2 });
						else
							dele.DynamicInvoke(new object[] { parameter, parameter2});
					}
					catch
					{
					}
				}
			}
		}

		private void FireEvent<T, Y, U>(Delegate eventToFire, T parameter, Y parameter2, U parameter3)
		{
			if (eventToFire != null)
			{
				Delegate[] invocationList = eventToFire.GetInvocationList();
				foreach (Delegate dele in invocationList)
				{
					System.ComponentModel.ISynchronizeInvoke syncer =
						dele.Target as System.ComponentModel.ISynchronizeInvoke;
					try
					{
						if (syncer != null && syncer.InvokeRequired)
							syncer.BeginInvoke(dele, new object[] { parameter, parameter2, parameter3 });
						else
							dele.DynamicInvoke(new object[] { parameter, parameter2, parameter3 });
					}
					catch
					{// usely destructed
					}
				}
			}
		}

		private void FireEvent<T, Y, U, I>(Delegate eventToFire, T parameter, Y parameter2, U parameter3, I parameter4)
		{
			if (eventToFire != null)
			{
				Delegate[] invocationList = eventToFire.GetInvocationList();
				foreach (Delegate dele in invocationList)
				{
					System.ComponentModel.ISynchronizeInvoke syncer =
						dele.Target as System.ComponentModel.ISynchronizeInvoke;
					try
					{
						if (syncer != null && syncer.InvokeRequired)
							syncer.BeginInvoke(dele, new object[] { parameter, parameter2, parameter3, parameter4 });
						else
							dele.DynamicInvoke(new object[] { parameter, parameter2, parameter3, parameter4 });
					}
					catch
					{// usely destructed
					}
				}
			}
		}

#endregion
	}
}
