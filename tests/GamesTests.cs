/*
 * Checks the rules of the checkers, ships and go boards by driving their controls as a user would.
 * The protected mouse handlers are invoked through reflection with coordinates computed from board
 * squares. Most tests set stones or ships directly, make moves, and read back the board's lists,
 * flags or events. The last region runs go through GameHandler. First it checks that a repeated
 * invitation opens one window. Then the program plays a whole game against a second EC client
 * whose windows live in the same program under the protocol name "Bob".
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows.Forms;
using CheckersGame;
using ECommunicator.Forms;
using ECommunicator.Games;
using ECommunicator.PluginSDK;
using ECPlugin;
using GoGame;
using ShipsGame;
using StandIns;
using Userlist;
using Xunit;
using Man = CheckersGame.Stone;
using GoStone = GoGame.Stone;

namespace ECommunicator.Tests
{
	/// <summary>
	/// The rules of the three boards, and a game of go between the program and a second EC
	/// client through the EC stand-in.
	/// </summary>
	public class GamesTests
	{
		/// <summary>
		/// Raises a mouse event on the control as Windows Forms does.
		/// </summary>
		private static void Mouse(Control pControl, string pEvent, int pX, int pY, MouseButtons pButton = MouseButtons.Left)
		{
			// Looks up the protected On<event> method, e.g. OnMouseUp, and calls it with one click
			// of pButton at (pX, pY). The board's own handlers then run as for real input.
			pControl.GetType().GetMethod("On" + pEvent, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(pControl, new object[] { new MouseEventArgs(pButton, 1, pX, pY, 0) });
		}

		#region Checkers
		private static Man Stone(int pX, int pY, bool pWhite)
		{
			// The fourth argument false makes a plain man; the king tests pass true there.
			return new Man(pX, pY, pWhite, false, 30, 31);
		}

		private static WarcabyControl Checkers(bool pWhite, params Man[] pStones)
		{
			// With no stones given, the control keeps its own lists; otherwise the given stones
			// are split into the white and black lists.
			WarcabyControl c = new WarcabyControl { myIsWhite = pWhite, myTurn = true };
			if (pStones.Length > 0)
			{
				c.whiteStones = pStones.Where(s => s.white).ToList();
				c.blackStones = pStones.Where(s => !s.white).ToList();
			}
			return c;
		}

		/// <summary>
		/// Drags the stone on the first square through the others (x, y pairs) and drops it on the
		/// last; true when the board took the move (the turn passed).
		/// </summary>
		private static bool Drag(WarcabyControl pBoard, params int[] pSquares)
		{
			// Square (x, y) maps to pixel (50 + 50x, 51 + 50y), e.g. (1, 2) gives (100, 151).
			// Every square is passed through with a move before the release on the last one.
			for (int i = 0; i < pSquares.Length; i += 2)
				Mouse(pBoard, "MouseMove", 50 + 50 * pSquares[i], 51 + 50 * pSquares[i + 1]);
			Mouse(pBoard, "MouseUp", 50 + 50 * pSquares[pSquares.Length - 2], 51 + 50 * pSquares[pSquares.Length - 1]);
			// A taken move hands the turn away; myTurn is set back so the next Drag can be made on
			// the same board.
			bool moved = !pBoard.myTurn;
			pBoard.myTurn = true;
			return moved;
		}

		private static bool At(List<Man> pStones, int pX, int pY)
		{
			return pStones.Exists(s => s.boardX == pX && s.boardY == pY);
		}

		[Fact]
		public void CheckersLegalAndIllegalMoves()
		{
			WarcabyControl white = Checkers(true);
			List<Man> sent = null;
			white.GoodMoveEvent += (w, b) => sent = w;
			// Two diagonal steps with nothing jumped are refused.
			Assert.False(Drag(white, 1, 2, 2, 3, 3, 4));
			// (1,2) to (2,1) runs toward lower y, which this white man may not do.
			Assert.False(Drag(white, 1, 2, 2, 1));
			Assert.Null(sent);
			Assert.True(Drag(white, 1, 2, 2, 3));
			// The reported white list has the man moved from (1,2) to (2,3).
			Assert.True(At(sent, 2, 3) && !At(sent, 1, 2));
			Assert.False(Drag(white, 2, 3, 1, 2));
		}

		[Fact]
		public void CheckersForcedMultiJumpAroundARing()
		{
			WarcabyControl black = Checkers(false, Stone(0, 5, true), Stone(7, 0, true), Stone(1, 4, false), Stone(3, 2, false), Stone(5, 2, false), Stone(5, 4, false), Stone(4, 5, false));
			// Black's move to (3,4) leaves a jump chain open for the white man at (0,5), which is
			// marked forced.
			Assert.True(Drag(black, 4, 5, 3, 4));
			Man forced = black.whiteStones.Find(s => s.boardX == 0);
			Assert.True(forced.isForced);
			Assert.Equal(2, forced.forcedPath.Count);

			WarcabyControl white = Checkers(true);
			white.whiteStones = black.whiteStones;
			white.blackStones = black.blackStones;
			// While a man is forced, moving another white stone is refused.
			Assert.False(Drag(white, 7, 0, 6, 1));
			// Stopping after the first capture is refused, and no black stone is removed.
			Assert.False(Drag(white, 0, 5, 1, 4, 2, 3));
			Assert.Equal(5, white.blackStones.Count);
			// The full chain jumps (1,4), (3,2), (5,2) and (5,4): 0,5 to 2,3 to 4,1 to 6,3 to 4,5.
			// Of the five black men only (3,4) remains.
			Assert.True(Drag(white, 0, 5, 1, 4, 2, 3, 3, 2, 4, 1, 5, 2, 6, 3, 5, 4, 4, 5));
			Assert.True(At(white.whiteStones, 4, 5));
			Assert.Single(white.blackStones);
			Assert.True(At(white.blackStones, 3, 4));
		}

		[Fact]
		public void CheckersForcedKingTakesAlongItsPath()
		{
			WarcabyControl black = Checkers(false, new Man(3, 2, true, true, 30, 31), Stone(6, 5, false), Stone(0, 7, false));
			// Black's move to (5,4) puts a man on the king's diagonal with (6,5) empty behind it,
			// so the king is forced.
			Assert.True(Drag(black, 6, 5, 5, 4));
			Assert.True(black.whiteStones[0].isForced);

			WarcabyControl white = Checkers(true);
			white.whiteStones = black.whiteStones;
			white.blackStones = black.blackStones;
			// A move down the other diagonal takes nothing and is refused.
			Assert.False(Drag(white, 3, 2, 2, 3, 1, 4, 0, 5));
			// The king passes (4,3), takes (5,4) and lands on (6,5), vacated by black's move.
			Assert.True(Drag(white, 3, 2, 4, 3, 5, 4, 6, 5));
			Assert.True(At(white.whiteStones, 6, 5));
			Assert.False(At(white.blackStones, 5, 4));

			// After its first capture the king may go on in two directions; the second one's path
			// is allowed as it stands.
			black = Checkers(false, new Man(0, 7, true, true, 30, 31), Stone(2, 5, false), Stone(4, 3, false), Stone(4, 5, false), Stone(6, 5, false), Stone(1, 2, false));
			Assert.True(Drag(black, 1, 2, 0, 1));
			white.whiteStones = black.whiteStones;
			white.blackStones = black.blackStones;
			// Captures (2,5), (4,5) and (6,5), landing on (7,4). (4,3) and (0,1) remain, hence the
			// count of 2.
			Assert.True(Drag(white, 0, 7, 1, 6, 2, 5, 3, 4, 4, 5, 5, 6, 6, 5, 7, 4));
			Assert.True(At(white.whiteStones, 7, 4));
			Assert.Equal(2, white.blackStones.Count);
		}

		[Fact]
		public void CheckersManIsCrownedAndTheKingFliesBack()
		{
			WarcabyControl white = Checkers(true, Stone(1, 6, true), Stone(7, 0, false));
			// Reaching row 7 crowns the man.
			Assert.True(Drag(white, 1, 6, 2, 7));
			Assert.True(white.whiteStones[0].sheIsALady);
			// As a king it now moves back two squares, from (2,7) to (4,5), in one move.
			Assert.True(Drag(white, 2, 7, 3, 6, 4, 5));
			Assert.True(At(white.whiteStones, 4, 5));
		}

		[Fact]
		public void CheckersEndWhenNoStoneIsLeftOrNoneCanMove()
		{
			WarcabyControl black = Checkers(false, Stone(0, 3, false), Stone(5, 6, false), Stone(1, 2, true), Stone(2, 1, true));
			int over = 0;
			black.GameOverEvent += delegate { over++; };
			// Black still has (0,3) and (5,6), so no event is raised.
			black.CheckGameEnd();
			Assert.Equal(0, over);
			// Removes (5,6), the second black man given, leaving only (0,3).
			black.blackStones.RemoveAt(1);
			black.CheckGameEnd();
			Assert.Equal(1, over);
			black.blackStones.Clear();
			// With no black man left the event fires again. Each call that finds the game over
			// counts, with no latch.
			black.CheckGameEnd();
			Assert.Equal(2, over);
		}
		#endregion

		#region Ships
		/// <summary>
		/// Four ships of one cell, three of two, two of three and one of four, apart.
		/// </summary>
		private static readonly Point[] s_fleet = { new Point(0, 0), new Point(2, 0), new Point(4, 0), new Point(6, 0), new Point(0, 2), new Point(3, 2), new Point(6, 2), new Point(0, 4), new Point(4, 4), new Point(0, 6) };

		private static ShipsControl Ships()
		{
			ShipsControl c = new ShipsControl();
			// OnLoad is protected, and a control not shown gets no Load event, so it is invoked
			// before any click.
			c.GetType().GetMethod("OnLoad", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
			return c;
		}

		private static void Click(ShipsControl pBoard, Point pCell)
		{
			// Cell (x, y) maps to pixel (42 + 28x, 42 + 28y), e.g. (3, 6) gives (126, 210). A move
			// comes first so the board tracks the pointer before the click.
			Mouse(pBoard, "MouseMove", 42 + 28 * pCell.X, 42 + 28 * pCell.Y);
			Mouse(pBoard, "MouseClick", 42 + 28 * pCell.X, 42 + 28 * pCell.Y);
		}

		private static ShipsControl Fleet()
		{
			ShipsControl c = Ships();
			// Each point starts the next ship in the order the board asks for them. The last,
			// (0,6), becomes the four-cell ship through (3,6).
			foreach (Point p in s_fleet)
				Click(c, p);
			return c;
		}

		[Fact]
		public void ShipsThatTouchAreRefused()
		{
			ShipsControl c = Ships();
			Ship[,] placed = null;
			c.StatkiRozmieszczoneEvent += s => placed = s;
			Click(c, s_fleet[0]);
			// (1,1) touches (0,0) corner to corner and is refused.
			Click(c, new Point(1, 1));
			// (1,0) borders (0,0) side by side and is refused too.
			Click(c, new Point(1, 0));
			Assert.Equal(ShipKind.Small, c.myShips[0, 0].kind);
			Assert.Equal(ShipKind.Null, c.myShips[1, 1].kind);
			Assert.Equal(ShipKind.Null, c.myShips[1, 0].kind);
			foreach (Point p in s_fleet.Skip(1))
				Click(c, p);
			// Once the tenth ship is placed the event hands over the board's own array.
			Assert.Same(c.myShips, placed);
			Assert.Equal(ShipKind.Biggest, c.myShips[3, 6].kind);
		}

		[Fact]
		public void ShipsHitThenSunkWithItsRingMarked()
		{
			ShipsControl c = Fleet();
			// A miss returns null and marks the cell Missed.
			Assert.Null(c.MarkSpot(9, 9, Who.Me));
			Assert.Equal(ShipKind.Missed, c.myShips[9, 9].kind);
			// A hit on the two-cell ship at (0,2) and (1,2) returns just the hit cell.
			Assert.Equal(new[] { new Point(0, 2) }, c.MarkSpot(0, 2, Who.Me));
			// Sinking returns the last hit first, then the ring of cells around the ship that lies
			// on the board.
			List<Point> sunk = c.MarkSpot(1, 2, Who.Me);
			Assert.Equal(new Point(1, 2), sunk[0]);
			// The seven cells around (0,2) and (1,2); the ones at x = -1 fall off the board.
			Point[] ring = { new Point(0, 1), new Point(1, 1), new Point(2, 1), new Point(2, 2), new Point(0, 3), new Point(1, 3), new Point(2, 3) };
			Assert.Equal(ring.OrderBy(p => p.X * 10 + p.Y), sunk.Skip(1).OrderBy(p => p.X * 10 + p.Y));
			Assert.All(ring, p => Assert.Equal(ShipKind.Missed, c.myShips[p.X, p.Y].kind));
			// Cells already marked, by the ring or by a shot, return null again.
			Assert.Null(c.MarkSpot(2, 2, Who.Me));
			Assert.Null(c.MarkSpot(9, 9, Who.Me));
		}

		[Fact]
		public void ShipsAllSunkEndsTheGame()
		{
			ShipsControl c = Fleet();
			bool lost = false;
			c.YouLoose += () => lost = true;
			List<Point> cells = new List<Point>();
			for (int x = 0; x < 10; x++)
				for (int y = 0; y < 10; y++)
					if (c.myShips[x, y].kind <= ShipKind.Biggest)
						cells.Add(new Point(x, y));
			// 20 = 4x1 + 3x2 + 2x3 + 1x4 cells of the fleet.
			Assert.Equal(20, cells.Count);
			foreach (Point p in cells)
			{
				// The loss must not be reported before the last ship cell is hit.
				Assert.False(lost);
				c.MarkSpot(p.X, p.Y, Who.Me);
			}
			Assert.True(lost);
		}
		#endregion

		#region Go
		private static List<GoStone> Stones(params int[] pXY)
		{
			List<GoStone> l = new List<GoStone>();
			for (int i = 0; i < pXY.Length; i += 2)
				l.Add(new GoStone(pXY[i], pXY[i + 1]));
			return l;
		}

		private static void Play(GoControl pBoard, int pX, int pY, MouseButtons pButton = MouseButtons.Left)
		{
			// Point (x, y) maps to pixel (17 + 28x, 17 + 28y), e.g. (2, 2) gives (73, 73). A right
			// click is the pass.
			Mouse(pBoard, "MouseClick", 17 + 28 * pX, 17 + 28 * pY, pButton);
		}

		[Fact]
		public void GoCaptureTakesTheGroupAndSuicideIsRefused()
		{
			GoControl g = new GoControl { myIsWhite = true, myTurn = true };
			// White surrounds black's (1,1) on three sides, and black's (8,7) and (7,8) close the
			// corner (8,8).
			g.SetStones(Stones(0, 1, 1, 0, 2, 1), Stones(1, 1, 8, 7, 7, 8), null);
			List<GoStone> black = null;
			g.GoodMove += (w, b, s) => black = b;
			// (8,8) would have no liberty and capture nothing, so the board refuses it and keeps
			// the turn.
			Play(g, 8, 8);
			Assert.Null(black);
			Assert.True(g.myTurn);
			// (1,2) takes the last liberty of (1,1). The black list left has x values 8 and 7.
			Play(g, 1, 2);
			Assert.Equal(new[] { 7, 8 }, black.Select(s => s.boardX));
			Assert.False(g.myTurn);
		}

		[Fact]
		public void GoTwoPassesEndTheGame()
		{
			GoControl white = new GoControl { myIsWhite = true, myTurn = true }, black = new GoControl();
			// Each board's accepted move is fed into the other, as the network would do.
			white.GoodMove += (w, b, s) => black.SetStones(w, b, s);
			black.GoodMove += (w, b, s) => white.SetStones(w, b, s);
			int ends = 0;
			white.NoMoreMoves += delegate { ends++; };
			black.NoMoreMoves += delegate { ends++; };
			Play(white, 4, 4);
			black.myTurn = true;
			Play(black, 0, 0, MouseButtons.Right);
			// A single pass ends nothing.
			Assert.Equal(0, ends);
			white.myTurn = true;
			Play(white, 0, 0, MouseButtons.Right);
			// The second pass in a row ends the game on both boards, one event each.
			Assert.Equal(2, ends);
		}

		[Fact]
		public void GoScoreCountsStonesAndSurroundedPoints()
		{
			GoControl g = new GoControl { myIsWhite = true };
			List<GoStone> white = new List<GoStone>(), black = new List<GoStone>();
			for (int y = 0; y < 9; y++)
			{
				white.Add(new GoStone(2, y));
				black.Add(new GoStone(4, y));
			}
			g.SetStones(white, black, null);
			// White has 9 stones in column 2 and the 18 points of columns 0 and 1, making 27.
			// Column 3 touches both colours and counts for neither.
			Assert.Equal(27, g.CountScore());
			g.myIsWhite = false;
			// Black has 9 stones in column 4 and the 36 points of columns 5 to 8, making 45.
			Assert.Equal(45, g.CountScore());
		}
		#endregion

		#region Over EC
		/// <summary>
		/// The game window the game handler keeps for the contact, or null.
		/// </summary>
		private static GoForm Window(string pProtocol, string pUin)
		{
			// The handler's per-game entry for go. Its own m_games maps protocol, then UIN, to the
			// open window.
			object games = TestProgram.Field<System.Collections.IDictionary>(ECommunicator.Games.GameHandler.Instance, "m_games")[PluginSDK.Games.Go];
			Dictionary<string, GoForm> windows;
			GoForm f;
			// Null when either the protocol or the UIN has no entry.
			return TestProgram.Field<Dictionary<string, Dictionary<string, GoForm>>>(games, "m_games").TryGetValue(pProtocol, out windows) && windows.TryGetValue(pUin, out f) ? f : null;
		}

		private static GoControl Board(GoForm pForm)
		{
			return TestProgram.Field<GoControl>(pForm, "goControl1");
		}

		[Fact]
		public void InviteRepeatedWhileTheQuestionIsUpOpensOneWindow()
		{
			MainForm mf = TestProgram.Start(TestProgram.NewProfile("pw", typeof(TestPlugin).Assembly), "pw");
			int asked = 0;
			// The contact invites again before the first question is answered; both are accepted.
			MyMessageBox.QuestionBox = (q, yes, no) => { if (asked++ == 0) mf.PluginHost.HandleGame("7", "TESTPROTO", PluginSDK.Games.Go, "A", ""); yes(); };
			try
			{
				mf.PluginHost.HandleGame("7", "TESTPROTO", PluginSDK.Games.Go, "A", "");
				// Both invitations are asked and accepted, yet only one go window may be open.
				Assert.Equal(2, asked);
				Assert.Single(Application.OpenForms.OfType<GoForm>());
				Assert.NotNull(Window("TESTPROTO", "7"));
			}
			finally
			{
				foreach (GoForm f in Application.OpenForms.OfType<GoForm>().ToList())
					f.Dispose();
				TestProgram.Close(mf);
			}
		}

		/// <summary>
		/// The program (Alice) invites the second client (Bob) to go from the contact list's
		/// menu. Bob's game windows are the program's own, kept under the protocol name "Bob"
		/// and sending through his client.
		/// </summary>
		[Fact]
		public void GoBetweenTwoPlayersThroughTheEcServer()
		{
			new EcServer().Start();
			// Bob's side is a second plugin Protocol with its own EC client, given no-op handlers
			// for every event.
			Protocol bob = new Protocol();
			foreach (EventInfo e in typeof(ElveNexChatPlugin).GetEvents())
			{
				ParameterExpression[] ps = Array.ConvertAll(e.EventHandlerType.GetMethod("Invoke").GetParameters(), p => Expression.Parameter(p.ParameterType));
				e.AddEventHandler(bob.ec, Expression.Lambda(e.EventHandlerType, Expression.Empty(), ps).Compile());
			}
			bob.ec.Account = "b" + Guid.NewGuid().ToString("N").Substring(0, 8);
			bob.ec.Password = "pw2";
			bob.ec.Connect();
			Assert.True(TestProgram.WaitFor(() => bob.ec.isConnected));
			string bobUin = bob.ec.getUID();

			MainForm mf = TestProgram.Start(TestProgram.NewProfile("pw", typeof(Protocol).Assembly), "pw");
			PluginHost host = mf.PluginHost;
			// The original lookup is kept before the replacement, which calls it for every other
			// name; without the copy it would call itself.
			ProtocolReturner get = host.GetProtocol;
			host.GetProtocol = n => n == "Bob" ? bob : get(n);
			// Bob's game packets enter the program's game handler under "Bob", so his windows sit
			// beside Alice's and send through his client.
			bob.ec.OnGamePacket += (u, p, g, s1, s2) => host.HandleGame(u, "Bob", g, s1, s2);
			List<string> asked = new List<string>();
			bool accept = false;
			// Every question is recorded and answered with yes or no, depending on accept.
			MyMessageBox.QuestionBox = (q, yes, no) => { asked.Add(q); (accept ? yes : no)(); };
			IPluginProtocol ec = host.GetProtocol("EC");
			host.AddContact(new Contact { UIN = bobUin, Name = "Bob", Protocol = "EC" });
			ec.SaveAccountAndPassword("a" + Guid.NewGuid().ToString("N").Substring(0, 8), "secret");
			ec.Connect();
			string alice = null;
			List<Form> windows = new List<Form>();
			try
			{
				Assert.True(TestProgram.WaitFor(() => mf.GetContact(bobUin, "EC").Status == Status.Online));
				alice = ((Protocol)ec).ec.getUID();
				UserlistPluginControl list = (UserlistPluginControl)TestProgram.Field<Controls.MainGUI>(mf, "m_gui").m_activeGui;
				Action invite = delegate
				{
					// A screen point inside the list goes into the context menu's Tag, and the
					// private Go menu handler is then invoked.
					TestProgram.Field<ContextMenuStrip>(list, "contextMenuStrip").Tag = list.PointToScreen(new Point(20, 5));
					typeof(UserlistPluginControl).GetMethod("goToolStripMenuItem_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, new object[] { null, EventArgs.Empty });
				};

				invite();
				GoForm a = Window("EC", bobUin);
				windows.Add(a);
				// The invitation opens Alice's window at once, waiting for the answer.
				Assert.Equal("Waiting for Bob", a.Text);
				Assert.True(TestProgram.WaitFor(() => a.Text == "Bob refused to play"));
				// Bob was asked exactly once, naming Alice's UIN.
				Assert.Equal(new[] { "Play Go with " + alice + "?" }, asked);
				a.Close();

				accept = true;
				invite();
				GoForm a2 = Window("EC", bobUin);
				windows.Add(a2);
				// After the refusal, a new invitation gets a new window.
				Assert.NotSame(a, a2);
				Assert.True(TestProgram.WaitFor(() => a2.Text == "Your move"));
				GoForm b = Window("Bob", alice);
				windows.Add(b);
				Assert.Equal("Enemy move", b.Text);
				// Bob's window must show its button inside the visible client area.
				Assert.True(b.ClientRectangle.Contains(TestProgram.Field<Button>(b, "button1").Bounds));

				Play(Board(a2), 2, 2);
				Assert.Equal("Enemy move", a2.Text);
				Assert.True(TestProgram.WaitFor(() => b.Text == "Your move"));
				// Alice's move reaches Bob's board as one white stone, so Alice plays white.
				Assert.Single(TestProgram.Field<List<GoStone>>(Board(b), "m_white"));
				Play(Board(b), 6, 6);
				Assert.True(TestProgram.WaitFor(() => a2.Text == "Your move"));
				Assert.Single(TestProgram.Field<List<GoStone>>(Board(a2), "m_black"));
				Play(Board(a2), 0, 0, MouseButtons.Right);
				Assert.True(TestProgram.WaitFor(() => b.Text == "Your move"));
				Play(Board(b), 0, 0, MouseButtons.Right);
				// Two passes in a row end the game on both sides.
				Assert.True(TestProgram.WaitFor(() => a2.Text == "Game over"));
				Assert.Equal("Game over", b.Text);
				// The score matches Alice's single white stone, with no point surrounded by white
				// alone.
				Assert.Equal("Score: 1", TestProgram.Field<Label>(a2, "label1").Text);

				invite();
				GoForm a3 = Window("EC", bobUin);
				windows.Add(a3);
				Assert.True(TestProgram.WaitFor(() => Window("Bob", alice) != null && Window("Bob", alice) != b));
				GoForm b2 = Window("Bob", alice);
				windows.Add(b2);
				a2.Close();
				b.Close();
				// Closing the finished windows must not remove the entries of the new game.
				Assert.Same(a3, Window("EC", bobUin));
				Assert.Same(b2, Window("Bob", alice));
				a3.Close();
				// Closing Alice's window tells Bob, and both entries are removed.
				Assert.True(TestProgram.WaitFor(() => b2.Text == alice + " closed game"));
				Assert.Null(Window("Bob", alice));
				Assert.Null(Window("EC", bobUin));
			}
			finally
			{
				ec.Disconnect();
				bob.ec.Disconnect();
				// Disposes every window taken during the test, skipping any that were never found.
				foreach (Form f in windows)
					if (f != null)
						f.Dispose();
				TestProgram.Close(mf);
			}
		}
		#endregion
	}
}
