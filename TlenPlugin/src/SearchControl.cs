/*
 * A Windows Forms panel that turns its fields into a directory query for the host's "Tlen"
 * protocol and hands the results to a delegate supplied by the caller. Search or SearchByUin
 * stores that delegate and sends a request. Later, the library raises its result event, and the
 * handler formats the entries into rows and calls the stored delegate. The Next and Previous
 * handlers share a result offset with Search, step it by 20 and search again. Dispose removes the
 * event subscription that the host-taking constructor added.
 */
using System;
using System.ComponentModel; 
using System.Collections.Generic;
using System.Drawing; 
using System.Windows.Forms;
using ECommunicator.PluginSDK;

namespace TlenPlugin
{
	public class SearchControl: UserControl, ISearchControl
	{
		private System.Windows.Forms.Label ageToLbl;
		private System.Windows.Forms.ComboBox stateCombo;
		private System.Windows.Forms.Button nextBtn;
		private System.Windows.Forms.ComboBox jobCombo;
		private System.Windows.Forms.Button prevBtn;
		private System.Windows.Forms.ComboBox lookCombo;
		private System.Windows.Forms.ComboBox sexCombo;
		private System.Windows.Forms.TextBox nameBox;
		private System.Windows.Forms.Label nameLbl;
		private System.Windows.Forms.Label surLbl;
		private System.Windows.Forms.Label nickLbl;
		private System.Windows.Forms.Label sexLbl;
		private System.Windows.Forms.Label cityLbl;
		private System.Windows.Forms.TextBox loginBox;
		private System.Windows.Forms.Label emailLbl;
		private System.Windows.Forms.TextBox nickBox;
		private System.Windows.Forms.Label ageFromLbl;
		private System.Windows.Forms.TextBox schoolBox;
		private System.Windows.Forms.Label schoolLbl;
		private System.Windows.Forms.TextBox ageToBox;
		private System.Windows.Forms.Label lookLbl;
		private System.Windows.Forms.TextBox ageFromBox;
		private System.Windows.Forms.Label jobLbl;
		private System.Windows.Forms.TextBox mailBox;
		private System.Windows.Forms.Label stateLbl;
		private System.Windows.Forms.TextBox cityBox;
		private System.Windows.Forms.Label loginLbl;
		private System.Windows.Forms.TextBox surBox;
		/// <summary>
		/// Set by Search and SearchByUin; the result handler calls whichever delegate was stored
		/// last, so each new search redirects every later result event to its caller.
		/// </summary>
		private ResoultsDelegate endSearch;
		/// <summary>
		/// Set only by the constructor that takes a host; Dispose and both search methods go
		/// through it, so they rely on that constructor having been used.
		/// </summary>
		private Protocol protocol;

		public PluginHost Host;
	
