/*
 * Contract a plugin implements: Load receives the PluginHost, QueryInfo returns a string.
 */
using System.Xml.Serialization;
using System.Windows.Forms;

namespace ECommunicator.PluginSDK
{
	public interface IPlugin
	{
		void Load(PluginHost pHost);
		string QueryInfo();
	}
}
