namespace SkypePlugin
{
	[System.Diagnostics.DebuggerNonUserCode]
	[System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
	internal class Resource
	{
		internal Resource()
		{
		}

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static System.Resources.ResourceManager ResourceManager
		{
			get
			{
				if (object.ReferenceEquals(Resource.resourceMan, null))
				{
					System.Resources.ResourceManager resourceManager = new System.Resources.ResourceManager("SkypePlugin.Resource", typeof(Resource).Assembly);
					Resource.resourceMan = resourceManager;
				}
				return Resource.resourceMan;
			}
		}

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static System.Globalization.CultureInfo Culture
		{
			get
			{
				return Resource.resourceCulture;
			}
			set
			{
				Resource.resourceCulture = value;
			}
		}

		internal static System.Drawing.Bitmap SKYPE_away
		{
			get
			{
				object @object = Resource.ResourceManager.GetObject("SKYPE_away", Resource.resourceCulture);
				return (System.Drawing.Bitmap)@object;
			}
		}

		internal static System.Drawing.Bitmap SKYPE_away_opis
		{
			get
			{
				object @object = Resource.ResourceManager.GetObject("SKYPE_away_opis", Resource.resourceCulture);
				return (System.Drawing.Bitmap)@object;
			}
		}

		internal static System.Drawing.Bitmap skype_duzy
		{
			get
			{
				object @object = Resource.ResourceManager.GetObject("skype_duzy", Resource.resourceCulture);
				return (System.Drawing.Bitmap)@object;
			}
		}

		internal static System.Drawing.Bitmap skype_duzy_bw
		{
			get
			{
				object @object = Resource.ResourceManager.GetObject("skype_duzy_bw", Resource.resourceCulture);
				return (System.Drawing.Bitmap)@object;
			}
		}

		internal static System.Drawing.Bitmap SKYPE_invisible
		{
			get
			{
				object @object = Resource.ResourceManager.GetObject("SKYPE_invisible", Resource.resourceCulture);
				return (System.Drawing.Bitmap)@object;
			}
		}

		internal static System.Drawing.Bitmap SKYPE_invisible_opis
		{
			get
			{
				object @object = Resource.ResourceManager.GetObject("SKYPE_invisible_opis", Resource.resourceCulture);
				return (System.Drawing.Bitmap)@object;
			}
		}

		internal static System.Drawing.Bitmap SKYPE_offline
		{
			get
			{
				object @object = Resource.ResourceManager.GetObject("SKYPE_offline", Resource.resourceCulture);
				return (System.Drawing.Bitmap)@object;
			}
		}

		internal static System.Drawing.Bitmap SKYPE_offline_opis
		{
			get
			{
				object @object = Resource.ResourceManager.GetObject("SKYPE_offline_opis", Resource.resourceCulture);
				return (System.Drawing.Bitmap)@object;
			}
		}

		internal static System.Drawing.Bitmap SKYPE_online
		{
			get
			{
				object @object = Resource.ResourceManager.GetObject("SKYPE_online", Resource.resourceCulture);
				return (System.Drawing.Bitmap)@object;
			}
		}

		internal static System.Drawing.Bitmap SKYPE_online_opis
		{
			get
			{
				object @object = Resource.ResourceManager.GetObject("SKYPE_online_opis", Resource.resourceCulture);
				return (System.Drawing.Bitmap)@object;
			}
		}

		private static System.Resources.ResourceManager resourceMan;

		private static System.Globalization.CultureInfo resourceCulture;
	}
}
