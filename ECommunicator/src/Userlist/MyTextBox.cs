/*
 * Declares an internal TextBox subclass that adds no behaviour of its own.
 */
using System.Windows.Forms;

using ECommunicator.Classes;
using ECommunicator.PluginSDK;

using ECommunicator.PluginSDK.Skins;
namespace Userlist
{
    internal class MyTextBox : TextBox
    {
        public MyTextBox()
        {

        }
    }
}
