namespace ECommunicator.PluginSDK
{
	/// <summary>
	/// The SDK's resources: the built-in skin.
	/// </summary>
	internal class Resources
	{
		private static System.Resources.ResourceManager resourceMan;

		internal static System.Resources.ResourceManager ResourceManager
		{
			get
			{
				if (resourceMan == null)
					resourceMan = new System.Resources.ResourceManager("ECommunicator.PluginSDK.Resources", typeof(Resources).Assembly);
				return resourceMan;
			}
		}

		internal static string skin_xml
		{
			get { return ResourceManager.GetString("skin_xml"); }
		}
	}
}
