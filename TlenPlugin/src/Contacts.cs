namespace TlenPlugin
{
	/// <summary>
	/// One user-directory search result; the trailing comments give each field's lowercase form.
	/// </summary>
	public class TlenCatalogEntry
	{	
		public string tlenId;
		public string wiek;								// wiek
		public State stan;								// stan (o jakiej porze ostatnio pingowal do serwera); wyraz "invi" sie pojawia, jesli jest na invis
		public string stanOnline;						// stanOnline
		public string wiekDol;							// wiekDol
		public string wiekGora;							// wiekGora
		public string imie;								// imie
		public string nazwisko;							// nazwisko
		public string nick;								// nick
		public string email;							// email
		public string miejscowosc;						// miejscowosc
		public string dataUrodzenia;					// dataurodz
		public string szkolaUczelnia;					// szkolauczelnia
		public string stanPosiadaniaPenisa;				// stanposiadaniapenisa
		public WhatAmILookingFor czegoSzukam;			// czegoszukam
		public Job zawod;								// zawod
		public IWouldLikeTo mamOchoteNa;				// mamochotena
		public string pokazywacStan;					// pokazywacstan
		public string rozmowaGlosowa;					// rozmowaglosowa
		public string kamerka;							// kamerka
				

		public TlenCatalogEntry()
		{
			// Every text field starts as empty string, never null, so display code can compare
			// against "" without null checks.
			stanOnline = wiekDol = wiekGora = imie = nazwisko = nick = email = wiek = miejscowosc = dataUrodzenia = szkolaUczelnia = stanPosiadaniaPenisa = kamerka = rozmowaGlosowa = pokazywacStan = ""; 
			// Enum fields start at their unset value, which the info window shows as unspecified.
			czegoSzukam = WhatAmILookingFor.nieustawione;
			zawod = Job.nieustawione;
			mamOchoteNa = IWouldLikeTo.nieustawione;
		}


	} // End class TlenCatalogEntry	

	public class StatusAndDescription
	{

		public State status;
		public string description;

		/// <summary>
		/// A new status defaults to Available with an empty description.
		/// </summary>
		public StatusAndDescription()
		{
			status = State.Available;
			description = "";
		}

		public StatusAndDescription(State _status, string _description)
		{
			status = _status;
			description = _description;
		}
	} // End class StatusAndDescription

	public class TlenMessage
	{
		/// <summary>
		/// Every message field starts null until filled; callers must check before use.
		/// </summary>
		public string from = null;
		public MessageType TypeOfMessage;
		public string messageID = null;
		public string messageBody = null;
		public string date = null;
	} // End class TlenMessage

	public class TlenContact
	{
		/// <summary>
		/// All four fields stay null until assigned.
		/// </summary>
		public string id, name, group, subscriptionType;
	} // End class TlenContact
}
