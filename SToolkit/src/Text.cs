using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;

namespace SToolkit
{
    public sealed class Text
    {
        /// <summary>
        /// Compress GZip archive
        /// </summary>
        public static byte[] Compress(byte[] buffer)
        {
            byte[] gzBuffer = null;
            using (MemoryStream ms = new MemoryStream())
            {
                // leaveOpen is true so ms can still be read after the GZipStream is disposed; that
                // dispose writes the final gzip block, so it must end before the copy below.
                using (GZipStream zip = new GZipStream(ms, CompressionMode.Compress, true))
                    zip.Write(buffer, 0, buffer.Length);

                ms.Position = 0;
                byte[] compressed = new byte[ms.Length];
                ms.Read(compressed, 0, compressed.Length);
                // Output layout is a 4-byte original length, then the gzip data; Decompress
                // depends on this.
                gzBuffer = new byte[compressed.Length + 4];
                Buffer.BlockCopy(compressed, 0, gzBuffer, 4, compressed.Length);
                // The prefix is in machine byte order (little-endian on x86). Example: a
                // 1000-byte input yields 1000 in bytes 0-3.
                Buffer.BlockCopy(BitConverter.GetBytes(buffer.Length), 0, gzBuffer, 0, 4);
            }

            return gzBuffer;
        }

        /// <summary>
        /// Decompress GZip archive
        /// </summary>
        public static byte[] Decompress(byte[] gzBuffer)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // Expects the Compress layout; the 4-byte prefix sets the size of the returned
                // buffer.
                int msgLength = BitConverter.ToInt32(gzBuffer, 0);
                ms.Write(gzBuffer, 4, gzBuffer.Length - 4);
                byte[] buffer = new byte[msgLength];
                ms.Position = 0;
                using (GZipStream zip = new GZipStream(ms, CompressionMode.Decompress))
                {
                    // Read may return less than asked for, so it is repeated until the buffer is
                    // full or the data ends.
                    int read = 0, n;
                    while (read < buffer.Length && (n = zip.Read(buffer, read, buffer.Length - read)) > 0)
                        read += n;
                }

                return buffer;
            }
		}
		
		/// <summary>
		/// Split the string to many strings, each with a specified length
		/// </summary>
		public static string[] SplitToMany(string what, int max_length)
		{
			List<string> strs = new List<string>();

			// A string of exactly max_length stays whole, and an empty string still yields one
			// empty element. Example: 10 chars with max_length 4 give pieces of 4, 4 and 2.
			while (what.Length > max_length)
			{
				string str = what.Substring(0, max_length);
				what = what.Remove(0, max_length);
				strs.Add(str);
			}

			// and the last one
			strs.Add(what);

			// return array
			return strs.ToArray();
		}

		/// <summary>
		/// Encode the URL
		/// </summary>
		public static string UrlEncode(string pSrc)
		{
			return System.Web.HttpUtility.UrlEncode(pSrc);
		}

		/// <summary>
		/// Decode the encoded URL
		/// </summary>
		public static string UrlDecode(string pSrc)
		{
			return System.Web.HttpUtility.UrlDecode(pSrc);
		}
    }
}
