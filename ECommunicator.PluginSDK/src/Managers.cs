using System.Windows.Forms;

namespace ECommunicator.PluginSDK
{
	/// <summary>
	/// Status of user.
	/// </summary>
	public enum Status : byte
	{
		/// <summary>
		/// User is offline.
		/// </summary>
		Offline = 0,
		/// <summary>
		/// User is online.
		/// </summary>
		Online,
		/// <summary>
		/// User is away.
		/// </summary>
		Away,
		/// <summary>
		/// User is invisible.
		/// </summary>
		Invisible
	}
	/// <summary>
	/// Kinds of games that can be played with a contact.
	/// </summary>
	public enum Games
	{
		/// <summary>
		/// Ships is 0, so an unset Games value reads as Ships.
		/// </summary>
		Ships = 0,
		Checkers,
		Go,
		Chess
	}
}
