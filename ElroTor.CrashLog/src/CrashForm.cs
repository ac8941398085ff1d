/*
 * Make must be called before the form is shown, as it stores the addresses, the server and the
 * subject and fills the details box. Send builds a new SmtpClient on each click and mails the text
 * of the details box. After a successful send the button is disabled; after any failure a message
 * box shows the error and the button stays enabled so the user can try again. The Close button is
 * also the CancelButton, so Escape closes the form.
 */
using System;
using System.Drawing;
using System.Net.Mail;
using System.Windows.Forms;

namespace ElroTor.CrashLog
{
    /// <summary>
    /// Shows an unhandled error and, when the user asks, mails the report through the given
    /// server.
    /// </summary>
    public class CrashForm : Form
    {
        private readonly TextBox m_details = new TextBox();
        private readonly Button m_send = new Button();
        private string m_email;
        private string m_fromEmail;
        private string m_server;
        private string m_subject;

        public CrashForm()
        {
            Size = new Size(480, 340);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            Label info = new Label();
            info.Text = "An unexpected error occurred and the program will close. You can send the report below to help fix it.";
            info.SetBounds(10, 10, 450, 36);
            m_details.Multiline = true;
            m_details.ReadOnly = true;
            m_details.ScrollBars = ScrollBars.Vertical;
            m_details.SetBounds(10, 50, 450, 210);
            m_send.Text = "Send report";
            m_send.SetBounds(250, 270, 100, 26);
            m_send.Click += delegate { Send(); };
            Button close = new Button();
            close.Text = "Close";
            close.DialogResult = DialogResult.Cancel;
            close.SetBounds(360, 270, 100, 26);
            Controls.AddRange(new Control[] { info, m_details, m_send, close });
            CancelButton = close;
        }

        public void Make(string title, string email, string fromEmail, Exception exception, string version, string server)
        {
            Text = title;
            m_email = email;
            m_fromEmail = fromEmail;
            m_server = server;
            // The subject is the title, the version, then the exception's type name after a colon.
            m_subject = title + " " + version + ": " + exception.GetType().Name;
            // Every "\n" becomes NewLine, and "\r\r" is then folded back, so on Windows an
            // existing "\r\n" ends as "\r\n" and a lone "\n" becomes "\r\n", which a multiline
            // TextBox needs.
            m_details.Text = (title + " " + version + Environment.NewLine + Environment.OSVersion + Environment.NewLine + exception).Replace("\n", Environment.NewLine).Replace("\r\r", "\r");
        }

        private void Send()
        {
            try
            {
                // The server is a host name, or host:port for another port than SMTP's 25.
                string[] server = m_server.Split(':');
                // "mail.example:587" uses port 587; a port that int.Parse rejects throws into the
                // catch below.
                using (SmtpClient client = new SmtpClient(server[0], server.Length > 1 ? int.Parse(server[1]) : 25))
                {
                    // MailMessage takes the sender first, then the recipient.
                    client.Send(new MailMessage(m_fromEmail, m_email, m_subject, m_details.Text));
                }
                m_send.Enabled = false;
                m_send.Text = "Sent";
            }
            catch (Exception e)
            {
                MessageBox.Show("The report could not be sent: " + e.Message, Text);
            }
        }
    }
}
