/*
 * Setup must run once before any packet is handled: it makes the creator white with the first move
 * and sends "A", while the joiner answers "P" and enables its own board at once. A legal local
 * move raises GoodMoveEvent, which sends both stone lists and hands the turn over. HandleGame
 * collects incoming chunks in m_moveList, deserializes each finished list into m_whiteStones or
 * m_blackStones, and gives them to the board only on "DE". Setting hasEnded stops all further
 * handling and keeps FormClosing from sending "C".
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using ECommunicator.Classes;
using ECommunicator.Forms;
using System.IO;
using System.Xml.Serialization;
using ElveNex.SDK;
using System.Drawing;
using CheckersGame;

namespace ECommunicator.Games
{
	/// <summary>
	/// Checkers game window. Each move is sent as the two chunked, compressed XML stone lists
	/// (with the forced captures the mover's board computed for this side) followed by a "DE"
	/// packet that applies them. "V" tells the other side it has won.
	/// </summary>
	public class CheckersForm : BaseGameForm
	{
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Holds the chunks of the list being received; they are joined in the order they arrived.
		/// </summary>
		private List<string> m_moveList = new List<string>();
		private WarcabyControl warcabyControl1;
		private System.Windows.Forms.Button button1;
		/// <summary>
		/// The last received lists are kept here until "DE" puts them on the board.
		/// </summary>
		private List<Stone> m_whiteStones;
		private List<Stone> m_blackStones;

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
			this.warcabyControl1 = new CheckersGame.WarcabyControl();
			this.button1 = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// warcabyControl1
			// 
			this.warcabyControl1.Location = new System.Drawing.Point(12, 41);
			this.warcabyControl1.Name = "warcabyControl1";
			this.warcabyControl1.TabIndex = 0;
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(401, 514);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(75, 23);
			this.button1.TabIndex = 1;
			this.button1.Text = "close";
			this.button1.UseVisualStyleBackColor = true;
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// CheckersForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.ClientSize = new System.Drawing.Size(488, 545);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.warcabyControl1);
			this.Name = "CheckersForm";
			this.Text = "CheckersForm";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.CheckersForm_FormClosing);
			this.ResumeLayout(false);
		}

		public CheckersForm()
		{
			InitializeComponent();
		}

		public override void Setup(string uin, string proto, bool isCreator)
		{
			gameType = PluginSDK.Games.Checkers;
			hasEnded = youReady = imReady = false;
			yourMove = isCreator;
			// The creator plays white and moves first.
			warcabyControl1.myIsWhite = warcabyControl1.myTurn = isCreator;
			// The creator's board is enabled only when "P" arrives; the joiner's board is enabled
			// below.
			warcabyControl1.Enabled = false;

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
				warcabyControl1.Enabled = true;
			}

			Icon = Icon.FromHandle(Properties.Resources.warcaby.GetHicon());
			warcabyControl1.GoodMoveEvent += new WarcabyControl.GoodMoveDelegate(warcabyControl1_GoodMoveEvent);
			warcabyControl1.GameOverEvent += new EventHandler(warcabyControl1_GameOverEvent);
		}

		/// <summary>
		/// Raised by CheckGameEnd when this side has no stone left or none can move, so the other
		/// side is told it has won.
		/// </summary>
		private void warcabyControl1_GameOverEvent(object sender, EventArgs e)
		{
			// The losing side reports the result, so the winner learns it only from this packet.
			SendGamePacket("V", "");
			warcabyControl1.youLost = true;
			GameOver("You lost");
		}

		private void GameOver(string text)
		{
			EndGame();
			Text = text;
			// Once set, HandleGame ignores every later packet.
			hasEnded = true;
			warcabyControl1.Enabled = false;
			warcabyControl1.Refresh();
			FullRepaint();
		}

		/// <summary>
		/// "DE" must come last because the receiver applies both lists only then.
		/// </summary>
		private void warcabyControl1_GoodMoveEvent(List<Stone> whiteStones, List<Stone> blackStones)
		{
			List<string> wsl = SerializeList(whiteStones);
			List<string> bsl = SerializeList(blackStones);

			SendGamePacket("WS", "");
			foreach (string s in wsl)
				SendGamePacket("WD", s);
			SendGamePacket("WE", "");

			SendGamePacket("BS", "");
			foreach (string s in bsl)
				SendGamePacket("BD", s);
			SendGamePacket("BE", "");

			SendGamePacket("DE", "");

			// The turn comes back only with the other side's "DE".
			warcabyControl1.myTurn = false;
			CheckStatus();
		}

		private List<string> SerializeList(Object list)
		{
			// The serializer is built from the runtime type, List<Stone>, matching the
			// typeof(List<Stone>) used on receive.
			XmlSerializer xs = new XmlSerializer(list.GetType());
			StringWriter sw = new StringWriter();
			xs.Serialize(sw, list);
			string str = MiscTools.Compress(sw.ToString());
			// The compressed text is cut with a limit of 510 and rebuilt by joining in HandleGame.
			return MiscTools.SplitToMany(str, 510);
		}

		private void CheckStatus()
		{
			if (!hasEnded)
			{
				if (warcabyControl1.myTurn)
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

			if (InvokeRequired)
			{
				// Packets arrive off the UI thread; the call is re-posted and hasEnded is checked
				// again when it runs.
				BeginInvoke(new HandleDelegate(HandleGame), new Object[] { s1, s2 });
				return;
			}

			// Both lists share one buffer, so a start marker clears chunks left from the previous
			// list.
			if (s1 == "WS" || s1 == "BS")
				m_moveList.Clear();
			else
				if (s1 == "WD" || s1 == "BD")
					m_moveList.Add(s2);
				else
					if (s1 == "WE" || s1 == "BE")
					{
						StringBuilder sb = new StringBuilder();
						foreach (string s in m_moveList)
							sb.Append(s);

						XmlSerializer xs = new XmlSerializer(typeof(List<Stone>));
						StringReader sr = new StringReader(MiscTools.Decompress(sb.ToString()));
						if (s1 == "WE")
							m_whiteStones = (List<Stone>)xs.Deserialize(sr);
						else
							m_blackStones = (List<Stone>)xs.Deserialize(sr);
					}
					else
						if (s1 == "DE")
						{
							// The board is given whatever lists were last completed, then gets the
							// turn back.
							warcabyControl1.whiteStones = m_whiteStones;
							warcabyControl1.blackStones = m_blackStones;
							warcabyControl1.myTurn = true;
							warcabyControl1.Refresh();
							CheckStatus();
							// Run after the turn is given so a side left without a move ends the
							// game at once.
							warcabyControl1.CheckGameEnd();
						}
						else
							if (s1 == "R")
							{
								Text = UserName + " refused to play";
								FullRepaint();
								warcabyControl1.Enabled = false;
								EndGame();
								hasEnded = true;
							}
							else
								if (s1 == "P")
								{
									warcabyControl1.Enabled = true;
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
										warcabyControl1.Enabled = false;
										hasEnded = true;
									}
									else
										if (s1 == "V")
										{
											warcabyControl1.youWon = true;
											GameOver("You won");
										}
		}

		private void CheckersForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			EndGame();
			// A finished game sends no "C", so the other side keeps its final text.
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
			// Equal minimum and maximum sizes pin the window to one size.
			MinimumSize = MaximumSize = Size = new Size(490, 547);
		}
	}
}
