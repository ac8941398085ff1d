/*
 * Defines what a messaging protocol plugin provides to the host: connection control and state, own
 * status and description, adding and removing contacts, one-to-one and multi-contact messages,
 * pictures, files, game packets, search and account wizard support. Init receives the PluginHost.
 */
using System.Collections.Generic;
using System.Drawing;

namespace ECommunicator.PluginSDK
{
	/// <summary>
	/// Disconnected is zero, so it is the default of an unset ConnectState.
	/// </summary>
	public enum ConnectState
	{
		Disconnected = 0,
		Connecting,
		Connected
	}
	public interface IPluginProtocol
	{
		string GetName();
		void Connect();
		void Disconnect();
		void SetStatus(Status pStatus);
		void Init(PluginHost pHost);
		void AddContact(Contact pContact);
		void RemoveContact(Contact pContact);
		Bitmap GetStatusIcon(Status pStatus, string pDesc);
		bool IsConnected();
		/// <summary>
		/// Gives a three-valued state, unlike the boolean IsConnected.
		/// </summary>
		ConnectState State();
		void SendMessage(string pUin, string pMessage);
		ISearchControl GetSearchControl();
		void SendMultiMessage(string pMessage, List<Contact> pUins, int pConferenceWindowId);
		/// <summary>
		/// Returns an int; EndMultiChat takes an int id with the contact list.
		/// </summary>
		int StartMultiChat(List<Contact> pUins);
		void EndMultiChat(int pId, List<Contact> pUins);
		void SetDescription(string pDesc);
		Status GetMyStatus();
		string GetMyDescription();
		void SendPicture(Contact pContact, Bitmap pBitmap);
		void SendFile(Contact pContact, string pFileName);
		void SendGamePacket(string uin, Games gameType, string s1, string s2);
		bool ShowInWizard();
		bool CanRegisterNewAccount();
		/// <summary>
		/// Invoked when is got in the user. It must return UserControl that shows in WizardForm.
		/// </summary>
		/// <returns>The returned UserControl.</returns>
		WizardControl GetWizardControl();
		void SaveAccountAndPassword(string pAccount, string pPassword);
		void LoadAccountAndPassword(out string pAccount, out string pPassword);
		void ImportUserlist();
	}
}
