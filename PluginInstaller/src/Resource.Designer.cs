namespace PluginInstaller
{
    /// <summary>
    /// The installer's icons: the recycler for Remove, and the one for a plugin without an icon.
    /// </summary>
    internal class Resource
    {
        private static System.Resources.ResourceManager resourceMan;

        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new System.Resources.ResourceManager("PluginInstaller.Resource", typeof(Resource).Assembly);
                return resourceMan;
            }
        }

        internal static System.Drawing.Bitmap trash
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("trash"); }
        }

        internal static System.Drawing.Bitmap empty
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("empty"); }
        }
    }
}
