using System.Net.Sockets;
using ECommunicator.PluginSDK;
using SToolkit;
using System.Drawing;

namespace ECommunicator.Plugins
{
    class LanChatPlugin : IPlugin
    {
        LanChatProto lcp;
        private PluginHost Host;

        public void Load(PluginHost pHost)
        {
            Host = pHost;
            lcp = new LanChatProto(pHost);

            if (lcp.IsOk)
            {
                pHost.RegisterHiddenProtocol((IPluginProtocol)lcp);
                pHost.RegisterItem(
                    "icons\\lanchat.png", 
                    delegate(Rectangle r) { OpenChat(); }, 
                    null, "LANchat", 
                    string.Empty, 
                    null
                );
                pHost.RegisterFixedContact(
                    "LANchat", 
                    delegate { OpenChat(); }, 
                    ToggleChat, 
                    delegate { return lcp.Enabled; }
                );                
            }
        }


        public void OpenChat()
        {
            lcp.Init2();
            if (!Host.MultiChatBox.OpenWindow(lcp.m_id))
            {
                lcp.m_id = -1;
                OpenChat();
            }
        }


        public void ToggleChat()
        {
            lcp.Enabled = !lcp.Enabled;
        }

        public string QueryInfo()
        {
            return "Chat in LAN";
        }
    }
}
