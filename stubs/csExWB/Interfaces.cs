// Stand-in for csExWB (the COM wrapper around Internet Explorer's WebBrowser), written for this
// project: the DOM interfaces and enums that its callers use, with only the members they call.
using System.Collections;

namespace IfacesEnumsStructsClasses
{
	public interface IWebBrowser2
	{
		/// <summary>The current document; it implements IHTMLDocument2 and IHTMLDocument3.</summary>
		object Document { get; }
	}

	public interface IHTMLDocument2
	{
		IHTMLElement body { get; }
		IHTMLElement createElement(string eTag);
	}

	public interface IHTMLDocument3
	{
		IHTMLElement getElementById(string v);
	}

	public interface IHTMLDOMNode
	{
		IHTMLDOMNode appendChild(IHTMLDOMNode newChild);
	}

	public interface IHTMLElement
	{
		string id { get; set; }
		string tagName { get; }
		IHTMLStyle style { get; }
		string innerText { set; }
		string innerHTML { set; }
		string outerText { get; }
		/// <summary>The child elements, an IHTMLElementCollection.</summary>
		object children { get; }
		void setAttribute(string strAttributeName, object AttributeValue, int lFlags);
		void scrollIntoView(object varargStart);
	}

	public interface IHTMLAnchorElement
	{
		string href { get; }
	}

	public interface IHTMLStyle
	{
		string cssText { get; set; }
		string display { get; set; }
		string clear { get; set; }
	}

	public interface IHTMLElementCollection : IEnumerable
	{
	}

	public interface IHTMLEventObj
	{
		IHTMLElement SrcElement { get; }
	}

	public enum HTMLEventType
	{
		HTMLEVENT_CLICK = 0
	}

	public enum WB_CONTEXTMENU_TYPES
	{
		CTXMENU_DEFAULT = 0,
		CTXMENU_ANCHOR = 5,
		CTXMENU_TEXTSELECT = 4
	}

	public enum TextSizeWB
	{
		TextSize_Medium = 2
	}

	public enum DOCHOSTUIDBLCLK
	{
		DEFAULT = 0
	}
}
