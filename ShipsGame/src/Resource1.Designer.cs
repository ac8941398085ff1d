//------------------------------------------------------------------------------
// Strongly typed access to Resource1.resx (manifest name ShipsGame.Resource1).
//------------------------------------------------------------------------------

namespace ShipsGame
{
    using System.Drawing;
    using System.Globalization;
    using System.Resources;

    internal class Resource1
    {
        private static ResourceManager resourceMan;
        private static CultureInfo resourceCulture;

        internal Resource1() { }

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new ResourceManager("ShipsGame.Resource1", typeof(Resource1).Assembly);
                return resourceMan;
            }
        }

        internal static CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static Bitmap plansza
        {
            get { return (Bitmap)ResourceManager.GetObject("plansza", resourceCulture); }
        }

        internal static Bitmap mist1
        {
            get { return (Bitmap)ResourceManager.GetObject("mist1", resourceCulture); }
        }

        internal static Bitmap ship_0
        {
            get { return (Bitmap)ResourceManager.GetObject("ship_0", resourceCulture); }
        }

        internal static Bitmap ship_1
        {
            get { return (Bitmap)ResourceManager.GetObject("ship_1", resourceCulture); }
        }
    }
}
