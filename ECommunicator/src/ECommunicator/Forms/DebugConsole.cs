using System;
using System.Collections.Generic;
using ECommunicator.PluginSDK;

namespace ECommunicator.Forms
{
	/// <summary>
	/// The debug console's commands: a name and the handler that answers it. Only DEBUG builds
	/// register any.
	/// </summary>
	public static class DebugConsole
	{
		private static readonly Dictionary<string, String_StringHandler> m_commands = new Dictionary<string, String_StringHandler>(StringComparer.InvariantCultureIgnoreCase);

		public static void AddCommand(string pName, String_StringHandler pHandler)
		{
			lock (m_commands)
				m_commands[pName] = pHandler;
		}
	}
}
