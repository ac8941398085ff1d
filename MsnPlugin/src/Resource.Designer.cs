using System.Drawing;
using System.Resources;

namespace MsnPlugin
{
	/// <summary>
	/// The plugin's bitmaps: the status icons (with and without a description) and the large
	/// protocol icon in colour and in grey.
	/// </summary>
	internal class Resource
	{
		private static ResourceManager resourceMan;

		internal static ResourceManager ResourceManager
		{
			get
			{
				if (resourceMan == null)
					resourceMan = new ResourceManager("MsnPlugin.Resource", typeof(Resource).Assembly);
				return resourceMan;
			}
		}

		internal static Bitmap MSN_away
		{
			get { return (Bitmap)ResourceManager.GetObject("MSN_away"); }
		}

		internal static Bitmap MSN_away_opis
		{
			get { return (Bitmap)ResourceManager.GetObject("MSN_away_opis"); }
		}

		internal static Bitmap MSN_duzy
		{
			get { return (Bitmap)ResourceManager.GetObject("MSN_duzy"); }
		}

		internal static Bitmap MSN_duzy_bw
		{
			get { return (Bitmap)ResourceManager.GetObject("MSN_duzy_bw"); }
		}

		internal static Bitmap MSN_offline
		{
			get { return (Bitmap)ResourceManager.GetObject("MSN_offline"); }
		}

		internal static Bitmap MSN_offline_opis
		{
			get { return (Bitmap)ResourceManager.GetObject("MSN_offline_opis"); }
		}

		internal static Bitmap MSN_online
		{
			get { return (Bitmap)ResourceManager.GetObject("MSN_online"); }
		}

		internal static Bitmap MSN_online_opis
		{
			get { return (Bitmap)ResourceManager.GetObject("MSN_online_opis"); }
		}
	}
}
