#region

using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using System.Collections.Generic;

#endregion

namespace ECommunicator.PluginSDK
{
#region Types

#region Tools

public sealed class Tools
{
	/// <summary>
	/// Random is not thread-safe, so this shared instance should only be used from one thread.
	/// </summary>
	public static readonly Random Random = new Random();
	public const string C_ELVENEX = "EC";
	public const string C_TABBED = "main.tabbed";
	public const string C_POPUP = "main.popup";
	public const string C_SLIDING = "main.sliding";
	public const string C_AUTOAWAY = "main.auto_away";
	public const string C_STATUS = "main.status";
	public const string C_EMOTS = "main.emots";
	public const string C_HISTORY = "main.history";

	public static String_StringHandler GetLocalString;

	/// <summary>Returns path of currently running ECommunicator executable.</summary>
	public static string GetExePath()
	{
		return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(System.IO.Path.DirectorySeparatorChar);
	}

	public static Microsoft.Win32.RegistryKey UserAppDataRegistry
	{
		get
		{
			// Each access opens a new writable handle, created if missing, which the caller must
			// dispose.
			var reg = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Torredor\ECommunicator", true);
			if (reg == null)
				reg = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Torredor\ECommunicator");

			return reg;
		}
	}

	/// <summary>
	/// Draws image with specified transparency.
	/// </summary>
	/// <param name="pG"></param>
	/// <param name="pImage"></param>
	/// <param name="pX"></param>
	/// <param name="pY"></param>
	/// <param name="pTrans"></param>
	public static void DrawImageTransparent(Graphics pG, Bitmap pImage, int pX, int pY, float pTrans)
	{
		// Only the alpha channel is scaled. A pTrans of 0.5 turns a pixel alpha of 200 into 100,
		// and a pTrans of 1 draws the image unchanged.
		var list = new[]
		           	{
		           		new[] {1f, 0, 0, 0f, 0},
		           		new[] {0, 1f, 0, 0f, 0},
		           		new[] {0, 0, 1f, 0f, 0},
		           		new[] {0f, 0f, 0f, pTrans, 0f},
		           		new float[] {0, 0, 0, 0, 1}
		           	};

		var cm = new ColorMatrix(list);
		using (var ia = new ImageAttributes())
		{
			ia.SetColorMatrix(cm);
			var r = new Rectangle(pX, pY, pImage.Width, pImage.Height);
			pG.DrawImage(pImage, r, 0, 0, pImage.Width, pImage.Height, GraphicsUnit.Pixel, ia);
		}
	}

	/// <summary>
	/// Cool-ish class that uses StringBuilder to format given strings.
	/// I used it for efficiency reasons but I'm not sure if it is efficient.
	/// All plugins uses it so it can be easily changed later, just modify this function.
	/// </summary>
	/// <param name="pFormat"></param>
	/// <param name="pParams"></param>
	/// <returns></returns>
	public static string GetString(string pFormat, params object[] pParams)
	{
		var formatBuilder = new System.Text.StringBuilder(128);
		formatBuilder.Remove(0, formatBuilder.Length);

		// A placeholder index beyond pParams throws FormatException.
		formatBuilder.AppendFormat(pFormat, pParams);

		return formatBuilder.ToString();
	}

	/// <summary>
	/// Fixes ImageAnimator.Animate bug in .NET (see http://groups.google.com/group/microsoft.public.dotnet.languages.csharp/tree/browse_frm/thread/140169c1b4cac3eb/dafe65d078e5fb13?rnum=1&_done=%2Fgroup%2Fmicrosoft.public.dotnet.languages.csharp%2Fbrowse_frm%2Fthread%2Fe0a07b2c21b9e5de%2Fcd4250902fc73d72%3F)
	/// </summary>
	/// <param name="pBitmap"></param>
	public static void ReBitmap(ref Bitmap pBitmap)
	{
		var n = new Bitmap(pBitmap);
		// Other references to the old bitmap now point at a disposed object.
		pBitmap.Dispose();
		pBitmap = n;
	}

	public static void CheckIcon(ref Bitmap pIcon)
	{
		if (pIcon == null)
		{
			var n = new Bitmap(49, 49);
			var g = Graphics.FromImage(n);
			g.Clear(Color.Tomato);
			g.Dispose();
			pIcon = n;
		}
		if (pIcon.Width != 49 || pIcon.Height != 49)
		{
			var n = new Bitmap(pIcon, 49, 49);
			pIcon.Dispose();
			pIcon = n;
		}

		// Every path ends here, so pIcon is always a fresh 49x49 copy and any bitmap passed in is
		// disposed.
		ReBitmap(ref pIcon);
	}

	public static bool IsCtrlPressed()
	{
		return (Control.ModifierKeys & Keys.Control) == Keys.Control || (Control.ModifierKeys & Keys.ControlKey) == Keys.ControlKey;
	}

	public static string GetStoragePath()
	{
		// This is machine-wide, unlike the per-user registry key.
		return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Torredor\ECommunicator");
	}

	/// <summary>
	/// If min exceeds max, values below min return min and all others return max.
	/// </summary>
	public static int Clamp(int value, int min, int max)
	{
		if (value < min)
			return min;
		if (value > max)
			return max;
		return value;
	}

