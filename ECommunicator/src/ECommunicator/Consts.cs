/*
 * Names of stored settings for the main program, all sharing the 'main.' prefix: contact and
 * ignore lists, last window position and size, skin, avatars, sounds, last description, tabbed
 * chat, first run and sliding.
 */
namespace ECommunicator
{
	//-----------------------------------------------------------------------------
	internal sealed class Consts
	{
		//---------------------------------------------------------------------
		public const string CONTACT_LIST = "main.contact.list";
		public const string IGNORE_LIST = "main.contact.ignore";
		public const string LAST_X = "main.last.x";
		public const string LAST_Y = "main.last.y";
		public const string LAST_HEIGHT = "main.last.height";
		public const string LAST_WIDTH = "main.last.width";
		public const string SKIN = "main.skin";
		public const string AVATARS = "main.avatars";
		public const string SOUNDS = "main.sounds";
		public const string LAST_DESC = "main.last_desc";
		public const string TABBED_CHAT = "main.tabbed";
		public const string FIRST_RUN = "main.first.run";
		public const string SLIDING = "main.sliding";
	}
}
