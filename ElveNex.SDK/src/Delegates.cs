/*
 * Declares the callback signatures and small enums used across the SDK. PluginEvents keeps fields
 * of most of these delegate types, and IChatProtocol exposes that object through Events. A
 * protocol reports messages, status and connection changes, file transfers and game packets by
 * invoking those fields.
 */
using System.Collections.Generic;
using System.Drawing;
using ElveNex.SDK;

namespace ElveNex.SDK {
	public delegate string getString();

	public delegate void onMessage(CUser user, CMsg msg);

	public delegate void onMultiMessage(CMsg msg, List<CUser> ppls);

	/// <summary>
	/// The game arrives here as Games, while IChatProtocol.SendGamePacket takes an int; an enum
	/// cast maps 0 to Ships through 3 to Chess.
	/// </summary>
	public delegate void onGamePacket(int uidFrom, Games gameId, string buf1, string buf2);

	public delegate void onStatusChange(CUser user);

	public delegate System.Collections.Generic.List<CUser> GetUsersDelegate(string name);

	public delegate Bitmap getBitmapDelegate();

	public delegate void AskYesNoDelegate(string q, VoidObjDelegate yes, VoidObjDelegate no, object o, string _text);

	public delegate void TwoStringsDelegate(string info, string caption);

	public delegate void VoidObjDelegate(object o);

	public delegate void AddUserDelegate(CUser user);

	public delegate void onSearchDone(List<CUser> res, SearchResoults sr);

	public delegate void refreshUserWindow(CUser user);

	/// <summary>
	/// The source argument lets one handler tell apart several protocols that share it.
	/// </summary>
	public delegate void onConnected(ConnectStates state, IChatProtocol source);

	public enum ConnectStates {
		CONNECTED,
		DISCONNECTED,
		CONNECTING,
		REFRESH
	}

	public delegate void showBitmapDelegate(CUser user, Bitmap b, string fn);

	public delegate void addTransferFileDelegate(
		CUser user,
		TransferSide side,
		string filename,
		int crc,
		long max,
		TransferState state,
		VoidObjDelegate cancelDelegate,
		object cancelObject,
		string path);

	public delegate void updateTransferFileDelegate(int crc, object cur, TransferSide side, TransferState state);

	public delegate void showLinkDelegate(string url);

	public enum TransferSide {
		Sending, Receiving
	}

	public enum TransferState {
		Pending, Working, Error
	}

	public enum Games {
		Ships, Checkers, Go, Chess
	}
}