	/// <summary>
	/// The most extra super useful function that draws text with
	/// semi-transparent text background (3D bold style).
	/// </summary>
	/// <param name="pGraph">Context to draw in.</param>
	/// <param name="pText">Text to draw.</param>
	/// <param name="pFont">Font to draw with.</param>
	/// <param name="pX">Position where text should be drawn.</param>
	/// <param name="pY">Position where text should be drawn.</param>
	/// <param name="pShadow">3D style.</param>
	/// <param name="pWidth">Width of the container drawn in - to prevent text exceedings.</param>
	public static void DrawText(Graphics pGraph, string pText, Font pFont, float pX, float pY, bool pShadow, int pWidth, Color pColor, Skin pSkin)
	{
		SizeF size = pGraph.MeasureString(pText, pFont);
		var width = (int)size.Width;
		// pWidth is the right edge of the container, not the space left after pX. With pWidth 200
		// and pX 50, text wider than 150 px is cut, and each prefix plus "..." is tested against
		// 146 px.
		if (width > pWidth - pX)
		{
			var sb = new System.Text.StringBuilder();
			foreach (char c in pText)
			{
				// The loop stops after appending the first character whose prefix plus ellipsis
				// exceeds the limit, and that character is kept.
				sb.AppendFormat("{0}", c);
				var w = (int)pGraph.MeasureString(sb.ToString() + "...", pFont).Width;
				if (w > pWidth - pX - 4)
					break;
			}
			pText = sb.ToString() + "...";
		}

		if (!pShadow)
		{
			using (var b = new SolidBrush(Color.FromArgb(50, pColor)))
			{
			}
			using (var b = new SolidBrush(Color.FromArgb(50, Color.White)))
			{
			}
			using (var b = new SolidBrush(pColor))
			{
				pGraph.DrawString(pText, pFont, b, pX, pY);
			}
		}
		else
		{
			using (var b = new SolidBrush(pColor))
			{
				pGraph.DrawString(pText, pFont, b, pX, pY);
			}
		}
	}

	public static void DrawRow(Graphics pG, int pX, int pY, int pWidth, int pTextX, string pName, Skin pSkin)
	{
		Bitmap topShadow = pSkin.GetBitmap(@"userlist\shadow_top.png");
		Bitmap bottomShadow = pSkin.GetBitmap(@"userlist\shadow_bottom.png");

		pG.DrawImage(topShadow, pX, pY, pWidth, topShadow.Height);
		pG.DrawImage(bottomShadow, pX, pY + topShadow.Height + 22, pWidth, bottomShadow.Height);

		var r = new Rectangle(pX, pY + topShadow.Height, pWidth, 22);
		using (var lgb = new System.Drawing.Drawing2D.LinearGradientBrush(r, pSkin.GBackColor1, pSkin.GBackColor2, System.Drawing.Drawing2D.LinearGradientMode.Vertical))
		{
			pG.FillRectangle(lgb, r);
		}

		// The text is centred on the middle of the 22 px band. With a 4 px top shadow and 20 px
		// text height, it starts at pY + 4 - 10 + 11 = pY + 5.
		int halfHeight = (int)pG.MeasureString(pName, Skin.BigFont).Height / 2;
		DrawText(pG, pName, Skin.BigFont, pX + pTextX, pY + topShadow.Height - halfHeight + 11, false, pWidth, pSkin.TextColor, pSkin);
	}

	/// <summary>
	/// Stretches bitmap (draws it tiled) over whole given area.
	/// </summary>
	/// <param name="g">Graphics context of the screen etc.</param>
	/// <param name="bitmap">Bitmap that should be "dragged" over the area.</param>
	/// <param name="X">Area left position.</param>
	/// <param name="Y">Area top position.</param>
	/// <param name="Width">Area width.</param>
	/// <param name="Height">Area height.</param>
	public static void Stretch(Graphics g, Bitmap bitmap, int X, int Y, int Width, int Height)
	{
		using (var ia = new ImageAttributes())
		{
			// The whole source is scaled into the area. Tile wrap makes edge samples come from the
			// opposite edge instead of fading to transparent.
			ia.SetWrapMode(System.Drawing.Drawing2D.WrapMode.Tile);
			g.DrawImage(bitmap, new Rectangle(X, Y, Width, Height), 0, 0, bitmap.Width, bitmap.Height, GraphicsUnit.Pixel, ia);
		}
	}

	public static Color MakeTrans(Color color)
	{
		return color;
	}

	public static void AdjustToScreen(ref Point p, Size size)
	{
		if (p.X < 0)
			p.X = 0;
		if (p.Y < 0)
			p.Y = 0;
		// These checks run after the zero checks, so a window larger than the working area ends up
		// at a negative position. Only the primary screen's width and height are used, not its
		// origin.
		if (p.X + size.Width > Screen.PrimaryScreen.WorkingArea.Width)
			p.X = Screen.PrimaryScreen.WorkingArea.Width - size.Width;
		if (p.Y + size.Height > Screen.PrimaryScreen.WorkingArea.Height)
			p.Y = Screen.PrimaryScreen.WorkingArea.Height - size.Height;
	}

	public static string GetDefaultSkin()
	{
		return Resources.skin_xml;
	}
}

#endregion

#endregion
}
