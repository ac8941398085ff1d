/*
 * Contracts for games played with a contact identified by uin and protocol. IGameHandler receives
 * a game's start, two-string updates and end, and IGameParams gives a game's name and kind.
 */
using ECommunicator.PluginSDK;
using ECommunicator.Forms;
using System.Windows.Forms;
using ElroTor.CrashLog;

namespace ECommunicator.Games
{
	//-----------------------------------------------------------------------------
	internal interface IGameHandler
	{
		void StartGame(string uin, string proto);
		void HandleGame(string uin, string proto, string s1, string s2);
		void EndGame(string uin, string proto);
	}

	//-----------------------------------------------------------------------------
	public interface IGameParams
	{
		string GetName();
		PluginSDK.Games GetType();
	}
}
