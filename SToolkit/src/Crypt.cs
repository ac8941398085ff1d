/*
 * Encrypts and decrypts bytes with Rijndael in CBC mode, and gives hex digests: MD5 of a string
 * and SHA-1 of a file. Data from EncryptAES comes back through DecryptAES only with the same pass
 * and chain strings. Each method builds its own provider, so calls share no state.
 */
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace SToolkit
{
	public sealed class Crypt
	{
		/// <summary>
		/// Encrypt a value with AES
		/// </summary>
		public static byte[] EncryptAES(byte[] what, string pass, string chain)
		{
			byte[] enc;
			RijndaelManaged aes = new RijndaelManaged();
			aes.Mode = CipherMode.CBC;
			// A 256-bit block means the IV built from chain must be 32 bytes; pass and chain each
			// give one byte per ASCII character.
			aes.BlockSize = 256;
			aes.KeySize = 256;
			// Zero padding rounds the output up to whole 32-byte blocks, so 40 input bytes give
			// 64.
			aes.Padding = PaddingMode.Zeros;
			aes.Key = Encoding.ASCII.GetBytes(pass);
			aes.IV = Encoding.ASCII.GetBytes(chain);

			using (ICryptoTransform cp = aes.CreateEncryptor())
			{
				using (MemoryStream ms = new MemoryStream())
				{
					using (CryptoStream cs = new CryptoStream(ms, cp, CryptoStreamMode.Write))
					{
						cs.Write(what, 0, what.Length);
						// Flushing writes the final padded block before the stream's bytes are
						// copied out.
						cs.FlushFinalBlock();
						enc = ms.ToArray();
						ms.Close();
						cs.Close();
					}
				}
			}

			return enc;
		}

		/// <summary>
		/// Decrypt a value with AES
		/// </summary>
		public static byte[] DecryptAES(byte[] what, string pass, string chain)
		{
			byte[] dec;
			RijndaelManaged aes = new RijndaelManaged();
			aes.Mode = CipherMode.CBC;
			aes.BlockSize = 256;
			aes.KeySize = 256;
			aes.Padding = PaddingMode.Zeros;
			aes.Key = Encoding.ASCII.GetBytes(pass);
			aes.IV = Encoding.ASCII.GetBytes(chain);

			using (ICryptoTransform cp = aes.CreateDecryptor())
			{
				using (MemoryStream ms = new MemoryStream(what))
				{
					using (CryptoStream cs = new CryptoStream(ms, cp, CryptoStreamMode.Read))
					{
						// The result is as long as the ciphertext, so the zeros added as padding
						// on encryption stay at its end.
						dec = new byte[what.Length];
						cs.Read(dec, 0, dec.Length);
						ms.Close();
						cs.Close();
					}
				}
			}

			return dec;
		}

		/// <summary>
		/// Return a hashed value with MD5
		/// </summary>
		static public string HashMD5(string Value, Encoding encoding)
		{
			// Null is hashed like the empty string, and the output is 32 lowercase hex characters.
			if (string.IsNullOrEmpty(Value))
				Value = "";

			MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
			byte[] bs = encoding.GetBytes(Value);
			bs = md5.ComputeHash(bs);
			StringBuilder s = new StringBuilder();
			foreach (byte b in bs)
			{
				s.AppendFormat("{0:x2}", b);
			}
			return s.ToString();
		}

		/// <summary>
		/// Return a hashed value with MD5 [Encoding.Default]
		/// </summary>
		static public string HashMD5(string Value)
		{
			// Encoding.Default is not the same on every system, so non-ASCII text can hash
			// differently from machine to machine.
			return HashMD5(Value, Encoding.Default);
		}

		/// <summary>
		/// Compute sha1 of a given file
		/// </summary>
		public static string ComputeSHA1Hash(string pFilename)
		{
			var result = new StringBuilder();

			// FileShare.Read lets other readers keep the file open while it is hashed, and 8192 is
			// the read buffer size.
			using (var fs = new FileStream(pFilename, FileMode.Open, FileAccess.Read, FileShare.Read, 8192))
			{
				var hasher = new SHA1CryptoServiceProvider();
				hasher.ComputeHash(fs);
				for (int i = 0; i < hasher.Hash.Length; ++i)
				{
					// Two uppercase hex digits per byte, giving 40 characters.
					result.AppendFormat("{0:X2}", hasher.Hash[i]);
				}
			}

			return result.ToString();
		}
    }
}
