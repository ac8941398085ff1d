/*
 * Runs one GG protocol session for the plugin host. Connect starts a background thread that asks
 * an HTTP directory for a server address, opens a TCP socket and hands it to ReadFunc. ReadFunc
 * reassembles packets, answers the login seed and turns server packets into the public events.
 * Outgoing requests go through SendPacket, which frames a structure behind an eight-byte type and
 * length header, or write the same header by hand; both take send_lock so frames from different
 * threads do not interleave. SocketState and isConnected track the session, and assigning
 * isConnected tears down the socket and raises OnConnected or OnDisconnected; most failures then
 * go to AutoReconnect.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO;
using ECommunicator.PluginSDK;
using ElroTor.CrashLog;
using System.Threading;
using System.Diagnostics;
using System.Drawing;
using SToolkit;


namespace GGPlugin {
    public class GaduGadu {
        /// <summary>
        /// Guards socketstate only; sending uses send_lock instead.
        /// </summary>
        private object cs = new object();
        /// <summary>
        /// Connect sets Connecting before any background work starts; Connected and Disconnected
        /// are written through the isConnected setter.
        /// </summary>
        private ConnectState socketstate;

        /// <summary>
        /// Reads and writes go through cs, so the connect thread, the reader and callers all see a
        /// whole value.
        /// </summary>
        public ConnectState SocketState
        {
            get
            {
                ConnectState temp;
                lock (cs)
                {
                    temp = socketstate;
                }
                return temp;
            }
            set
            {
                lock (cs)
                {
                    socketstate = value;
                }
            }
        }
        /// <summary>
        /// Shared by the connect thread, the reader and every sender. The isConnected setter shuts
        /// it down and sets it to null; after that SendPacket returns without sending and the
        /// reader fails on it.
        /// </summary>
        Socket socket = null;
        /// <summary>
        /// Code page 1250 is a single-byte encoding, so each character maps to one byte and string
        /// positions equal byte offsets in received packets; ReadFunc relies on this.
        /// </summary>
        Encoding enc = Encoding.GetEncoding(1250);
        Thread read_thread = null;
        /// <summary>
        /// Raw protocol status code, sent at login and by SetDescription; SetStatus changes it, and
        /// the isConnected setter resets it on every disconnect.
        /// </summary>
        private uint cur_status = 21; //gg_status_not_available_descr
        public bool OnlyFriends = false;
        
        /// <summary>
        /// Changing it while connected resends the current description, so the friends-only bit
        /// (0x8000 in the status word) reaches the server at once; while offline it only takes
        /// effect at the next login.
        /// </summary>
        bool only_for_friends
        {
            get { return OnlyFriends; }
            set
            {
                OnlyFriends = value;
                if (isConnected)
                    SetDescription(last_opis);
            }
        }

        public void SendGamePacket(int userUid, int gameId, string buf1, string buf2)
        {
        }

        /// <summary>
        /// The connection events are raised by whichever thread assigns isConnected, and the rest
        /// by the reader thread, so handlers may run on a background thread.
        /// </summary>
        public event VoidHandler OnImportDone;
        public event ChatMessageHandler OnChatMessage;
        public event ContactHandler OnContactImported;
        public event VoidHandler OnConnected;
        public event VoidHandler OnDisconnected;
        public event ContactChangeHandler OnContactChange;
        public event ResoultsDelegate OnSearchDone;
        public event MultiMessageHandler OnMultiMessage;

        /// <summary>
        /// UINs in this list are sent with type byte 1 instead of 3, both in notify lists and by
        /// GetUserStatus.
        /// </summary>
        List<uint> non_friends = new List<uint>();
        /// <summary>
        /// s_seq numbers search requests and seq numbers messages; both are pre-incremented, so the
        /// first value on the wire is 2.
        /// </summary>
        uint s_seq = 1;
        uint seq = 1;
        /// <summary>
        /// Every hand-written frame and every SendPacket call holds this lock for the whole frame,
        /// so the header and body of one packet stay together on the socket.
        /// </summary>
        object send_lock = new object();
        /// <summary>
        /// Set by E_Import and cleared when the final list reply arrives or on disconnect; while it
        /// is set, further imports are ignored.
        /// </summary>
        public bool isImport = false;
        public string GGPassword;
        public int GGUin;
        public bool AutoReconnecting = false;
        Dictionary<string, string> ec_id = new Dictionary<string, string>();
            
        /// <summary>
        /// Sends the contacts in batches of at most 400, each as one notify frame built by
        /// AskUserlist. Every batch but the last uses type 15 and the last uses 16, which marks
        /// where the list ends. Example: 900 contacts give batches of 400, 400 and 100 with types
        /// 15, 15 and 16, while exactly 400 give one batch of type 16. Contacts are removed from
        /// the caller's list as they are taken, so it is empty afterwards; an empty list sends
        /// nothing.
        /// </summary>
        public void SendUserlistToNotify(List<Contact> users)
        {
            List<Contact> tlist = new List<Contact>(400);

            uint type;
            type = 15;

            while (users.Count > 0)
            {
                tlist.Add(users[0]);
                users.RemoveAt(0);
                // The type switches before the size check, so the batch that takes the last
                // contact is the one marked final.
                if (users.Count == 0) type = 16;
                if (tlist.Count == 400 || users.Count == 0)
                {
                    AskUserlist(tlist, type);
                    tlist.Clear();
                }
            }
        }

        private void loadNonFriends()
        {
        }

        private void saveNonFriends()
        {
        }

        /// <summary>
        /// Sends a raw search packet of type 20. Its length field of 5 plus the text covers the
        /// one-byte request kind and the four-byte sequence number that come before the text. It
        /// does nothing while offline, and only an IOException (a failed write) turns into a
        /// disconnect.
        /// </summary>
        public void MakeSearch(string what)
        {
            if (!isConnected) return;
            try
            {
                // A fresh stream and writer wrap the shared socket on each call; BinaryWriter
                // writes each field little-endian.
                NetworkStream net = new NetworkStream(socket);
                BinaryWriter bw = new BinaryWriter(net);

                byte[] b = enc.GetBytes(what);

                lock (send_lock)
                {
                    bw.Write((uint)20);
                    bw.Write((uint)(5 + b.Length));
                    bw.Write((byte)3);
                    // Incremented inside the lock, so two concurrent searches never share a
                    // sequence number.
                    bw.Write(++s_seq);
                    bw.Write(b);
                    bw.Flush();
                }
            }
            catch (IOException)
            {
                isConnected = false;
                AutoReconnect();
            }
        }
        /// <summary>
        /// Last description sent by SetDescription, already cut to 70 characters; null until the
        /// first one is sent, and reused by Disconnect and SetStatus.
        /// </summary>
        private string last_opis = null;
        bool _isConnected = false;
        public bool isConnected
        {
            get
            {
                return _isConnected;
            }
            // Assigning true sets Connected and raises OnConnected. Assigning false, even when
            // already false, sets Disconnected, clears isImport, shuts down and forgets the
            // socket, resets cur_status and raises OnDisconnected.
            set
            {
                // The state changes first, so AutoReconnect, called right after a false
                // assignment, already finds Disconnected and may retry.
                SocketState = value ? ConnectState.Connected : ConnectState.Disconnected;

                _isConnected = value;
                if (value == false)
                {
                    isImport = false;
                    if (socket != null)
                    {
                        try
                        {
                            // Shutdown errors on a socket that is already broken are ignored; the
                            // socket is dropped either way.
                            socket.Shutdown(SocketShutdown.Both);
                        }
                        catch
                        {
                        }
                        socket = null;
                    }
                    cur_status = 21; //gg_status_not_available_descr
                }
                if (value)
                    OnConnected();
                else
                    OnDisconnected();
            }
        }
        /// <summary>
        /// Turns the own status into a label: 2 and 4 give Online, 3 and 5 Away, and 20 and 22
        /// Invisible. Any other code gives Online while connected, so 21 reads Online until the
        /// session actually drops.
        /// </summary>
        private string stat2string()
        {
            if (!isConnected) return "Offline";
            switch (cur_status)
            {
                case 2:
                case 4:
                    return "Online";
                case 3:
                case 5:
                    return "Away";
                case 20:
                case 22:
                    return "Invisible";
                default:
                    if (isConnected) return "Online";
                    else return "Offline";
            }
        }
        /// <summary>
        /// Requests the server-side contact list with a type 2 userlist request and no text. The
        /// reply arrives in ReadFunc as packet type 16 parts, and the contacts are raised one by
        /// one through OnContactImported. Nothing is sent while offline or while an import is
        /// running.
        /// </summary>
        public void E_Import() //nazwa metody wymagana przez rurki 
        {
            if (!isConnected || isImport) return;
            isImport = true;
            Misc.Packets.gg_userlist_request gur = new Misc.Packets.gg_userlist_request();
            gur.type = 2;
            gur.request = "";
            SendPacket(22, gur);
        }
        /// <summary>
        /// Wraps one chunk of exported list text in a userlist request of packet type 22, with type
        /// 0 for the first chunk and 1 for every later one.
        /// </summary>
        private void SendUserlist(bool first, string s)
        {
            Misc.Packets.gg_userlist_request gur = new Misc.Packets.gg_userlist_request();
            if (first)
            {
                gur.type = 0;
                first = false;
            }
            else
                gur.type = 1;
            gur.request = s;
            SendPacket(22, gur);
        }
        /// <summary>
        /// Builds one text line per contact, with the name in the first four fields, the group
        /// color in the sixth and the UIN in the seventh; the import in ReadFunc reads fields 3 and
        /// 6 back from the same positions. Lines are gathered into chunks of up to 2000 characters,
        /// and when the next line would pass that limit the gathered text is sent and the line
        /// starts a new chunk. Example: with 100-character lines, twenty lines fill exactly 2000
        /// and go out when the twenty-first arrives. An empty list sends nothing.
        /// </summary>
        public void E_Export(List<Contact> pList) //nazwa metody wymagana przez rurki 
        {
            if (!isConnected) return;
            StringBuilder sb = new StringBuilder();
            bool firstpkt = true;
            for (int i=0; i<pList.Count;i++)
            {
                Contact c = pList[i];
                string line= String.Format("{0};{0};{0};{0};0;{1};{2};;0;;0;;0;0\r\n", c.Name, c.GroupColor??"", c.UIN);
                if (sb.Length + line.Length > 2000)
                {
                    SendUserlist(firstpkt, sb.ToString());
                    if (firstpkt)
                        firstpkt = false;
                    sb.Remove(0, sb.Length);
                    sb.Append(line);
                }
                else
                {
                    sb.Append(line);
                }

                // The last contact always flushes whatever has been gathered, even a chunk holding
                // only that one line.
                if (i==pList.Count-1)
                    SendUserlist(firstpkt, sb.ToString());
            }
        }

        /// <summary>
        /// Starts a connection only when not connected; Connect applies its own further checks.
        /// </summary>
        public void E_Connect(object s, EventArgs e) //nazwa metody wymagana przez rurki 
        {
            if (!isConnected) Connect();
        }

        public void E_Disconnect(object s, EventArgs e) //nazwa metody wymagana przez rurki 
        {
            if (isConnected) Disconnect();
        }

        /// <summary>
        /// Large logo for the host, chosen only by whether the session is connected.
        /// </summary>
        public Bitmap getLogo() //nazwa metody wymagana przez rurki 
        {
            if (isConnected) return GGPlugin.Resources.big_online;
            else return GGPlugin.Resources.big_offline;
        }

        /// <summary>
        /// Maps a raw status byte to the host's Status, so the plain and "with description" variant
        /// of each state give the same value. Any other value trips an assertion in debug builds
        /// and is treated as Offline. Callers cast to byte, so flag bits above the low byte, such
        /// as 0x8000, are dropped before mapping.
        /// </summary>
        private Status gg2ever(byte b)
        {
            switch (b)
            {
                case 2://gg_status_avail
                case 4://gg_status_avail_descr
                    return Status.Online;
                case 3://gg_status_away
                case 5://gg_status_away_descr
                    return Status.Away;
                case 20: //gg_status_invisible
                case 22://gg_status_invisible_descr
                    return Status.Invisible;
                case 1://gg_status_not_avail
                case 21://gg_status_not_available_descr
                    return Status.Offline;
                default:
                    System.Diagnostics.Debug.Assert(false);
                    return Status.Offline;
            }
        }

        /// <summary>
        /// Picks the icon for a state, using the "_opis" variant when a non-empty description is
        /// given; a Status value outside the four handled ones throws ArgumentOutOfRangeException.
        /// </summary>
        public System.Drawing.Bitmap getStatusIcon(Status stat, string pDesc)
        {
            switch (stat)
            {
                case Status.Offline:
                    if (string.IsNullOrEmpty(pDesc))
                        return GGPlugin.Resources.GG_offline;
                    return GGPlugin.Resources.GG_offline_opis;
                case Status.Online:
                    if (string.IsNullOrEmpty(pDesc))
                        return GGPlugin.Resources.GG_online;
                    return GGPlugin.Resources.GG_online_opis;
                case Status.Away:
                    if (string.IsNullOrEmpty(pDesc))
                        return GGPlugin.Resources.GG_away;
                    return GGPlugin.Resources.GG_away_opis;
                case Status.Invisible:
                    if (string.IsNullOrEmpty(pDesc))
                        return GGPlugin.Resources.GG_invisible;
                    return GGPlugin.Resources.GG_invisible_opis;
                default:
                    throw new ArgumentOutOfRangeException("stat");
            }
        }

        

        /// <summary>
        /// Starts a connection attempt on a background thread. It does nothing without a UIN and
        /// password, and nothing unless the state is Disconnected, which keeps overlapping attempts
        /// out. The state becomes Connecting before the thread starts, so a second call made right
        /// away returns early.
        /// </summary>
        public void Connect()
        {
            if (GGUin == 0 || string.IsNullOrEmpty(GGPassword)) return;
            if (isConnected) return;
            if (SocketState != ConnectState.Disconnected) return;
            SocketState = ConnectState.Connecting;
            // A reader still running from an earlier session is only forgotten here, not stopped;
            // a new one is created after the next TCP connect.
            if (read_thread!=null && read_thread.IsAlive)
                read_thread = null;
            Thread t = new Thread(BeginConnect);
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Body of the connect thread. It queries the HTTP directory for a server address using the
        /// UIN, then opens the TCP socket and starts ReadFunc. The state stays Connecting until the
        /// server's packet type 3 makes the reader set isConnected. A failed lookup, a malformed
        /// reply or a failed TCP connect sets isConnected to false, which makes the state
        /// Disconnected and lets AutoReconnect try again.
        /// </summary>
        private void BeginConnect(object o)
        {
            string data = null;
            try
            {
                string _url = "http://appmsg.gadu-gadu.pl/appsvc/appmsg4.asp?fmnumber={0}&version={1}&lastmsg={2}";
                // The version and lastmsg parameters are fixed texts placed into the query string.
                string _fullurl = String.Format(_url, GGUin, "6, 0", "0");
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(_fullurl);
                HttpWebResponse res = (HttpWebResponse)req.GetResponse();

                // The whole reply body is read as text before any socket work begins.
                StreamReader _in = new StreamReader(res.GetResponseStream());
                data = _in.ReadToEnd();
                _in.Close();
                res.Close();
                _in.Dispose();
            }
            catch (IOException ioe)
            {
                isConnected = false;
                AutoReconnect();
                return;
            }
            catch (WebException webe) 
            {
                isConnected = false;
                AutoReconnect();
                return;
            }

            // A Disconnect during the lookup has already dropped this attempt.
            if (SocketState != ConnectState.Connecting) return;

            // The reply is expected to hold exactly four space-separated tokens, with the third
            // being host:port; any other shape, or a host or port that cannot be connected to,
            // counts as a failed attempt and goes to AutoReconnect.
            string[] t_message = data.Split(" ".ToCharArray(),StringSplitOptions.RemoveEmptyEntries);

            if (t_message.Length == 4)
            {
                // A third token of the form host:port splits into two parts. A token without a
                // colon makes adres[1] throw inside the try below, where it is handled like a
                // refused connection.
                string[] adres = t_message[2].Split(new char[] { ':' });
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream,
                    ProtocolType.Tcp);

                try
                {
                    // The catch below takes every exception, so an unreachable host and a port
                    // that is not a valid number all count as one failed attempt.
                    socket.Connect(adres[0], Convert.ToInt32(adres[1]));
                    if (socket.Connected)
                    {
                        //czytaj
                        read_thread = new Thread(ReadFunc);
                        // A background thread does not keep the process alive at exit.
                        read_thread.IsBackground = true;
                        read_thread.Start();
                    }
                }
                catch
                {
                    isConnected = false;

                    AutoReconnect();
                }
            }
            else
            {
                isConnected = false;
                AutoReconnect();
            }

            return;
        }

        /// <summary>
        /// Frames a structure for sending: the body is the structure's byte image, prefixed by a
        /// gg_packet header with the type and body length. With no structure only the header is
        /// sent, as for the keepalive. Only a SocketException turns into a disconnect and
        /// reconnect; any other exception reaches the caller.
        /// </summary>
        private void SendPacket(uint type, object _rest)
        {
            try
            {
                byte[] packet;

                lock (send_lock)
                {
                    // Returns quietly when a disconnect has already cleared the socket.
                    if (socket == null) return;
                    if (_rest == null)
                    {
                        Misc.Packets.gg_packet gp = new Misc.Packets.gg_packet();
                        gp.type = type;
                        gp.length = 0;
                        packet = Misc.StructureToByteArray(gp);
                    }
                    else
                    {
                        byte[] body = Misc.StructureToByteArray(_rest);
                        Misc.Packets.gg_packet g = new Misc.Packets.gg_packet();
                        g.type = type;
                        g.length = (uint)body.Length;
                        byte[] header = Misc.StructureToByteArray(g);
                        packet = new byte[header.Length + body.Length];
                        Array.Copy(header, 0, packet, 0, header.Length);
                        Array.Copy(body, 0, packet, header.Length, body.Length);
                    }
                    if (socket != null && packet != null)
                        socket.Send(packet, SocketFlags.None);
                }
            }
            catch (SocketException se)
            {
                isConnected = false;
                AutoReconnect();
            }
        }
      
        /// <summary>
        /// Writes one notify frame by hand. The header holds the given type and a body length of
        /// five bytes per contact, and each contact adds its UIN as a four-byte number and a
        /// one-byte type: 1 for UINs in non_friends and 3 otherwise. A UIN that does not parse is
        /// written as 0. Example: 400 contacts give a body length of 2000.
        /// </summary>
        private void AskUserlist(List<Contact> lista, uint type)
        {
            lock (send_lock)
            {
                NetworkStream net = new NetworkStream(socket);
                BinaryWriter bw = new BinaryWriter(net);

                bw.Write(type);
                bw.Write((uint)(5 * lista.Count));

                foreach (Contact c in lista)
                {
                    uint i = 0;
                    uint.TryParse(c.UIN, out i);
                    bw.Write(i);
                    if (non_friends.Contains(i))
                        bw.Write((byte)1);
                    else bw.Write((byte)3);
                    bw.Flush();
                }
            }
        }

        /// <summary>
        /// Loop of the reader thread. buf holds received bytes from current_packet_start to
        /// end_of_data, and each pass may read more, then handles at most one whole packet whose
        /// eight-byte header gives its type and body length. It also sends a keepalive every 180
        /// seconds. The exception that ends it decides whether AutoReconnect runs.
        /// </summary>
        private void ReadFunc(object o)
        {
            // Time since 1970 in UTC at the start, compared with the current value to time the
            // keepalive.
            TimeSpan ptstamp = (DateTime.Now.ToUniversalTime() - new DateTime(1970, 1, 1));

            StringBuilder sb = new StringBuilder();
            bool long_msg_started = false;
            try
            {
                byte[] buf = new byte[65536];
                ///na poczatek bufora
                int current_packet_start = 0;
                ///koniec danych w buforze
                int end_of_data = 0;

                while (Thread.CurrentThread.IsAlive)
                {
                    // Poll waits at most 1000 microseconds for readable data, so the loop never
                    // blocks and can still send keepalives.
                    bool poll = socket.Poll(1000, SelectMode.SelectRead);

                    TimeSpan curstamp = (DateTime.Now.ToUniversalTime() - new DateTime(1970, 1, 1));
                    if (curstamp.TotalSeconds - ptstamp.TotalSeconds > 180)
                    {
                        // Packet type 8 with no body goes out once more than 180 seconds have
                        // passed since the last one.
                        SendPacket(8, null);
                        ptstamp = (DateTime.Now.ToUniversalTime() - new DateTime(1970, 1, 1));
                    }
                    {
                        // With no new data and no whole header buffered there is nothing to do, so
                        // the thread sleeps half a second.
                        if (!poll && (end_of_data - current_packet_start) < 8)
                        {
                            System.Threading.Thread.Sleep(500); //morfologiczny lag. brak danych do przetworzenia to śpimy 
                            continue;
                        }

                        // Reads when data is waiting or when a header is still incomplete.
                        if (poll || (end_of_data - current_packet_start) < 8)
                        {
                            if (current_packet_start > 0)
                            {
                                // Moves the unhandled bytes to the front of buf so the read gets
                                // the most room. Example: a start of 100 and an end of 130 move 30
                                // bytes to positions 0 to 29, giving an end of 30 and a start of
                                // 0.
                                Buffer.BlockCopy(buf, current_packet_start, buf, 0, end_of_data - current_packet_start);
                                end_of_data -= current_packet_start;
                                current_packet_start = 0;
                            }
                            // A result of zero or less is turned into a SocketException so the
                            // general catch below drops the session and retries.
                            int readed_now = socket.Receive(buf, end_of_data, buf.Length - end_of_data, SocketFlags.None);
                            if (readed_now <= 0) //rozłączono
                                throw new SocketException();//umieszczamy jakikolwiek zdefiniowany wyjątek bazuwoący na możliwe błędy połączenia
                            end_of_data += readed_now;
                        }

                        uint p_type;
                        uint p_len;

                        if (end_of_data - current_packet_start >= 8)
                        {
                            //mamy cały nagłówek w buforze
                            p_type = BitConverter.ToUInt32(buf, current_packet_start);
                            p_len = BitConverter.ToUInt32(buf, current_packet_start + 4);
                            ElroTor.CrashLog.Debug.WriteLine(p_len, "packet length");
                            // A length that could never fit in buf beside its header (more than
                            // 65528 bytes) is treated as a broken connection.
                            if (p_len > buf.Length - 8)
                                throw new SocketException();

                            // An incomplete packet stays in buf, and the loop comes back to it
                            // after more data arrives.
                            if ((end_of_data - current_packet_start) >= p_len + 8) //mamy cały pakiet. przetwarzamy go
                            {
                                current_packet_start += 8; //pomijamy nagłówek

                                switch (p_type)
                                {
                                    // The server's welcome carries the seed for the password hash.
                                    // The reply asks for the status chosen before connecting (plain
                                    // "available" unless Away or Invisible was chosen), plus the
                                    // friends-only bit when it is set.
                                    case 1:
                                        {
                                            // Guards like this one skip a body too short for its
                                            // fixed fields; current_packet_start still moves past
                                            // it after the switch.
                                            if (p_len < 4) break;
                                            // The seed is combined with GGPassword by
                                            // Misc.get_gg_login_hash to fill the hash field.
                                            uint seed = BitConverter.ToUInt32(buf, current_packet_start + 0);

                                            Misc.Packets.gg_login60 p = new Misc.Packets.gg_login60();
                                            p.external_ip = 0;
                                            p.external_port = 0;
                                            p.hash = Misc.get_gg_login_hash(GGPassword, seed);
                                            p.image_size = 0;
                                            p.local_ip = 0;
                                            p.local_port = 0;
                                            p.status = 2; //gg_status_avail
                                            if (cur_status == 5) p.status = 3; //gg_status_away
                                            if (cur_status == 22) p.status = 20; //gg_status_invisible
                                            // Uses the same friends-only bit that SetDescription
                                            // adds.
                                            if (only_for_friends) p.status |= 0x8000;
                                            p.uin = (uint)GGUin;
                                            p.unknown1 = 0;
                                            p.unknown2 = 0xbe;
                                            p.version = 36;
                                            // The login structure goes out as packet type 21.
                                            SendPacket(21, p);
                                        }
                                        break;
                                    case 3:
                                        // The own status is stored in its "with description" form,
                                        // "available" unless Away or Invisible was chosen;
                                        // SetStatus and SetDescription send this value later.
                                        if (cur_status != 5 && cur_status != 22)
                                            cur_status = 4; //gg_status_avail_descr
                                        // Setting this raises OnConnected and makes the state
                                        // Connected, ending the Connecting phase that Connect
                                        // began.
                                        isConnected = true;
                                        break;
                                    // Shows an error box and ends the reader without
                                    // AutoReconnect, so a refused login is not retried.
                                    case 9:
                                        isConnected = false;
                                        SocketState = ConnectState.Disconnected;
                                        MyMessageBox.Show("Can't login to GG server", "GG");
                                        OnDisconnected();
                                        return;
                                    case 2:
                                        {
                                            if (p_len < 8) break;
                                            // The body holds the UIN and the status word, four
                                            // bytes each, then an optional description that takes
                                            // the rest of the packet.
                                            uint p_uin = BitConverter.ToUInt32(buf, current_packet_start + 0);
                                            uint p_status = BitConverter.ToUInt32(buf, current_packet_start + 4);
                                            string p_desc=null;
                                            if (p_len > 8)
                                            {
                                                p_desc = enc.GetString(buf, current_packet_start + 8, (int)p_len - 8);
                                            }

                                            // Only the low byte of the status word goes through
                                            // gg2ever.
                                            OnContactChange(p_uin.ToString(), p_desc, gg2ever((byte)p_status),"GG");
                                        }
                                        break;
                                    // A list of contact entries of 14 bytes each: the low 24 bits
                                    // of the first word are the UIN and byte 4 is the status. For
                                    // statuses 4, 5, 21 and 22, a length byte at offset 14
                                    // follows, then that many description bytes. Example: an entry
                                    // with status 4 and a 10-byte description takes 14 + 1 + 10 =
                                    // 25 bytes. An entry that would run past the packet end stops
                                    // the walk.
                                    case 17:
                                        {
                                            bool done = false;
                                            int readed = 0;
                                            int tmpcur = current_packet_start;
                                            int packet_end = current_packet_start + (int)p_len;
                                            while (!done && tmpcur + 14 <= packet_end)
                                            {
                                                // Masking off the top byte of the word leaves the
                                                // UIN.
                                                uint p_uin = (BitConverter.ToUInt32(buf, tmpcur)) & 0x00ffffff;
                                                byte p_status = buf[tmpcur + 4];
                                                readed += 14;
                                                string p_desc = null;
                                                if (p_status == 4 || p_status == 5 || p_status == 22 || p_status == 21)
                                                {
                                                    if (tmpcur + 15 > packet_end) break;
                                                    byte desc_len = buf[tmpcur + 14];
                                                    if (tmpcur + 15 + desc_len > packet_end) break;
                                                    // Trailing NULs are trimmed from the description.
                                                    p_desc = enc.GetString(buf, tmpcur + 1 + 14, desc_len).Trim('\0');
                                                    readed += 1 + desc_len;
                                                    tmpcur += 1 + desc_len;
                                                }
                                                tmpcur += 14;
                                                // readed counts the bytes taken so far, and the walk
                                                // ends once it reaches the packet length.
                                                if (readed >= p_len)
                                                    done = true;
                                                OnContactChange(p_uin.ToString(), p_desc, gg2ever(p_status), "GG");
                                            }
                                        }
                                        break;
                                    // A single contact change: the UIN is in the low 24 bits of
                                    // the first word, the status is at byte 4, and a description
                                    // runs from offset 14 to the end, cut at its first NUL.
                                    // Packets of 5 to 14 bytes carry no description.
                                    case 15:
                                        {
                                            if (p_len < 5) break;
                                            uint p_uin = (BitConverter.ToUInt32(buf, current_packet_start)) & 0x00ffffff;
                                            byte p_status = buf[current_packet_start + 4];
                                            string p_desc = null;
                                            if (p_len > 14)
                                            {
                                                p_desc = enc.GetString(buf, current_packet_start + 14, (int)p_len - 14);
                                                if (p_desc.IndexOf('\0') != -1)
                                                    p_desc = p_desc.Substring(0, p_desc.IndexOf('\0'));
                                            }
                                            OnContactChange(p_uin.ToString(), p_desc, gg2ever(p_status), "GG");
                                        }
                                        break;
                                    // Incoming message: the sender is at offset 0, the send time
                                    // at 8 as seconds since 1970 UTC, the message class at 12 and
                                    // the text from 16. Messages of class 16 are never raised.
                                    // When the text holds a NUL, the byte after it picks the
                                    // handling: 1 is read as a conference message, 2 has its own
                                    // path below, and any other value falls through to the plain
                                    // path.
                                    case 10:
                                        {
                                            if (p_len < 16) break;
                                            uint p_sender = BitConverter.ToUInt32(buf, current_packet_start);
                                            uint p_time = BitConverter.ToUInt32(buf, current_packet_start + 8);
                                            uint p_class = BitConverter.ToUInt32(buf, current_packet_start + 12);
                                            string p_msg = enc.GetString(buf, current_packet_start + 16, (int)p_len - 16);
                                            bool handled = false;

                                            if (p_class != 16 && p_msg.IndexOf('\0') > -1)
                                            {
                                                int zero_pos = p_msg.IndexOf('\0');
                                                // Code page 1250 is single-byte, so the NUL's
                                                // character position is its byte offset and the flag
                                                // can be read straight from buf; a NUL at the very
                                                // end gives flag 0.
                                                byte p_flag = (zero_pos + 1 < (int)p_len - 16) ? buf[current_packet_start + 16 + zero_pos + 1] : (byte)0;
                                                if (p_flag == 1)
                                                {
                                                    //wiadomość konferencyjna
                                                    string text = p_msg.Substring(0, zero_pos);
                                                    // rest starts with the flag byte, followed by a
                                                    // four-byte count at offset 1 and then that many
                                                    // four-byte UINs from offset 5; SendMultiMessage
                                                    // writes the same layout.
                                                    byte[] rest = enc.GetBytes(p_msg.Substring(zero_pos + 1));
                                                    int count = rest.Length >= 5 ? BitConverter.ToInt32(rest, 1) : -1;
                                                    // The count must fit in the bytes present. Example:
                                                    // 13 bytes of rest allow up to (13 - 5) / 4 = 2
                                                    // UINs; a larger count sends the message to the
                                                    // plain path below.
                                                    if (count >= 0 && count <= (rest.Length - 5) / 4)
                                                    {
                                                        List<Contact> recipients = new List<Contact>();
                                                        Contact c = new Contact();
                                                        c.UIN = p_sender.ToString();
                                                        c.Protocol = "GG";
                                                        // The sender comes first in the recipient list,
                                                        // ahead of the other participants.
                                                        recipients.Add(c);
                                                        for (int k = 0; k < count; k++)
                                                        {
                                                            c = new Contact();
                                                            c.Protocol = "GG";
                                                            c.UIN = BitConverter.ToInt32(rest, 5 + k * 4).ToString();
                                                            recipients.Add(c);
                                                        }
                                                        OnMultiMessage(p_sender.ToString(), text, recipients);
                                                        handled = true;
                                                    }
                                                }
                                                else if (p_flag == 2)
                                                {
                                                    handled = true;
                                                    if (p_msg.IndexOf('\0') != -1)
                                                        p_msg = p_msg.Substring(0, p_msg.IndexOf('\0'));
                                                    p_msg = p_msg.Trim('\0');
                                                    if (!string.IsNullOrEmpty(p_msg))
                                                    {
                                                        // A time of zero makes the local time of arrival
                                                        // stand in for it.
                                                        if (p_time > 0)
                                                            OnChatMessage(p_sender.ToString(), "GG", p_msg, new DateTime(1970, 1, 1, 0, 0, 0, 0).AddSeconds(p_time).ToLocalTime());
                                                        else
                                                            OnChatMessage(p_sender.ToString(), "GG", p_msg, DateTime.Now.ToLocalTime());
                                                    }
                                                }
                                            }

                                            // Plain messages end here, and so do conference
                                            // messages whose count does not fit; the text is cut
                                            // at its first NUL.
                                            if (!handled && p_class != 16)
                                            {
                                                if (p_msg.IndexOf('\0') != -1)
                                                    p_msg = p_msg.Substring(0, p_msg.IndexOf('\0'));
                                                p_msg = p_msg.Trim('\0');
                                                OnChatMessage(p_sender.ToString(), "GG", p_msg, new DateTime(1970, 1, 1, 0, 0, 0, 0).AddSeconds(p_time).ToLocalTime());
                                            }
                                        }
                                        break;
                                    // Three four-byte fields, a status, the recipient and a
                                    // sequence number, which are only written to the console.
                                    case 5:
                                        {
                                            if (p_len < 12) break;
                                            uint a_status = BitConverter.ToUInt32(buf, current_packet_start);
                                            uint a_recipient = BitConverter.ToUInt32(buf, current_packet_start + 4);
                                            uint a_seq = BitConverter.ToUInt32(buf, current_packet_start + 8);
                                            Console.WriteLine("stat{0} rec{1} seq{2}", a_status, a_recipient, a_seq);
                                        }
                                        break;
                                    // The userlist reply to E_Import can be split over several
                                    // packets. Its first byte is the reply kind: 4 for a part that
                                    // only gets appended and 6 for the part that finishes the
                                    // list. Parts are cut at their first NUL and gathered in sb,
                                    // and long_msg_started keeps sb across packets until the
                                    // finishing part has been handled.
                                    case 16:
                                        {
                                            if (p_len < 1) break;
                                            byte reply_type = buf[current_packet_start];
                                            if (reply_type == 4)
                                            {
                                                if (!long_msg_started)
                                                {
                                                    sb.Remove(0, sb.Length);
                                                    long_msg_started = true;
                                                }
                                                string part = enc.GetString(buf, current_packet_start + 1, (int)p_len - 1);
                                                if (part.IndexOf('\0') != -1)
                                                    part = part.Substring(0, part.IndexOf('\0'));
                                                sb.Append(part);
                                            }
                                            else if (reply_type == 6)
                                            {
                                                // A reply that arrives as a single finishing part
                                                // starts from an empty buffer.
                                                if (!long_msg_started)
                                                    sb.Remove(0, sb.Length);
                                                string part = enc.GetString(buf, current_packet_start + 1, (int)p_len - 1);
                                                if (part.IndexOf('\0') != -1)
                                                    part = part.Substring(0, part.IndexOf('\0'));
                                                sb.Append(part);

                                                // Each line is one contact. Lines starting with
                                                // GG70ExportString or "i;" are skipped, and so are
                                                // lines with fewer than seven fields, an empty name
                                                // or UIN, or a UIN that is not a whole number.
                                                string[] lines = sb.ToString().Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                                                foreach (string line in lines)
                                                {
                                                    if (line.Length >= "GG70ExportString".Length && line.Substring(0, "GG70ExportString".Length).Equals("GG70ExportString", StringComparison.OrdinalIgnoreCase))
                                                        continue;
                                                    if (line.Length >= 2 && line.Substring(0, 2).Equals("i;", StringComparison.OrdinalIgnoreCase))
                                                        continue;

                                                    string[] fields = line.Split(";".ToCharArray());
                                                    if (fields.Length < 7)
                                                        continue;

                                                    string uin = fields[6];
                                                    string name = fields[3];
                                                    if (string.IsNullOrEmpty(uin) || string.IsNullOrEmpty(name))
                                                        continue;

                                                    try
                                                    {
                                                        // Only a FormatException skips the line; the parsed
                                                        // value is discarded and the UIN keeps its text
                                                        // form.
                                                        Convert.ToInt32(uin);
                                                    }
                                                    catch (FormatException)
                                                    {
                                                        continue;
                                                    }

                                                    Contact c = new Contact();
                                                    c.UIN = uin;
                                                    c.Name = name;
                                                    c.GroupColor = null;
                                                    c.Protocol = "GG";
                                                    OnContactImported(c);
                                                }

                                                // Clearing isImport lets E_Import run again.
                                                isImport = long_msg_started = false;
                                                OnImportDone();
                                                MyMessageBox.Show("Import done", "GG");
                                            }
                                        }
                                        break;
                                    // Ends the session and the reader, retrying through
                                    // AutoReconnect when that is enabled.
                                    case 11:
                                        isConnected = false;
                                        AutoReconnect();
                                        return;
                                    // Search reply to MakeSearch. After five leading bytes,
                                    // records are separated by two NULs, and inside a record keys
                                    // and values alternate, separated by single NULs. Each record
                                    // with an FmNumber becomes a row of the number, the nickname
                                    // (or the first name, or null) and a text of the remaining
                                    // fields. Example: a record of FmNumber, 123, nickname, nick,
                                    // city, X gives the row 123, nick and "city: X | ".
                                    case 14:
                                        if (p_len > 5)
                                        {
                                            List<object[]> results = new List<object[]>();
                                            string reply = enc.GetString(buf, current_packet_start + 5, (int)p_len - 5);
                                            foreach (string record in reply.Split(new string[] { "\0\0" }, StringSplitOptions.RemoveEmptyEntries))
                                            {
                                                string[] fields = record.Split("\0".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                                                Dictionary<string, string> values = new Dictionary<string, string>();
                                                // A trailing key without a value is ignored, and a
                                                // repeated key keeps its last value.
                                                for (int k = 0; k + 1 < fields.Length; k += 2)
                                                    values[fields[k]] = fields[k + 1];

                                                if (!values.ContainsKey("FmNumber"))
                                                    continue;

                                                object[] row = new object[3];
                                                row[0] = values["FmNumber"];
                                                values.Remove("FmNumber");
                                                if (values.ContainsKey("nickname"))
                                                {
                                                    row[1] = values["nickname"];
                                                    values.Remove("nickname");
                                                }
                                                else if (values.ContainsKey("firstname"))
                                                {
                                                    row[1] = values["firstname"];
                                                    values.Remove("firstname");
                                                }

                                                StringBuilder info = new StringBuilder();
                                                if (values.ContainsKey("FmStatus"))
                                                {
                                                    byte fm_status;
                                                    // FmStatus is shown as the host's status name when
                                                    // it parses as a byte; it is removed either way so
                                                    // it is not listed again.
                                                    if (byte.TryParse(values["FmStatus"], out fm_status))
                                                        info.AppendFormat("Status: {0} | ", gg2ever(fm_status));
                                                    values.Remove("FmStatus");
                                                }
                                                foreach (KeyValuePair<string, string> kv in values)
                                                    info.AppendFormat("{0}: {1} | ", kv.Key, kv.Value);
                                                row[2] = info.ToString();
                                                results.Add(row);
                                            }
                                            // Raised once per reply with all rows, even when none
                                            // matched; a reply of five bytes or fewer raises
                                            // nothing.
                                            OnSearchDone(results, null);
                                        }
                                        break;
                                    default:
                                        Console.WriteLine("unhandled packet type {0} {0:x}", p_type);
                                        break;
                                }
                                // Steps past the body even when a guard broke out early, so a
                                // short packet never stalls the stream.
                                current_packet_start += (int)p_len;
                            }
                        }

                        // When every buffered byte has been used, both positions go back to 0, so
                        // the next read starts at the front.
                        if (end_of_data == current_packet_start)
                            end_of_data = current_packet_start = 0;
                    }
                }
            }
            catch (NullReferenceException)
            {
                // Reached, for example, when a disconnect on another thread has cleared the
                // socket; the reader ends without a retry.
                isConnected = false;
            }
            // Disconnect aborts the reader while still connecting; that is no failure to retry.
            catch (ThreadAbortException)
            {
                isConnected = false;
            }
            catch
            {
                // Any other failure, such as a closed connection or an oversized length, drops the
                // session and retries when enabled.
                isConnected = false;
                AutoReconnect();
            }
        }

        /// <summary>
        /// Tries again only when AutoReconnecting is set and the state is back to Disconnected. It
        /// blocks the calling thread for two seconds, so calling it from the reader delays that
        /// thread's exit.
        /// </summary>
        public void AutoReconnect()
        {
            if (!AutoReconnecting) return;
            if (isConnected || SocketState != ConnectState.Disconnected) return;
            Thread.Sleep(2000);
            if (AutoReconnecting)
                Connect();
        }

        /// <summary>
        /// Has two cases. While Connecting, the reader is aborted and the state dropped, which also
        /// makes a running BeginConnect give up after its lookup. While Connected, a not-available
        /// status is sent first, keeping the last description if there is one, and then the session
        /// is dropped. When already Disconnected, nothing happens.
        /// </summary>
        public void Disconnect()
        {
            if (SocketState == ConnectState.Connecting)
            {
                if (read_thread != null)
                {
                    // Thread.Abort raises ThreadAbortException in the reader, and its catch ends
                    // the thread without AutoReconnect.
                    read_thread.Abort();
                    read_thread = null;
                }
                isConnected = false;
                return;
            }
            if (SocketState == ConnectState.Connected)
            {
                Misc.Packets.gg_new_status ns = new Misc.Packets.gg_new_status();
                ns.desc_ending_zero = 0;
                if (last_opis != null)
                {
                    ns.description = last_opis;
                    ns.status = 21; //gg_status_not_available_descr
                }
                else
                    ns.status = 1; //gg_status_not_avail
                // Packet type 2 carries a status change, as in SetDescription.
                SendPacket(2, ns);
                isConnected = false;
            }
        }

        /// <summary>
        /// Messages longer than 1800 characters are split by SToolkit.Text.SplitToMany with that
        /// limit, and each piece is sent by a recursive call. A message goes out as hand-written
        /// packet type 11 with the recipient UIN, the sequence number, the class and the text with
        /// a closing NUL, so the length field is 12 plus the text bytes. Example: "hi" becomes 3
        /// text bytes and a length of 15.
        /// </summary>
        public void SendMessage(uint user, string msg)
        {
            try
            {
                if (msg.Length > 1800)
                {
                    string[] parts = SToolkit.Text.SplitToMany(msg, 1800);
                    for (int i = 0; i < parts.Length; i++)
                        SendMessage(user, parts[i]);
                    return;
                }
                string m = msg;
                m = m + '\0';
                NetworkStream net = new NetworkStream(socket);
                BinaryWriter bw = new BinaryWriter(net);
                lock (send_lock)
                {
                    byte[] b = enc.GetBytes(m);
                    bw.Write((uint)11);
                    bw.Write((uint)(12 + b.Length));
                    bw.Write(user);
                    bw.Write(++seq);
                    // Class 16 is used only when the text is empty or starts with a NUL, a class
                    // ReadFunc never raises for incoming messages; all other text uses 40.
                    if (m[0] == 0)
                        bw.Write((uint)16);
                    else
                        bw.Write((uint)40);
                    bw.Write(b);
                    bw.Flush();
                }
            }
            catch (FormatException)
            {
            }
            catch
            {
                // Any failure other than a FormatException, including a socket that is already
                // gone, drops the session and may reconnect.
                isConnected = false;
                AutoReconnect();
            }
        }

        /// <summary>
        /// Sends one message to several contacts. The first contact is the addressee, and the text
        /// is followed by flag byte 1, the count of the other contacts and their UINs, the layout
        /// ReadFunc reads as a conference message. Example: three contacts and the text "hi" give a
        /// length of 12 + 3 + 5 + 2 * 4 = 28. UINs that do not parse are sent as 0.
        /// </summary>
        public void SendMultiMessage(string msg, List<Contact> list)
        {
            try
            {
                if (msg.Length > 1800)
                {
                    string[] parts = SToolkit.Text.SplitToMany(msg, 1800);
                    for (int i = 0; i < parts.Length; i++)
                        SendMultiMessage(parts[i], list);
                    return;
                }
                string m = msg;
                m = m + '\0';
                NetworkStream net = new NetworkStream(socket);
                BinaryWriter bw = new BinaryWriter(net);
                lock (send_lock)
                {
                    byte[] b = enc.GetBytes(m);
                    bw.Write((uint)11);
                    bw.Write((uint)(12 + b.Length + 5 + (list.Count - 1) * 4));
                    int first_uin = 0;
                    int.TryParse(list[0].UIN, out first_uin);
                    bw.Write((uint)first_uin);
                    bw.Write(++seq);
                    if (m[0] == 0)
                        bw.Write((uint)16);
                    else
                        bw.Write((uint)40);
                    bw.Write(b);
                    bw.Write((byte)1);
                    bw.Write((uint)(list.Count - 1));
                    for (int i = 1; i < list.Count; i++)
                    {
                        int uin = 0;
                        int.TryParse(list[i].UIN, out uin);
                        bw.Write((uint)uin);
                    }
                    bw.Flush();
                }
            }
            catch (FormatException)
            {
            }
            catch
            {
                isConnected = false;
                AutoReconnect();
            }
        }

        /// <summary>
        /// The last description sent, or null before any; calls made while not connected leave it
        /// unchanged.
        /// </summary>
        public string MyDescription
        {
            get { return last_opis; }
        }

        /// <summary>
        /// Only the low byte of cur_status is mapped.
        /// </summary>
        public Status MyStatus
        {
            get { return gg2ever((byte)cur_status); }
        }

        /// <summary>
        /// Sends the description with the current status, but only while Connected; at other times
        /// it returns before touching last_opis. null becomes an empty text, and anything longer
        /// than 70 characters keeps its first 70. The friends-only bit is added to the status when
        /// it is set.
        /// </summary>
        public void SetDescription(string what)
        {
            if (SocketState != ConnectState.Connected) return;
            if (what == null)
                last_opis = "";
            else if (what.Length > 70)
                last_opis = what.Substring(0, 70);
            else
                last_opis = what;

            Misc.Packets.gg_new_status ns = new Misc.Packets.gg_new_status();
            ns.description = last_opis;
            ns.status = cur_status;
            if (only_for_friends) ns.status |= 0x8000;
            ns.desc_ending_zero = 0;
            SendPacket(2, ns);
        }

        /// <summary>
        /// Sends one notify entry: UINs in non_friends go as type 1 with packet type 14, and all
        /// others as type 3 with packet type 13, the packet type AddUser also uses.
        /// </summary>
        public void GetUserStatus(uint uid)
        {
            try
            {
                Misc.Packets.gg_add_notify an = new Misc.Packets.gg_add_notify();
                if (non_friends.Contains(uid))
                    an.type = 1;
                else
                    an.type = 3;
                an.uin = uid;
                if (non_friends.Contains(uid))
                    SendPacket(14, an);
                else
                    SendPacket(13, an);
            }
            catch (FormatException)
            {
            }
        }

        public void Init()
        {
            loadNonFriends();
        }

        /// <summary>
        /// Sends the UIN as type 3 with packet type 14.
        /// </summary>
        public void DeleteUser(uint uid)
        {
            try
            {
                Misc.Packets.gg_add_notify an = new Misc.Packets.gg_add_notify();
                an.uin = uid;
                an.type = 3;
                SendPacket(14, an);
            }
            catch (FormatException)
            {
            }
        }

        public void AddUser(uint uid)
        {
            try
            {
                Misc.Packets.gg_add_notify an = new Misc.Packets.gg_add_notify();
                an.uin = uid;
                an.type = 3;
                SendPacket(13, an);
            }
            catch (FormatException)
            {
            }
        }

        /// <summary>
        /// Only the local code is changed here; the server hears about it through SetDescription,
        /// which sends nothing while offline, so a status chosen then is asked for at login.
        /// </summary>
        public void SetStatus(Status status)
        {
            // A Status value outside these four leaves cur_status unchanged.
            switch (status)
            {
                case Status.Online:
                    cur_status = 4; //gg_status_avail_descr
                    break;
                // Only the stored status changes here; the connection stays open.
                case Status.Offline:
                    cur_status = 21; //gg_status_not_available_descr
                    break;
                case Status.Invisible:
                    cur_status = 22; //gg_status_invisible_descr
                    break;
                case Status.Away:
                    cur_status = 5; //gg_status_away_descr
                    break;
            }
            // While connected this resends the same description with the new status.
            SetDescription(last_opis);
        }

        internal void SendPicture(Contact pContact, Bitmap pBitmap)
        {
            if (!isConnected) return;
        }
    }
}
