/*
 * Static helpers and shared state for the chat client. Profile creation builds a database file,
 * records its path in the registry and seeds a matching folder from the install's "default"
 * folder. Chat rendering builds DOM nodes in the browser control's document, turning URLs and line
 * breaks in message text into markup. The remaining helpers build rounded-rectangle paths and read
 * how long the user has been idle through a Win32 call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;
using System.Drawing.Drawing2D;
using ECommunicator.PluginSDK;
using IfacesEnumsStructsClasses;
using csExWB;
using System.Text.RegularExpressions;
using System.Net;

namespace ECommunicator.Classes
{
    public sealed class Global
    {
        /// <summary>
        /// Sequential layout keeps the field order the Win32 LASTINPUTINFO struct expects when it
        /// is passed by reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct LASTINPUTINFO
        {
             public uint cbSize;
             public uint dwTime;
        }

        [DllImport("User32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        #region Constants
        public const int C_TOP = 40;
        public const int C_MARGIN = 5;
        #endregion Constants

        #region Fields
        /// <summary>
        /// Process-wide shared instances; the readonly ones are created once when the class is
        /// first used.
        /// </summary>
        public static readonly List<Form> Forms = new List<Form>();
        public static readonly PopupManager Popups = new PopupManager();
        public static readonly Emots Emots = new Emots();
        public static Skin Skin = null;

        /// <summary>
        /// The class [^ |^\&lt;] stops a link at a space, '|', '^' or '&lt;'; "$&amp;" in the
        /// replacements refers to the whole match.
        /// </summary>
        public static Regex LinkRegex = new Regex(@"((http|https|ftp)\:\/\/([^ |^\<]+))", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        public static Regex LinkRegex2 = new Regex(@"(?<!http:\/\/)(www\.[^ ]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        #endregion Fields

        public static string CreateNewProfile(string pName, string pPass)
        {
            string file = Path.Combine(Tools.GetStoragePath(), pName + ".db");
            Storage.CreateNew(file, pPass);
            Tools.UserAppDataRegistry.SetValue("profile", file);

            string fpath = Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file));
            Directory.CreateDirectory(fpath);
            Directory.CreateDirectory(Path.Combine(fpath, "plugins"));

            string dpath = Path.Combine(Tools.GetExePath(), "default");
            string tpath = Path.Combine(fpath, "plugins");

            // Files from "default" are copied into the plugins folder, overwriting any with the
            // same name.
            if (Directory.Exists(dpath))
                foreach (string path in Directory.GetFiles(dpath))
                    File.Copy(path, Path.Combine(tpath, Path.GetFileName(path)), true);

            // Files from "default\references" go into the profile folder itself, not into plugins.
            dpath = Path.Combine(dpath, "references");
            if (Directory.Exists(dpath))
                foreach (string path in Directory.GetFiles(dpath))
                    File.Copy(path, Path.Combine(fpath, Path.GetFileName(path)), true);
            return file;
        }

        public static IHTMLElement CreateChatElement(cEXWB WB, string pNick, string pMessage, string pTimeStamp,
                string pNickStyle, string pTimeStyle, string pMsgStyle, string pId)
        {
            // Drops the last character: a 6-character stamp keeps its first 5. An empty stamp
            // makes Substring throw.
            pTimeStamp = pTimeStamp.Substring(0, pTimeStamp.Length - 1);
            // Every node is created from the same document so they can all be appended to mainDiv.
            IHTMLElement mainDiv = (WB.WebbrowserObject.Document as IHTMLDocument2).createElement("div");
            mainDiv.setAttribute("id", pId, 0);

            IHTMLElement nickDiv = (WB.WebbrowserObject.Document as IHTMLDocument2).createElement("div");
            nickDiv.setAttribute("nowrap", "nowrap", 0);
            nickDiv.style.cssText = pNickStyle;
            nickDiv.innerText = pNick + " ";
            IHTMLElement timeDiv = (WB.WebbrowserObject.Document as IHTMLDocument2).createElement("div");
            timeDiv.setAttribute("nowrap", "nowrap", 0);
            timeDiv.style.cssText = pTimeStyle;
            timeDiv.innerText = pTimeStamp;

            IHTMLElement clearBR = (WB.WebbrowserObject.Document as IHTMLDocument2).createElement("br");
            // clear: both moves the message below any floated nick and time divs.
            clearBR.style.clear = "both";
            IHTMLElement msgDiv = (WB.WebbrowserObject.Document as IHTMLDocument2).createElement("div");
            msgDiv.style.cssText = pMsgStyle;

            //create link elements
            pMessage = pMessage.Replace("\r\n", "\n");
            // Padding each newline with spaces ends a link at the space before the break.
            // Otherwise the link pattern, which does not stop at '\n', would run onto the next
            // line.
            pMessage = pMessage.Replace("\n", " \n ");
            // Emots.Parse encodes the text as it turns emoticons into markup, before links are, so
            // user text cannot inject tags while the generated tags stay intact.
            pMessage = Emots.Parse(pMessage);
            pMessage = LinkRegex2.Replace(pMessage, "http://$&");
            // This runs after the encoding step, so a link ends at the first space or "<", and
            // "&amp;" inside a query string stays encoded in the href.
            pMessage = LinkRegex.Replace(pMessage, "<a href=\"$&\" target=\"_blank\">$&</a>");
            // Newlines become <br> only after links are wrapped, so the tags never fall inside a
            // matched URL.
            pMessage = pMessage.Replace("\n", "<br>");
            msgDiv.innerHTML = pMessage;
            IHTMLElementCollection children = msgDiv.children as IHTMLElementCollection;
            IEnumerator children_enum = children.GetEnumerator();
            children_enum.Reset();
            while (children_enum.MoveNext())
            {
                object child = children_enum.Current;
            }

            ((IHTMLDOMNode)mainDiv).appendChild((IHTMLDOMNode)nickDiv);
            ((IHTMLDOMNode)mainDiv).appendChild((IHTMLDOMNode)timeDiv);
            ((IHTMLDOMNode)mainDiv).appendChild((IHTMLDOMNode)clearBR);
            ((IHTMLDOMNode)mainDiv).appendChild((IHTMLDOMNode)msgDiv);

            return mainDiv;
        }

        public static GraphicsPath RoundRect(int x, int y, int width, int height, int radius, int lw)
        {
           GraphicsPath path = new GraphicsPath();
            // mx is the corner diameter. With radius 5, width 100 and lw 2, the top-right arc
            // starts at x + 100 - 10 - 2 = x + 88. Arcs go clockwise from the top-left, and only
            // the right and bottom edges are inset by lw at the top.
            int mx = radius * 2;
            int my = mx;
            path.AddArc(x + lw, y, mx, my, 180, 90);
            path.AddArc(x + width - mx-lw, y, mx, my, 270, 90);
            path.AddArc(x + width - mx-lw, y + height - my-lw, mx, my, 360, 90);
            path.AddArc(x + lw, y + height - my-lw, mx, my, 90, 90);
            path.CloseFigure();

            return path;
        }

        public static uint GetIdleTime()
        {
            LASTINPUTINFO lastInPut = new LASTINPUTINFO();

            // GetLastInputInfo requires cbSize to be set before the call.
            lastInPut.cbSize = (uint)Marshal.SizeOf(lastInPut);
            GetLastInputInfo(ref lastInPut);
            // Both values are millisecond tick counts; unsigned subtraction still gives the right
            // gap after TickCount wraps.
            return ((uint)Environment.TickCount - lastInPut.dwTime);
        }
    }

}
