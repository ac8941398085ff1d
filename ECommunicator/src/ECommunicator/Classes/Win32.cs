using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ECommunicator.Classes
{
	/// <summary>
	/// The window calls the program makes, done through Windows Forms and System.Drawing so that
	/// they work wherever those run. Handles are the program's own windows.
	/// </summary>
	internal static class Win32
	{
		public enum WindowShowStyle
		{
			Hide = 0,
			ShowNormal = 1,
			ShowNormalNoActivate = 4
		}

		public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
		public const uint SWP_NOACTIVATE = 0x0010;

		/// <summary>
		/// A rounded rectangle region handle, for Region.FromHrgn.
		/// </summary>
		public static IntPtr CreateRoundRectRgn(int pLeft, int pTop, int pRight, int pBottom, int pWidthEllipse, int pHeightEllipse)
		{
			using (GraphicsPath path = new GraphicsPath())
			using (Bitmap b = new Bitmap(1, 1))
			using (Graphics g = Graphics.FromImage(b))
			{
				int w = Math.Max(1, pWidthEllipse), h = Math.Max(1, pHeightEllipse);
				path.AddArc(pLeft, pTop, w, h, 180, 90);
				path.AddArc(pRight - w, pTop, w, h, 270, 90);
				path.AddArc(pRight - w, pBottom - h, w, h, 0, 90);
				path.AddArc(pLeft, pBottom - h, w, h, 90, 90);
				path.CloseFigure();
				using (Region r = new Region(path))
					return r.GetHrgn(g);
			}
		}

		public static bool ShowWindow(IntPtr pHandle, WindowShowStyle pStyle)
		{
			Control c = Control.FromHandle(pHandle);
			if (c == null)
				return false;
			c.Visible = pStyle != WindowShowStyle.Hide;
			return true;
		}

		public static bool SetWindowPos(IntPtr pHandle, IntPtr pInsertAfter, int pX, int pY, int pCx, int pCy, uint pFlags)
		{
			Form f = Control.FromHandle(pHandle) as Form;
			if (f == null)
				return false;
			if (pInsertAfter == HWND_TOPMOST)
				f.TopMost = true;
			f.SetBounds(pX, pY, pCx, pCy);
			return true;
		}

		public static IntPtr GetForegroundWindow()
		{
			Form f = Form.ActiveForm;
			return f == null ? IntPtr.Zero : f.Handle;
		}

		public static bool SetForegroundWindow(IntPtr pHandle)
		{
			Form f = Control.FromHandle(pHandle) as Form;
			if (f == null)
				return false;
			f.Activate();
			return true;
		}

		/// <summary>
		/// There is no task bar button to flash: tells whether the window is in the background.
		/// </summary>
		public static bool FlashWindow(IntPtr pHandle, bool pInvert)
		{
			return GetForegroundWindow() != pHandle;
		}

		/// <summary>
		/// Releases the mouse from whichever of the program's windows holds it.
		/// </summary>
		public static bool ReleaseCapture()
		{
			foreach (Form f in Application.OpenForms)
				f.Capture = false;
			return true;
		}

		/// <summary>
		/// No window messages go between windows here; its one caller (SkinForm_MouseDown) is
		/// attached to nothing.
		/// </summary>
		public static IntPtr SendMessage(IntPtr pHandle, int pMsg, IntPtr pWParam, IntPtr pLParam)
		{
			return IntPtr.Zero;
		}

		/// <summary>
		/// Visual styles of the frame do not apply: the skin draws it.
		/// </summary>
		public static int SetWindowTheme(IntPtr pHandle, string pSubAppName, string pSubIdList)
		{
			return 0;
		}

		public static void DisableProcessWindowsGhosting()
		{
		}
	}
}
