/*
 * Independent tests of the encrypted profile storage, the toolkit's hash, codec and bitmap-shape
 * helpers, the built-in skin, and contact matching. Each storage test works on a profile file in
 * its own fresh temp subfolder, and reopens the file with a new Storage to show values were
 * written rather than held in memory.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using ECommunicator.PluginSDK;
using SToolkit;
using Xunit;

namespace ECommunicator.Tests
{
	public class LibraryTests
	{
		static string NewProfileFile()
		{
			// A new GUID-named folder per call keeps tests from sharing a profile; the folder
			// itself is not created here.
			return Path.Combine(Path.GetTempPath(), "ectest_" + Guid.NewGuid().ToString("N"), "p.db");
		}

		[Fact]
		public void ProfileOpensOnlyWithItsPasswordAndKeepsValuesAndHistory()
		{
			string file = NewProfileFile();
			Storage.CreateNew(file, "secret");
			Assert.True(Storage.TryToOpen(file, "secret"));
			Assert.False(Storage.TryToOpen(file, "wrong"));
			// With the wrong password TryToOpen only returns false, while the constructor throws
			// UnauthorizedAccessException.
			Assert.Throws<UnauthorizedAccessException>(() => new Storage(file, "wrong"));

			Storage s = new Storage(file, "secret");
			s.SetValue("main.first.run", true);
			s.SetValue("main.last.x", 120);
			s.SetValue("gg.uin", "1234");
			DateTime when = new DateTime(2026, 3, 4, 23, 30, 0, DateTimeKind.Utc);
			// Two entries fall on the same day and the third on the next, so the day query below
			// returns two. They are stored with protocol "GG" but read back with "gg", so the
			// lookup matches across case.
			s.AddHistory(true, "1234", "hello there", "GG", when);
			s.AddHistory(false, "1234", "hi", "GG", when.AddMinutes(1));
			s.AddHistory(false, "1234", "next day", "GG", when.AddDays(1));

			Storage again = new Storage(file, "secret");
			Assert.True(again.GetBool("main.first.run"));
			Assert.Equal(120, again.GetInt("main.last.x"));
			Assert.Equal("1234", again.GetString("gg.uin"));
			// Missing keys give defaults rather than throwing: null, 0 and false.
			Assert.Null(again.GetString("missing"));
			Assert.Equal(0, again.GetInt("missing"));
			Assert.False(again.GetBool("missing"));

			var day = again.GetHistory("1234", "gg", when.Date);
			Assert.Equal(2, day.Count);
			Assert.Equal(true, day[0][0]);
			Assert.Equal("hello there", day[0][2]);
			// The stored time comes back as a string that parses with the invariant culture to the
			// same instant.
			Assert.Equal(when, DateTime.Parse((string)day[0][3], System.Globalization.CultureInfo.InvariantCulture));
		}

		[Fact]
		public void ToolkitHashesAFileInFullAndShapesAPaletteBitmap()
		{
			string file = Path.GetTempFileName();
			File.WriteAllText(file, "abc");
			// The expected value is the SHA-1 of the file's three bytes as upper-case hex; the
			// whole file is hashed.
			Assert.Equal("A9993E364706816ABA3E25717850C26C9CD0D89D", Crypt.ComputeSHA1Hash(file));
			File.Delete(file);

			// An 8bpp picture, transparent but for its one black pixel at (1, 0).
			using (Bitmap b = new Bitmap(4, 2, PixelFormat.Format8bppIndexed))
			{
				// Bitmap.Palette hands back a copy, so it is edited and assigned back for the
				// colours to take effect.
				ColorPalette palette = b.Palette;
				palette.Entries[0] = Color.Fuchsia;
				palette.Entries[1] = Color.Black;
				b.Palette = palette;
				BitmapData data = b.LockBits(new Rectangle(0, 0, 4, 2), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
				// Zero bytes select palette entry 0, the fuchsia taken as transparent; setting
				// byte 1 makes row 0, column 1 black. Stride covers any row padding.
				byte[] pixels = new byte[data.Stride * 2];
				pixels[1] = 1;
				Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
				b.UnlockBits(data);
				using (GraphicsPath shape = Misc.CalculateControlGraphicsPath(b, Color.Fuchsia))
					Assert.Equal(new RectangleF(1, 0, 1, 1), shape.GetBounds());
			}
		}

		[Fact]
		public void HistorySearchFindsTheStoredMessage()
		{
			string file = NewProfileFile();
			Storage.CreateNew(file, "p");
			Storage s = new Storage(file, "p");
			DateTime when = new DateTime(2026, 1, 2, 10, 0, 0, DateTimeKind.Utc);
			s.AddHistory(false, "alice", "Lunch at NOON?", "EC", when);
			s.AddHistory(true, "bob", "something else", "GG", when);

			// The lower-case search finds "NOON", so matching ignores case, and only that entry
			// matches. A row holds the contact, the protocol and the date as a string.
			var rows = new Storage(file, "p").SearchHistory("noon");
			Assert.Single(rows);
			Assert.Equal("alice", rows[0][0]);
			Assert.Equal("EC", rows[0][1]);
			Assert.Equal(when.Date, DateTime.Parse((string)rows[0][2], System.Globalization.CultureInfo.InvariantCulture).Date);
		}

		[Fact]
		public void BuiltInSkinLoadsWithPlaceholderArt()
		{
			// A null stream gives the built-in skin, which still loads with its own art.
			using (Skin skin = new Skin((Stream)null))
			{
				Assert.True(skin.Loaded);
				Assert.NotEqual(0, skin.AvaSize);
				Assert.NotNull(skin.DefaultAvatar);
				Assert.False(string.IsNullOrEmpty(skin.BodyStyle));
				// The same Bitmap instance is returned for the same path, as the TopShadow
				// property.
				Assert.Same(skin.GetBitmap(@"userlist\shadow_top.png"), skin.TopShadow);
				// An unknown path still yields a placeholder bitmap instead of null.
				Assert.NotNull(skin.GetBitmap(@"icons\nothing_here.png"));
			}
			// A missing skin file leaves Loaded false instead of throwing.
			Assert.False(new Skin("no such file.xml").Loaded);
		}

		[Fact]
		public void ContactMatchIgnoresCaseAndNeedsTheProtocol()
		{
			Contact c = new Contact { Name = "Ann", UIN = "Ann@Host", Protocol = "Tlen" };
			// UIN and protocol match regardless of case; a different protocol, a null UIN, or a
			// contact without a UIN do not match, while a clone does.
			Assert.True(c.Match("ann@host", "TLEN"));
			Assert.False(c.Match("ann@host", "GG"));
			Assert.False(c.Match(null, "Tlen"));
			Assert.True(c.Match((Contact)c.Clone()));
			Assert.False(c.Match(new Contact { Name = "x", Protocol = "Tlen" }));

			HashSet<ElveNex.SDK.CUser> users = new HashSet<ElveNex.SDK.CUser> { new ElveNex.SDK.CUser("Ann@Host", "Ann", "Tlen") };
			// The second user differs from the first only in the case of UIN and protocol and in
			// its name, and the set treats it as equal, so Add returns false.
			Assert.False(users.Add(new ElveNex.SDK.CUser("ann@host", "Other", "TLEN")));
		}

		[Fact]
		public void ElveNexTimeOfDayIsInMilliseconds()
		{
			// The value is compared with the local time of day in milliseconds, with two seconds
			// of slack.
			Assert.InRange(ElveNex.SDK.Info.GetTime(true) - DateTime.Now.TimeOfDay.TotalMilliseconds, -2000, 2000);
		}

		[Fact]
		public void ToolkitCodecsRoundTrip()
		{
			byte[] plain = Encoding.ASCII.GetBytes("forty bytes of packet data, more or less");
			// The hex MD5 string serves as both key and IV below.
			string key = Crypt.HashMD5("password");
			Assert.Equal("5f4dcc3b5aa765d61d8327deb882cf99", key);
			byte[] enc = Crypt.EncryptAES(plain, key, key);
			// Forty plain bytes come back as 64 encrypted ones; decryption may return extra bytes,
			// so only the first 40 are compared.
			Assert.Equal(64, enc.Length);
			byte[] dec = Crypt.DecryptAES(enc, key, key);
			Assert.Equal(plain, new ArraySegment<byte>(dec, 0, plain.Length));

			byte[] text = Encoding.UTF8.GetBytes(new string('x', 5000));
			byte[] packed = SToolkit.Text.Compress(text);
			Assert.True(packed.Length < text.Length);
			// The packed data starts with the uncompressed length as a four-byte integer, 5000
			// here; the repeated character makes the rest smaller than the input.
			Assert.Equal(5000, BitConverter.ToInt32(packed, 0));
			Assert.Equal(text, SToolkit.Text.Decompress(packed));
		}
	}
}
