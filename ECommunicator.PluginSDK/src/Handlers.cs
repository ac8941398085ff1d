using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace ECommunicator.PluginSDK
{
	/// <summary>
	/// It has just one int parameter.
	/// </summary>
	/// <param name="pInt">the parameter</param>
	public delegate void IntHandler(int pInt);
	/// <summary>
	/// It has just two int parameters.
	/// </summary>
	/// <param name="pOne">first parametert</param>
	/// <param name="pTwo">second parameter</param>
	public delegate void IntIntHandler(int pOne, int pTwo);
	/// <summary>
	/// It invoked a call with three parameters.
	/// </summary>
	/// <param name="p1">first</param>
	/// <param name="p2">second</param>
	/// <param name="p3">third</param>
	public delegate void IntIntStringHandler(int p1, int p2, string p3);
	/// <summary>
	/// It invoked a call with one int and one string parameter.
	/// </summary>
	/// <param name="pInt">integer parameter</param>
	/// <param name="pString">string parameter</param>
	public delegate void IntStringHandler(int pInt, string pString);
	/// <summary>
	/// It has one int and two string parameters. No return value
	/// </summary>
	/// <param name="pInt">integer parameter</param>
	/// <param name="pString1">string parameter1</param>
	/// <param name="pString2">string parameter2</param>
	public delegate void IntStringStringHandler(int pInt, string pString1, string pString2);
	/// <summary>
	/// It invoked one dunction with two ints and a bitmap parameter.
	/// </summary>
	/// <param name="pInt">first</param>
	/// <param name="pInt2">second</param>
	/// <param name="pBitmap">third</param>
	public delegate void IntBitmapIntHandler(int pInt, Bitmap pBitmap, int pInt2);
	/// <summary>
	/// It has one string parameter
	/// </summary>
	/// <param name="pString">the string parameter</param>
	public delegate void StringHandler(string pString);
	/// <summary>
	/// It has two string parameters.
	/// </summary>
	/// <param name="p1">first</param>
	/// <param name="p2">second</param>
	public delegate void StringStringHandler(string p1, string p2);
	/// <summary>
	/// It invokes a function with a pFilename string and a pTransfer Transfer parameters.
	/// </summary>
	/// <param name="pFilename">filename</param>
	/// <param name="pTransfer">transfer</param>
	public delegate void AcceptFileDelegate(string pFilename, Transfer pTransfer);
	/// <summary>
	/// It invokes a function with bool parameter.
	/// </summary>
	/// <param name="pBool">boolean</param>
	public delegate void BoolHandler(bool pBool);
	public delegate void VoidHandler();
	/// <summary>
	/// Takes the same Contact and Bitmap pair as IPluginProtocol.SendPicture.
	/// </summary>
	public delegate void ContactBitmapHandler(Contact pContact, Bitmap pBitmap);
	/// <summary>
	/// It invokes a function with a Contact parameter.
	/// </summary>
	/// <param name="pContact">the Contact parameter.</param>
	public delegate void ContactHandler(Contact pContact);
	public delegate void ContactBitmapTransferHandler(Contact pContact, Bitmap pBitmap, Transfer pTransfer);
	/// <summary>
	/// A type name before the underscore is the return type, as in Bool_Handler or
	/// Int_StringStringContactListHandler.
	/// </summary>
	public delegate DialogResult DialogResult_Handler();
	/// <summary>
	/// It is invoked a function returning with a bool type.
	/// </summary>
	/// <returns>Returned bool value.</returns>
	public delegate bool Bool_Handler();
	/// <summary>
	/// It is invoked a ufnction with bool return value and one int parameter.
	/// </summary>
	/// <param name="pInt">the parameter.</param>
	/// <returns>Ret of the function.</returns>
	public delegate bool Bool_IntHandler(int pInt);
	/// <summary>
	/// It is invoked a function returing with a string value.
	/// </summary>
	/// <returns>Ret of the function.</returns>
	public delegate String String_StringHandler(string s);
	/// <summary>
	/// It invokes a function returning nothing with a UIN, description, status and Protocol name paramters.
	/// </summary>
	/// <param name="pUIN">The UIN that will be chanted.</param>
	/// <param name="pDesc">The new description.</param>
	/// <param name="pStatus">The new status.</param>
	/// <param name="pProtocol">The Protocol of the UIN.</param>
	public delegate void ContactChangeHandler(string pUIN, string pDesc, Status pStatus, string pProtocol);
	/// <summary>
	/// It invokes a function without a return value.
	/// </summary>
	public delegate void StringVoidHandler(string pString, VoidHandler pHandler, VoidHandler pArrowClick, Bool_Handler pGetState);
	/// <summary>
	/// Called if a contact's group changes.
	/// </summary>
	public delegate void ContactGroupChangeHandler(string pUin, string pProto, string pNewGroupName);
	public delegate void ContactNameChangeHandler(string pUIN, string pProtocol, string pNewDisplay);
	public delegate List<Contact> ContactListHandler();
	public delegate int Int_StringStringContactListHandler(string pOne, string pTwo, List<Contact> pList);
	public delegate void ObjectHandler(object pTag);
	/// <summary>
	/// pCustom selects between a custom and a non-custom avatar for the same UIN.
	/// </summary>
	public delegate Bitmap AvatarHandler(string pUin, bool pCustom);
	public delegate void TransferHandler(Transfer pTransfer);
	/// <summary>
	/// Carries the timestamp with the message, so the handler does not have to stamp it on arrival.
	/// </summary>
	public delegate void ChatMessageHandler(string pUin, string pProtocol, string pMessage, DateTime pTimestamp);
	/// <summary>
	/// Carries the same game kind and two strings as IPluginProtocol.SendGamePacket, plus the
	/// protocol name.
	/// </summary>
	public delegate void GameHandler(string uin, string proto, Games game, string s1, string s2);
	/// <summary>
	/// Same signature as Bool_StringString, but the two delegate types are distinct and not
	/// assignable to each other.
	/// </summary>
	public delegate bool Bool_StringStringHandler(string p1, string p2);
	public delegate bool Bool_StringString(string p1, string p2);
	public delegate IPluginProtocol ProtocolReturner(string pName);
	/// <summary>
	/// Keyed by string, as ProtocolReturner takes a name.
	/// </summary>
	public delegate Dictionary<string, IPluginProtocol> ProtocolListReturner();
	public delegate object InvokeDelegate2(Delegate pDelegate, params object[] pArgs);
	/// <summary>
	/// Matches the signature of Control.BeginInvoke, so that method can be bound here;
	/// InvokeDelegate2 matches Control.Invoke.
	/// </summary>
	public delegate IAsyncResult InvokeDelegate(Delegate pDelegate, params object[] pArgs);
	public delegate void OpenChatWindowHandler(string pUin, string pProtocol);
	public delegate void MultiWindowHandler(List<Contact> pUins);
	public delegate void ProtocolHandler(IPluginProtocol pProtocol);
	/// <summary>
	/// Pairs with IPluginProtocol.SendMultiMessage, which also takes a message and a contact list.
	/// </summary>
	public delegate void MultiMessageHandler(string pUin, string pMessage, List<Contact> pUins);

	public delegate void AddItemHandler(BitmapReturner pIcon, IconMenuHandler pClick,
		Type pGui, string pName, string pParent, object pObject);
	/// <summary>
	/// Parent comes before name here, the reverse of AddItemHandler's order.
	/// </summary>
	public delegate void RemoveItemHandler(string pParent, string pName);
	/// <summary>
	/// Takes the parent and name first, as RemoveItemHandler does, then the icon and click
	/// callback.
	/// </summary>
	public delegate void AddGroupHandler(string pParent, string pName, BitmapReturner pIcon, IconMenuHandler pClick);
	public delegate void IconMenuHandler(Rectangle pBounds);
	public delegate Bitmap BitmapReturner();
	public delegate UserControl GetAddUserControlHandler(string pUin, string pProtocol);
	public delegate Skin SkinHandler();
}
namespace ECommunicator.PluginSDK
{
	/// <summary>
	/// Asks a question; pYes runs on yes, pNo (may be null) on no.
	/// </summary>
	public delegate void QuestionHandler(string pQuestion, VoidHandler pYes, VoidHandler pNo);
	public delegate Contact Contact_StringStringHandler(string pUin, string pProtocol);
	/// <summary>
	/// Own description, status and protocol, as PluginHost.MyStatusChange is called.
	/// </summary>
	public delegate void MyStatusChangeHandler(string pDesc, Status pStatus, string pProtocol);
	/// <summary>
	/// Offers a file (an empty pFileName is a picture) to the host, which creates the Transfer.
	/// </summary>
	public delegate void AddTransferHandler(ObjectHandler pCancel, object pTag, Transfer.TransferSide pSide,
		string pUin, string pFileName, TransferHandler pAccept, TransferHandler pReject, string pProtocol);
}
