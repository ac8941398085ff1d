//------------------------------------------------------------------------------
// Strongly typed access to Resources.resx (manifest name CheckersGame.Properties.Resources).
//------------------------------------------------------------------------------

namespace CheckersGame.Properties
{
    using System.Drawing;
    using System.Globalization;
    using System.Resources;

    internal class Resources
    {
        private static ResourceManager resourceMan;
        private static CultureInfo resourceCulture;

        internal Resources() { }

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new ResourceManager("CheckersGame.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static Bitmap szachownica
        {
            get { return (Bitmap)ResourceManager.GetObject("szachownica", resourceCulture); }
        }

        internal static Bitmap b_kamien
        {
            get { return (Bitmap)ResourceManager.GetObject("b_kamien", resourceCulture); }
        }

        internal static Bitmap b_damka
        {
            get { return (Bitmap)ResourceManager.GetObject("b_damka", resourceCulture); }
        }

        internal static Bitmap cz_kamien
        {
            get { return (Bitmap)ResourceManager.GetObject("cz_kamien", resourceCulture); }
        }

        internal static Bitmap cz_damka
        {
            get { return (Bitmap)ResourceManager.GetObject("cz_damka", resourceCulture); }
        }
    }
}
