namespace Userlist
{
	//------------------------------------------------------------------------
	public sealed class Consts
	{
		//---------------------------------------------------------------------
		public const string C_HIDE_OFFLINE = "userlist.hide_offline";
	}
}
