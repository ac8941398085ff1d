using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Win32;

namespace SToolkit
{
    public sealed class Misc
    {
		/// <summary>
		/// Global random instance
		/// </summary>
		public static readonly Random Rand = new Random();

		/// <summary>
		/// Return the seconds of a unix timestamp
		/// </summary>
		public static long GetUnixTime()
		{
			// Seconds since the Unix epoch in UTC, truncated toward zero by the cast.
			TimeSpan t = (DateTime.Now.ToUniversalTime() - new DateTime(1970, 1, 1));
			return ((long)t.TotalSeconds);
		}

		/// <summary>
		/// Bound a value to be between [min, max]
		/// </summary>
        public static int Clamp(int value, int min, int max)
        {
			// max is applied before min, so when min > max the result is always min.
			value = (value > max) ? max : value;
			value = (value < min) ? min : value;
			return value;
		}

        /// <summary>
        /// Compares 2 colors and return if they are the same
        /// </summary>
        public static bool ColorCompare(ref Color c1, ref Color c2)
        {
            // Alpha is ignored; only R, G and B decide equality.
            return ((c1.R == c2.R) && (c1.G == c2.G) && (c1.B == c2.B));
        }

        /// <summary>
        /// Calculate the control's graphics path by a bitmap and a color that are transparent pixels
        /// </summary>
        /// <param name="TransparentColour">The color that is transparent pixels</param>
        public unsafe static System.Drawing.Drawing2D.GraphicsPath CalculateControlGraphicsPath(Bitmap bitmap, Color TransparentColour)
        {
            int height = bitmap.Height, width = bitmap.Width;
            System.Drawing.Drawing2D.GraphicsPath gp = new System.Drawing.Drawing2D.GraphicsPath();
            int transStart = -1;
            Color pixelColour;

            // Every format but 24bpp is locked as 32bpp ARGB, the 4 bytes a pixel the scan below
            // steps.
            System.Drawing.Imaging.BitmapData bmpData = bitmap.LockBits(new Rectangle(0, 0, width, height), System.Drawing.Imaging.ImageLockMode.ReadOnly,
                bitmap.PixelFormat == System.Drawing.Imaging.PixelFormat.Format24bppRgb ? bitmap.PixelFormat : System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            IntPtr ptr = bmpData.Scan0;
            // Only 24bpp is stepped as 3 bytes per pixel; every other format is stepped as 4 bytes
            // and read as B, G, R from the first three.
            int bytesPerPixel = bitmap.PixelFormat == System.Drawing.Imaging.PixelFormat.Format24bppRgb ? 3 : 4;
            // The padding at the end of each row. Example: width 10 at
            // 24bpp with stride 32 gives 32 - 30 = 2 bytes.
            int rowPadding = bmpData.Stride - width * bytesPerPixel;

            byte* pixel = (byte*)ptr;
            for (int y = 0; y <= height - 1; y++)
            {
                for (int x = 0; x <= width - 1; x++)
                {
                    // Pixel bytes are stored as blue, green, red in memory.
                    int b = *(pixel);               //BLUE
                    int g = *(pixel + 1);           //GREEN
                    int r = *(pixel + 2);           //RED
                    pixelColour = Color.FromArgb(r, g, b);

                    // Each opaque run on a row becomes a rectangle one pixel high, from transStart
                    // up to but not including x.
                    if ((ColorCompare(ref pixelColour, ref TransparentColour)) && (transStart != -1))
                    {
                        // Got to the end of an opaque region, add the rectangle up to this pixel
                        gp.AddRectangle(new Rectangle(transStart, y, x - transStart, 1));
                        transStart = -1;
                    }
                    if ((!ColorCompare(ref pixelColour, ref TransparentColour)) && (transStart == -1))
                    {
                        // Here starts an opaque region
                        transStart = x;
                    }
                    pixel = pixel + bytesPerPixel;
                }
                // A run still open at the end of the row extends to the right edge.
                if (transStart != -1)
                {
                    gp.AddRectangle(new Rectangle(transStart, y, width - transStart, 1));
                    transStart = -1;
                }
                pixel = pixel + rowPadding;
            }
            // The pointer is only valid while the bits are locked, so unlock after the whole scan.
            bitmap.UnlockBits(bmpData);

            return gp;
        }

        /// <summary>
        /// Create a global named mutex. Return true if it was newly created
        /// </summary>
        public static bool CheckMutex(string name, out Mutex mutex)
        {
			bool created;
			// initiallyOwned is true, so the caller owns the mutex when it is newly created;
			// created is false when the name already exists. Keep the returned mutex alive to keep
			// the name held.
			mutex = new Mutex(true, name, out created);
			return created;
        }

        /// <summary>
        /// Open the URL in a new window
        /// </summary>
        public static void OpenLinkNewWindow(Control parent, string URL)
        {
            bool success = false;

            // first, try to open it using a browser window
            RegistryKey key = null;

            try
            {
                // Reads the default http handler command; a missing key or value throws, is caught
                // below, and leads to the ShowHelp fallback.
                key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Classes\\http\\shell\\open\\command");

                // open it
                string cmd = ((string)key.GetValue(string.Empty)).ToLower();

                // firefox?
                if (cmd.IndexOf("firefox.exe") != -1)
                {
                    success = true;
                    Help.ShowHelp(parent, URL);
                }

                // IE?
                else if (cmd.IndexOf("iexplore.exe") != -1)
                {
                    int i = cmd.IndexOf(".exe");
                    // Path up to and including ".exe" with quotes removed; cmd has already been
                    // lowercased.
                    string ie_path = cmd.Substring(0, i + 4).Replace("\"", "");

                    // get the version of IE
                    FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(ie_path);

                    // IE7+?
                    if (fileVersion.FileMajorPart >= 7)
                    {
                        success = true;
                        Help.ShowHelp(parent, URL);
                    }
                    else
                    {
                        // Older IE is started directly; Firefox and IE7+ go through ShowHelp.
                        string cmdNew = cmd.Substring(i + 4);
                        string args;

                        // quotes in the URL must not break out of the argument
                        string safeUrl = (URL ?? string.Empty).Replace("\"", "%22");

                        // A %1 placeholder takes the URL in place; otherwise the URL is passed
                        // after -new.
                        if (cmdNew.IndexOf("%1") != -1)
                        {
                            args = cmdNew.Replace("%1", safeUrl);
                        }
                        else
                        {
                            // remove the quotes
                            cmdNew = cmdNew.Replace("\"", "");

                            // open a new instance
                            args = string.Format("-new {0} \"{1}\"", cmdNew, safeUrl);
                        }

                        ProcessStartInfo startInfo = new ProcessStartInfo();
                        startInfo.Arguments = args;
                        startInfo.FileName = ie_path;
                        startInfo.UseShellExecute = false;
                        Process.Start(startInfo);

                        // Set only after Process.Start returns, so a failure leaves it false and
                        // the fallback below runs.
                        success = true;
                    }
                }
            }
            catch
            {
                // pass
            }

            if (!success)
            {
                try
                {
                    // system default method
                    Help.ShowHelp(parent, URL);
                }
                catch
                {
                    // pass
                }
            }
        }
    }
}
