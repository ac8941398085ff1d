/*
 * Runs a chat client over one TCP connection. Connect starts a background thread that fetches a
 * server list over HTTP, connects to the first host that answers and hands off to the receive
 * loop. The receive loop answers the server's login request, then cuts the byte stream into
 * fixed-size frames, decrypts them into Packet structures and dispatches them by id to events.
 * Outgoing calls fill a Packet and pass its bytes to socketSend, which encrypts them with hashes
 * derived from Password and sends them under a lock on the socket. Pictures and files move in
 * chunks of up to 1024 bytes on their own threads, keyed by a Unix-time id in dictionaries shared
 * by the caller, the receive loop and the transfer thread; removing a key is how a transfer is
 * cancelled. SocketState is the shared connection state: its setter raises the connection events
 * and resets import and search state, and the receive loop, the reconnect logic and Disconnect all
 * act through it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.IO;
using System.Reflection;
using ECommunicator.PluginSDK;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using ElveNex.SDK;
using ElroTor.CrashLog;
using SToolkit;
using Crypt = SToolkit.Crypt;
using Games = ECommunicator.PluginSDK.Games;

namespace ECPlugin
{
    public class ElveNexChatPlugin
    {

        /// <summary>
        /// Raised from the receive loop when a peer offers a file, with the sender's uin, the
        /// transfer id (the sender's timestamp), the file name and the parsed size; ReceiveFile
        /// takes the same uin, id, name and size back to answer the offer.
        /// </summary>
        public event FileRecvStartHandler OnFileRecvStart;
        public delegate void FileRecvStartHandler(int pUin, int pId, string pFilename, long pFileSize);

        private Encoding enc = Encoding.Default;
        /// <summary>
        /// Sub-codes of FILE_START packets. Outgoing calls put the code in `from`, while the
        /// receive loop reads an incoming code from `to`.
        /// </summary>
        private const int FILE_ASK = 0,
            FILE_YES = 2,
            FILE_NO = 1,
            FILE_CANCEL_SEND = 3,
            FILE_CANCEL_RECV = 4;

        /// <summary>
        /// A 1 MiB receive buffer. The bytes between rp and wp have been received but not yet
        /// parsed into frames.
        /// </summary>
        byte[] buf = new byte[1048576];
        public event IntIntHandler OnFileSendUpdate;
        public event IntIntStringHandler OnFileSendStart;
        public event IntIntHandler OnFileRecvUpdate;
        public event IntHandler OnFileSendEnd;
        public event IntHandler OnFileRecvEnd;

        /// <summary>
        /// Sent in the `to` field of the login reply.
        /// </summary>
        public const int WERSJA = 500;
        /// <summary>
        /// After the login reply, the receive loop reads frames of SECURE_OUT bytes. SECURE_IN
        /// equals the size of the hand-built chunk frames sent by ExportContacts, xferBitmap and
        /// FileTransfer: 4+4+4+512+512+4 = 1040.
        /// </summary>
        public const int SECURE_IN = 1040, SECURE_OUT = 1056;

        /// <summary>
        /// Account is read only when building the login reply. Password is hashed both for that
        /// reply and on every encrypt and decrypt, so changing it while connected changes the hash
        /// arguments used for the very next frame.
        /// </summary>
        public string Account;
        public string Password;
        /// <summary>
        /// Reconnect is checked by AutoReconnect after a failure, and Autoconnect by Init.
        /// </summary>
        public bool Reconnect;
        public bool Autoconnect;
        ConnectState _socketstate;
        Socket socket;
        Thread watek;
        /// <summary>
        /// rp is the read position and wp the write position in buf. The receive loop resets both
        /// to 0 when everything has been parsed, and compacts the buffer when fewer than one frame
        /// of free space remains.
        /// </summary>
        int rp, wp;
        string _uin;
        bool isImport;
        /// <summary>
        /// Seconds taken from the login-accepted packet (12) and added to the timestamp of every
        /// incoming chat message.
        /// </summary>
        int m_timeDiff;
        /// <summary>
        /// The contact-import buffer. Packet 18 creates it, packet 19 appends to it, and packet 20
        /// deserializes it and clears it on success.
        /// </summary>
        MemoryStream ms;
        /// <summary>
        /// Reported by MyStatus and sent in `from` by SetDescription. The setter forces it to
        /// offline on Connecting and Disconnected, and packet 12 sets it to online.
        /// </summary>
        PresenceStatuses m_cur_status;
        string m_last_opis;

        /// <summary>
        /// Guards only the read and write of _socketstate; the events raised in the setter run
        /// outside the lock.
        /// </summary>
        object cs_lock = new object();
        object images_lock = new object();
        Dictionary<int, MemoryStream> images = new Dictionary<int, MemoryStream>();
        List<ImageQueue> images_queue = new List<ImageQueue>();
        List<int> crl = new List<int>();
        /// <summary>
        /// Search rows of [uin text, description, status text], collected from packets 8 until
        /// packet 9 hands them to OnSearchDone.
        /// </summary>
        List<object[]> m_search = new List<object[]>();
        /// <summary>
        /// JPEG bytes of outgoing pictures, keyed by their timestamp id. A transfer is only started
        /// or continued while its key is present here.
        /// </summary>
        Dictionary<int, byte[]> m_imagesToSend = new Dictionary<int, byte[]>();
        /// <summary>
        /// Incoming picture buffers, keyed by the sender's timestamp. CLI_IMG_START creates an
        /// entry, and the entry's Capacity serves as the expected size for progress.
        /// </summary>
        Dictionary<int, MemoryStream> m_imagesToGet = new Dictionary<int, MemoryStream>();
        /// <summary>
        /// Open source files of outgoing transfers, keyed by timestamp id. FileTransfer keeps
        /// sending only while the key is present.
        /// </summary>
        Dictionary<int, FileStream> m_filesToSend = new Dictionary<int, FileStream>();
        /// <summary>
        /// Each value is [FileStream, long expected size, file name], created by ReceiveFile when
        /// an offer is accepted.
        /// </summary>
        Dictionary<int, object[]> m_filesToGet = new Dictionary<int, object[]>();
        public event System.EventHandler onConnected;
        public event System.EventHandler onDisconnected;
        public event System.EventHandler onConnecting;
        public delegate void ContactChange(int pUIN, string pDesc, PresenceStatuses pStatus);
        public event ContactChange OnContactChange;
        public event ContactChange OnMyStatusChange;
        public delegate void ContactAdd(Contact pUser);
        public event ContactAdd OnContactImported;
        public event ChatMessageHandler OnChatMessage;
        public event ResoultsDelegate OnSearchDone;
        public event MultiMessageHandler OnMultiMessage;
        public event IntIntHandler OnSendImageStart;
        public event IntIntHandler OnSendImageUpdate;// TIMESTAMP - PROGRESS(INT)
        public event IntHandler OnSendImageEnd;//TIMESTAMP

        public event IntIntHandler OnRecvImageStart;
        public event IntIntHandler OnRecvImageBegin;//UIN - TIMESTAMP
        public event IntIntHandler OnRecvImageUpdate;//TIMESTAMP - Progress(int)
        public event IntBitmapIntHandler OnRecvImageEnd;// TIMESTAMP - BITMAP - UIN

        public event GameHandler OnGamePacket;

        /// <summary>
        /// Reads and writes of the state are serialized by cs_lock. A set always runs the side
        /// effects below and raises OnMyStatusChange, even when the value does not change.
        /// </summary>
        public ConnectState SocketState
        {
            get
            {
                lock (cs_lock)
                {
                    return _socketstate;
                }
            }
            set
            {
                lock (cs_lock)
                {
                    _socketstate = value;
                }

                switch (value)
                {
                    // isImport is cleared on every transition, so a new ImportContacts request is
                    // possible after any state change.
                    case ConnectState.Connected: 
                        isImport = false ;
                        onConnected(this, null);
                        // Search paging starts again from 0 on each new login.
                        m_startOffset = 0;
                        break;
                    case ConnectState.Connecting: 
                        isImport = false; 
                        m_cur_status = PresenceStatuses.offline; 
                        onConnecting(this, null); 
                        break;
                    case ConnectState.Disconnected: 
                        isImport = false; 
                        // Clearing the picture maps makes any running xferBitmap loop stop at its
                        // next key check and report -1.
                        this.m_imagesToSend.Clear(); 
                        this.m_imagesToGet.Clear(); 
                        m_cur_status = PresenceStatuses.offline; 
                        onDisconnected(this, null); 
                        break;
                }
                // Reported with uin 0 and the last description, after the state-specific event.
                OnMyStatusChange.Invoke(0, m_last_opis, m_cur_status);
            }
        }
        public string getUID()
        {
            return this._uin;
        }
        /// <summary>
        /// True only in the Connected state, which is reached after the server accepts the login
        /// (packet 12), not merely when the TCP connection opens.
        /// </summary>
        public bool isConnected
        {
            get
            {
                if (SocketState != ConnectState.Connected)
                    return false;
                else
                    return true;
            }
        }
        /// <summary>
        /// Does nothing unless connected. Builds one line per contact, compresses it,
        /// Base64-encodes it, BinaryFormatter-serializes the resulting string and streams those
        /// bytes as hand-built 1040-byte frames. A final packet with id 17 ends the export.
        /// </summary>
        public void ExportContacts(List<Contact> pList)
        {
            if (!isConnected)
                return;

            StringBuilder sb = new StringBuilder();
            foreach (Contact c in pList)
            {
                // Each field is URL-encoded before joining, so a ';' inside a name cannot split
                // the line.
                sb.AppendFormat("{0};{1};{2}", Text.UrlEncode(c.Name), Text.UrlEncode(c.UIN), Text.UrlEncode(c.GroupColor));
                sb.AppendLine();
            }

            // The UTF-8 text goes through Text.Compress and then Base64, so the string handed to
            // the serializer is plain ASCII.
            string temp = Convert.ToBase64String(Text.Compress(ASCIIEncoding.UTF8.GetBytes(sb.ToString())));

            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter b = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

            using (MemoryStream ms = new MemoryStream())
            {
                b.Serialize(ms, temp);
                ms.Seek(0, SeekOrigin.Begin);
                bool first = true;
                while (true)
                {
                    // Fresh buffers on each pass leave the unused tail of a short read zeroed, so
                    // the receiver only relies on the counts rB1 and rB2.
                    byte[] buf = new byte[512];
                    byte[] buf2 = new byte[512];

                    int rB1 = ms.Read(buf, 0, 512);
                    // Up to 1024 payload bytes per frame. When the data ends inside the first
                    // buffer, rB2 is 0 but both buffers are still written out.
                    int rB2 = ms.Read(buf2, 0, 512);



                    using (MemoryStream ms2 = new MemoryStream())
                    {
                        BinaryWriter bb = new BinaryWriter(ms2);
                        // The frame mirrors the Packet layout read by the receiver: id, the two
                        // counts in the from and to slots, the two 512-byte areas, and a zero in
                        // the time slot. Id 15 marks the first chunk and 16 every later one.
                        bb.Write(first ? 15 : 16);
                        bb.Write(rB1);
                        bb.Write(rB2);

                        bb.Write(buf);
                        bb.Write(buf2);
                        bb.Write(0);
                        socketSend(ms2.ToArray());
                        bb.Close();
                        ms2.Dispose();
                    }
                    // Ends once the serialized stream has been fully read. An export whose
                    // serialized form fits in 1024 bytes sends a single id 15 frame.
                    if (ms.Position == ms.Length)
                        break;

                    if (first)
                        first = false;

                }


                Packet p = new Packet();
                p.id = 17;
                this.socketSend(Converts.ObjectToByte(p));
                Debug.WriteLine("export done", "ec");
            }



        }
        /// <summary>
        /// Asks the server for the stored contact list. isImport blocks repeated requests until
        /// packet 20 finishes the import or the connection state changes.
        /// </summary>
        public void ImportContacts()
        {
            if (!isConnected)
            {
                MyMessageBox.Show("Not connected", "EC");
                return;
            }
            else if (isImport)
                return;

            isImport = true;
            Packet p = new Packet();
            p.id = (int)Packets.IMPORT;
            this.socketSend(Converts.ObjectToByte(p));
        }
        #region events
        /// <summary>
        /// Runs on a background thread started by Connect. A failure to fetch the list, or to reach
        /// any server on it, sets Disconnected and goes through AutoReconnect.
        /// </summary>
        private void Connect_thread(object param)
        {
            string[] servers = new string[0];
            // The base address comes from the user registry value "ec.server", with the shown
            // default, and the fetch has a 5000 ms timeout.
            string web = Web.FetchPage((string)Tools.UserAppDataRegistry.GetValue("ec.server", "http://www.chatserver.example") + "/free/updates/servers.txt", 5000);
            if (String.IsNullOrEmpty(web))
            {
                SocketState = ConnectState.Disconnected;
                AutoReconnect();
                return;
            }

            // One server per line, as "host port". Blank lines are dropped.
            servers = web.Split("\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

            this.socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            bool connected = false;
            for (int i = 0; i < servers.Length; i++)
            {

                // A line with a missing or non-numeric port throws inside the try, is caught, and
                // the next line is tried.
                string[] address = servers[i].Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                try
                {

                    this.socket.Connect(address[0], Convert.ToInt32(address[1]));
                    if (this.socket.Connected)
                    {
                        connected = true;
                        break;
                    }
                }
                catch
                {
                    connected = false;
                }
            }
            // Only the TCP connection is open at this point. The state stays Connecting until the
            // receive loop handles the server's login packets.
            if (connected)
            {
                // Starts parsing at the beginning of buf, discarding anything left from an earlier
                // connection.
                wp = rp = 0;
                watek = new Thread(new ParameterizedThreadStart(BeginReceive));
                watek.IsBackground = true;

                watek.Start();
                return;
            }

            SocketState = ConnectState.Disconnected;
            AutoReconnect();
            return;
        }
        /// <summary>
        /// Ignored while connected or already connecting. Setting Connecting raises onConnecting on
        /// the caller's thread, before the connect thread starts.
        /// </summary>
        public void Connect()
        {
            if (isConnected || SocketState == ConnectState.Connecting)
                return;

            SocketState = ConnectState.Connecting;


            Thread t = new Thread(new ParameterizedThreadStart(Connect_thread));
            t.IsBackground = true;
            t.Start();


        }
        /// <summary>
        /// Acts only in the Disconnected state. It blocks the calling thread for two seconds, then
        /// calls Connect again if Reconnect is set.
        /// </summary>
        private void AutoReconnect()
        {
            if (SocketState != ConnectState.Disconnected)
                return;
            System.Threading.Thread.Sleep(2000);
            if (this.Reconnect)
            {
                this.Connect();
            }
        }
        /// <summary>
        /// '&amp;' is replaced first, so the entities added for the other characters are not
        /// escaped a second time. For example, "&lt;a&amp;b&gt;" becomes
        /// "&amp;lt;a&amp;amp;b&amp;gt;".
        /// </summary>
        public static string htmlspecialchars(string s)
        {
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }
        /// <summary>
        /// Each character is encoded on its own. A "%uXXXX" result is rewritten as '%' followed by
        /// the hex digits with every '0' removed, while other results are kept as returned. For
        /// example, "%u0105" becomes "%15".
        /// </summary>
        public static string MyUrlEncodeUnicode(string pWhat)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in pWhat)
            {
                string s = System.Web.HttpUtility.UrlEncodeUnicode(c.ToString());
                if (s.StartsWith("%u"))
                {
                    sb.Append("%");
                    for (int i = 2; i < s.Length; i++)
                    {
                        if (s[i] != '0')
                            sb.AppendFormat("{0}", s[i].ToString().ToUpper());
                    }
                }
                else
                    sb.Append(s);
            }

            return sb.ToString();
        }
        /// <summary>
        /// Characters with a code above 255 become decimal numeric entities "&amp;#N;", and all
        /// other characters are copied unchanged. The result feeds the password hash, the login
        /// account and nick searches.
        /// </summary>
        public static string str_to_ent(string pWhat)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < pWhat.Length; i++)
            {
                int value = pWhat[i];
                string s = string.Empty;
                if (value > 255)
                {

                    // Builds the decimal digits from least to most significant. For example, 300
                    // gives "0", then "00", then "300", and the output is "&#300;".
                    while (value >= 1)
                    {
                        s = "0123456789"[value % 10] + s;
                        value /= 10;
                    }
                    if (String.IsNullOrEmpty(s))
                        s = "0";
                    sb.AppendFormat("&#{0};", s);
                }
                else
                    sb.Append(pWhat[i]);
            }
            return sb.ToString();
        }
        /// <summary>
        /// The receive thread. It polls the socket, appends received bytes at wp, parses as many
        /// whole frames of `size` bytes as are buffered, and switches on the packet id. The loop
        /// ends when the state leaves Connected/Connecting; a SocketException instead leads to
        /// Disconnected and AutoReconnect.
        /// </summary>
        private void BeginReceive(object parameterek)
        {
            // The time of the last ping, as time since the Unix epoch. It is reset only when a
            // ping is sent, not when data arrives.
            TimeSpan timer = DateTime.Now.ToUniversalTime() - new DateTime(1970, 1, 1);

            try
            {
                // Before login, frames are read as raw Packet-sized blocks. The login reply
                // switches `size` to SECURE_OUT for every later frame.
                int size = Marshal.SizeOf(typeof(Packet));
                // Disconnect or the 60-second login timeout set Disconnected, which ends the loop
                // within one poll interval.
                while (SocketState != ConnectState.Disconnected && Thread.CurrentThread.IsAlive)
                {
                    // Waits up to 1000 microseconds. Poll also reports readable when the peer has
                    // closed the connection, which the zero-byte check below turns into an
                    // exception.
                    bool available = socket.Poll(1000, SelectMode.SelectRead);
                    if (available == false)
                    {
                        // After 60 idle seconds, a connection still waiting for login is dropped;
                        // otherwise a ping is sent and the timer restarts.
                        if ((DateTime.Now.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalSeconds - timer.TotalSeconds > 60)
                        {
                            if (SocketState == ConnectState.Connecting)
                            {
                                SocketState = ConnectState.Disconnected;

                            }
                            else
                            {
                                timer = DateTime.Now.ToUniversalTime() - new DateTime(1970, 1, 1);
                                sendPing();

                            }
                        }
                    }
                    else
                    {

                        // Reads only into the free space after wp. The compaction at the end of
                        // each pass keeps at least one frame of room.
                        int received = this.socket.Receive(buf, wp, buf.Length - wp, SocketFlags.None);

                        // Zero bytes means the peer closed the connection. Throwing routes this
                        // through the same disconnect-and-reconnect path as a socket error.
                        if (received <= 0)
                            throw new SocketException();

                        wp += received;

                        while (true)
                        {

                            // A partial frame stays in the buffer until the rest of it arrives.
                            if (wp - rp < size)
                                break;

                            byte[] r1 = new byte[size];
                            Array.Copy(buf, rp, r1, 0, size);

                            GCHandle ptr;
                            // Encrypted frames are only expected after the login reply has set
                            // `size` to SECURE_OUT. Both hash arguments are derived from Password,
                            // as in socketSend.
                            if (size == SECURE_OUT)
                            {
                                r1 = Crypt.DecryptAES(r1, Crypt.HashMD5(str_to_ent(Password)), Crypt.HashMD5(str_to_ent(this.Password)));
                            }
                            // The array is pinned so that PtrToStructure can read it in place; the
                            // handle is released right after the read.
                            ptr = GCHandle.Alloc(r1, GCHandleType.Pinned);
                            Packet p;
                            try
                            {
                                p = (Packet)Marshal.PtrToStructure(ptr.AddrOfPinnedObject(), typeof(Packet));
                            }
                            catch (ArgumentException)
                            {
                                // Mono reads the text fields as UTF-8, which the binary chunks
                                // (pictures, files, import) are not; those are read from r1.
                                p = new Packet { id = BitConverter.ToInt32(r1, 0), from = BitConverter.ToInt32(r1, 4), to = BitConverter.ToInt32(r1, 8), time = BitConverter.ToInt32(r1, 1036) };
                            }
                            ptr.Free();
                            // The frame is consumed even when its id is unknown, so unrecognized
                            // packets are skipped.
                            rp += size;


                            switch (p.id)
                            {
                                // Answers a server ping with a ping of its own.
                                case 123: this.sendPing(); break;
                                // A server-side refusal. The text in buf is shown, and `return`
                                // ends the thread directly, so the shutdown after the loop is not
                                // reached.
                                case 987:
                                    this.SocketState = ConnectState.Disconnected;
                                    MyMessageBox.Show(p.buf, "EC");
                                    return;
                                // The login request. The reply reuses the received packet and
                                // carries the version, the MD5 of the entity-encoded password, the
                                // escaped account and the current time.
                                case 1:
                                    p.id = 2;
                                    p.to = WERSJA;
                                    p.buf = Crypt.HashMD5(str_to_ent(Password));
                                    p.buf2 = str_to_ent(htmlspecialchars(Account));
                                    p.time = (int)Misc.GetUnixTime();
                                    byte[] us = Converts.ObjectToByte(p);
                                    // Sent straight on the socket rather than through socketSend,
                                    // so this reply is not encrypted.
                                    lock (socket)
                                        this.socket.Send(us);
                                    // Every frame parsed from here on, including any already
                                    // buffered, is read as SECURE_OUT bytes and decrypted.
                                    size = SECURE_OUT;

                                    break;
                                case 3:
                                    // A contact status update: `from` is the uin, buf the
                                    // description, and `to` the status value.
                                    OnContactChange.Invoke(
                                                    p.from, p.buf, (PresenceStatuses)p.to);
                                    break;
                                case 5:
                                    // Byte 12 is the first byte of the buf area, so a message with
                                    // empty text raises no event.
                                    if (r1[12] != 0)
                                    {
                                        DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                                        // The epoch DateTime has Kind Unspecified, which
                                        // ToLocalTime treats as UTC. For example, with p.time 1000
                                        // and m_timeDiff 5, the result is 1005 seconds after the
                                        // epoch, shown in local time.
                                        dt = dt.AddSeconds(p.time + m_timeDiff);
                                        dt = dt.ToLocalTime();
                                        this.OnChatMessage.Invoke(p.from.ToString(), "EC", p.buf, dt);
                                    }
                                    break;
                                case 8:
                                    // One search hit, held in m_search until the end-of-search
                                    // packet arrives.
                                    object[] objs = new object[3];
                                    objs[0] = p.from.ToString();
                                    objs[1] = p.buf;
                                    objs[2] = Protocol.StatusText((PresenceStatuses)p.to);
                                    m_search.Add(objs);
                                    break;
                                case 9:
                                    // An empty result resets paging, so the next online or offline
                                    // search starts from offset 0.
                                    if (m_search.Count == 0)
                                    {
                                        m_startOffset = 0;
                                    }
                                    // The extra arguments are the current paging offset and the
                                    // value the server sends in `from`.
                                    this.OnSearchDone.Invoke(m_search, new object[] { m_startOffset, p.from });
                                    break;
                                // Login accepted. The uin and time offset are stored before the
                                // state change, so onConnected handlers see them.
                                case 12:
                                    m_timeDiff = p.time;
                                    this.m_cur_status = PresenceStatuses.online;
                                    this._uin = p.from.ToString();
                                    SocketState = ConnectState.Connected;
                                    break;
                                case 18:
                                    // Starts a new import buffer. `from` and `to` are the byte
                                    // counts taken from the two 512-byte areas at offsets 12 and
                                    // 524; counts outside 0..512 leave the buffer empty.
                                    ms = new MemoryStream();
                                    if (p.from >= 0 && p.from <= 512 && p.to >= 0 && p.to <= 512)
                                    {
                                        ms.Write(r1, 12, p.from);
                                        ms.Write(r1, 524, p.to);
                                    }
                                    break;
                                case 19:
                                    // Appends the next chunk, provided a packet 18 has created the
                                    // buffer.
                                    if (ms != null && p.from >= 0 && p.from <= 512 && p.to >= 0 && p.to <= 512)
                                    {
                                        ms.Write(r1, 12, p.from);
                                        ms.Write(r1, 524, p.to);
                                    }
                                    break;
                                case 20:
                                    // Deserializes the collected bytes as List<CUser>, with only
                                    // the types allowed by ImportBinder. Each user becomes an EC
                                    // contact. A rejected type or a cast failure shows "Import
                                    // failed" and leaves both ms and isImport as they are.
                                    if (ms != null)
                                    {
                                        ms.Seek(0, SeekOrigin.Begin);
                                        System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                                        bf.Binder = new ImportBinder();

                                        try
                                        {
                                            List<CUser> users = (List<CUser>)bf.Deserialize(ms);
                                            foreach (CUser user in users)
                                            {
                                                Contact contact = new Contact();
                                                contact.Protocol = "EC";
                                                contact.Name = user.Display;
                                                contact.UIN = user.Id;
                                                this.OnContactImported(contact);
                                            }
                                            ms.Dispose();
                                            ms = null;
                                            this.isImport = false;
                                            MyMessageBox.Show("Import done", "EC");
                                        }
                                        catch (InvalidCastException) { MyMessageBox.Show("Import failed", "EC"); }
                                        catch (System.Runtime.Serialization.SerializationException) { MyMessageBox.Show("Import failed", "EC"); }
                                    }
                                    break;
                                // A peer offers a picture. The user's answer goes back through
                                // ReceiveImage with the same uin and time.
                                case (int)Packets.CLI_IMG_ASK:

                                    OnRecvImageStart.Invoke(p.from, p.time);
                                    break;
                                // `to` carries the answer code. The codes match what ReceiveImage
                                // (1 accept, 0 decline), CancelImageRecv (2) and xferBitmap (3)
                                // put in `from`. p.time identifies the transfer.
                                case (int)Packets.CLI_IMG_OK:

                                    // Accepted. The upload runs on its own thread, and only if the
                                    // picture has not been cancelled locally in the meantime.
                                    if (p.to == 1)
                                    {
                                        if (m_imagesToSend.ContainsKey(p.time))
                                        {
                                            object[] args = new object[] { p.from, m_imagesToSend[p.time], p.time };
                                            Thread tx = new Thread(new ParameterizedThreadStart(xferBitmap));
                                            tx.IsBackground = true;
                                            tx.Start(args);
                                        }
                                    }
                                    else if (p.to == 0)
                                    {
                                        if (m_imagesToSend.ContainsKey(p.time))
                                        {
                                            m_imagesToSend.Remove(p.time);

                                            OnSendImageUpdate.Invoke(p.time, -1);
                                        }
                                    }
                                    else if (p.to == 2)
                                    {
                                        // The receiver cancelled. Removing the key makes a running
                                        // xferBitmap loop stop and send its own cancel notice.
                                        m_imagesToSend.Remove(p.time);
                                    }
                                    else if (p.to == 3)
                                    {

                                        // The sender cancelled an incoming picture, so the partial
                                        // buffer is dropped and -1 is reported as progress.
                                        if (m_imagesToGet.ContainsKey(p.time))
                                        {
                                            OnRecvImageUpdate.Invoke(p.time, -1);
                                            m_imagesToGet.Remove(p.time);
                                        }
                                    }

                                    break;
                                case (int)Packets.CLI_IMG_START:
                                    int imageSize;
                                    // buf carries the picture size as text. An unparsable or
                                    // negative size, or a time already in use, is ignored.
                                    if (int.TryParse(p.buf, out imageSize) && imageSize >= 0 && !m_imagesToGet.ContainsKey(p.time))
                                    {
                                        m_imagesToGet.Add(p.time, new MemoryStream(imageSize));
                                        OnRecvImageBegin.Invoke(p.from, p.time);
                                    }
                                    break;
                                // One chunk. `to` is the count of valid bytes, at most 1024, taken
                                // from the two 512-byte areas in order.
                                case (int)Packets.CLI_IMG_REST:

                                    if (m_imagesToGet.ContainsKey(p.time) && p.to >= 0 && p.to <= 1024)
                                    {
                                        byte[] temp = new byte[1024];
                                        Array.Copy(r1, 12, temp, 0, 512);
                                        Array.Copy(r1, 524, temp, 512, 512);

                                        m_imagesToGet[p.time].Write(temp, 0, p.to);

                                        // Progress as a percentage of the announced size. For
                                        // example, 1024 bytes written of a 2048-byte picture gives
                                        // 50.
                                        OnRecvImageUpdate.Invoke(p.time, (int)((((float)m_imagesToGet[p.time].Position) / m_imagesToGet[p.time].Capacity) * 100.0f));
                                    }
                                    break;
                                case (int)Packets.CLI_IMG_DONE:

                                    // Builds the Bitmap from the collected bytes and removes the
                                    // entry before handing the result to OnRecvImageEnd.
                                    if (m_imagesToGet.ContainsKey(p.time))
                                    {

                                        MemoryStream msImg = m_imagesToGet[p.time];
                                        msImg.Seek(0, SeekOrigin.Begin);
                                        Bitmap b = new Bitmap(msImg);
                                        m_imagesToGet.Remove(p.time);
                                        msImg.Dispose();

                                        OnRecvImageEnd.Invoke(p.time, b, p.from);

                                    }
                                    break;
                                case (int)Packets.MSG_MULTI:


                                    // The recipient list starts with the sender and is followed by
                                    // the uins in buf2, which are separated by ';'.
                                    List<Contact> contacts = new List<Contact>();


                                    Contact cs = new Contact();
                                    cs.Protocol = "EC";
                                    cs.UIN = p.from.ToString();
                                    contacts.Add(cs);
                                    string[] listaUIN = p.buf2.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                                    foreach (string s in listaUIN)
                                    {
                                        Contact c = new Contact();
                                        c.Protocol = "EC";
                                        c.UIN = s;
                                        contacts.Add(c);
                                    }

                                    // When the buf area starts with a zero byte, the text is taken
                                    // as the single character at byte 13.
                                    if (r1[12] == 0)
                                    {
                                        p.buf = String.Format("{0}", (char)r1[13]);
                                    }

                                    this.OnMultiMessage.Invoke(p.from.ToString(), p.buf, contacts);




                                    break;
                                case (int)Packets.GAME_PACKET:
                                    OnGamePacket.Invoke(p.from.ToString(), "EC", (Games)p.to, p.buf, p.buf2);
                                    break;
                                // The sub-code is in `to`. p.time identifies the transfer on both
                                // sides.
                                case (int)Packets.FILE_START:
                                    // An offer: buf is the file name and buf2 the size as text. An
                                    // offer with an unparsable size is ignored.
                                    if (p.to == FILE_ASK)
                                    {
                                        long fileSize;
                                        if (long.TryParse(p.buf2, out fileSize))
                                            OnFileRecvStart(p.from, p.time, p.buf, fileSize);
                                    }
                                    else if (p.to == FILE_YES)
                                    {
                                        if (m_filesToSend.ContainsKey(p.time))
                                        {
                                            Thread t = new Thread(new ParameterizedThreadStart(FileTransfer));
                                            t.IsBackground = true;
                                            object[] os = new object[2];
                                            os[0] = p.from;
                                            os[1] = p.time;
                                            t.Start(os);
                                        }
                                    }
                                    else if (p.to == FILE_NO)
                                    {
                                        if (m_filesToSend.ContainsKey(p.time))
                                        {
                                            FileStream fs = m_filesToSend[p.time];
                                            m_filesToSend.Remove(p.time);
                                            fs.Close();
                                            fs.Dispose();
                                            OnFileSendUpdate(p.time, -1);
                                        }
                                    }
                                    else if (p.to == FILE_CANCEL_SEND)
                                    {
                                        if (this.m_filesToGet.ContainsKey(p.time))
                                        {
                                            object[] obs = m_filesToGet[p.time];
                                            m_filesToGet.Remove(p.time);
                                            FileStream fs = (FileStream)obs[0];
                                            fs.Close();
                                            fs.Dispose();
                                            OnFileRecvUpdate(p.time, -1);
                                        }
                                    }
                                    else if (p.to == FILE_CANCEL_RECV)
                                    {
                                        if (m_filesToSend.ContainsKey(p.time))
                                        {
                                            FileStream fs = m_filesToSend[p.time];
                                            m_filesToSend.Remove(p.time);
                                            fs.Close();
                                            fs.Dispose();
                                            OnFileSendUpdate(p.time, -1);
                                        }
                                    }
                                    break;
                                case (int)Packets.FILE_WORK:

                                    // One chunk. `to` is the count of valid bytes, at most 1024,
                                    // written at the file's current position.
                                    if (m_filesToGet.ContainsKey(p.time) && p.to >= 0 && p.to <= 1024)
                                    {
                                        byte[] temp = new byte[1024];
                                        Array.Copy(r1, 12, temp, 0, 512);
                                        Array.Copy(r1, 524, temp, 512, 512);
                                        object[] s = m_filesToGet[p.time];
                                        if (s.Length >= 2)
                                        {
                                            FileStream fs = (FileStream)s[0];
                                            long size2 = (long)s[1];
                                            fs.Write(temp, 0, p.to);

                                            // Progress against the size announced in the offer.
                                            // For example, 512 bytes written of 2048 gives 25.
                                            OnFileRecvUpdate(p.time, (int)((((float)fs.Position) / size2) * 100.0f));
                                        }
                                    }
                                    break;
                                case (int)Packets.FILE_END:
                                    Debug.WriteLine(p.time, "file recv done");
                                    // Completion closes the file and raises OnFileRecvEnd only for
                                    // a transfer that was accepted here.
                                    if (m_filesToGet.ContainsKey(p.time))
                                    {
                                        object[] obj = m_filesToGet[p.time];
                                        if (obj.Length >= 2)
                                        {
                                            m_filesToGet.Remove(p.time);
                                            FileStream fs = (FileStream)obj[0];
                                            fs.Close();
                                            fs.Dispose();
                                            OnFileRecvEnd(p.time);
                                        }
                                    }
                                    break;
                            }


                        }

                        // When every buffered byte has been parsed, the next read starts at the
                        // beginning of buf again.
                        if (rp == wp)
                        {
                            rp = wp = 0;
                        }

                        // When fewer than one frame of space remains after wp, the unread bytes
                        // are moved to the front. For example, with rp 1048000 and wp 1048100, the
                        // free space is 476 < 1056, so the 100 bytes move to 0 and rp becomes 0
                        // and wp 100.
                        if ((buf.Length - wp) < size)
                        {
                            byte[] t = new byte[wp - rp];
                            Array.Copy(buf, rp, t, 0, wp - rp);
                            Array.Clear(buf, 0, buf.Length);
                            Array.Copy(t, buf, t.Length);
                            rp = 0;
                            wp = t.Length;
                        }
                    }
                }

                // A normal loop exit, including the 60-second login timeout, only shuts the socket
                // down; it does not call AutoReconnect.
                try
                {
                    this.socket.Shutdown(SocketShutdown.Both);
                }
                catch { }

            }
            catch (SocketException e)
            {

                // Covers socket errors and the zero-byte read. The state is set before shutting
                // down so that the other threads' sends stop, then a reconnect is attempted.
                SocketState = ConnectState.Disconnected;
                if (socket != null)
                {
                    try
                    {
                        socket.Shutdown(SocketShutdown.Both);
                    }
                    catch { }

                }
                AutoReconnect();


            }
        }
        #endregion
        /// <summary>
        /// While connecting, it aborts the receive thread and shuts the socket down itself. When
        /// connected, it only changes the state, and the receive loop sees this within one poll and
        /// shuts the socket down.
        /// </summary>
        public void Disconnect()
        {
            if (SocketState == ConnectState.Connecting)
            {
                if (watek != null)
                {
                    watek.Abort();
                    watek = null;
                }
                if (socket != null)
                {
                    try
                    {
                        socket.Shutdown(SocketShutdown.Both);
                        socket = null;
                    }
                    catch { }
                }

                SocketState = ConnectState.Disconnected;

            }
            else if (SocketState == ConnectState.Connected)
            {

                this.SocketState = ConnectState.Disconnected;
            }
        }
        /// <summary>
        /// Ignored unless connected. The uin goes in `to` and the current Unix time in `time`.
        /// </summary>
        public void SendMessage(int uin, string msg)
        {
            if (this.SocketState != ConnectState.Connected)
                return;
            Packet p = new Packet();
            p.id = 4;
            p.to = uin;
            p.time = (int)Misc.GetUnixTime();
            // Longer text is split into 511-character pieces, each sent as its own message with
            // its own timestamp, so every piece fits the 512-byte buf area.
            if (msg.Length > 511)
            {
                string[] parts = SToolkit.Text.SplitToMany(msg, 511);
                foreach (string part in parts)
                {
                    this.SendMessage(uin, part);
                }
                return;
            }
            else
            {
                p.buf = msg;
            }
            this.socketSend(Converts.ObjectToByte(p));
        }
        /// <summary>
        /// Sends packet 6 with the uin in `from`; ignored unless connected.
        /// </summary>
        public void RegisterUser(int uin)
        {
            if (!isConnected)
                return;
            Packet p = new Packet();
            p.id = 6;
            try
            {
                p.from = uin;
            }
            catch (FormatException) { return; }
            socketSend(SToolkit.Converts.ObjectToByte(p));



        }
        /// <summary>
        /// Every outgoing frame passes through here. It is dropped without notice when there is no
        /// connected socket. A SocketException marks the connection as lost and runs AutoReconnect
        /// on the calling thread.
        /// </summary>
        public void socketSend(byte[] w)
        {
            if ((socket != null) && socket.Connected)
            {
                byte[] _w;
                // Locking the socket keeps frames from the receive, picture and file threads from
                // interleaving on the wire.
                lock (this.socket)
                {
                    try
                    {
                        // Encrypted with the same password-derived hashes that the receive loop
                        // uses to decrypt SECURE_OUT frames.
                        _w = Crypt.EncryptAES(w, Crypt.HashMD5(str_to_ent(Password)), Crypt.HashMD5(str_to_ent(Password)));
                        this.socket.Send(_w);
                    }
                    catch (NullReferenceException) { }
                    catch (SocketException)
                    {
                        this.SocketState = ConnectState.Disconnected;
                        this.AutoReconnect();
                    }
                }

            }
        }
        /// <summary>
        /// Packet 123, sent after 60 idle seconds and in answer to the server's own 123.
        /// </summary>
        private void sendPing()
        {
            socketSend(Converts.ObjectToByte(new Packet() { id = 123 }));

        }
        public void Init()
        {
            if (Autoconnect)
                Connect();
        }
        /// <summary>
        /// Sends packet 11 with the current status in `from` and the description in buf. The
        /// description is cut to 511 characters, and null becomes "". The stored copy is what
        /// MyDesc and the state events report.
        /// </summary>
        public void SetDescription(string what)
        {
            if (SocketState != ConnectState.Connected)
                return;
            Packet p = new Packet();
            p.id = 11;
            p.from = (int)this.m_cur_status;
            if (string.IsNullOrEmpty(what))
            {
                this.m_last_opis = "";
            }
            else if (what.Length > 511)
            {
                this.m_last_opis = what.Substring(0, 511);
            }
            else
            {
                this.m_last_opis = what;
            }
            p.buf = this.m_last_opis;
            socketSend(Converts.ObjectToByte(p));
        }
        /// <summary>
        /// Packet 14 with the uin in `from`. Like every send, it is dropped when not connected, and
        /// any exception is swallowed.
        /// </summary>
        public void UnregisterUser(int pUIN)
        {
            try
            {
                socketSend(Converts.ObjectToByte(new Packet() { id = 14, from = pUIN }));
            }
            catch { }
        }

        /// <summary>
        /// The avatar address is built from the same "ec.server" base as the server list, with the
        /// uin in the query string and a 5000 ms timeout.
        /// </summary>
        public Image GetUserAvatar(int pUIN)
        {
            return Web.FetchImage((string)Tools.UserAppDataRegistry.GetValue("ec.server", "http://www.chatserver.example") + "/vbulletin/image.php?u=" + pUIN, 5000);
        }
        /// <summary>
        /// Each byte becomes the char with the same code, so 0x41 gives 'A' and values above 127
        /// map to U+0080..U+00FF.
        /// </summary>
        private string byte2string(byte[] b)
        {
            string s = "";
            for (int i = 0; i < b.Length; i++)
            {
                s = s + (char)b[i];
            }
            return s;
        }

        /// <summary>
        /// Runs on its own thread after the peer accepts a picture; the argument array is [peer
        /// uin, JPEG bytes, timestamp id]. It announces the size, streams the bytes in frames of up
        /// to 1024 bytes while the id is still in m_imagesToSend, then sends either done or a
        /// cancel notice.
        /// </summary>
        private void xferBitmap(object o)
        {
            object[] obj = (object[])o;
            int uin = (int)obj[0];
            int time = (int)obj[2];

            byte[] image = (byte[])obj[1];

            Packet p = new Packet();
            p.time = time;
            p.id = (int)Packets.CLI_IMG_START;
            p.to = uin;
            // The receiver parses this text to size its buffer and to measure progress.
            p.buf = image.Length.ToString();
            p.buf2 = "picture.jpg";


            socketSend(Converts.ObjectToByte(p));

            p.id = (int)Packets.CLI_IMG_REST;
            byte[] b1, b2;
            b1 = new byte[512];
            b2 = new byte[512];
            MemoryStream ms;
            MemoryStream ms2 = new MemoryStream(image);

            BinaryReader br = new BinaryReader(ms2);

            int sent = 0;

            // CancelImageSend, a receiver cancel (code 2) or a disconnect remove the key and stop
            // the loop after the current frame.
            while (m_imagesToSend.ContainsKey(time))
            {
                int r1 = br.Read(b1, 0, 512);
                int r2 = br.Read(b2, 0, 512);
                if (r1 == 0)
                    break;
                // The valid-byte count travels in the from slot of the hand-built frame. For
                // example, a 2500-byte picture goes out as 1024, 1024 and 452 bytes.
                p.from = r1 + r2;
                using (ms = new MemoryStream())
                {
                    BinaryWriter bb = new BinaryWriter(ms);
                    bb.Write(p.id);
                    bb.Write(p.from);
                    bb.Write(p.to);
                    bb.Write(b1);
                    bb.Write(b2);
                    bb.Write(p.time);
                    this.socketSend(ms.ToArray());

                }
                sent += r1 + r2;

                // With 2500 bytes, progress reports 40, 81 and then 100.
                OnSendImageUpdate.Invoke(time, (int)((((float)sent) / image.Length) * 100.0f));

                System.Threading.Thread.Sleep(1);
            }

            br.Close();
            ms2.Dispose();

            // If the key is still present, the whole picture was sent. DONE is sent and the entry
            // is removed, so OnSendImageEnd fires exactly once.
            if (m_imagesToSend.ContainsKey(p.time))
            {
                p.time = time;
                p.id = (int)Packets.CLI_IMG_DONE;
                p.buf = "picture.jpg";

                socketSend(Converts.ObjectToByte(p));
                m_imagesToSend.Remove(p.time);
                OnSendImageEnd.Invoke(time);
                return;
            }
            else
            {
                // Cancelled: -1 is reported locally and code 3 tells the receiver, which drops its
                // partial buffer.
                OnSendImageUpdate.Invoke(time, -1);
                p.id = (int)Packets.CLI_IMG_OK;
                p.from = 3;
                socketSend(Converts.ObjectToByte(p));
            }

        }
        /// <summary>
        /// Sends one packet per contact whose UIN parses as an integer, all with the same
        /// timestamp. buf2 lists every other contact's UIN followed by ';'. For example, contacts
        /// 10, 20 and 30 give buf2 "20;30;" for recipient 10. A non-numeric UIN gets no packet but
        /// still appears in the others' lists.
        /// </summary>
        public void SendMultiMessage(string pMessage, List<Contact> pList)
        {
            if (!isConnected)
                return;
            int time = (int)Misc.GetUnixTime();

            int uin;
            foreach (Contact c in pList)
            {
                if (int.TryParse(c.UIN, out uin))
                {
                    Packet p = new Packet();
                    p.time = time;
                    p.id = (int)Packets.MSG_MULTI;
                    p.buf = pMessage;
                    p.to = uin;
                    StringBuilder sb = new StringBuilder();
                    foreach (Contact d in pList)
                    {
                        if (!string.Equals(d.UIN, c.UIN, StringComparison.InvariantCultureIgnoreCase))
                            sb.AppendFormat("{0};", d.UIN);

                    }
                    p.buf2 = sb.ToString();

                    socketSend(Converts.ObjectToByte(p));
                }

            }

        }

        /// <summary>
        /// The status only travels in the description packet, so it is stored and then the last
        /// description is resent. Ignored when not connected.
        /// </summary>
        public void SetStatus(PresenceStatuses pStatus)
        {
            if (isConnected)
            {
                this.m_cur_status = pStatus;
                this.SetDescription(this.m_last_opis);
            }
        }

        public string MyDesc()
        {
            return this.m_last_opis;
        }
        /// <summary>
        /// Any status outside the four handled values throws InvalidOperationException.
        /// </summary>
        public ECommunicator.PluginSDK.Status MyStatus()
        {
            switch (this.m_cur_status)
            {
                case PresenceStatuses.away: return ECommunicator.PluginSDK.Status.Away;
                case PresenceStatuses.invisible: return ECommunicator.PluginSDK.Status.Invisible;
                case PresenceStatuses.online: return ECommunicator.PluginSDK.Status.Online;
                case PresenceStatuses.offline: return ECommunicator.PluginSDK.Status.Offline;
                default: throw new InvalidOperationException();
            }
        }
        /// <summary>
        /// The game id goes in `from` and the peer in `to`. There is no connection check here;
        /// socketSend drops the frame when there is no socket.
        /// </summary>
        public void SendGamePacket(int userUid, int gameId, string buf1, string buf2)
        {
            Packet p = new Packet();
            p.id = (int)Packets.GAME_PACKET;
            p.from = gameId;
            p.to = userUid;
            p.buf = buf1;
            p.buf2 = buf2;
            p.time = 0;
            socketSend(Converts.ObjectToByte(p));
        }

        /// <summary>
        /// Every search clears earlier rows and advances the offset by 10 after the caller has read
        /// it. For example, two SearchOnline calls send offsets 0 and 10.
        /// </summary>
        private void SearchSend(Packet p)
        {
            m_search.Clear();
            m_startOffset += 10;
            socketSend(SToolkit.Converts.ObjectToByte(p));


        }
        /// <summary>
        /// Search type 0 in `to`. A uin that does not parse is searched as 0.
        /// </summary>
        public void SearchByUin(string pUin)
        {
            Packet p = new Packet();
            m_startOffset = 0;
            p.id = (int)Packets.CLI_SEARCH;
            p.to = 0;
            try
            {
                p.from = int.Parse(pUin);
            }
            catch { p.from = 0; }

            SearchSend(p);


        }
        /// <summary>
        /// Search type 1. The nick is entity-encoded the same way as the account name at login.
        /// </summary>
        public void SearchByNick(string pNick)
        {
            m_search.Clear();
            Packet p = new Packet();
            m_startOffset = 0;
            p.id = (int)Packets.CLI_SEARCH;
            p.to = 1;
            p.buf = str_to_ent(pNick);


            SearchSend(p);


        }
        /// <summary>
        /// Packet 7 with `from` 0; `to` carries the current paging offset.
        /// </summary>
        public void SearchOnline()
        {
            Packet p = new Packet();
            p.id = 7;
            p.from = 0;
            p.to = m_startOffset;

            SearchSend(p);
        }
        /// <summary>
        /// Packet 7 with `from` 1 and the same paging offset.
        /// </summary>
        public void SearchOffline()
        {
            Packet p = new Packet();
            p.id = 7;
            p.from = 1;
            p.to = m_startOffset;

            SearchSend(p);
        }
        /// <summary>
        /// The paging offset shared by the search methods. SearchSend, packet 9 with no results,
        /// SearchReset and a new login all change it.
        /// </summary>
        int m_startOffset = 0;
        internal void SearchReset()
        {
            m_startOffset = 0;
        }
        /// <summary>
        /// Uses the current Unix second as the transfer id. A second picture in the same second, or
        /// to a non-numeric UIN, is ignored. The JPEG is stored before the offer goes out, so an
        /// acceptance arriving at any time finds it.
        /// </summary>
        internal void SendPicture(Contact pContact, Bitmap pBitmap)
        {
            int uin = -1;
            if (!int.TryParse(pContact.UIN, out uin))
                return;

            int time = (int)Misc.GetUnixTime();

            if (m_imagesToSend.ContainsKey(time) || uin == -1)
                return;

            Packet p = new Packet();
            p.id = (int)Packets.CLI_IMG_ASK;
            // _uin holds the number received at login.
            p.from = Convert.ToInt32(_uin);
            p.to = uin;
            byte[] jpeg;
            using (MemoryStream ms = new MemoryStream())
            {
                pBitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                jpeg = ms.ToArray();
            }
            m_imagesToSend.Add(time, jpeg);
            p.time = time;
            p.buf = jpeg.Length.ToString();
            p.buf2 = "picture.jpg";
            //send to contact
            OnSendImageStart.Invoke(p.time, p.to);
            socketSend(Converts.ObjectToByte(p));





        }
        /// <summary>
        /// Removing the id stops a running xferBitmap, which then sends the cancel notice. Before
        /// acceptance, it makes a later acceptance start nothing.
        /// </summary>
        internal void CancelImageSend(int pTime)
        {
            m_imagesToSend.Remove(pTime);




        }
        /// <summary>
        /// Answers a CLI_IMG_ASK with 1 to accept or 0 to decline. No local buffer is created here;
        /// that waits for CLI_IMG_START.
        /// </summary>
        internal void ReceiveImage(int pUin, int pTime, bool pAccept)
        {
            Packet p = new Packet();
            p.id = (int)Packets.CLI_IMG_OK;
            p.to = pUin;
            p.time = pTime;
            p.from = pAccept ? 1 : 0;
            socketSend(Converts.ObjectToByte(p));


        }
        /// <summary>
        /// Drops the local buffer, reports -1, and sends code 2, which the sender handles by
        /// stopping its upload.
        /// </summary>
        internal void CancelImageRecv(int pUin, int pTime)
        {

            m_imagesToGet.Remove(pTime);
            OnRecvImageUpdate(pTime, -1);



            Packet p = new Packet();
            p.id = (int)Packets.CLI_IMG_OK;
            p.to = pUin;
            p.from = 2;
            p.time = pTime;
            socketSend(Converts.ObjectToByte(p));
        }
        /// <summary>
        /// Uses the current Unix second as the transfer id; a second file in the same second is
        /// ignored. The file is opened and stored before the offer goes out. Only the file name,
        /// without its directory, and the size as text are sent. An open error is shown in a
        /// message box.
        /// </summary>
        internal void BeginSendFile(int uid, string pFileName)
        {
            int time = (int)Misc.GetUnixTime();
            if (!m_filesToSend.ContainsKey(time))
            {


                try
                {
                    FileStream fs = System.IO.File.Open(pFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    m_filesToSend.Add(time, fs);
                    FileInfo fileinfo = new FileInfo(pFileName);
                    Packet p = new Packet();
                    p.id = (int)Packets.FILE_START;
                    p.buf = Path.GetFileName(pFileName);
                    p.buf2 = fileinfo.Length.ToString();
                    p.time = time;
                    p.from = FILE_ASK;
                    p.to = uid;
                    OnFileSendStart(uid, time, pFileName);
                    socketSend(Converts.ObjectToByte(p));
                }
                catch (Exception e)
                {
                    MyMessageBox.Show(e.Message, "EC");
                }
            }
        }
        /// <summary>
        /// Removing the id stops a running FileTransfer at its next check. The peer is told with
        /// FILE_CANCEL_SEND only while connected.
        /// </summary>
        internal void CancelFileSend(int pUid, int pId)
        {

            m_filesToSend.Remove(pId);
            if (isConnected)
            {
                Packet p = new Packet();
                p.id = (int)Packets.FILE_START;
                p.from = FILE_CANCEL_SEND;
                p.time = pId;
                p.to = pUid;
                socketSend(Converts.ObjectToByte(p));
            }
        }
        /// <summary>
        /// Ignored when not connected or when the id is already known. The answer carries FILE_YES
        /// or FILE_NO in `from`.
        /// </summary>
        internal void ReceiveFile(int pUin, int pId, bool pAccept, string pFilename, long pFileSize)
        {

            if (!isConnected)
                return;
            if (m_filesToGet.ContainsKey(pId))
                return;
            Packet p = new Packet();
            p.id = (int)Packets.FILE_START;
            p.time = pId;
            p.to = pUin;

            p.from = pAccept ? FILE_YES : FILE_NO;


            if (pAccept)
            {
                object[] o = new object[3];
                try
                {
                    // The entry is added before the file is created, so a failing Create leaves
                    // o[0] null and CancelFileRecv can still find the entry and remove it.
                    m_filesToGet.Add(pId, o);
                    FileStream fs = System.IO.File.Create(pFilename);
                    o[0] = fs;
                    o[1] = pFileSize;
                    o[2] = pFilename;

                }
                catch
                {
                    CancelFileRecv(pUin, pId);

                }

            }
            socketSend(Converts.ObjectToByte(p));
        }
        /// <summary>
        /// Only acts on a known id. It closes the stream if there is one, reports -1 and tells the
        /// sender with FILE_CANCEL_RECV while connected.
        /// </summary>
        internal void CancelFileRecv(int pUin, int pId)
        {
            if (m_filesToGet.ContainsKey(pId))
            {
                object[] o = m_filesToGet[pId];
                FileStream fs = ((FileStream)o[0]);
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();

                }
                m_filesToGet.Remove(pId);
                OnFileRecvUpdate(pId, -1);
                if (isConnected)
                {
                    Packet p = new Packet();
                    p.id = (int)Packets.FILE_START;
                    p.from = FILE_CANCEL_RECV;
                    p.time = pId;
                    p.to = pUin;
                    socketSend(Converts.ObjectToByte(p));
                }
            }
        }


        /// <summary>
        /// Runs on its own thread after the peer sends FILE_YES; the argument array is [peer uin,
        /// transfer id]. Chunks of up to 1024 bytes go out in the same hand-built layout as
        /// pictures, with progress as a percentage of the file length. For example, a 1500-byte
        /// file is sent as 1024 and 476 bytes, reporting 68 and then 100.
        /// </summary>
        void FileTransfer(object Tag)
        {
            object[] o = (object[])Tag;
            int uin = (int)o[0];
            int id = (int)o[1];
            FileStream fs = m_filesToSend[id];
            Packet p = new Packet();
            p.time = id;
            p.id = (int)Packets.FILE_WORK;
            p.to = uin;
            byte[] b1 = new byte[512], b2 = new byte[512];

            int count = 0;
            long size = fs.Length;
            while (m_filesToSend.ContainsKey(id))
            {
                int r1 = fs.Read(b1, 0, 512);
                int r2 = fs.Read(b2, 0, 512);

                // A zero first read means end of file.
                if (r1 == 0)
                {
                    break;
                }
                p.from = r1 + r2;
                using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                {
                    using (BinaryWriter bb = new BinaryWriter(ms))
                    {
                        bb.Write(p.id);
                        bb.Write(p.from);
                        bb.Write(p.to);
                        bb.Write(b1);
                        bb.Write(b2);
                        bb.Write(p.time);

                        socketSend(ms.ToArray());
                    }
                }
                count += r1 + r2;

                OnFileSendUpdate(id, (int)((((float)count) / (size)) * 100.0f));

                System.Threading.Thread.Sleep(1);
            }
            fs.Close();
            fs.Dispose();
            // The key is still present only when nothing cancelled the transfer. The entry is then
            // removed, OnFileSendEnd fires, and FILE_END is sent while connected. Otherwise -1 is
            // reported, since the cancel was already signalled by whoever removed the key.
            if (m_filesToSend.ContainsKey(id))
            {
                m_filesToSend.Remove(id);
                OnFileSendEnd(id);
                if (isConnected)
                {
                    p.id = (int)Packets.FILE_END;
                    p.time = id;
                    p.to = uin;
                    socketSend(Converts.ObjectToByte(p));
                }
            }
            else
            {
                OnFileSendUpdate(id, -1);
            }
        }

        /// <summary>
        /// The uin must be numeric, because int.Parse throws otherwise. The game type goes in
        /// `from` and the peer in `to`; nothing is sent when not connected.
        /// </summary>
        internal void SendGamePacket(string uin, Games gameType, string s1, string s2)
        {
            if (isConnected)
            {
                Packet p = new Packet();
                p.id = (int)Packets.GAME_PACKET;
                p.from = (int)gameType;
                p.to = int.Parse(uin);
                p.buf = s1;
                p.buf2 = s2;
                p.time = 0;
                socketSend(Converts.ObjectToByte(p));
            }
        }

        /// <summary>
        /// Search type 2. The address is sent as given, without entity encoding.
        /// </summary>
        internal void SearchByEmail(string pEmail)
        {
            m_search.Clear();
            Packet p = new Packet();
            m_startOffset = 0;
            p.id = (int)Packets.CLI_SEARCH;
            p.to = 2;
            p.buf = pEmail;

            SearchSend(p);
        }

        /// <summary>
        /// Limits what the import deserializer may create: List&lt;CUser&gt;, the types reachable
        /// from CUser inside CUser's assembly, primitives, enums, string and DateTime. Any other
        /// name, or one that does not resolve, throws SerializationException, which the import
        /// handler reports as "Import failed".
        /// </summary>
        private sealed class ImportBinder : System.Runtime.Serialization.SerializationBinder
        {
            /// <summary>
            /// Built once, on first use of the binder.
            /// </summary>
            private static readonly HashSet<Type> userTypes = CollectUserTypes(typeof(CUser), new HashSet<Type>());

            /// <summary>
            /// Walks from CUser through array element types, base types and every declared instance
            /// field, public or not. It stops at types from other assemblies, and the set doubles
            /// as a visited list, so types that refer to each other do not recurse forever.
            /// </summary>
            private static HashSet<Type> CollectUserTypes(Type type, HashSet<Type> set)
            {
                while (type.IsArray)
                    type = type.GetElementType();
                if (type.Assembly != typeof(CUser).Assembly || !set.Add(type))
                    return set;
                if (type.BaseType != null)
                    CollectUserTypes(type.BaseType, set);
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    CollectUserTypes(f.FieldType, set);
                return set;
            }

            /// <summary>
            /// Arrays are checked by their element type, so a CUser[] passes wherever CUser does.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(typeName + ", " + assemblyName, false);
                if (type != null)
                {
                    Type element = type;
                    while (element.IsArray)
                        element = element.GetElementType();
                    if (type == typeof(List<CUser>) || userTypes.Contains(element)
                        || type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(DateTime))
                        return type;
                }
                throw new System.Runtime.Serialization.SerializationException("Type not allowed: " + typeName);
            }
        }
    }
}
