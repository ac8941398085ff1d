/*
 * Registers a protocol with the plugin host, plus a setup item whose icon is computed from that
 * protocol's own status. It also declares the fixed-layout packet struct, the packet ids and the
 * presence states.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Web;
using ECommunicator.PluginSDK;

namespace ECPlugin
{
    /// <summary>
    /// The EC plugin: its protocol and its setup panel, whose icon is the own status.
    /// </summary>
    public class Plugin : IPlugin
    {
        public void Load(PluginHost pHost)
        {
            Protocol protocol = new Protocol();
            pHost.RegisterProtocol(protocol);
            // The delegate closes over protocol, so the icon reflects the status at the moment the
            // host invokes it.
            pHost.RegisterItem(delegate { return protocol.GetStatusIcon(protocol.GetMyStatus(), null); }, null, typeof(SetupControl), Tools.C_ELVENEX, "", null);
        }

        public string QueryInfo()
        {
            return Tools.C_ELVENEX;
        }
    }

    //packet layout
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Packet
    {
        public int id;
        public int from;
        public int to;
        /// <summary>
        /// Pack = 1 removes padding, and each string is marshaled inline as a fixed 512-character
        /// buffer, so longer text is truncated.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public string buf;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public string buf2;
        public int time;
    };

    //packet ids
    internal enum Packets
    {
        CLI_SEARCH = 13,

        CLI_IMG_START = 22,
        CLI_IMG_REST = 23,
        CLI_IMG_DONE = 24,
        CLI_IMG_ASK = 25,
        CLI_IMG_OK = 26,

        SER_LINK = 27,
        MSG_MULTI = 28,

        CLI_IP_PORT = 29,
        GAME_PACKET = 30,
        /// <summary>
        /// Values are explicit, so listing order does not affect ids.
        /// </summary>
        IMPORT = 21,

        FILE_START = 31,
        FILE_WORK = 32,
        FILE_END = 33
    };

    //online statuses
    public enum PresenceStatuses
    {
        /// <summary>
        /// Zero makes offline the enum's default value.
        /// </summary>
        offline = 0,
        online = 1,
        away = 2,
        invisible = 3
    }
}
