/*
 * Shows a borderless popup that lists the contacts returned by the handler passed to the
 * constructor, one gradient row per contact. The constructor stores the handler before calling
 * FitToUsers, which sizes the form to the list and clips it to a rounded region. OnPaint calls the
 * handler again and draws each name. Height is recomputed only in FitToUsers, so it must be called
 * again when the list changes.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using ECommunicator.Classes;
using ECommunicator.PluginSDK;

using Drawing2D = System.Drawing.Drawing2D;

namespace ECommunicator.Forms
{
    public partial class frmUsers : Form
    {
        public frmUsers( PluginSDK.ContactListHandler handler )
        {
            InitializeComponent();

            // Assigned before FitToUsers, which calls the handler.
            GetContactList = handler;

            FormBorderStyle = FormBorderStyle.None;
            Text = string.Empty;
            Width = 150;
            FitToUsers();
        }

        /// <summary>
        /// Fits the popup to the members: rows are 22 pixels tall, matching the step in OnPaint.
        /// The rounded region is built from that size, so Width and Height are assigned first.
        /// </summary>
        internal void FitToUsers()
        {
            // Three contacts give a height of 66 pixels; an empty list gives zero.
            Height = GetContactList( ).Count * 22;
            System.IntPtr hrgn = Win32.CreateRoundRectRgn( 0, 0, Width, Height, 15, 15 );
            Region = System.Drawing.Region.FromHrgn( hrgn );
            Region.ReleaseHrgn( hrgn );
            Invalidate();
        }

        protected override void OnPaint( PaintEventArgs e )
        {
            e.Graphics.Clear( Global.Skin.BackColor1 );

            List<Contact> users = new List<Contact>( GetContactList( ) );

            int current = 0;
            for ( int i = 0; i < users.Count; i++ )
            {
                // Row i starts at y = 22 * i, so the third row starts at 44.
                Rectangle rec = new Rectangle( 0, current, Width, 22 );
                using ( Drawing2D.LinearGradientBrush brush =
                    new Drawing2D.LinearGradientBrush( rec, Global.Skin.BackColor2, Global.Skin.BackColor1,
                    Drawing2D.LinearGradientMode.Vertical ) )
                    e.Graphics.FillRectangle( brush, rec );

                // Names are drawn 16 pixels in from the left and 3 pixels below the top of their
                // row.
                Tools.DrawText( e.Graphics, users[ i ].Name, Skin.BigFont, 16, current + 3, false, Width, Global.Skin.TextColor, Global.Skin );

                current += 22;
            }
        }
    }
}