		protected override void Dispose(bool disposing)
		{
			if( disposing )
			{
				// The removal matches the earlier subscription because both delegates wrap the
				// same method on the same instance; without it the library would keep calling into
				// a disposed control.
				protocol.tlen.SearchResultRetrieved -= new SearchResultRetrievedDelegate(tlen_SearchResultRetrieved);
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#region Designer
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() 
		{
			this.ageToLbl = new System.Windows.Forms.Label();
			this.stateCombo = new System.Windows.Forms.ComboBox();
			this.nextBtn = new System.Windows.Forms.Button();
			this.jobCombo = new System.Windows.Forms.ComboBox();
			this.prevBtn = new System.Windows.Forms.Button();
			this.lookCombo = new System.Windows.Forms.ComboBox();
			this.sexCombo = new System.Windows.Forms.ComboBox();
			this.nameBox = new System.Windows.Forms.TextBox();
			this.nameLbl = new System.Windows.Forms.Label();
			this.surLbl = new System.Windows.Forms.Label();
			this.nickLbl = new System.Windows.Forms.Label();
			this.sexLbl = new System.Windows.Forms.Label();
			this.cityLbl = new System.Windows.Forms.Label();
			this.loginBox = new System.Windows.Forms.TextBox();
			this.emailLbl = new System.Windows.Forms.Label();
			this.nickBox = new System.Windows.Forms.TextBox();
			this.ageFromLbl = new System.Windows.Forms.Label();
			this.schoolBox = new System.Windows.Forms.TextBox();
			this.schoolLbl = new System.Windows.Forms.Label();
			this.ageToBox = new System.Windows.Forms.TextBox();
			this.lookLbl = new System.Windows.Forms.Label();
			this.ageFromBox = new System.Windows.Forms.TextBox();
			this.jobLbl = new System.Windows.Forms.Label();
			this.mailBox = new System.Windows.Forms.TextBox();
			this.stateLbl = new System.Windows.Forms.Label();
			this.cityBox = new System.Windows.Forms.TextBox();
			this.loginLbl = new System.Windows.Forms.Label();
			this.surBox = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// ageToLbl
			// 
			this.ageToLbl.AutoSize = true;
			this.ageToLbl.Location = new System.Drawing.Point(178, 220);
			this.ageToLbl.Name = "ageToLbl";
			this.ageToLbl.Size = new System.Drawing.Size(19, 13);
			this.ageToLbl.TabIndex = 52;
			this.ageToLbl.Text = "to:";
			// 
			// stateCombo
			// 
			this.stateCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.stateCombo.FormattingEnabled = true;
			this.stateCombo.Items.AddRange(new object[] {
															"All",
															"Only available people"});
			this.stateCombo.Location = new System.Drawing.Point(77, 352);
			this.stateCombo.Name = "stateCombo";
			this.stateCombo.Size = new System.Drawing.Size(190, 21);
			this.stateCombo.TabIndex = 50;
			// 
			// nextBtn
			// 
			this.nextBtn.Location = new System.Drawing.Point(192, 437);
			this.nextBtn.Name = "nextBtn";
			this.nextBtn.Size = new System.Drawing.Size(75, 23);
			this.nextBtn.TabIndex = 53;
			this.nextBtn.Text = "Next>>";
			this.nextBtn.UseVisualStyleBackColor = true;
			this.nextBtn.Click += new System.EventHandler(this.nextBtn_Click);
			// 
			// jobCombo
			// 
			this.jobCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.jobCombo.FormattingEnabled = true;
			this.jobCombo.Items.AddRange(new object[] {
															"Doesn't count",
															"Pupil",
															"Student",
															"Farmer",
															"Menager",
															"Specjalist/free job",
															"Clerk/services/administration",
															"Unemployed",
															"Retired/pensioner",
															"House wife",
															"Teacher",
															"Doctor",
															"Other"});
			this.jobCombo.Location = new System.Drawing.Point(77, 317);
			this.jobCombo.Name = "jobCombo";
			this.jobCombo.Size = new System.Drawing.Size(190, 21);
			this.jobCombo.TabIndex = 49;
			// 
			// prevBtn
			// 
			this.prevBtn.Enabled = false;
			this.prevBtn.Location = new System.Drawing.Point(16, 437);
			this.prevBtn.Name = "prevBtn";
			this.prevBtn.Size = new System.Drawing.Size(90, 23);
			this.prevBtn.TabIndex = 51;
			this.prevBtn.Text = "<<Previous";
			this.prevBtn.UseVisualStyleBackColor = true;
			this.prevBtn.Click += new System.EventHandler(this.prevBtn_Click);
			// 
			// lookCombo
			// 
			this.lookCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.lookCombo.FormattingEnabled = true;
			this.lookCombo.Items.AddRange(new object[] {
														   "Doesn't count",
														   "Someone to talk to",
														   "Friendship",
														   "Flirt/romance",
														   "Love"});
			this.lookCombo.Location = new System.Drawing.Point(77, 282);
			this.lookCombo.Name = "lookCombo";
			this.lookCombo.Size = new System.Drawing.Size(190, 21);
			this.lookCombo.TabIndex = 48;
			// 
			// sexCombo
			// 
			this.sexCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.sexCombo.FormattingEnabled = true;
			this.sexCombo.Items.AddRange(new object[] {
														  "Doesn't count",
														  "Male",
														  "Female"});
			this.sexCombo.Location = new System.Drawing.Point(77, 107);
			this.sexCombo.Name = "sexCombo";
			this.sexCombo.Size = new System.Drawing.Size(190, 21);
			this.sexCombo.TabIndex = 47;
			// 
			// nameBox
			// 
			this.nameBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.nameBox.Location = new System.Drawing.Point(77, 3);
			this.nameBox.Name = "nameBox";
			this.nameBox.Size = new System.Drawing.Size(190, 20);
			this.nameBox.TabIndex = 38;
			// 
			// nameLbl
			// 
			this.nameLbl.AutoSize = true;
			this.nameLbl.Location = new System.Drawing.Point(13, 5);
			this.nameLbl.Name = "nameLbl";
			this.nameLbl.Size = new System.Drawing.Size(38, 13);
			this.nameLbl.TabIndex = 26;
			this.nameLbl.Text = "Name:";
			// 
			// surLbl
			// 
			this.surLbl.AutoSize = true;
			this.surLbl.Location = new System.Drawing.Point(13, 40);
			this.surLbl.Name = "surLbl";
			this.surLbl.Size = new System.Drawing.Size(52, 13);
			this.surLbl.TabIndex = 27;
			this.surLbl.Text = "Surname:";
			// 
			// nickLbl
			// 
			this.nickLbl.AutoSize = true;
			this.nickLbl.Location = new System.Drawing.Point(13, 75);
			this.nickLbl.Name = "nickLbl";
			this.nickLbl.Size = new System.Drawing.Size(32, 13);
			this.nickLbl.TabIndex = 28;
			this.nickLbl.Text = "Nick:";
			// 
			// sexLbl
			// 
			this.sexLbl.AutoSize = true;
			this.sexLbl.Location = new System.Drawing.Point(13, 110);
			this.sexLbl.Name = "sexLbl";
			this.sexLbl.Size = new System.Drawing.Size(28, 13);
			this.sexLbl.TabIndex = 29;
			this.sexLbl.Text = "Sex:";
			// 
			// cityLbl
			// 
			this.cityLbl.AutoSize = true;
			this.cityLbl.Location = new System.Drawing.Point(13, 145);
			this.cityLbl.Name = "cityLbl";
			this.cityLbl.Size = new System.Drawing.Size(51, 13);
			this.cityLbl.TabIndex = 30;
			this.cityLbl.Text = "Location:";
			// 
			// loginBox
			// 
			this.loginBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.loginBox.Location = new System.Drawing.Point(77, 388);
			this.loginBox.Name = "loginBox";
			this.loginBox.Size = new System.Drawing.Size(190, 20);
			this.loginBox.TabIndex = 46;
			// 
			// emailLbl
			// 
			this.emailLbl.AutoSize = true;
			this.emailLbl.Location = new System.Drawing.Point(13, 180);
			this.emailLbl.Name = "emailLbl";
			this.emailLbl.Size = new System.Drawing.Size(38, 13);
			this.emailLbl.TabIndex = 31;
			this.emailLbl.Text = "E-mail:";
			// 
			// nickBox
			// 
			this.nickBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.nickBox.Location = new System.Drawing.Point(77, 73);
			this.nickBox.Name = "nickBox";
			this.nickBox.Size = new System.Drawing.Size(190, 20);
			this.nickBox.TabIndex = 45;
			// 
			// ageFromLbl
			// 
			this.ageFromLbl.AutoSize = true;
			this.ageFromLbl.Location = new System.Drawing.Point(13, 215);
			this.ageFromLbl.Name = "ageFromLbl";
			this.ageFromLbl.Size = new System.Drawing.Size(52, 13);
			this.ageFromLbl.TabIndex = 32;
			this.ageFromLbl.Text = "Age from:";
			// 
			// schoolBox
			// 
			this.schoolBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.schoolBox.Location = new System.Drawing.Point(107, 248);
			this.schoolBox.Name = "schoolBox";
			this.schoolBox.Size = new System.Drawing.Size(160, 20);
			this.schoolBox.TabIndex = 44;
			// 
			// schoolLbl
			// 
			this.schoolLbl.AutoSize = true;
			this.schoolLbl.Location = new System.Drawing.Point(13, 250);
			this.schoolLbl.Name = "schoolLbl";
			this.schoolLbl.Size = new System.Drawing.Size(43, 13);
			this.schoolLbl.TabIndex = 33;
			this.schoolLbl.Text = "School:";
			// 
			// ageToBox
			// 
			this.ageToBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.ageToBox.Location = new System.Drawing.Point(206, 213);
			this.ageToBox.Name = "ageToBox";
			this.ageToBox.Size = new System.Drawing.Size(61, 20);
			this.ageToBox.TabIndex = 43;
			// 
			// lookLbl
			// 
			this.lookLbl.AutoSize = true;
			this.lookLbl.Location = new System.Drawing.Point(13, 285);
			this.lookLbl.Name = "lookLbl";
			this.lookLbl.Size = new System.Drawing.Size(63, 13);
			this.lookLbl.TabIndex = 34;
			this.lookLbl.Text = "Looking for:";
			// 
			// ageFromBox
			// 
			this.ageFromBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.ageFromBox.Location = new System.Drawing.Point(107, 213);
			this.ageFromBox.Name = "ageFromBox";
			this.ageFromBox.Size = new System.Drawing.Size(53, 20);
			this.ageFromBox.TabIndex = 42;
			// 
			// jobLbl
			// 
			this.jobLbl.AutoSize = true;
			this.jobLbl.Location = new System.Drawing.Point(13, 320);
			this.jobLbl.Name = "jobLbl";
			this.jobLbl.Size = new System.Drawing.Size(27, 13);
			this.jobLbl.TabIndex = 35;
			this.jobLbl.Text = "Job:";
			// 
			// mailBox
			// 
			this.mailBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.mailBox.Location = new System.Drawing.Point(107, 178);
			this.mailBox.Name = "mailBox";
			this.mailBox.Size = new System.Drawing.Size(160, 20);
			this.mailBox.TabIndex = 41;
			// 
			// stateLbl
			// 
			this.stateLbl.AutoSize = true;
			this.stateLbl.Location = new System.Drawing.Point(13, 355);
			this.stateLbl.Name = "stateLbl";
			this.stateLbl.Size = new System.Drawing.Size(35, 13);
			this.stateLbl.TabIndex = 36;
			this.stateLbl.Text = "State:";
			// 
			// cityBox
			// 
			this.cityBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.cityBox.Location = new System.Drawing.Point(107, 143);
			this.cityBox.Name = "cityBox";
			this.cityBox.Size = new System.Drawing.Size(160, 20);
			this.cityBox.TabIndex = 40;
			// 
			// loginLbl
			// 
			this.loginLbl.AutoSize = true;
			this.loginLbl.Location = new System.Drawing.Point(13, 390);
			this.loginLbl.Name = "loginLbl";
			this.loginLbl.Size = new System.Drawing.Size(19, 13);
			this.loginLbl.TabIndex = 37;
			this.loginLbl.Text = "Id:";
			// 
			// surBox
			// 
			this.surBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.surBox.Location = new System.Drawing.Point(77, 38);
			this.surBox.Name = "surBox";
			this.surBox.Size = new System.Drawing.Size(190, 20);
			this.surBox.TabIndex = 39;
			// 
			// SearchControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.Controls.Add(this.ageToLbl);
			this.Controls.Add(this.stateCombo);
			this.Controls.Add(this.nextBtn);
			this.Controls.Add(this.jobCombo);
			this.Controls.Add(this.prevBtn);
			this.Controls.Add(this.lookCombo);
			this.Controls.Add(this.sexCombo);
			this.Controls.Add(this.nameBox);
			this.Controls.Add(this.nameLbl);
			this.Controls.Add(this.surLbl);
			this.Controls.Add(this.nickLbl);
			this.Controls.Add(this.sexLbl);
			this.Controls.Add(this.cityLbl);
			this.Controls.Add(this.loginBox);
			this.Controls.Add(this.emailLbl);
			this.Controls.Add(this.nickBox);
			this.Controls.Add(this.ageFromLbl);
			this.Controls.Add(this.schoolBox);
			this.Controls.Add(this.schoolLbl);
			this.Controls.Add(this.ageToBox);
			this.Controls.Add(this.lookLbl);
			this.Controls.Add(this.ageFromBox);
			this.Controls.Add(this.jobLbl);
			this.Controls.Add(this.mailBox);
			this.Controls.Add(this.stateLbl);
			this.Controls.Add(this.cityBox);
			this.Controls.Add(this.loginLbl);
			this.Controls.Add(this.surBox);
			this.Name = "SearchControl";
			this.Size = new System.Drawing.Size(288, 499);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
		
		/// <summary>
		/// Result offset sent with form searches; 0 is the first page.
		/// </summary>
		private int page = 0;

		public SearchControl()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// The host must already have a protocol registered as "Tlen" and castable to Protocol; the
		/// constructor subscribes to its search results.
		/// </summary>
		public SearchControl(PluginHost pHost)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			Host=pHost;
			protocol = (Protocol) Host.GetProtocol("Tlen");
			// One subscription lasts for the control's lifetime, and every search reuses it.
			protocol.tlen.SearchResultRetrieved += new SearchResultRetrievedDelegate(tlen_SearchResultRetrieved);

			// Index 0 of every combo is the catch-all choice, so a new panel puts no limit on
			// those fields.
			sexCombo.SelectedIndex = 0;
			lookCombo.SelectedIndex = 0;
			jobCombo.SelectedIndex = 0;
			stateCombo.SelectedIndex = 0;
		}

		/// <summary>
		/// Runs when the library reports a page of directory results; each entry becomes one row of
		/// id, nick and a space-joined summary, and the list goes to the delegate given to the last
		/// search.
		/// </summary>
		private void tlen_SearchResultRetrieved(List<TlenCatalogEntry> catalogEntries)
		{
			List<object[]> rows = new List<object[]>();
			List<object[]> dummy = new List<object[]>();
			string sex;
			// Empty fields are still joined, so they leave runs of spaces in the summary text; job
			// and looking-for values go through the Helper methods to become words.
			foreach(TlenCatalogEntry c in catalogEntries)
			{
				// Sex code "0" means not set and gives an empty word; "1" gives male; any other
				// value, "2" included, gives female.
				if(c.stanPosiadaniaPenisa == "0")
					sex = "";
				else if(c.stanPosiadaniaPenisa == "1")
					sex = "male";
				else
					sex = "female";

				// An entry with this id marks the end of the list; it is not shown, and it turns
				// Next off because no further page exists.
				if(c.tlenId != "kuniec listy;)")
					rows.Add(new object[]{c.tlenId, 
							c.nick,
							c.stanOnline + " " +
							c.imie + " " + 
							c.nazwisko + " " +
							c.wiek + " " +
							c.miejscowosc + " " +
							c.nick + " " +
							c.email + " " +
							c.szkolaUczelnia + " " +
							Helper.GetJobString(c.zawod) + " " +
							Helper.GetWhatAmILookingForString(c.czegoSzukam) + " " +
							sex});
				else
					nextBtn.Enabled = false;
			}
			// The second list is always empty. The callback is called even when no entries came
			// back.
			endSearch(rows, dummy);
		}

		/// <summary>
		/// Builds the query entry from the form. Each combo is matched by its displayed text, so
		/// renaming an item in the designer sends it to the default case without any error.
		/// </summary>
		private TlenCatalogEntry MakeCatalogEntry()
		{
			TlenCatalogEntry c = new TlenCatalogEntry();
			c.imie = nameBox.Text;
			c.nazwisko = surBox.Text;
			c.nick = nickBox.Text;
			// These codes are the same ones the result handler reads back when it labels each row.
			switch(sexCombo.Text)
			{
				case("Doesn't count"):
					c.stanPosiadaniaPenisa = "0";
					break;
				case("Male"):
					c.stanPosiadaniaPenisa = "1";
					break;
				case("Female"):
					c.stanPosiadaniaPenisa = "2";
					break;
				default:
					c.stanPosiadaniaPenisa = "0";
					break;
			}
			c.miejscowosc = cityBox.Text;
			c.email = mailBox.Text;
			// Age bounds go through as raw text, unchecked; empty or non-numeric input is passed
			// on as it is.
			c.wiekDol = ageFromBox.Text;
			c.wiekGora = ageToBox.Text;
			c.szkolaUczelnia = schoolBox.Text;
			// As with sex, the "Doesn't count" item and any unmatched text both give the unset
			// member.
			switch(lookCombo.Text)
			{
				case("Doesn't count"):
					c.czegoSzukam = WhatAmILookingFor.nieustawione;
					break;
				case("Someone to talk to"):
					c.czegoSzukam = WhatAmILookingFor.kogosDoRozmowy;
					break;
				case("Friendship"):
					c.czegoSzukam = WhatAmILookingFor.przyjazni;
					break;
				case("Flirt/romance"):
					c.czegoSzukam = WhatAmILookingFor.flirtuRomansu;
					break;
				case("Love"):
					c.czegoSzukam = WhatAmILookingFor.milosci;
					break;
				default:
					c.czegoSzukam = WhatAmILookingFor.nieustawione;
					break;
			}
			// Each case maps one item of jobCombo to the Job member in the same position; keep
			// both lists in step.
			switch(jobCombo.Text)
			{
				case("Doesn't count"):
					c.zawod = Job.nieustawione;
					break;
				case("Pupil"):
					c.zawod = Job.uczen;
					break;
				case("Student"):
					c.zawod = Job.student;
					break;
				case("Farmer"):
					c.zawod = Job.rolnik;
					break;
				case("Menager"):
					c.zawod = Job.menedzer;
					break;
				case("Specjalist/free job"):
					c.zawod = Job.specjalistaWolnyZawod;
					break;
				case("Clerk/services/administration"):
					c.zawod = Job.urzędnikUslugiAdministracja;
					break;
				case("Unemployed"):
					c.zawod = Job.bezrobotny;
					break;
				case("Retired/pensioner"):
					c.zawod = Job.emerytRencista;
					break;
				case("House wife"):
					c.zawod = Job.gospodyniDomowa;
					break;
				case("Teacher"):
					c.zawod = Job.nauczyciel;
					break;
				case("Doctor"):
					c.zawod = Job.lekarz;
					break;
				case("Other"):
					c.zawod = Job.inny;
					break;
				default:
					c.zawod = Job.nieustawione;
					break;
			}
			// Any choice except "All" asks for online users only.
			c.stanOnline = stateCombo.Text=="All" ? "0" : "1";
			return c;
		}

		/// <summary>
		/// Clears every text box and resets every combo to its first item, which is "Doesn't count"
		/// or "All". Only direct child controls are touched. Prev and Next keep their enabled
		/// state.
		/// </summary>
		public void Reset()
		{
			page=0;
			// Controls are matched by their runtime type name, so an instance of a class derived
			// from TextBox or ComboBox has a different name and is left unchanged.
			for(int i=0; i<this.Controls.Count; i++)
			{
				if(this.Controls[i].GetType().Name=="TextBox")
					((TextBox)this.Controls[i]).Text = "";
				else if(this.Controls[i].GetType().Name=="ComboBox")
					((ComboBox)this.Controls[i]).SelectedIndex = 0;
			}
		}

		/// <summary>
		/// A non-empty Id box overrides every other criterion and does a single lookup, so Next is
		/// turned off. Otherwise the current page offset is sent, and Next stays on until the end
		/// marker arrives.
		/// </summary>
		public void Search(ResoultsDelegate pEndSearch)
		{
			endSearch = pEndSearch;
			// When not connected, nothing is sent, a message box appears and the stored delegate
			// is not called.
			if(protocol.connected)
			{
				if(loginBox.Text!="")
				{
					protocol.tlen.SearchByTlenId(loginBox.Text);
					nextBtn.Enabled = false;
				}
				else
				{
					// MakeCatalogEntry runs again on every call, so Next and Previous search with
					// whatever the form shows at the time of the click, not with the criteria of
					// the first search.
					protocol.tlen.Search(MakeCatalogEntry(), page);
					nextBtn.Enabled = true;
				}
			}
			else
				MyMessageBox.Show("Please connect first", "Tlen");
		}

		/// <summary>
		/// Hands the panel itself to the host for embedding, as ISearchControl requires.
		/// </summary>
		public UserControl GetControl()
		{
			return this;
		}

		private void nextBtn_Click(object sender, EventArgs e)
		{
			// page is a result offset, not a page number: the second page starts at 20.
			page += 20;
			prevBtn.Enabled = true;
			// Passing the stored delegate back in keeps results going to the caller of the first
			// search.
			Search(endSearch);
		}

		private void prevBtn_Click(object sender, EventArgs e)
		{
			nextBtn.Enabled = true;
			// The guard keeps the offset from going below 0.
			if (page >= 20)
			{
				page -= 20;
			}
			// For example, Previous from offset 40 gives 20 and leaves Prev on; from 20 it gives 0
			// and turns Prev off.
			if(page == 0)
				prevBtn.Enabled = false;
				
			Search(endSearch);
		}

		/// <summary>
		/// Looks up one id directly, without touching the form or the page offset.
		/// </summary>
		public void SearchByUin(ResoultsDelegate pEndSearch, string pUin)
		{
			// Like Search, this replaces the stored delegate, and it leaves the page offset and
			// the Next and Prev buttons unchanged.
			endSearch = pEndSearch;
			if(protocol.connected)
				protocol.tlen.SearchByTlenId(pUin);
			else
				MyMessageBox.Show("Please connect first", "Tlen");
		}
	}
}
