/*
 * Contract that each chat protocol implements. The Events object carries its callbacks outward.
 * The UserControl and menu methods let it plug its own UI into the caller's forms and menus.
 * Connect, Disconnect and the Send methods drive the network side, and the Bitmap getters supply
 * icons and avatars.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ElveNex.SDK;

namespace ElveNex.SDK {
	public interface IChatProtocol {
		PluginEvents Events { get; set; }
		string Name { get; }
		string Info { get; }
		string Nick { get; }

		UserControl getConfigDialog();

		UserControl getSearchControl();

		UserControl getAddUser();

		void saveConfig();
		void loadConfig();

		void addStatusMenu(ToolStripItemCollection main);
		void addUserlistMenu(ToolStripItemCollection main, CUser user);

		void sendBitmap(CUser user, string filename);
		void sendFile(CUser user, string filename);
		Bitmap getLogo();
		Bitmap getStatusIcon(CUser user);
		Bitmap getAva(CUser user);
		Bitmap getOnlineIcon();
		Bitmap getOfflineIcon();

		void Connect();
		void Disconnect();

		void SendMessage(CUser user, CMsg msg);
		void SendMultiMessage(CMsg msg, List<CUser> ppls);
		/// <summary>
		/// gameId is an int here, but the matching onGamePacket callback delivers it as the Games
		/// enum.
		/// </summary>
		void SendGamePacket(int userUid, int gameId, string buf1, string buf2);
		void SetDescription(string what);
		string ChatStart(CUser user, object Tag);
		string ChatEnd(CUser user);
		bool IsConnected();
		void GetUserStatus(CUser user);
		void DeleteUser(CUser user);
		void Init();
		void SetStatus(string status);
		/// <summary>
		/// Both values come back through ref parameters rather than a return value.
		/// </summary>
		void GetStatus(ref string status, ref string descr);
		string getUID();
	}
}
