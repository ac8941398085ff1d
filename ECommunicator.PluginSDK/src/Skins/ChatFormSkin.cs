namespace ECommunicator.PluginSDK.Skins
{
	/// <summary>
	/// Structure to define how to set documents on chatform.
	/// </summary>
	public struct ChatFormSkin
	{
		/// <summary>
		/// Left margin in pixel of textboxes.
		/// </summary>
		public int TextBoxLeft;
		/// <summary>
		/// Right margin in pixel of textboxes. (Important in webbrowser.)
		/// </summary>
		public int TextBoxRight;
		/// <summary>
		/// The margin to mask Y coordinates.
		/// </summary>
		public int PanelMaskBottom;
	}
}
