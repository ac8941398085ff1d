/*
 * Holds the enumerations used by the packet code. ServiceType and Status are written into the
 * 20-byte frame header and read back from it, and Version is read from header byte 5.
 * ExtractHeader casts raw wire numbers straight to these types, so a number with no named member
 * still becomes a value of the enum, just an unnamed one.
 */
using System;
namespace YahooPlugin
{
    public class Enums
    {
        /// <summary>
        /// Plain sequential values starting at Ok = 0.
        /// </summary>
        public enum Result
        {
            Ok,
            AlreadyPresent,
            NoSuchBuddy,
            Rejected,
            Accepted
        }

        /// <summary>
        /// Wire service codes. ConstructHeader sends only the low byte, so BadThingHappenedPacket
        /// (0x7d1) cannot be written out unchanged.
        /// </summary>
        public enum ServiceType
        {
            LoginUnknown2 = 0xef,
            /// <summary>
            /// ExtractHeader reads the service field as an unsigned 16-bit number, so it yields 0
            /// to 65535 and never produces -1.
            /// </summary>
            Unknown = -1,
            None = 0,
            Logon = 1,
            Logoff = 2,
            IsAway = 3,
            IsBack = 4,
            Idle = 5,
            Message = 6,
            IdAct = 7,
            IdDeact = 8,
            Mailstat = 9,
            Userstat = 10,
            NewMail = 11,
            ChatInvite = 12,
            Calendar = 13,
            NewPersonalMail = 14,
            NewContact = 15,
            AddIdent = 0x10,
            AddIgnore = 0x11,
            Ping = 0x12,
            Groupname = 0x13,
            Sysmessage = 20,
            Passthrough2 = 0x16,
            ConfInvite = 0x18,
            ConfLogon = 0x19,
            ConfDecline = 0x1a,
            ConfLogoff = 0x1b,
            Confaddinvite = 0x1c,
            Confmsg = 0x1d,
            Chatlogon = 30,
            Chatlogoff = 0x1f,
            Chatmsg = 0x20,
            Gamelogon = 40,
            Gamelogoff = 0x29,
            Gamemsg = 0x2a,
            Filetransfer = 70,
            Voicechat = 0x4a,
            Notify = 0x4b,
            Verify = 0x4c,
            P2PFilexfer = 0x4d,
            Peertopeer = 0x4f,
            AuthResp = 0x54,
            PersonalInfo = 0x55,
            Auth = 0x57,
            AddBuddy = 0x83,
            RemBuddy = 0x84,
            IgnoreContact = 0x85,
            RejectContact = 0x86,
            VisibilityToEveryone = 0xb9,
            VisibilityToUser = 0xba,
            StatusChanged = 0xc6,
            ContactDetails = 0xd3,
            UserAuthorizationRequest = 0xd6,
            FileTransferProposition = 220,
            FileTransferDetails = 0xdd,
            FileTransferDetailsResponse = 0xde,
            BuddyUpdate = 240,
            List = 0xf1,
            BadThingHappenedPacket = 0x7d1
        }

        /// <summary>
        /// ConstructHeader writes these as a 4-byte big-endian value at header offset 12, and
        /// ExtractHeader reads them back the same way, so the large members such as Offline fit in
        /// full.
        /// </summary>
        public enum Status
        {
            /// <summary>
            /// ConstructHeader casts this through uint, so -1 goes out as bytes FF FF FF FF.
            /// ExtractHeader reads those bytes back as int -1, which gives Unknown again.
            /// </summary>
            Unknown = -1,
            Available = 0,
            BRB = 1,
            Busy = 2,
            NotAtHome = 3,
            NotAtDesk = 4,
            NotInOffice = 5,
            OnPhone = 6,
            OnVacation = 7,
            OutToLunch = 8,
            SteppedOut = 9,
            Invisible = 12,
            Custom = 0x63,
            Idle = 0x3e7,
            AuthRespNormal = 0x5a5ecb55,
            Offline = 0x5a5ecb56,
            Notify = 0x16
        }

        /// <summary>
        /// Members are listed out of numeric order, which does not matter because only the numbers
        /// are used when ExtractHeader casts header byte 5 to this type. ConstructHeader always
        /// writes Fifteen, whatever header.version holds.
        /// </summary>
        public enum Version
        {
            Eleven = 11,
            Fifteen = 15,
            Fourteen = 14,
            None = 0,
            Seventeen = 0x11,
            Sixteen = 0x10,
            Ten = 10,
            Thirteen = 13,
            Twelve = 12
        }

        /// <summary>
        /// LoginOk is 0, so a default-initialised value of this type reads as a successful login.
        /// </summary>
        public enum YahooLoginErrorStatus
        {
            LoginOk = 0,
            BadUsername = 3,
            BadPassword = 13,
            AccountLocked = 14,
            DuplicateLogin = 99,
            SocketError = -1,
            ConnectionError = 0x42,
            SomethingFuckedUp = 0x43,
            HashFunctionFailed = 0x44
        }
    }

}
