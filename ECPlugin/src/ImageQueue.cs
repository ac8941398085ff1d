/*
 * Bundles one queued image: its contact, file name, crc value and size, all set together by the
 * constructor as public fields.
 */
using System;
using ECommunicator.PluginSDK;

namespace ECPlugin
{
    class ImageQueue
    {
        public Contact user;
        public String filename;
        public int crc;
        public Int64 fsize;
        public ImageQueue(Contact pUser, String pFilename, int pCrc, Int64 pFileSize) { user = pUser; filename = pFilename; crc = pCrc; fsize = pFileSize; }
    }
}
