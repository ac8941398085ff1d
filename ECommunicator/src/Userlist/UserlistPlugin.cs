/*
 * Registers the userlist control type with the plugin host under "Userlist", passing a delegate
 * that supplies the logo bitmap.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ECommunicator.PluginSDK;

namespace Userlist {
    public sealed class UserlistPlugin : IPlugin {
        public void Load(PluginHost pHost) {
            pHost.RegisterItem(new BitmapReturner(logo), null, typeof(Userlist.UserlistPluginControl), "Userlist", null, null);
        }

        public string QueryInfo() {
            return "Userlist";
        }

        Bitmap logo()
        {
            // Global.Skin is read on each call, so the bitmap comes from whichever skin is loaded
            // then.
            return ECommunicator.Classes.Global.Skin.GetBitmap(System.IO.Path.Combine("icons", "userlist.png"));
        }
    }
}
