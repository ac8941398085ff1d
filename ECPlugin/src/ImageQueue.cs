using System;
using ECommunicator.PluginSDK;

namespace ECPlugin
{
    /// <summary>
    /// One queued picture transfer: contact, file name, crc and size.
    /// </summary>
    class ImageQueue
    {
        public Contact user;
        public String filename;
        public int crc;
        public Int64 fsize;
        public ImageQueue(Contact _u, String _s, int _i, Int64 _fsize) { user = _u; filename = _s; crc = _i; fsize = _fsize; }
    }
}
