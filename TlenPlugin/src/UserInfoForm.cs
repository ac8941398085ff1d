/*
 * Shows one directory entry's profile in a fixed-size window, with a caption label and a value
 * label for each field. The entry constructor fills only name and surname right away. Populate
 * then rewrites every value label, first moving itself onto the UI thread if needed. Fields that
 * have a value are drawn bold, and empty ones get the lowercase unspecified text. Job text comes
 * from Helper.GetJobString.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace TlenPlugin
{
	public class UserInfoForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label NameLbl;
		private System.Windows.Forms.Label NameTxtLbl;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label SurnameTxtLbl;
		private System.Windows.Forms.Label NickLbl;
		private System.Windows.Forms.Label NickTxtLbl;
		private System.Windows.Forms.Label AgeLbl;
		private System.Windows.Forms.Label AgeTxtLbl;
		private System.Windows.Forms.Label SexLbl;
		private System.Windows.Forms.Label SexTxtLbl;
		private System.Windows.Forms.Label EmailLbl;
		private System.Windows.Forms.Label EmailTxtLbl;
		private System.Windows.Forms.Label CityLbl;
		private System.Windows.Forms.Label CityTxtLbl;
		private System.Windows.Forms.Label SchoolLbl;
		private System.Windows.Forms.Label SchoolLblTxt;
		private System.Windows.Forms.Label JobLbl;
		private System.Windows.Forms.Label JobTxtLbl;
		/// <summary>
		/// Used for empty text fields, the "0" sex code and an unset job; it is lowercase, unlike
		/// Helper's own "Unspecified".
		/// </summary>
		private string unspecifiedString = "unspecified";
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// With this constructor every value label keeps its designer placeholder text, such as
		/// "label2", until Populate runs.
		/// </summary>
		public UserInfoForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Fills only name and surname; Populate sets the rest.
		/// </summary>
		public UserInfoForm(TlenCatalogEntry entry)
		{
			// InitializeComponent creates the labels, so it must run before the two assignments
			// below or they would throw NullReferenceException.
			InitializeComponent();

			NameTxtLbl.Text = entry.imie;
			SurnameTxtLbl.Text = entry.nazwisko;

		}

		/// <summary>
		/// Its signature matches Populate, so BeginInvoke can re-queue Populate with the entry as
		/// its only argument.
		/// </summary>
		public delegate void PopulateDelegate(TlenCatalogEntry e);
		public delegate void Dele();
		/// <summary>
		/// Show opens the form modelessly and returns at once, without waiting for the window to
		/// close.
		/// </summary>
		public void ShowWindow()
		{
			Show();
		}

		/// <summary>
		/// Shows each profile field, falling back to the unspecified text when empty; filled values
		/// are drawn bold.
		/// </summary>
		internal void Populate(TlenCatalogEntry myEntry)
		{
			//sprawdzamy czy wykonalismy to z wlasciwego wątku
			if (this.InvokeRequired)
			{
				// Populate may be called from a non-UI thread; it re-queues itself asynchronously
				// on the form's thread and returns at once, so the labels are not yet updated when
				// it returns.
				this.BeginInvoke(new PopulateDelegate(Populate), new object[] {myEntry});
				// Returning here keeps the code below from touching the labels off the UI thread;
				// the queued call does the work later.
				return;
			}
			// One bold font shared by every filled label, derived from the job label's current
			// font.
			Font f = new Font(JobTxtLbl.Font, System.Drawing.FontStyle.Bold);
			// Comparison with "" relies on the entry's fields never being null, as its constructor
			// ensures.
			if (myEntry.imie != "")
			{
				NameTxtLbl.Text = myEntry.imie;
				// The font changes only in the filled branch, so a label made bold by an earlier
				// Populate call stays bold when it later shows the unspecified text.
				NameTxtLbl.Font = f;
			}
			else
				NameTxtLbl.Text = unspecifiedString;

			if (myEntry.nazwisko != "")
			{
				SurnameTxtLbl.Text = myEntry.nazwisko;
				SurnameTxtLbl.Font = f;
			}
			else
				SurnameTxtLbl.Text = unspecifiedString;

			if (myEntry.nick != "")
			{
				NickTxtLbl.Text = myEntry.nick;
				NickTxtLbl.Font = f;
			}
			else
				NickTxtLbl.Text = unspecifiedString;

			if (myEntry.nick != "")
			{
				NickTxtLbl.Text = myEntry.nick;
				NickTxtLbl.Font = f;
			}
			else
				NickTxtLbl.Text = unspecifiedString;

			if (myEntry.wiek != "")
			{
				AgeTxtLbl.Text = myEntry.wiek;
				AgeTxtLbl.Font = f;
			}
			else
				AgeTxtLbl.Text = unspecifiedString;

			//Sex
			if (myEntry.stanPosiadaniaPenisa == "0")
				SexTxtLbl.Text = unspecifiedString;
			else if (myEntry.stanPosiadaniaPenisa == "1")
			{
				// "0" means unspecified, "1" male, and any other value, including empty, shows as
				// female.
				SexTxtLbl.Text = "male";
				SexTxtLbl.Font = f;
			}
			else
			{
				SexTxtLbl.Text = "female";
				SexTxtLbl.Font = f;
			}

			if (myEntry.email != "")
			{
				EmailTxtLbl.Text = myEntry.email;
				EmailTxtLbl.Font = f;
			}
			else
				EmailTxtLbl.Text = unspecifiedString;

			if (myEntry.miejscowosc != "")
			{
				CityTxtLbl.Text = myEntry.miejscowosc;
				CityTxtLbl.Font = f;
			}
			else
				CityTxtLbl.Text = unspecifiedString;

			if (myEntry.szkolaUczelnia != "")
			{
				SchoolLblTxt.Text = myEntry.szkolaUczelnia;
				SchoolLblTxt.Font = f;
			}
			else
				SchoolLblTxt.Text = unspecifiedString;

			// Unset job is handled here so the "unspecified" text is used, not the helper's own
			// label.
			if (myEntry.zawod == TlenPlugin.Job.nieustawione)
				JobTxtLbl.Text = unspecifiedString; 
			else
			{				
				// Any job value with no case in GetJobString falls to its default and reads
				// "Unspecified".
				JobTxtLbl.Text = Helper.GetJobString(myEntry.zawod);
				JobTxtLbl.Font = f;
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Only on explicit disposal are designer components released; the finalizer path skips
			// managed objects.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			// This runs on both the disposing and finalizer paths, so the form's own resources are
			// released either way.
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.NameLbl = new System.Windows.Forms.Label();
			this.NameTxtLbl = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.SurnameTxtLbl = new System.Windows.Forms.Label();
			this.NickLbl = new System.Windows.Forms.Label();
			this.NickTxtLbl = new System.Windows.Forms.Label();
			this.AgeLbl = new System.Windows.Forms.Label();
			this.AgeTxtLbl = new System.Windows.Forms.Label();
			this.SexLbl = new System.Windows.Forms.Label();
			this.SexTxtLbl = new System.Windows.Forms.Label();
			this.EmailLbl = new System.Windows.Forms.Label();
			this.EmailTxtLbl = new System.Windows.Forms.Label();
			this.CityLbl = new System.Windows.Forms.Label();
			this.CityTxtLbl = new System.Windows.Forms.Label();
			this.SchoolLbl = new System.Windows.Forms.Label();
			this.SchoolLblTxt = new System.Windows.Forms.Label();
			this.JobLbl = new System.Windows.Forms.Label();
			this.JobTxtLbl = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// NameLbl
			// 
			this.NameLbl.AutoSize = true;
			this.NameLbl.Location = new System.Drawing.Point(12, 9);
			this.NameLbl.Name = "NameLbl";
			this.NameLbl.Size = new System.Drawing.Size(38, 13);
			this.NameLbl.TabIndex = 0;
			this.NameLbl.Text = "Name:";
			// 
			// NameTxtLbl
			// 
			this.NameTxtLbl.AutoSize = true;
			this.NameTxtLbl.Location = new System.Drawing.Point(100, 9);
			this.NameTxtLbl.Name = "NameTxtLbl";
			this.NameTxtLbl.Size = new System.Drawing.Size(35, 13);
			this.NameTxtLbl.TabIndex = 1;
			this.NameTxtLbl.Text = "label2";
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(12, 35);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(52, 13);
			this.label3.TabIndex = 2;
			this.label3.Text = "Surname:";
			// 
			// SurnameTxtLbl
			// 
			this.SurnameTxtLbl.AutoSize = true;
			this.SurnameTxtLbl.Location = new System.Drawing.Point(100, 35);
			this.SurnameTxtLbl.Name = "SurnameTxtLbl";
			this.SurnameTxtLbl.Size = new System.Drawing.Size(35, 13);
			this.SurnameTxtLbl.TabIndex = 3;
			this.SurnameTxtLbl.Text = "label4";
			// 
			// NickLbl
			// 
			this.NickLbl.AutoSize = true;
			this.NickLbl.Location = new System.Drawing.Point(12, 61);
			this.NickLbl.Name = "NickLbl";
			this.NickLbl.Size = new System.Drawing.Size(32, 13);
			this.NickLbl.TabIndex = 4;
			this.NickLbl.Text = "Nick:";
			// 
			// NickTxtLbl
			// 
			this.NickTxtLbl.AutoSize = true;
			this.NickTxtLbl.Location = new System.Drawing.Point(100, 61);
			this.NickTxtLbl.Name = "NickTxtLbl";
			this.NickTxtLbl.Size = new System.Drawing.Size(35, 13);
			this.NickTxtLbl.TabIndex = 5;
			this.NickTxtLbl.Text = "label6";
			// 
			// AgeLbl
			// 
			this.AgeLbl.AutoSize = true;
			this.AgeLbl.Location = new System.Drawing.Point(12, 101);
			this.AgeLbl.Name = "AgeLbl";
			this.AgeLbl.Size = new System.Drawing.Size(29, 13);
			this.AgeLbl.TabIndex = 6;
			this.AgeLbl.Text = "Age:";
			// 
			// AgeTxtLbl
			// 
			this.AgeTxtLbl.AutoSize = true;
			this.AgeTxtLbl.Location = new System.Drawing.Point(100, 101);
			this.AgeTxtLbl.Name = "AgeTxtLbl";
			this.AgeTxtLbl.Size = new System.Drawing.Size(35, 13);
			this.AgeTxtLbl.TabIndex = 7;
			this.AgeTxtLbl.Text = "label8";
			// 
			// SexLbl
			// 
			this.SexLbl.AutoSize = true;
			this.SexLbl.Location = new System.Drawing.Point(12, 127);
			this.SexLbl.Name = "SexLbl";
			this.SexLbl.Size = new System.Drawing.Size(28, 13);
			this.SexLbl.TabIndex = 8;
			this.SexLbl.Text = "Sex:";
			// 
			// SexTxtLbl
			// 
			this.SexTxtLbl.AutoSize = true;
			this.SexTxtLbl.Location = new System.Drawing.Point(100, 127);
			this.SexTxtLbl.Name = "SexTxtLbl";
			this.SexTxtLbl.Size = new System.Drawing.Size(41, 13);
			this.SexTxtLbl.TabIndex = 9;
			this.SexTxtLbl.Text = "label10";
			// 
			// EmailLbl
			// 
			this.EmailLbl.AutoSize = true;
			this.EmailLbl.Location = new System.Drawing.Point(12, 165);
			this.EmailLbl.Name = "EmailLbl";
			this.EmailLbl.Size = new System.Drawing.Size(35, 13);
			this.EmailLbl.TabIndex = 10;
			this.EmailLbl.Text = "Email:";
			// 
			// EmailTxtLbl
			// 
			this.EmailTxtLbl.AutoSize = true;
			this.EmailTxtLbl.Location = new System.Drawing.Point(100, 165);
			this.EmailTxtLbl.Name = "EmailTxtLbl";
			this.EmailTxtLbl.Size = new System.Drawing.Size(41, 13);
			this.EmailTxtLbl.TabIndex = 11;
			this.EmailTxtLbl.Text = "label12";
			// 
			// CityLbl
			// 
			this.CityLbl.AutoSize = true;
			this.CityLbl.Location = new System.Drawing.Point(12, 188);
			this.CityLbl.Name = "CityLbl";
			this.CityLbl.Size = new System.Drawing.Size(27, 13);
			this.CityLbl.TabIndex = 12;
			this.CityLbl.Text = "City:";
			// 
			// CityTxtLbl
			// 
			this.CityTxtLbl.AutoSize = true;
			this.CityTxtLbl.Location = new System.Drawing.Point(100, 188);
			this.CityTxtLbl.Name = "CityTxtLbl";
			this.CityTxtLbl.Size = new System.Drawing.Size(41, 13);
			this.CityTxtLbl.TabIndex = 13;
			this.CityTxtLbl.Text = "label14";
			// 
			// SchoolLbl
			// 
			this.SchoolLbl.AutoSize = true;
			this.SchoolLbl.Location = new System.Drawing.Point(12, 213);
			this.SchoolLbl.Name = "SchoolLbl";
			this.SchoolLbl.Size = new System.Drawing.Size(43, 13);
			this.SchoolLbl.TabIndex = 14;
			this.SchoolLbl.Text = "School:";
			// 
			// SchoolLblTxt
			// 
			this.SchoolLblTxt.AutoSize = true;
			this.SchoolLblTxt.Location = new System.Drawing.Point(100, 213);
			this.SchoolLblTxt.Name = "SchoolLblTxt";
			this.SchoolLblTxt.Size = new System.Drawing.Size(35, 13);
			this.SchoolLblTxt.TabIndex = 15;
			this.SchoolLblTxt.Text = "label2";
			// 
			// JobLbl
			// 
			this.JobLbl.AutoSize = true;
			this.JobLbl.Location = new System.Drawing.Point(12, 242);
			this.JobLbl.Name = "JobLbl";
			this.JobLbl.Size = new System.Drawing.Size(57, 13);
			this.JobLbl.TabIndex = 16;
			this.JobLbl.Text = "Proffesion:";
			// 
			// JobTxtLbl
			// 
			this.JobTxtLbl.AutoSize = true;
			this.JobTxtLbl.Location = new System.Drawing.Point(100, 242);
			this.JobTxtLbl.Name = "JobTxtLbl";
			this.JobTxtLbl.Size = new System.Drawing.Size(35, 13);
			this.JobTxtLbl.TabIndex = 17;
			this.JobTxtLbl.Text = "label5";
			// 
			// UserInfoForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(274, 283);
			this.Controls.Add(this.JobTxtLbl);
			this.Controls.Add(this.JobLbl);
			this.Controls.Add(this.SchoolLblTxt);
			this.Controls.Add(this.SchoolLbl);
			this.Controls.Add(this.CityTxtLbl);
			this.Controls.Add(this.CityLbl);
			this.Controls.Add(this.EmailTxtLbl);
			this.Controls.Add(this.EmailLbl);
			this.Controls.Add(this.SexTxtLbl);
			this.Controls.Add(this.SexLbl);
			this.Controls.Add(this.AgeTxtLbl);
			this.Controls.Add(this.AgeLbl);
			this.Controls.Add(this.NickTxtLbl);
			this.Controls.Add(this.NickLbl);
			this.Controls.Add(this.SurnameTxtLbl);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.NameTxtLbl);
			this.Controls.Add(this.NameLbl);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.Name = "UserInfoForm";
			this.Text = "UserInfoForm";
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
