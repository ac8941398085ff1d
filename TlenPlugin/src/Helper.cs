/*
 * Turns contact-directory enum values into English display text, reads server details from an XML
 * response, and holds default font settings. ServerInfo parses its XML string once, in the
 * constructor. Its properties then read the "s", "r" and "p" attributes of the root element on
 * each access.
 */
using System;
using System.Web;
using System.Xml;
using System.Drawing;
using System.Windows.Forms;

namespace TlenPlugin
{
	public class Helper
	{
		public static string GetWhatAmILookingForString(WhatAmILookingFor param)
		{
			// Unset and unlisted values both give an empty string, through the first case or the
			// fallback after the switch.
			switch (param)
			{
				case WhatAmILookingFor.nieustawione:
					return ""; 
				case WhatAmILookingFor.kogosDoRozmowy:
					return "Someone to talk to"; 
				case WhatAmILookingFor.przyjazni:
					return "Friendship"; 
				case WhatAmILookingFor.flirtuRomansu:
					return "Flirt/romance"; 
				case WhatAmILookingFor.milosci:
					return "Love"; 
				case WhatAmILookingFor.niczego:
					return "Nothing";
			}
			return "";
		}

		public static string GetJobString(Job job)
		{
			// Unlike the mapper above, both unset and unlisted jobs give "Unspecified" rather than
			// an empty string.
			switch (job)
			{
				case Job.nieustawione:
					return "Unspecified";
				case Job.uczen:
					return "Pupil";
				case Job.student:
					return "Student";
				case Job.rolnik:
					return "Farmer";
				case Job.menedzer:
					return "Menager";
				case Job.specjalistaWolnyZawod:
					return "Specialist/free job";
				case Job.urzędnikUslugiAdministracja:
					return "Clerk/services/administration";
				case Job.bezrobotny:
					return "Unemployed";
				case Job.emerytRencista:
					return "Retired/pensioner";
				case Job.gospodyniDomowa:
					return "House wife";
				case Job.nauczyciel:
					return "Teacher";
				case Job.lekarz:
					return "Doctor";
				case Job.inny:
					return "Other";
				default:
					return "Unspecified";
			}
		}
	}

	internal struct ServerInfo
	{
		XmlDocument doc;
		XmlElement root;
		public ServerInfo(string _response)
		{
			doc = new XmlDocument();
			// With no resolver, LoadXml does not fetch external DTDs or entities. Malformed XML
			// makes it throw.
			doc.XmlResolver = null;
			doc.LoadXml(_response);
			root = doc.DocumentElement;
		}

		public string ServerName
		{
			get
			{
				return root.GetAttribute("s");
			}
		}

		public string ServerIp
		{
			get
			{
				return root.GetAttribute("r");
			}
		}

		public int ServerPort
		{
			get
			{
				// GetAttribute returns an empty string when "p" is absent, so Convert.ToInt32
				// throws in that case as well as on non-numeric text.
				return Convert.ToInt32(root.GetAttribute("p"));
			}
		}
	}

	public class FontParameters
	{
		public FontStyle style;
		public int fontNumber;
		public string color;
		public int size;

		public FontParameters()
		{
			style = FontStyle.Normal;
			fontNumber = 8;
			color = "000000";
			size = 12;
		}
	} // End class FontParameters
}
