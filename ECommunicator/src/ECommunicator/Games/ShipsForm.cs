using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using ECommunicator.Classes;
using ECommunicator.Forms;
using System.Drawing;
using ShipsGame;

namespace ECommunicator.Games
{
	/// <summary>
	/// Ships game window. Each side answers shots from its own fleet, so no fleet is sent: "F"
	/// tells the fleet is placed, "S" carries a shot "col,row", and the answer is "M" (miss,
	/// "col,row") or "H" (hit, the shot cell first, then any cells ringed round a sunk ship, as
	/// "col,row;col,row"). The creator shoots first and turns alternate. "V" tells the other side
	/// it has won.
	/// </summary>
	public class ShipsForm : BaseGameForm
	{
		private System.ComponentModel.IContainer components;
		private ShipsControl shipsControl1;
		private System.Windows.Forms.Button button1;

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
			this.shipsControl1 = new ShipsGame.ShipsControl();
			this.button1 = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// shipsControl1
			// 
			this.shipsControl1.Location = new System.Drawing.Point(12, 41);
			this.shipsControl1.Name = "shipsControl1";
			this.shipsControl1.Size = new System.Drawing.Size(644, 330);
			this.shipsControl1.TabIndex = 0;
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(581, 377);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(75, 23);
			this.button1.TabIndex = 1;
			this.button1.Text = "close";
			this.button1.UseVisualStyleBackColor = true;
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// ShipsForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.ClientSize = new System.Drawing.Size(668, 408);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.shipsControl1);
			this.Name = "ShipsForm";
			this.Text = "ShipsForm";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ShipsForm_FormClosing);
			this.ResumeLayout(false);
		}

		public ShipsForm()
		{
			InitializeComponent();
		}

		/// <summary>
		/// imReady and youReady tell whose fleet is placed; yourMove whose shot comes next.
		/// </summary>
		public override void Setup(string uin, string proto, bool isCreator)
		{
			gameType = PluginSDK.Games.Ships;
			hasEnded = youReady = imReady = false;
			yourMove = isCreator;
			// The creator's board stays disabled until the opponent answers "P".
			shipsControl1.Enabled = false;

			this.uin = uin;
			this.proto = proto;
			plug = MainForm.m_guiHost.GetProtocol(proto);

			if (isCreator)
			{
				Text = "Waiting for " + this.UserName;
				SendGamePacket("A", "");
			}
			else
			{
				SendGamePacket("P", "");
				shipsControl1.Enabled = true;
				CheckStatus();
			}

			Icon = Icon.FromHandle(Properties.Resources.ships.GetHicon());
			shipsControl1.StatkiRozmieszczoneEvent += new ShipsControl.ShipsPut(shipsControl1_StatkiRozmieszczoneEvent);
			shipsControl1.ClikEvent += new ShipsControl.ClikDelegate(shipsControl1_ClikEvent);
			shipsControl1.YouWon += new ShipsControl.ResultDelegate(shipsControl1_YouWon);
			shipsControl1.YouLoose += new ShipsControl.ResultDelegate(shipsControl1_YouLoose);
		}

		private void shipsControl1_StatkiRozmieszczoneEvent(Ship[,] s)
		{
			imReady = true;
			SendGamePacket("F", "");
			CheckStatus();
		}

		private void shipsControl1_ClikEvent(int x, int y)
		{
			yourMove = false;
			SendGamePacket("S", x + "," + y);
			CheckStatus();
		}

		private void shipsControl1_YouWon()
		{
			GameOver("You won");
		}

		/// <summary>
		/// Raised inside MarkSpot by the shot that sank the last ship; the "S" handler then sends
		/// "V" after the answer.
		/// </summary>
		private void shipsControl1_YouLoose()
		{
			GameOver("You lost");
		}

		private void GameOver(string text)
		{
			EndGame();
			Text = text;
			hasEnded = true;
			shipsControl1.canShoot = false;
			FullRepaint();
		}

		private void CheckStatus()
		{
			if (!hasEnded)
			{
				if (!imReady)
					Text = "Place your ships";
				else
					if (!youReady)
						Text = "Waiting for " + UserName + "'s ships";
					else
						if (yourMove)
							Text = "Your move";
						else
							Text = "Enemy move";
				// The board passes shots on only while this flag is set.
				shipsControl1.canShoot = imReady && youReady && yourMove;
				FullRepaint();
			}
		}

		private static Point ToPoint(string s)
		{
			string[] xy = s.Split(',');
			return new Point(Convert.ToInt32(xy[0]), Convert.ToInt32(xy[1]));
		}

		public override void HandleGame(string s1, string s2)
		{
			if (hasEnded)
				return;

			if (InvokeRequired)
			{
				// Packets may arrive off the UI thread, so handling is re-posted onto the form's
				// thread before touching controls.
				BeginInvoke(new HandleDelegate(HandleGame), new Object[] { s1, s2 });
				return;
			}

			if (s1 == "S")
			{
				Point p = ToPoint(s2);
				List<Point> hit = shipsControl1.MarkSpot(p.X, p.Y, Who.Me);
				if (hit == null)
					SendGamePacket("M", s2);
				else
				{
					StringBuilder sb = new StringBuilder();
					foreach (Point c in hit)
						sb.Append(sb.Length == 0 ? "" : ";").Append(c.X).Append(',').Append(c.Y);
					SendGamePacket("H", sb.ToString());
				}
				shipsControl1.Refresh();
				if (hasEnded)
					SendGamePacket("V", "");
				yourMove = true;
				CheckStatus();
			}
			else
				if (s1 == "H" || s1 == "M")
				{
					string[] cells = s2.Split(';');
					for (int i = 0; i < cells.Length; i++)
					{
						Point p = ToPoint(cells[i]);
						// The kind of a hit enemy ship is unknown; any ship kind with hit set is drawn
						// as a hit.
						if (s1 == "H" && i == 0)
						{
							shipsControl1.enemyShips[p.X, p.Y].kind = ShipKind.Small;
							shipsControl1.enemyShips[p.X, p.Y].hit = true;
						}
						else
							shipsControl1.enemyShips[p.X, p.Y].kind = ShipKind.Missed;
					}
					shipsControl1.Refresh();
				}
				else
					if (s1 == "F")
					{
						youReady = true;
						CheckStatus();
					}
					else
						if (s1 == "R")
						{
							Text = UserName + " refused to play";
							FullRepaint();
							shipsControl1.Enabled = false;
							EndGame();
							hasEnded = true;
						}
						else
							if (s1 == "P")
							{
								shipsControl1.Enabled = true;
								CheckStatus();
							}
							else
								if (s1 == "C")
								{
									EndGame();
									Text = UserName + " closed game";
									FullRepaint();
									shipsControl1.Enabled = false;
									hasEnded = true;
								}
								else
									if (s1 == "V")
										GameOver("You won");
		}

		private void ShipsForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			EndGame();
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
			MinimumSize = MaximumSize = Size = new Size(670, 410);
		}
	}
}
