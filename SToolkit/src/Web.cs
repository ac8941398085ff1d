/*
 * Downloads a URL over HTTP, either decoded into an Image or read whole as a string. Both methods
 * build the request the same way: a timeout, no caching and no proxy. Any exception, from the
 * request, a bad status or decoding, is written to the console and turned into a null return, so
 * callers must check for null.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Drawing;

namespace SToolkit
{
    public sealed class Web
    {
        /// <summary>
        /// Download image from web
        /// </summary>
        public static Image FetchImage(string pURL, int pTimeout)
        {
            try
            {
                Stream dataStream = null;
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(pURL);
                // The timeout is in milliseconds and bounds the wait for GetResponse.
                req.Timeout = pTimeout;
                req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                // A null proxy makes the request connect directly, ignoring any system proxy
                // setting.
                req.Proxy = null;
                // A non-success HTTP status makes GetResponse throw, which lands in the catch and
                // returns null.
                HttpWebResponse res = (HttpWebResponse)req.GetResponse();
                dataStream = res.GetResponseStream();
                // The image reads its stream for as long as it lives, so it gets a copy in memory
                // that stays open, and the response can be closed.
                MemoryStream imageStream = new MemoryStream();
                dataStream.CopyTo(imageStream);
                imageStream.Position = 0;
                // Data that is not a readable image throws here and is also reported as null.
                Image image = Image.FromStream(imageStream);
                dataStream.Close();
                res.Close();
                dataStream.Dispose();
                return image;
            }
            catch (Exception e)
            {
                // Only the message is kept; the caller sees null.
                Console.WriteLine(e.Message);
                return null;
            }
        }

        /// <summary>
        /// Download source code of a web site
        /// </summary>
        public static string FetchPage(string pURL, int pTimeout)
        {
            try
            {
                Stream dataStream = null;
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(pURL);
                req.Timeout = pTimeout;
                req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                req.Proxy = null;
                HttpWebResponse res = (HttpWebResponse)req.GetResponse();
                dataStream = res.GetResponseStream();
                // Without an explicit encoding the reader assumes UTF-8 unless the body starts
                // with a byte order mark.
                StreamReader reader = new StreamReader(dataStream);
                string responseFromServer = reader.ReadToEnd();
                dataStream.Close();
                res.Close();
                reader.Close();
                reader.Dispose();
                dataStream.Dispose();
                return responseFromServer;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return null;
            }
        }
    }
}
