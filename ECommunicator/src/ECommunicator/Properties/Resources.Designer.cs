namespace ECommunicator.Properties
{
	/// <summary>
	/// The program's resources: the chat page template and the game icons.
	/// </summary>
	internal class Resources
	{
		private static System.Resources.ResourceManager resourceMan;

		internal static System.Resources.ResourceManager ResourceManager
		{
			get
			{
				if (resourceMan == null)
					resourceMan = new System.Resources.ResourceManager("ECommunicator.Properties.Resources", typeof(Resources).Assembly);
				return resourceMan;
			}
		}

		/// <summary>
		/// The chat page; {0} to {3} take the body, send, receive and link styles.
		/// </summary>
		internal static string main
		{
			get { return ResourceManager.GetString("main"); }
		}

		internal static System.Drawing.Bitmap warcaby
		{
			get { return (System.Drawing.Bitmap)ResourceManager.GetObject("warcaby"); }
		}

		internal static System.Drawing.Bitmap ships
		{
			get { return (System.Drawing.Bitmap)ResourceManager.GetObject("ships"); }
		}

		internal static System.Drawing.Bitmap go
		{
			get { return (System.Drawing.Bitmap)ResourceManager.GetObject("go"); }
		}
	}
}
