/*
 * Registers three built-in menu items with the plugin host: changing the profile, choosing a skin
 * and searching history. The click handlers and the search icon drawer are delegates kept in
 * static fields. They are assigned in Load before they are registered, so Load must run before any
 * item is used.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using ECommunicator.PluginSDK;
using ECommunicator.Classes;

namespace ECommunicator.Plugins
{
	/// <summary>
	/// Contains items rendering functions
	/// </summary>
	class BuiltInPlugin : IPlugin
	{
		private PluginHost Host;

		static IconMenuHandler ChangeProfile;
		static IconMenuHandler Skins;

		static BitmapReturner SearchDrawer;
		static IconMenuHandler Search;
		
		public void Load(PluginHost pHost)
		{
			Host = pHost;
			ChangeProfile = delegate(Rectangle r)
			{
				// The saved password is cleared, and at the next start it is the one passed to
				// Storage.TryToOpen.
				Tools.UserAppDataRegistry.SetValue("password", string.Empty);
				// Releases the single-instance mutex so the restarted process passes the check in
				// Main.
				Program.mutex.Close();
				Application.Restart();
			};
			Skins = delegate(Rectangle r)
			{
				new Forms.frmSkinChoose().Show();
			};
			Search = delegate(Rectangle r)
			{
				Program.mf.ShowHistoryForm();
			};
			// The search item takes its bitmap from the current skin rather than from an icon
			// path.
			SearchDrawer = delegate()
			{
				return Global.Skin.GetBitmap(@"searchform\search.png");
			};

			pHost.RegisterItem(@"icons\change_profile.png",
				ChangeProfile, null, Tools.GetLocalString("change profile"), null, null);
			pHost.RegisterItem(@"icons\skin.png", Skins, null,	"skin", "setup", null);
			pHost.RegisterItem(SearchDrawer, Search, 
				null, Tools.GetLocalString("history search"), null, null);
		}

		Dictionary<string, Bitmap> m_cache = new Dictionary<string, Bitmap>();

		public string QueryInfo()
		{
			return "built-in";
		}
	}
}
