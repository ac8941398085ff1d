/*
 * Holds one file transfer's state in public fields: the plugin SDK transfer, its DotMSN P2P
 * session and handler, the file stream and two flags.
 */
using System.Windows.Forms;
using System.IO;
using XihSolutions.DotMSN.DataTransfer;

namespace MsnPlugin
{
    class TransferItem
    {
        public string fileName = "";
        public bool isImage = false;
        public bool sending = false;
        public ECommunicator.PluginSDK.Transfer transfer;
        public P2PTransferSession session;
        public MSNSLPHandler handler;
        public FileStream stream;
    }
}
