/*
 * Storage keys under which the account number and password are saved.
 */
namespace GGPlugin
{
    class GGConsts
    {
        public const string C_UIN = "gg.uin";
        public const string C_PASSWORD = "gg.password";        
    }
}
