/*
 * Sends and receives chat lines as UDP datagrams on the multicast group 224.0.0.1. The constructor
 * opens the socket, joins the group and starts an asynchronous receive. Each receive callback
 * decodes one datagram, raises OnNewMessage for datagrams from other hosts, and then starts the
 * next receive, so receives run one after another for the object's lifetime. SendMessage and the
 * receiver share a fixed layout: 32 bytes of sender name followed by 512 bytes of text, zero
 * padded.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using ECommunicator.PluginSDK;
using SToolkit;

namespace ECommunicator.Plugins
{
    public class LanChat
    {
        #region Fields
        private delegate void VoidDel();

        private const int PORT = 47582;

        private Encoding enc = Encoding.Default;

        /// <summary>
        /// True only when the socket was set up and the first receive started; SendMessage does
        /// nothing while it is false.
        /// </summary>
        public bool IsOk;

        private UdpClient m_udp;
        private IPEndPoint m_ip;
        private PluginHost m_host;
        private int m_id;

        private StringStringHandler m_newMessage;
        #endregion

        #region Constructors
        public LanChat(PluginHost pHost, int pId)
        {         

            m_host = pHost;
            m_id = pId;
            try
            {
                m_ip = new IPEndPoint(IPAddress.Parse("224.0.0.1"), PORT);
                // Binding to the same port that datagrams are sent to lets this instance hear
                // every member of the group, and with MulticastLoopback set it also hears its own
                // sends.
                m_udp = new UdpClient(PORT);
                // The second argument is the time-to-live given to outgoing multicast datagrams.
                m_udp.JoinMulticastGroup(
                    IPAddress.Parse("224.0.0.1"), 
                    128
                    );
                m_udp.EnableBroadcast = true;
                m_udp.MulticastLoopback = true;
                m_udp.BeginReceive(
                    new AsyncCallback(aRecv),
                    null
                );
                IsOk = true;
            }
            catch
            {
                // Closing here leaves no socket bound to the port when setup fails part way.
                IsOk = false;
                if (m_udp != null)
                    m_udp.Close();
            }
        }
        #endregion

        #region Events
        public event StringStringHandler OnNewMessage
        {
            // Synchronized accessors lock on this instance, so two subscriptions made at the same
            // time cannot lose one another.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            { m_newMessage += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            { m_newMessage -= value; }
        }
        #endregion

        #region Private Methods
        private void aRecv(IAsyncResult result)
        {
            try
            {
                IPEndPoint ip = new IPEndPoint(0, 0);            
                byte[] data = m_udp.EndReceive(result, ref ip);
                // For a full 544-byte datagram this gives a 32-byte name and a 512-byte message; a
                // 20-byte datagram gives a 20-byte name and an empty message; bytes past 544 are
                // ignored.
                int nameLen = Math.Min(data.Length, 32);
                int messLen = Math.Min(data.Length - nameLen, 512);
                // Trim removes the zero padding that SendMessage leaves after shorter names and
                // texts.
                string uin = enc.GetString(data, 0, nameLen).Trim('\0');
                string mess = enc.GetString(data, nameLen, messLen).Trim('\0');
                IPHostEntry ipEntry = Dns.GetHostEntry(Dns.GetHostName());
                foreach (IPAddress address in ipEntry.AddressList)
                {
                    // A sender matching one of this machine's addresses (compared by hash code) is
                    // treated as an echo of an own message: the event is not raised, but receiving
                    // still continues.
                    if (address.GetHashCode() == ip.Address.GetHashCode())
                    {                    
                        m_udp.BeginReceive(
                            new AsyncCallback(aRecv),
                            null
                        );
                        return;
                    }
                }
                if (m_newMessage != null)
                    m_newMessage(uin, mess);
                m_udp.BeginReceive(
                    new AsyncCallback(aRecv),
                    null
                );
            }
            catch
            {
                // A failed receive or a failing handler must not end the receiving.
                m_udp.BeginReceive(
                    new AsyncCallback(aRecv),
                    null
                );
            }
        }
        #endregion

        #region Public Methods
        public void SendMessage(string s)
        {        
            // The else below belongs to the "longer than 512" check, so an empty string, or IsOk
            // being false, sends nothing. Longer text is split by Text.SplitToMany and each part
            // goes back through this method.
            if (IsOk)
                if (s.Length > 0)
                    if (s.Length > 512)
                        foreach (string part in Text.SplitToMany(s, 512))
                            SendMessage(part);
                    else
                    {
                        byte[] data = enc.GetBytes(s);
                        byte[] senderName = enc.GetBytes(
                            m_host.GetSkin().ProfileName
                        );
                        // Every datagram is the full 544 bytes whatever the text length; unused
                        // bytes stay zero, and the receiver trims them away.
                        byte[] buf = new byte[512 + 32];
                        // Names longer than 32 bytes are cut to their first 32 bytes.
                        Array.Copy(
                            senderName,
                            buf,
                            senderName.Length >= 32 ? 32 : senderName.Length
                        );
                        Array.Copy(data, 0, buf, 32, data.Length);
                        m_udp.Send(buf, buf.Length, m_ip);
                    }
        }
        #endregion
    }
}
