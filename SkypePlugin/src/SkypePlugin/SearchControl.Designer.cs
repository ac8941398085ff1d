namespace SkypePlugin
{
	partial class SearchControl
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.tbNick = new System.Windows.Forms.TextBox();
			this.lNick = new System.Windows.Forms.Label();
			this.tbCountry = new System.Windows.Forms.TextBox();
			this.tbProvince = new System.Windows.Forms.TextBox();
			this.tbCity = new System.Windows.Forms.TextBox();
			this.lCountry = new System.Windows.Forms.Label();
			this.lProvince = new System.Windows.Forms.Label();
			this.lCity = new System.Windows.Forms.Label();
			this.lLang = new System.Windows.Forms.Label();
			this.tbLang = new System.Windows.Forms.TextBox();
			this.cSex = new System.Windows.Forms.ComboBox();
			this.lSex = new System.Windows.Forms.Label();
			this.cAge = new System.Windows.Forms.ComboBox();
			this.lAge = new System.Windows.Forms.Label();
			this.chSkypeMe = new System.Windows.Forms.CheckBox();
			this.userBindingSource = new System.Windows.Forms.BindingSource(this.components);
			((System.ComponentModel.ISupportInitialize)(this.userBindingSource)).BeginInit();
			this.SuspendLayout();
			// 
			// tbNick
			// 
			this.tbNick.Location = new System.Drawing.Point(6, 25);
			this.tbNick.Name = "tbNick";
			this.tbNick.Size = new System.Drawing.Size(188, 20);
			this.tbNick.TabIndex = 0;
			// 
			// lNick
			// 
			this.lNick.AutoSize = true;
			this.lNick.Location = new System.Drawing.Point(3, 0);
			this.lNick.Name = "lNick";
			this.lNick.Size = new System.Drawing.Size(190, 13);
			this.lNick.TabIndex = 1;
			this.lNick.Text = "Name, surname, nick or e-mail addres: ";
			// 
			// tbCountry
			// 
			this.tbCountry.Location = new System.Drawing.Point(62, 60);
			this.tbCountry.Name = "tbCountry";
			this.tbCountry.Size = new System.Drawing.Size(132, 20);
			this.tbCountry.TabIndex = 2;
			// 
			// tbProvince
			// 
			this.tbProvince.Location = new System.Drawing.Point(62, 86);
			this.tbProvince.Name = "tbProvince";
			this.tbProvince.Size = new System.Drawing.Size(132, 20);
			this.tbProvince.TabIndex = 3;
			// 
			// tbCity
			// 
			this.tbCity.Location = new System.Drawing.Point(62, 112);
			this.tbCity.Name = "tbCity";
			this.tbCity.Size = new System.Drawing.Size(132, 20);
			this.tbCity.TabIndex = 4;
			// 
			// lCountry
			// 
			this.lCountry.AutoSize = true;
			this.lCountry.Location = new System.Drawing.Point(3, 63);
			this.lCountry.Name = "lCountry";
			this.lCountry.Size = new System.Drawing.Size(43, 13);
			this.lCountry.TabIndex = 5;
			this.lCountry.Text = "Country";
			// 
			// lProvince
			// 
			this.lProvince.AutoSize = true;
			this.lProvince.Location = new System.Drawing.Point(3, 89);
			this.lProvince.Name = "lProvince";
			this.lProvince.Size = new System.Drawing.Size(49, 13);
			this.lProvince.TabIndex = 6;
			this.lProvince.Text = "Province";
			// 
			// lCity
			// 
			this.lCity.AutoSize = true;
			this.lCity.Location = new System.Drawing.Point(3, 115);
			this.lCity.Name = "lCity";
			this.lCity.Size = new System.Drawing.Size(24, 13);
			this.lCity.TabIndex = 7;
			this.lCity.Text = "City";
			// 
			// lLang
			// 
			this.lLang.AutoSize = true;
			this.lLang.Location = new System.Drawing.Point(3, 158);
			this.lLang.Name = "lLang";
			this.lLang.Size = new System.Drawing.Size(55, 13);
			this.lLang.TabIndex = 8;
			this.lLang.Text = "Language";
			// 
			// tbLang
			// 
			this.tbLang.Location = new System.Drawing.Point(64, 155);
			this.tbLang.Name = "tbLang";
			this.tbLang.Size = new System.Drawing.Size(130, 20);
			this.tbLang.TabIndex = 9;
			// 
			// cSex
			// 
			this.cSex.FormattingEnabled = true;
			this.cSex.Items.AddRange(new object[] {
            "Male",
            "Female",
            "Unspecified"});
			this.cSex.Location = new System.Drawing.Point(64, 192);
			this.cSex.Name = "cSex";
			this.cSex.Size = new System.Drawing.Size(130, 21);
			this.cSex.TabIndex = 10;
			// 
			// lSex
			// 
			this.lSex.AutoSize = true;
			this.lSex.Location = new System.Drawing.Point(3, 195);
			this.lSex.Name = "lSex";
			this.lSex.Size = new System.Drawing.Size(25, 13);
			this.lSex.TabIndex = 11;
			this.lSex.Text = "Sex";
			// 
			// cAge
			// 
			this.cAge.FormattingEnabled = true;
			this.cAge.Items.AddRange(new object[] {
            "Unspecified",
            "20-23",
            "24-27",
            "28-32",
            "33-39",
            "40-49",
            "50+",
            ""});
			this.cAge.Location = new System.Drawing.Point(64, 219);
			this.cAge.Name = "cAge";
			this.cAge.Size = new System.Drawing.Size(130, 21);
			this.cAge.TabIndex = 12;
			// 
			// lAge
			// 
			this.lAge.AutoSize = true;
			this.lAge.Location = new System.Drawing.Point(3, 222);
			this.lAge.Name = "lAge";
			this.lAge.Size = new System.Drawing.Size(26, 13);
			this.lAge.TabIndex = 13;
			this.lAge.Text = "Age";
			// 
			// chSkypeMe
			// 
			this.chSkypeMe.AutoSize = true;
			this.chSkypeMe.Location = new System.Drawing.Point(6, 258);
			this.chSkypeMe.Name = "chSkypeMe";
			this.chSkypeMe.Size = new System.Drawing.Size(166, 17);
			this.chSkypeMe.TabIndex = 14;
			this.chSkypeMe.Text = "Only users in Skype Me mode";
			this.chSkypeMe.UseVisualStyleBackColor = true;
			// 
			// userBindingSource
			// 
			this.userBindingSource.DataSource = typeof(SKYPE4COMLib.User);
			// 
			// SearchControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.chSkypeMe);
			this.Controls.Add(this.lAge);
			this.Controls.Add(this.cAge);
			this.Controls.Add(this.lSex);
			this.Controls.Add(this.cSex);
			this.Controls.Add(this.tbLang);
			this.Controls.Add(this.lLang);
			this.Controls.Add(this.lCity);
			this.Controls.Add(this.lProvince);
			this.Controls.Add(this.lCountry);
			this.Controls.Add(this.tbCity);
			this.Controls.Add(this.tbProvince);
			this.Controls.Add(this.tbCountry);
			this.Controls.Add(this.lNick);
			this.Controls.Add(this.tbNick);
			this.Name = "SearchControl";
			this.Size = new System.Drawing.Size(233, 391);
			((System.ComponentModel.ISupportInitialize)(this.userBindingSource)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.TextBox tbNick;
		private System.Windows.Forms.Label lNick;
		private System.Windows.Forms.TextBox tbCountry;
		private System.Windows.Forms.TextBox tbProvince;
		private System.Windows.Forms.TextBox tbCity;
		private System.Windows.Forms.Label lCountry;
		private System.Windows.Forms.Label lProvince;
		private System.Windows.Forms.Label lCity;
		private System.Windows.Forms.Label lLang;
		private System.Windows.Forms.TextBox tbLang;
		private System.Windows.Forms.ComboBox cSex;
		private System.Windows.Forms.Label lSex;
		private System.Windows.Forms.ComboBox cAge;
		private System.Windows.Forms.Label lAge;
		private System.Windows.Forms.CheckBox chSkypeMe;
		private System.Windows.Forms.BindingSource userBindingSource;
	}
}
