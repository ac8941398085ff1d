/*
 * Wires a LanChatProto into the host. Load registers the protocol, a toolbar item and a fixed
 * contact, but only when the protocol's socket setup succeeded. The item and the contact both open
 * the shared chat window, and the contact also toggles whether incoming messages are shown.
 */
using System.Net.Sockets;
using ECommunicator.PluginSDK;
using SToolkit;
using System.Drawing;

namespace ECommunicator.Plugins
{
    class LanChatPlugin : IPlugin
    {
        LanChatProto protocol;
        private PluginHost Host;

        public void Load(PluginHost pHost)
        {
            Host = pHost;
            protocol = new LanChatProto(pHost);

            if (protocol.IsOk)
            {
                pHost.RegisterHiddenProtocol(protocol);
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
                    delegate { return protocol.Enabled; }
                );                
            }
        }


        public void OpenChat()
        {
            protocol.RequestWindow();
            // If the host cannot open the stored window id, the id is reset so that RequestWindow
            // asks for a new window, and the call repeats until a window opens.
            if (!Host.MultiChatBox.OpenWindow(protocol.m_id))
            {
                protocol.m_id = -1;
                OpenChat();
            }
        }


        public void ToggleChat()
        {
            protocol.Enabled = !protocol.Enabled;
        }

        public string QueryInfo()
        {
            return "Chat in LAN";
        }
    }
}
