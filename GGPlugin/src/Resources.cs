using System.Drawing;

namespace GGPlugin
{
    /// <summary>
    /// The plugin's pictures. The art is missing: every one is the same blank placeholder, a
    /// plain square like the skin's own placeholders.
    /// </summary>
    public static class Resources
    {
        static Bitmap Blank
        {
            get { return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("GGPlugin.blank.png")); }
        }

        public static Bitmap big_online { get { return Blank; } }
        public static Bitmap big_offline { get { return Blank; } }
        public static Bitmap GG_offline { get { return Blank; } }
        public static Bitmap GG_offline_opis { get { return Blank; } }
        public static Bitmap GG_online { get { return Blank; } }
        public static Bitmap GG_online_opis { get { return Blank; } }
        public static Bitmap GG_away { get { return Blank; } }
        public static Bitmap GG_away_opis { get { return Blank; } }
        public static Bitmap GG_invisible { get { return Blank; } }
        public static Bitmap GG_invisible_opis { get { return Blank; } }
    }
}
