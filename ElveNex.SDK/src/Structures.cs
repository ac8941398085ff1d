/*
 * Shared helpers and data types: string status codes with display names, string splitting,
 * compression, NUL trimming, timestamps, two symmetric ciphers, the PluginEvents callback bag and
 * the CMsg record. Compress pairs with Decompress, Encrypt with Decrypt through one embedded key,
 * and EncryptAES with DecryptAES through a caller-given key and IV.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace ElveNex.SDK {
	public class SearchResoults {
		public int cur_page;
		public int total;

		public SearchResoults(int cur, int tot) {
			this.cur_page = cur;
			this.total = tot;
		}
	}

	/// <summary>
	/// Status codes are strings; IdToDesc turns these four into display names and anything else
	/// into "Unknown".
	/// </summary>
	public class Statuses {
		public const string OFFLINE = "0";
		public const string INVISIBLE = "1";
		public const string AWAY = "8";
		public const string ONLINE = "9";
	}

	public class MiscTools {
		/// <summary>
		/// Splits the string what into pieces of at most max_count characters
		/// </summary>
		public static List<string> SplitToMany(string what, int max_count) {
			List<string> list = new List<string>();
			// Each pass cuts max_count characters off the front, and the remainder always goes in
			// last. "abcdefg" with 3 gives "abc", "def", "g"; "abcdef" gives "abc", "def"; an
			// empty string gives one empty piece.
			while (what.Length > max_count) {
				string s = what.Substring(0, max_count);
				what = what.Remove(0, max_count);
				list.Add(s);
			}
			list.Add(what);
			return list;
		}

		/// <summary>
		/// Output is Base64 of a 4-byte UTF-8 byte count followed by gzip data; Decompress reads
		/// that prefix to size its buffer.
		/// </summary>
		public static string Compress(string text) {
			byte[] buffer = Encoding.UTF8.GetBytes(text);
			MemoryStream ms = new MemoryStream();
			// leaveOpen is true so disposing the gzip stream, which writes its final block, leaves
			// ms readable afterwards.
			using (GZipStream zip = new GZipStream(ms, CompressionMode.Compress, true)) {
				zip.Write(buffer, 0, buffer.Length);
			}

			ms.Position = 0;

			byte[] compressed = new byte[ms.Length];
			ms.Read(compressed, 0, compressed.Length);

			byte[] gzBuffer = new byte[compressed.Length + 4];
			Buffer.BlockCopy(compressed, 0, gzBuffer, 4, compressed.Length);
			Buffer.BlockCopy(BitConverter.GetBytes(buffer.Length), 0, gzBuffer, 0, 4);
			return Convert.ToBase64String(gzBuffer);
		}

		public static string Decompress(string compressedText) {
			byte[] gzBuffer = Convert.FromBase64String(compressedText);
			using (MemoryStream ms = new MemoryStream()) {
				int msgLength = BitConverter.ToInt32(gzBuffer, 0);
				ms.Write(gzBuffer, 4, gzBuffer.Length - 4);

				byte[] buffer = new byte[msgLength];

				ms.Position = 0;
				using (GZipStream zip = new GZipStream(ms, CompressionMode.Decompress)) {
					int total = 0;
					int read;
					// Read may return fewer bytes than asked, so it repeats until the buffer is
					// full or the stream ends; any unfilled tail stays zero and decodes as NUL
					// characters.
					while (total < buffer.Length && (read = zip.Read(buffer, total, buffer.Length - total)) > 0)
						total += read;
				}

				return Encoding.UTF8.GetString(buffer);
			}
		}
	}

	public class Info {
		public static string IdToDesc(string id) {
			switch (id) {
				case Statuses.OFFLINE: return "Offline";
				case Statuses.ONLINE: return "Online";
				case Statuses.AWAY: return "Away";
				case Statuses.INVISIBLE: return "Invisible";
			}
			return "Unknown";
		}

		public static int GetTime() {
			return GetTime(false);
		}

		/// <summary>
		/// With sinceMidnight it gives milliseconds since local midnight, at most 86,400,000,
		/// because both times are converted to UTC and the offset cancels. Otherwise it gives whole
		/// seconds since the Unix epoch.
		/// </summary>
		public static int GetTime(bool sinceMidnight) {
			if (sinceMidnight) {
				TimeSpan ts2 = DateTime.Now.ToUniversalTime() -
							   DateTime.Today.ToUniversalTime();
				return (int)(ts2.TotalSeconds * 1000);
			}
			TimeSpan ts = (DateTime.Now.ToUniversalTime() -
						   new DateTime(1970, 1, 1));
			return (int)ts.TotalSeconds;
		}

		/// <summary>
		/// Keeps only the text before the first NUL, so "ab\0cd" becomes "ab"; a null msg throws on
		/// the first IndexOf.
		/// </summary>
		public static string clearStr(string msg) {
			if (msg.IndexOf('\0') != -1)
				msg = msg.Substring(0, msg.IndexOf('\0'));
			msg = msg.Trim(new char[] { '\0' });
			return msg;
		}
	}

	/// <summary>
	/// Callback slots a protocol reaches through IChatProtocol.Events; every field is null until
	/// something assigns it.
	/// </summary>
	public class PluginEvents {
		public getString getForumAcc;
		public getString getForumPass;
		public getString getEmail;

		public AddUserDelegate addUser;
		public GetUsersDelegate getUsers;
		public TwoStringsDelegate showInfo;
		public getBitmapDelegate getAvatar;
		public refreshUserWindow userWindowRefresh;
		public showBitmapDelegate showBitmap;
		public addTransferFileDelegate addTransferFile;
		public updateTransferFileDelegate updateTransferFile;
		public AskYesNoDelegate askYesNo;
		public showLinkDelegate showLink;

		// network events
		public onMessage Message;
		public onStatusChange StatusChange;
		public onConnected ConnectState;
		public onMultiMessage MultiMessage;
		public onGamePacket GamePacket;
	}

	public static class Crypt {
		/// <summary>
		/// Rijndael with a 256-bit block and key in CBC mode. pass and chain are used as ASCII
		/// bytes and must each give exactly 32 bytes, or setting Key or IV throws. Zero padding
		/// rounds the output up to a multiple of 32, so 40 bytes become 64.
		/// </summary>
		public static byte[] EncryptAES(byte[] what, string pass, string chain) {
			RijndaelManaged aes = new RijndaelManaged();
			aes.Mode = CipherMode.CBC;
			aes.BlockSize = 256;
			aes.KeySize = 256;
			aes.Padding = PaddingMode.Zeros;
			aes.Key = Encoding.ASCII.GetBytes(pass);
			aes.IV = Encoding.ASCII.GetBytes(chain);
			ICryptoTransform enc = aes.CreateEncryptor();
			MemoryStream ms = new MemoryStream();
			CryptoStream stream = new CryptoStream(ms, enc, CryptoStreamMode.Write);
			
			stream.Write(what, 0, what.Length);
			stream.FlushFinalBlock();
			byte[] data = ms.ToArray();
			
			ms.Close();
			stream.Close();
			return data;
		}

		public static byte[] DecryptAES(byte[] what, string pass, string chain) {
			RijndaelManaged aes = new RijndaelManaged();
			aes.Mode = CipherMode.CBC;
			aes.BlockSize = 256;
			aes.KeySize = 256;
			aes.Padding = PaddingMode.Zeros;
			aes.Key = Encoding.ASCII.GetBytes(pass);
			aes.IV = Encoding.ASCII.GetBytes(chain);
			ICryptoTransform dec = aes.CreateDecryptor();

			MemoryStream ms = new MemoryStream(what);
			CryptoStream stream = new CryptoStream(ms, dec, CryptoStreamMode.Read);
			
			// The buffer matches the ciphertext length and zero padding is not stripped, so
			// trailing zeros come back with the data.
			byte[] data = new byte[what.Length];
			stream.Read(data, 0, data.Length);
			
			ms.Close();
			stream.Close();
			return data;
		}

		/// <summary>
		/// On any failure the input comes back unchanged, so the return value alone cannot show
		/// whether encryption happened.
		/// </summary>
		public static string Encrypt(string toEncrypt) {
			try {
				return Encrypt(toEncrypt, false);
			}
			catch {
				return toEncrypt;
			}
		}

		/// <summary>
		/// Triple DES in ECB mode with PKCS7 padding, Base64-encoded; null or empty input gives "".
		/// The key is the embedded string's UTF-8 bytes, or their 16-byte MD5 hash with useHashing,
		/// and Decrypt needs the same choice.
		/// </summary>
		public static string Encrypt(string toEncrypt, bool useHashing) {
			if (toEncrypt == null || toEncrypt == "") return "";
			try {
				byte[] keyArray;
				byte[] toEncryptArray = Encoding.UTF8.GetBytes(toEncrypt);

				string key = "PLACEHOLDER_KEY_24_CHARS";

				if (useHashing) {
					MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
					keyArray = hashmd5.ComputeHash(Encoding.UTF8.GetBytes(key));
					hashmd5.Clear();
				}
				else
					keyArray = Encoding.UTF8.GetBytes(key);

				TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
				tdes.Key = keyArray;
				tdes.Mode = CipherMode.ECB;
				tdes.Padding = PaddingMode.PKCS7;

				ICryptoTransform cTransform = tdes.CreateEncryptor();
				// PKCS7 pads to a multiple of 8 bytes: 5 bytes become 8, 8 become 16.
				byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
				tdes.Clear();
				return Convert.ToBase64String(resultArray, 0, resultArray.Length);
			}
			catch {
				return toEncrypt;
			}
		}

		/// <summary>
		/// Input that is not valid Base64 or fails to decrypt is returned as given.
		/// </summary>
		public static string Decrypt(string cipherString) {
			try {
				return Decrypt(cipherString, false);
			}
			catch {
				return cipherString;
			}
		}

		public static string Decrypt(string cipherString, bool useHashing) {
			if (cipherString == null || cipherString == "") return "";
			try {
				byte[] keyArray;
				byte[] toEncryptArray = Convert.FromBase64String(cipherString);

				string key = "PLACEHOLDER_KEY_24_CHARS";

				if (useHashing) {
					MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
					keyArray = hashmd5.ComputeHash(Encoding.UTF8.GetBytes(key));
					hashmd5.Clear();
				}
				else {
					keyArray = Encoding.UTF8.GetBytes(key);
				}

				TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
				tdes.Key = keyArray;
				tdes.Mode = CipherMode.ECB;
				tdes.Padding = PaddingMode.PKCS7;

				ICryptoTransform cTransform = tdes.CreateDecryptor();
				byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
				tdes.Clear();

				return Encoding.UTF8.GetString(resultArray);
			}
			catch {
				return cipherString;
			}
		}
	}

	public class CMsg {
		public string msg;
		public DateTime stamp;

		public CMsg(string m, DateTime dt) {
			msg = m;
			stamp = dt;
		}
	}
}
