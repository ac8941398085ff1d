/*
 * Runs a two-player Go match with a chat contact, exchanging board state as text packets. Setup
 * sends "A" for the creator or "P" for the joiner, then hooks the board control's events. After
 * each accepted local move, the white stones, black stones and state grid are each XML-serialized,
 * compressed, chunked and framed by start and end markers, with "DE" sent last. HandleGame
 * reverses this by buffering chunks in one shared list and rebuilding each collection at its end
 * marker. On "DE" it applies all three to the board and hands the turn back.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using Userlist;
using ECommunicator.Classes;
using ECommunicator.Forms;
using ECommunicator.PluginSDK;
using System.IO;
using System.Xml.Serialization;
using ElveNex.SDK;
using System.Drawing;
using GoGame;

namespace ECommunicator.Games
{
	public class GoForm : BaseGameForm
	{
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Holds incoming chunks between a start marker and its end marker. Every start marker
		/// clears it, so chunks of different collections must not interleave.
		/// </summary>
		private List<string> m_moveList = new List<string>();
		private GoControl goControl1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button button1;
        /// <summary>
        /// The received collections are kept here until "DE" applies them together.
        /// </summary>
        private List<Stone> m_whiteStones;
        private List<Stone> m_blackStones;
        private List<List<State>> m_stateList;

		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
            this.goControl1 = new GoGame.GoControl();
            this.label1 = new System.Windows.Forms.Label();
            this.button1 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // goControl1
            // 
            this.goControl1.BackColor = System.Drawing.Color.Black;
            this.goControl1.Location = new System.Drawing.Point(12, 41);
            this.goControl1.MaximumSize = new System.Drawing.Size(259, 259);
            this.goControl1.MinimumSize = new System.Drawing.Size(259, 259);
            this.goControl1.Name = "goControl1";
            this.goControl1.Size = new System.Drawing.Size(259, 259);
            this.goControl1.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 303);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(47, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "Score: 0";
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(196, 306);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 2;
            this.button1.Text = "close";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // GoForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(281, 338);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.goControl1);
            this.Name = "GoForm";
            this.Text = "GoForm";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.GoForm_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();

		}

		public GoForm()
		{
			InitializeComponent();
		}

        public override void Setup(string uin, string proto, bool isCreator)
		{
            goControl1.BackColor = Global.Skin.BackColor1;
			gameType = PluginSDK.Games.Go;
			hasEnded = youReady = imReady = false;
			yourMove = isCreator;
            // The creator plays white and moves first. The board stays disabled until the peer's
            // readiness is known.
            goControl1.myIsWhite = goControl1.myTurn = isCreator;
            goControl1.Enabled = false;

			this.uin = uin;
			this.proto = proto;
			plug = MainForm.m_guiHost.GetProtocol(proto);

			if (isCreator)
			{
				imReady = true;
				Text = "Waiting for " + this.UserName;
				SendGamePacket("A", "");
			}
			else
			{
				imReady = youReady = true;
				Text = "Enemy move";
				SendGamePacket("P", "");
				// The joiner enables its board at once, while the creator's board is enabled when
				// "P" arrives.
				goControl1.Enabled = true;
			}

			Icon = Icon.FromHandle(Properties.Resources.go.GetHicon());
			goControl1.GoodMove += new GoControl.GoodMoveDelegate(goControl1_GoodMove);
			goControl1.NoMoreMoves += new EventHandler(goControl1_NoMoreMoves);
		}

		private void goControl1_NoMoreMoves(object sender, EventArgs e)
		{
			EndGame();
			Text = "Game over";
			label1.Text = "Score: " + Convert.ToInt32(goControl1.CountScore());
			hasEnded = true;
			goControl1.Enabled = false;
			FullRepaint();
		}

		private void goControl1_GoodMove(List<Stone> whiteStones, List<Stone> blackStones, List<List<State>> stateList)
		{
            List<string> wsl = SerializeList(whiteStones);
            List<string> bsl = SerializeList(blackStones);
            List<string> ssl = SerializeList(stateList);

            // Each collection is framed so the receiver can clear, accumulate and rebuild it. "DE"
            // must come after all three, because the board is updated only then.
            SendGamePacket("WS", "");
            foreach (string s in wsl)
                SendGamePacket("WD", s);
            SendGamePacket("WE", "");

            SendGamePacket("BS", "");
            foreach (string s in bsl)
                SendGamePacket("BD", s);
            SendGamePacket("BE", "");

            SendGamePacket("SS", "");
            foreach (string s in ssl)
                SendGamePacket("SD", s);
            SendGamePacket("SE", "");

            SendGamePacket("DE", "");

            label1.Text = "Score: " + Convert.ToInt32(goControl1.CountScore());
            // The turn passes to the peer until its "DE" sets it back.
            goControl1.myTurn = false;
            CheckStatus();
		}

		/// <summary>
		/// The runtime type chooses the serializer, so it must match the type the receiver
		/// deserializes with.
		/// </summary>
		private List<string> SerializeList(Object list)
		{
			XmlSerializer xs = new XmlSerializer(list.GetType());
			StringWriter sw = new StringWriter();
			xs.Serialize(sw, list);
			string str = MiscTools.Compress(sw.ToString());
			// The compressed text is cut by MiscTools.SplitToMany with a limit of 510, so each
			// piece fits in one packet.
			return MiscTools.SplitToMany(str, 510);
		}

		private void CheckStatus()
		{
			if (!hasEnded)
			{
				if (goControl1.myTurn)
					Text = "Your move";
				else
					Text = "Enemy move";
				FullRepaint();
			}
		}

		public override void HandleGame(string s1, string s2)
		{
			if (hasEnded)
				return;

			// Packets can arrive off the UI thread, so the call is re-posted to it before any
			// control is touched.
			if (InvokeRequired)
			{
				BeginInvoke(new HandleDelegate(HandleGame), new Object[] { s1, s2 });
				return;
			}

			if (s1 == "WS" || s1 == "BS" || s1 == "SS")
				m_moveList.Clear();
			else
				if (s1 == "WD" || s1 == "BD" || s1 == "SD")
					m_moveList.Add(s2);
				else
					if (s1 == "WE" || s1 == "BE" || s1 == "SE")
					{
						StringBuilder sb = new StringBuilder();
						foreach (string s in m_moveList)
						{
							sb.Append(s);
						}

						// This serializer fits the stone lists and is replaced for "SE", because
						// the state grid is a nested list of another type.
						XmlSerializer xs = new XmlSerializer(typeof(List<Stone>));
						StringReader sr = new StringReader(MiscTools.Decompress(sb.ToString()));

						if (s1 == "WE")
						{
							m_whiteStones = (List<Stone>)xs.Deserialize(sr);
						}
						else
						{
							if (s1 == "BE")
							{
								m_blackStones = (List<Stone>)xs.Deserialize(sr);
							}
                            else
                            {
                                if (s1 == "SE")
                                {
                                    xs = new XmlSerializer(typeof(List<List<State>>));
                                    m_stateList = (List<List<State>>)xs.Deserialize(sr);
                                }
                            }
						}
					}
					else
						if (s1 == "DE")
						{
                            // Whatever was last stored is applied, so a "DE" without all three
                            // preceding collections passes older or null values.
                            goControl1.SetStones(m_whiteStones, m_blackStones, m_stateList);
							goControl1.myTurn = true;
							goControl1.Refresh();
							CheckStatus();
						}
						else
							if (s1 == "R")
							{
								Text = UserName + " refused to play";
								FullRepaint();
								goControl1.Enabled = false;
								EndGame();
								hasEnded = true;
							}
							else
								if (s1 == "P")
								{
									goControl1.Enabled = true;
									Text = "Your move";
									youReady = true;
									FullRepaint();
								}
								else
									if (s1 == "C")
									{
										EndGame();
										Text = UserName + " closed game";
										FullRepaint();
										goControl1.Enabled = false;
										hasEnded = true;
									}
									else
										if (s1 == "V")
										{
											EndGame();
											Text = "Game over";
											label1.Text = "Score: " + Convert.ToInt32(goControl1.CountScore());
											hasEnded = true;
											goControl1.Enabled = false;
											FullRepaint();
										}
		}

		private void GoForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			EndGame();
			// "C" is sent only while the game is running, so a finished game closes silently.
			if (!hasEnded)
				SendGamePacket("C", "");
		}

		private void button1_Click(object sender, EventArgs e)
		{
			Close();
		}

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Pins the window to one fixed size once it is on screen.
            MinimumSize = MaximumSize = Size = new Size(283, 340);
        }
	}
}
