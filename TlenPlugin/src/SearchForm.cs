/*
 * Runs a people search through the host's "Tlen" protocol and shows the answers one batch at a
 * time in a grid. The constructor gets the protocol from the plugin host and subscribes to its
 * search-result event. Searches go out through protocol.tlen, and replies come back through
 * tlen_SearchResultRetrieved, which refills the grid. MakeCatalogEntry turns the filter fields
 * into a TlenCatalogEntry, mapping each combo choice to a code or enum value by its visible text.
 * The page field is a result offset shared by the search, next and previous handlers, which move
 * it in steps of 20.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using ECommunicator.PluginSDK;

namespace TlenPlugin
{
    /// <summary>
    /// Search window that builds a directory query from the filter fields, shows one page of
    /// results in the grid and steps through them 20 at a time.
    /// </summary>
    public class SearchForm : Form
    {
        /// <summary>
        /// Plugin host passed to the constructor; it is only used there to look up the protocol.
        /// </summary>
        public PluginHost Host;
        /// <summary>
        /// Protocol object every search goes through; its connected flag gates each request.
        /// </summary>
        Protocol protocol;
        public SearchForm(PluginHost pHost)
        {
            InitializeComponent();
            Host = pHost;
            // The cast needs the host to return a Protocol for "Tlen": any other type throws
            // InvalidCastException, and null makes the next line throw NullReferenceException.
            protocol = (Protocol)Host.GetProtocol("Tlen");
            // This subscription makes the protocol object hold a reference to this form until
            // Dispose removes the handler again.
            protocol.tlen.SearchResultRetrieved += new SearchResultRetrievedDelegate(tlen_SearchResultRetrieved);

        }
        private IContainer components = null;
        /// <summary>
        /// Offset of the first result in the shown batch, not a page number: 0, 20, 40 and so on.
        /// It is sent with each catalog search.
        /// </summary>
        int page = 0;

        protected override void Dispose(bool disposing)
        {
            // The handler is removed only when disposing is true. A finalizer call passes false,
            // and then other managed objects must not be touched.
            if (disposing)
                protocol.tlen.SearchResultRetrieved -= new SearchResultRetrievedDelegate(tlen_SearchResultRetrieved);
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the filter panel, the buttons and the read-only result grid. prevBtn starts
        /// disabled. Every combo's item 0 is its no-filter choice, which SearchForm_Load and
        /// cleanBtn_Click select. AllowUserToAddRows is false, so the grid has no placeholder row
        /// and Rows.Count counts only results; nextBtn_Click relies on that.
        /// </summary>
        private void InitializeComponent()
        {
            this.nameLbl = new System.Windows.Forms.Label();
            this.surLbl = new System.Windows.Forms.Label();
            this.nickLbl = new System.Windows.Forms.Label();
            this.sexLbl = new System.Windows.Forms.Label();
            this.cityLbl = new System.Windows.Forms.Label();
            this.emailLbl = new System.Windows.Forms.Label();
            this.ageFromLbl = new System.Windows.Forms.Label();
            this.schoolLbl = new System.Windows.Forms.Label();
            this.lookLbl = new System.Windows.Forms.Label();
            this.jobLbl = new System.Windows.Forms.Label();
            this.stateLbl = new System.Windows.Forms.Label();
            this.loginLbl = new System.Windows.Forms.Label();
            this.nameBox = new System.Windows.Forms.TextBox();
            this.surBox = new System.Windows.Forms.TextBox();
            this.cityBox = new System.Windows.Forms.TextBox();
            this.mailBox = new System.Windows.Forms.TextBox();
            this.ageFromBox = new System.Windows.Forms.TextBox();
            this.ageToBox = new System.Windows.Forms.TextBox();
            this.schoolBox = new System.Windows.Forms.TextBox();
            this.nickBox = new System.Windows.Forms.TextBox();
            this.loginBox = new System.Windows.Forms.TextBox();
            this.addBtn = new System.Windows.Forms.Button();
            this.prevBtn = new System.Windows.Forms.Button();
            this.nextBtn = new System.Windows.Forms.Button();
            this.panel1 = new System.Windows.Forms.Panel();
            this.ageToLbl = new System.Windows.Forms.Label();
            this.stateCombo = new System.Windows.Forms.ComboBox();
            this.jobCombo = new System.Windows.Forms.ComboBox();
            this.lookCombo = new System.Windows.Forms.ComboBox();
            this.sexCombo = new System.Windows.Forms.ComboBox();
            this.dataGridView1 = new System.Windows.Forms.DataGridView();
            this.state = new System.Windows.Forms.DataGridViewImageColumn();
            this.name = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.surname = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.age = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.city = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.nick = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.email = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.school = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.job = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.lookingFor = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.sex = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.label1 = new System.Windows.Forms.Label();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.SuspendLayout();
            // 
            // nameLbl
            // 
            this.nameLbl.AutoSize = true;
            this.nameLbl.Location = new System.Drawing.Point(19, 23);
            this.nameLbl.Name = "nameLbl";
            this.nameLbl.Size = new System.Drawing.Size(38, 13);
            this.nameLbl.TabIndex = 0;
            this.nameLbl.Text = "Name:";
            // 
            // surLbl
            // 
            this.surLbl.AutoSize = true;
            this.surLbl.Location = new System.Drawing.Point(19, 58);
            this.surLbl.Name = "surLbl";
            this.surLbl.Size = new System.Drawing.Size(52, 13);
            this.surLbl.TabIndex = 1;
            this.surLbl.Text = "Surname:";
            // 
            // nickLbl
            // 
            this.nickLbl.AutoSize = true;
            this.nickLbl.Location = new System.Drawing.Point(19, 93);
            this.nickLbl.Name = "nickLbl";
            this.nickLbl.Size = new System.Drawing.Size(32, 13);
            this.nickLbl.TabIndex = 2;
            this.nickLbl.Text = "Nick:";
            // 
            // sexLbl
            // 
            this.sexLbl.AutoSize = true;
            this.sexLbl.Location = new System.Drawing.Point(19, 128);
            this.sexLbl.Name = "sexLbl";
            this.sexLbl.Size = new System.Drawing.Size(28, 13);
            this.sexLbl.TabIndex = 3;
            this.sexLbl.Text = "Sex:";
            // 
            // cityLbl
            // 
            this.cityLbl.AutoSize = true;
            this.cityLbl.Location = new System.Drawing.Point(19, 163);
            this.cityLbl.Name = "cityLbl";
            this.cityLbl.Size = new System.Drawing.Size(51, 13);
            this.cityLbl.TabIndex = 4;
            this.cityLbl.Text = "Location:";
            // 
            // emailLbl
            // 
            this.emailLbl.AutoSize = true;
            this.emailLbl.Location = new System.Drawing.Point(19, 198);
            this.emailLbl.Name = "emailLbl";
            this.emailLbl.Size = new System.Drawing.Size(38, 13);
            this.emailLbl.TabIndex = 5;
            this.emailLbl.Text = "E-mail:";
            // 
            // ageFromLbl
            // 
            this.ageFromLbl.AutoSize = true;
            this.ageFromLbl.Location = new System.Drawing.Point(19, 233);
            this.ageFromLbl.Name = "ageFromLbl";
            this.ageFromLbl.Size = new System.Drawing.Size(52, 13);
            this.ageFromLbl.TabIndex = 6;
            this.ageFromLbl.Text = "Age from:";
            // 
            // schoolLbl
            // 
            this.schoolLbl.AutoSize = true;
            this.schoolLbl.Location = new System.Drawing.Point(19, 268);
            this.schoolLbl.Name = "schoolLbl";
            this.schoolLbl.Size = new System.Drawing.Size(43, 13);
            this.schoolLbl.TabIndex = 7;
            this.schoolLbl.Text = "School:";
            // 
            // lookLbl
            // 
            this.lookLbl.AutoSize = true;
            this.lookLbl.Location = new System.Drawing.Point(19, 303);
            this.lookLbl.Name = "lookLbl";
            this.lookLbl.Size = new System.Drawing.Size(63, 13);
            this.lookLbl.TabIndex = 8;
            this.lookLbl.Text = "Looking for:";
            // 
            // jobLbl
            // 
            this.jobLbl.AutoSize = true;
            this.jobLbl.Location = new System.Drawing.Point(19, 338);
            this.jobLbl.Name = "jobLbl";
            this.jobLbl.Size = new System.Drawing.Size(27, 13);
            this.jobLbl.TabIndex = 9;
            this.jobLbl.Text = "Job:";
            // 
            // stateLbl
            // 
            this.stateLbl.AutoSize = true;
            this.stateLbl.Location = new System.Drawing.Point(19, 373);
            this.stateLbl.Name = "stateLbl";
            this.stateLbl.Size = new System.Drawing.Size(35, 13);
            this.stateLbl.TabIndex = 10;
            this.stateLbl.Text = "State:";
            // 
            // loginLbl
            // 
            this.loginLbl.AutoSize = true;
            this.loginLbl.Location = new System.Drawing.Point(19, 408);
            this.loginLbl.Name = "loginLbl";
            this.loginLbl.Size = new System.Drawing.Size(19, 13);
            this.loginLbl.TabIndex = 11;
            this.loginLbl.Text = "Id:";
            // 
            // nameBox
            // 
            this.nameBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.nameBox.Location = new System.Drawing.Point(83, 21);
            this.nameBox.Name = "nameBox";
            this.nameBox.Size = new System.Drawing.Size(190, 20);
            this.nameBox.TabIndex = 12;
            // 
            // surBox
            // 
            this.surBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.surBox.Location = new System.Drawing.Point(83, 56);
            this.surBox.Name = "surBox";
            this.surBox.Size = new System.Drawing.Size(190, 20);
            this.surBox.TabIndex = 13;
            // 
            // cityBox
            // 
            this.cityBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.cityBox.Location = new System.Drawing.Point(113, 161);
            this.cityBox.Name = "cityBox";
            this.cityBox.Size = new System.Drawing.Size(160, 20);
            this.cityBox.TabIndex = 14;
            // 
            // mailBox
            // 
            this.mailBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.mailBox.Location = new System.Drawing.Point(113, 196);
            this.mailBox.Name = "mailBox";
            this.mailBox.Size = new System.Drawing.Size(160, 20);
            this.mailBox.TabIndex = 15;
            // 
            // ageFromBox
            // 
            this.ageFromBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.ageFromBox.Location = new System.Drawing.Point(113, 231);
            this.ageFromBox.Name = "ageFromBox";
            this.ageFromBox.Size = new System.Drawing.Size(53, 20);
            this.ageFromBox.TabIndex = 16;
            // 
            // ageToBox
            // 
            this.ageToBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.ageToBox.Location = new System.Drawing.Point(212, 231);
            this.ageToBox.Name = "ageToBox";
            this.ageToBox.Size = new System.Drawing.Size(61, 20);
            this.ageToBox.TabIndex = 17;
            // 
            // schoolBox
            // 
            this.schoolBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.schoolBox.Location = new System.Drawing.Point(113, 266);
            this.schoolBox.Name = "schoolBox";
            this.schoolBox.Size = new System.Drawing.Size(160, 20);
            this.schoolBox.TabIndex = 18;
            // 
            // nickBox
            // 
            this.nickBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.nickBox.Location = new System.Drawing.Point(83, 91);
            this.nickBox.Name = "nickBox";
            this.nickBox.Size = new System.Drawing.Size(190, 20);
            this.nickBox.TabIndex = 19;
            // 
            // loginBox
            // 
            this.loginBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.loginBox.Location = new System.Drawing.Point(83, 406);
            this.loginBox.Name = "loginBox";
            this.loginBox.Size = new System.Drawing.Size(190, 20);
            this.loginBox.TabIndex = 20;
            // 
            // addBtn
            // 
            this.addBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.addBtn.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.addBtn.Location = new System.Drawing.Point(577, 531);
            this.addBtn.Name = "addBtn";
            this.addBtn.Size = new System.Drawing.Size(241, 23);
            this.addBtn.TabIndex = 23;
            this.addBtn.Text = "Add selected person";
            this.addBtn.UseVisualStyleBackColor = true;
            this.addBtn.Click += new System.EventHandler(this.addBtn_Click);
            // 
            // prevBtn
            // 
            this.prevBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.prevBtn.Enabled = false;
            this.prevBtn.Location = new System.Drawing.Point(824, 531);
            this.prevBtn.Name = "prevBtn";
            this.prevBtn.Size = new System.Drawing.Size(90, 23);
            this.prevBtn.TabIndex = 24;
            this.prevBtn.Text = "<<Previous";
            this.prevBtn.UseVisualStyleBackColor = true;
            this.prevBtn.Click += new System.EventHandler(this.prevBtn_Click);
            // 
            // nextBtn
            // 
            this.nextBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.nextBtn.Location = new System.Drawing.Point(920, 531);
            this.nextBtn.Name = "nextBtn";
            this.nextBtn.Size = new System.Drawing.Size(75, 23);
            this.nextBtn.TabIndex = 25;
            this.nextBtn.Text = "Next>>";
            this.nextBtn.UseVisualStyleBackColor = true;
            this.nextBtn.Click += new System.EventHandler(this.nextBtn_Click);
            // 
            // panel1
            // 
            this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left)));
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel1.Controls.Add(this.ageToLbl);
            this.panel1.Controls.Add(this.stateCombo);
            this.panel1.Controls.Add(this.jobCombo);
            this.panel1.Controls.Add(this.lookCombo);
            this.panel1.Controls.Add(this.sexCombo);
            this.panel1.Controls.Add(this.nameBox);
            this.panel1.Controls.Add(this.nameLbl);
            this.panel1.Controls.Add(this.surLbl);
            this.panel1.Controls.Add(this.nickLbl);
            this.panel1.Controls.Add(this.sexLbl);
            this.panel1.Controls.Add(this.cityLbl);
            this.panel1.Controls.Add(this.loginBox);
            this.panel1.Controls.Add(this.emailLbl);
            this.panel1.Controls.Add(this.nickBox);
            this.panel1.Controls.Add(this.ageFromLbl);
            this.panel1.Controls.Add(this.schoolBox);
            this.panel1.Controls.Add(this.schoolLbl);
            this.panel1.Controls.Add(this.ageToBox);
            this.panel1.Controls.Add(this.lookLbl);
            this.panel1.Controls.Add(this.ageFromBox);
            this.panel1.Controls.Add(this.jobLbl);
            this.panel1.Controls.Add(this.mailBox);
            this.panel1.Controls.Add(this.stateLbl);
            this.panel1.Controls.Add(this.cityBox);
            this.panel1.Controls.Add(this.loginLbl);
            this.panel1.Controls.Add(this.surBox);
            this.panel1.Location = new System.Drawing.Point(12, 12);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(296, 542);
            this.panel1.TabIndex = 26;
            // 
            // ageToLbl
            // 
            this.ageToLbl.AutoSize = true;
            this.ageToLbl.Location = new System.Drawing.Point(184, 238);
            this.ageToLbl.Name = "ageToLbl";
            this.ageToLbl.Size = new System.Drawing.Size(19, 13);
            this.ageToLbl.TabIndex = 25;
            this.ageToLbl.Text = "to:";
            // 
            // stateCombo
            // 
            this.stateCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.stateCombo.FormattingEnabled = true;
            this.stateCombo.Items.AddRange(new object[] {
            "All",
            "Only available people"});
            this.stateCombo.Location = new System.Drawing.Point(83, 370);
            this.stateCombo.Name = "stateCombo";
            this.stateCombo.Size = new System.Drawing.Size(190, 21);
            this.stateCombo.TabIndex = 24;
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
            "Specialist/free job",
            "Clerk/services/administration",
            "Unemployed",
            "Retired/pensioner",
            "House wife",
            "Teacher",
            "Doctor",
            "Other"});
            this.jobCombo.Location = new System.Drawing.Point(83, 335);
            this.jobCombo.Name = "jobCombo";
            this.jobCombo.Size = new System.Drawing.Size(190, 21);
            this.jobCombo.TabIndex = 23;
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
            this.lookCombo.Location = new System.Drawing.Point(83, 300);
            this.lookCombo.Name = "lookCombo";
            this.lookCombo.Size = new System.Drawing.Size(190, 21);
            this.lookCombo.TabIndex = 22;
            // 
            // sexCombo
            // 
            this.sexCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.sexCombo.FormattingEnabled = true;
            this.sexCombo.Items.AddRange(new object[] {
            "Doesn't count",
            "Male",
            "Female"});
            this.sexCombo.Location = new System.Drawing.Point(83, 125);
            this.sexCombo.Name = "sexCombo";
            this.sexCombo.Size = new System.Drawing.Size(190, 21);
            this.sexCombo.TabIndex = 21;
            // 
            // dataGridView1
            // 
            this.dataGridView1.AllowUserToAddRows = false;
            this.dataGridView1.AllowUserToDeleteRows = false;
            this.dataGridView1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.dataGridView1.BackgroundColor = System.Drawing.SystemColors.ButtonHighlight;
            this.dataGridView1.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.None;
            this.dataGridView1.ColumnHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.None;
            this.dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView1.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.state,
            this.name,
            this.surname,
            this.age,
            this.city,
            this.nick,
            this.email,
            this.school,
            this.job,
            this.lookingFor,
            this.sex});
            this.dataGridView1.Location = new System.Drawing.Point(314, 34);
            this.dataGridView1.MultiSelect = false;
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.ReadOnly = true;
            this.dataGridView1.RowHeadersVisible = false;
            this.dataGridView1.Size = new System.Drawing.Size(681, 489);
            this.dataGridView1.TabIndex = 27;
            // 
            // state
            // 
            this.state.HeaderText = "State";
            this.state.Name = "state";
            this.state.ReadOnly = true;
            // 
            // name
            // 
            this.name.HeaderText = "Name";
            this.name.Name = "name";
            this.name.ReadOnly = true;
            // 
            // surname
            // 
            this.surname.HeaderText = "Surname";
            this.surname.Name = "surname";
            this.surname.ReadOnly = true;
            // 
            // age
            // 
            this.age.HeaderText = "Age";
            this.age.Name = "age";
            this.age.ReadOnly = true;
            // 
            // city
            // 
            this.city.HeaderText = "Location";
            this.city.Name = "city";
            this.city.ReadOnly = true;
            // 
            // nick
            // 
            this.nick.HeaderText = "Nick";
            this.nick.Name = "nick";
            this.nick.ReadOnly = true;
            // 
            // email
            // 
            this.email.HeaderText = "E-mail";
            this.email.Name = "email";
            this.email.ReadOnly = true;
            // 
            // school
            // 
            this.school.HeaderText = "School";
            this.school.Name = "school";
            this.school.ReadOnly = true;
            // 
            // job
            // 
            this.job.HeaderText = "Job";
            this.job.Name = "job";
            this.job.ReadOnly = true;
            // 
            // lookingFor
            // 
            this.lookingFor.HeaderText = "Looking for";
            this.lookingFor.Name = "lookingFor";
            this.lookingFor.ReadOnly = true;
            // 
            // sex
            // 
            this.sex.HeaderText = "Sex";
            this.sex.Name = "sex";
            this.sex.ReadOnly = true;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.label1.ForeColor = System.Drawing.Color.MidnightBlue;
            this.label1.Location = new System.Drawing.Point(314, 12);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(374, 13);
            this.label1.TabIndex = 28;
            this.label1.Text = "Fill fields that You are interested in to look for apropriate people ";
            // 
            // SearchForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.label1);
            this.Controls.Add(this.dataGridView1);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.nextBtn);
            this.Controls.Add(this.prevBtn);
            this.Controls.Add(this.addBtn);
            this.MinimumSize = new System.Drawing.Size(16, 550);
            this.Name = "SearchForm";
            this.Size = new System.Drawing.Size(1007, 566);
            this.Load += new System.EventHandler(this.SearchForm_Load);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void cleanBtn_Click(object sender, EventArgs e)
        {
            // Emptying the grid and resetting the offset makes the next search start again from
            // the first batch.
            dataGridView1.Rows.Clear();
            page = 0;
           // Walks only the direct children of panel1; labels match neither type name and are left
           // alone.
           for (int i = 0; i < panel1.Controls.Count; i++)
            {
                // This compares the exact runtime type name, so subclasses of TextBox or ComboBox
                // are not reset.
                if (panel1.Controls[i].GetType().Name == "TextBox") 
                {
                    ((TextBox)panel1.Controls[i]).Text = "";
                }
                else if (panel1.Controls[i].GetType().Name == "ComboBox") 
                {
                    ((ComboBox)panel1.Controls[i]).SelectedIndex = 0;                  
                }
                
            }
        }

        /// <summary>
        /// Shared by the search, next and previous paths, so one connection check and one filter
        /// snapshot serve all of them.
        /// </summary>
        private void searchBtn_Click(object sender, EventArgs e)
        {
            if (protocol.connected)
            {
                // A non-empty ID overrides every other field. nextBtn is disabled because only the
                // catalog search receives an offset.
                if (loginBox.Text != "")
                {
                    // The ID search sends no offset, so the page value has no effect on it.
                    protocol.tlen.SearchByTlenId(loginBox.Text);
                    nextBtn.Enabled = false;
                }
                else
                {
                    // page is sent as the starting offset of the batch to return.
                    protocol.tlen.Search(MakeCatalogEntry(), page);
                    // Next is turned back on for every catalog search; the result handler turns it
                    // off when the end marker comes back.
                    nextBtn.Enabled = true;
                }
            }
            else MessageBox.Show("Please connect first to search", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// A new entry is built from the current field values on every call. The ID box is not read
        /// here, since a non-empty ID takes the other search path.
        /// </summary>
        private TlenCatalogEntry MakeCatalogEntry()
        {
            TlenCatalogEntry catalogEntry = new TlenCatalogEntry();
            catalogEntry.imie = nameBox.Text;
            catalogEntry.nazwisko = surBox.Text;
            catalogEntry.nick = nickBox.Text;
            // These cases match the visible combo text, so renaming an item in InitializeComponent
            // means updating its case here. Text that matches no case falls back to "0", meaning
            // no filter.
            switch (sexCombo.Text)
            {
                case "Doesn't count":
                    // The sex filter is sent as a string code: "0" for no filter, "1" for Male and
                    // "2" for Female.
                    catalogEntry.stanPosiadaniaPenisa = "0";
                    break;
                case "Male":
                    catalogEntry.stanPosiadaniaPenisa = "1";
                    break;
                case "Female":
                    catalogEntry.stanPosiadaniaPenisa = "2";
                    break;
                default:
                    catalogEntry.stanPosiadaniaPenisa = "0";
                    break;
            }
            // Text fields are copied as typed, so an empty box is sent as an empty string.
            catalogEntry.miejscowosc = cityBox.Text;
            catalogEntry.email = mailBox.Text;
            // The age bounds are passed as typed, without parsing or range checks. An empty box is
            // sent as an empty string.
            catalogEntry.wiekDol = ageFromBox.Text;
            catalogEntry.wiekGora = ageToBox.Text;
            catalogEntry.szkolaUczelnia = schoolBox.Text;
            // Same rule as the sex filter: text that matches no case leaves the filter unset.
            switch (lookCombo.Text)
            {
                case "Doesn't count":
                    catalogEntry.czegoSzukam = WhatAmILookingFor.nieustawione;
                    break;
                case "Someone to talk to":
                    catalogEntry.czegoSzukam = WhatAmILookingFor.kogosDoRozmowy;
                    break;
                case "Friendship":
                    catalogEntry.czegoSzukam = WhatAmILookingFor.przyjazni;
                    break;
                case "Flirt/romance":
                    catalogEntry.czegoSzukam = WhatAmILookingFor.flirtuRomansu;
                    break;
                case "Love":
                    catalogEntry.czegoSzukam = WhatAmILookingFor.milosci;
                    break;
                default:
                    catalogEntry.czegoSzukam = WhatAmILookingFor.nieustawione;
                    break;
            }
            // The labels here must match the jobCombo items exactly, spelling included, or the
            // choice is silently sent as unset.
            switch (jobCombo.Text)
            {
                case "Doesn't count":
                    catalogEntry.zawod = Job.nieustawione;
                    break;
                case "Pupil":
                    catalogEntry.zawod = Job.uczen;
                    break;
                case "Student":
                    catalogEntry.zawod = Job.student;
                    break;
                case "Farmer":
                    catalogEntry.zawod = Job.rolnik;
                    break;
                case "Menager":
                    catalogEntry.zawod = Job.menedzer;
                    break;
                case "Specialist/free job":
                    catalogEntry.zawod = Job.specjalistaWolnyZawod;
                    break;
                case "Clerk/services/administration":
                    catalogEntry.zawod = Job.urzędnikUslugiAdministracja;
                    break;
                case "Unemployed":
                    catalogEntry.zawod = Job.bezrobotny;
                    break;
                case "Retired/pensioner":
                    catalogEntry.zawod = Job.emerytRencista;
                    break;
                case "House wife":
                    catalogEntry.zawod = Job.gospodyniDomowa;
                    break;
                case "Teacher":
                    catalogEntry.zawod = Job.nauczyciel;
                    break;
                case "Doctor":
                    catalogEntry.zawod = Job.lekarz;
                    break;
                case "Other":
                    catalogEntry.zawod = Job.inny;
                    break;
                default:
                    catalogEntry.zawod = Job.nieustawione;
                    break;
            }
            // Any selection other than "All" asks for online users only.
            catalogEntry.stanOnline = (stateCombo.Text == "All") ? "0" : "1";
            return catalogEntry;
        }
        /// <summary>
        /// Each reply replaces the whole grid, so an empty list leaves it empty. Next changes only
        /// when the end marker appears in the list.
        /// </summary>
        void tlen_SearchResultRetrieved(List<TlenCatalogEntry> catalogEntries)
        {
            dataGridView1.Rows.Clear();
            foreach (TlenCatalogEntry te in catalogEntries)
            {
                // The end marker is no person: it turns Next off, as no further page exists.
                if (te.tlenId == "kuniec listy;)")
                {
                    nextBtn.Enabled = false;
                    continue;
                }
                Bitmap state;
                // Only "Away" gets the away icon. Every other value, including null, is shown as
                // online.
                switch (te.stanOnline)
                {
                    case "Away":
                        state = Resource.TLEN_away;
                        break;
                    default:
                        state = Resource.TLEN_online;
                        break;
                }
                string sex;
                // "0" leaves the column blank and "1" is male. Any other value, including null, is
                // shown as female.
                if (te.stanPosiadaniaPenisa == "0")
                    sex = "";
                else if (te.stanPosiadaniaPenisa == "1")
                    sex = "male";
                else
                    sex = "female";
                // The value order must match the column order set up in InitializeComponent: state
                // icon, name, surname, age, location, nick, e-mail, school, job, looking for, sex.
                dataGridView1.Rows.Add(state, te.imie, te.nazwisko, te.wiek, te.miejscowosc, te.nick, te.email,
                    te.szkolaUczelnia, Helper.GetJobString(te.zawod), Helper.GetWhatAmILookingForString(te.czegoSzukam), sex);
            }
        }

        /// <summary>
        /// Runs once when the form loads, after InitializeComponent has filled the combos, so index
        /// 0 exists in each.
        /// </summary>
        private void SearchForm_Load(object sender, EventArgs e)
        {
            // Selecting index 0 makes each combo's Text match a case in MakeCatalogEntry before
            // the first search runs.
            sexCombo.SelectedIndex = 0;
            lookCombo.SelectedIndex = 0;
            jobCombo.SelectedIndex = 0;
            stateCombo.SelectedIndex = 0;
        }

        private void prevBtn_Click(object sender, EventArgs e)
        {
            // page is a result offset, not a page number. The guard keeps it from going below
            // zero, and prevBtn is disabled once it returns to the first page.
            if (page >= 20) page -= 20;
            if (page == 0) prevBtn.Enabled = false;
            // The grid is cleared before the request, so a failed or unanswered search leaves it
            // empty rather than showing the old batch.
            if (dataGridView1.Rows.Count > 0) dataGridView1.Rows.Clear();
            searchBtn_Click(this, EventArgs.Empty);
        }

        private void nextBtn_Click(object sender, EventArgs e)
        {
            // With no page shown yet this starts the search at offset 0; after that each step
            // moves forward one batch of 20, so the third page asks for offset 40.
            if (dataGridView1.Rows.Count > 0) page += 20;
            // For example, stepping from offset 0 with results shown gives 20, so Previous becomes
            // available. With no results shown the offset stays 0 and Previous stays off.
            prevBtn.Enabled = page > 0;
            if (dataGridView1.Rows.Count > 0) dataGridView1.Rows.Clear();
            // This reuses the search handler, so the current filters and the connection check
            // apply to every page change.
            searchBtn_Click(this, EventArgs.Empty);
        }

        /// <summary>
        /// Removing a handler that is not attached leaves the event unchanged, so running this and
        /// the removal in Dispose is harmless.
        /// </summary>
        private void SearchForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Removing a new delegate instance works because C# delegates compare equal when they
            // have the same target and method.
            protocol.tlen.SearchResultRetrieved -= new SearchResultRetrievedDelegate(tlen_SearchResultRetrieved);
        }

        /// <summary>
        /// The button is anchored bottom-right beside the paging buttons.
        /// </summary>
        private void addBtn_Click(object sender, EventArgs e)
        {
            // MultiSelect is off, so at most one row can be selected.
            if (dataGridView1.SelectedRows.Count == 1)
            {
            }
        }

        /// <summary>
        /// Control fields created in InitializeComponent. The labels, text boxes and combos placed
        /// in panel1 are the ones cleanBtn_Click resets.
        /// </summary>
        private System.Windows.Forms.Label nameLbl;
        private System.Windows.Forms.Label surLbl;
        private System.Windows.Forms.Label nickLbl;
        private System.Windows.Forms.Label sexLbl;
        private System.Windows.Forms.Label cityLbl;
        private System.Windows.Forms.Label emailLbl;
        private System.Windows.Forms.Label ageFromLbl;
        private System.Windows.Forms.Label schoolLbl;
        private System.Windows.Forms.Label lookLbl;
        private System.Windows.Forms.Label jobLbl;
        private System.Windows.Forms.Label stateLbl;
        private System.Windows.Forms.Label loginLbl;
        private System.Windows.Forms.TextBox nameBox;
        private System.Windows.Forms.TextBox surBox;
        private System.Windows.Forms.TextBox cityBox;
        private System.Windows.Forms.TextBox mailBox;
        private System.Windows.Forms.TextBox ageFromBox;
        private System.Windows.Forms.TextBox ageToBox;
        private System.Windows.Forms.TextBox schoolBox;
        private System.Windows.Forms.TextBox nickBox;
        private System.Windows.Forms.TextBox loginBox;
        private System.Windows.Forms.Button addBtn;
        private System.Windows.Forms.Button prevBtn;
        private System.Windows.Forms.Button nextBtn;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.ComboBox stateCombo;
        private System.Windows.Forms.ComboBox jobCombo;
        private System.Windows.Forms.ComboBox lookCombo;
        private System.Windows.Forms.ComboBox sexCombo;
        private System.Windows.Forms.DataGridView dataGridView1;
        private System.Windows.Forms.Label ageToLbl;
        private System.Windows.Forms.Label label1;
        /// <summary>
        /// Grid columns, in the order tlen_SearchResultRetrieved passes its values. state is an
        /// image column that takes the Bitmap chosen per entry.
        /// </summary>
        private System.Windows.Forms.DataGridViewImageColumn state;
        private System.Windows.Forms.DataGridViewTextBoxColumn name;
        private System.Windows.Forms.DataGridViewTextBoxColumn surname;
        private System.Windows.Forms.DataGridViewTextBoxColumn age;
        private System.Windows.Forms.DataGridViewTextBoxColumn city;
        private System.Windows.Forms.DataGridViewTextBoxColumn nick;
        private System.Windows.Forms.DataGridViewTextBoxColumn email;
        private System.Windows.Forms.DataGridViewTextBoxColumn school;
        private System.Windows.Forms.DataGridViewTextBoxColumn job;
        private System.Windows.Forms.DataGridViewTextBoxColumn lookingFor;
        private System.Windows.Forms.DataGridViewTextBoxColumn sex;
    }
}
