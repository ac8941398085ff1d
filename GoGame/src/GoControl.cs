using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GoGame
{
    /// <summary>
    /// A 9x9 go board for one player. On myTurn a left click on an empty point plays this side's
    /// colour and a right click passes. Opponent groups left without liberties are taken; a move
    /// that leaves its own group without liberties, or brings back an earlier position (ko), is
    /// refused. A legal move or pass clears myTurn and raises GoodMove; two passes in a row end
    /// the game with NoMoreMoves.
    /// </summary>
    public class GoControl : UserControl
    {
        public const int BoardSize = 9;
        /// <summary>
        /// Pixel position of point (0,0); points are 28 px apart, so 9 of them fill 259 px.
        /// </summary>
        private const int Offset = 17;
        private const int Spacing = 28;

        public delegate void GoodMoveDelegate(List<Stone> white, List<Stone> black, List<List<State>> states);
        public event GoodMoveDelegate GoodMove;
        public event EventHandler NoMoreMoves;

        public bool myIsWhite;
        public bool myTurn;

        private List<Stone> m_white = new List<Stone>();
        private List<Stone> m_black = new List<Stone>();
        private List<List<State>> m_states = new List<List<State>>();

        public GoControl()
        {
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            Name = "GoControl";
            Size = new Size(259, 259);
            MouseClick += new MouseEventHandler(GoControl_MouseClick);
            m_states.Add(new List<State>());
        }

        /// <summary>
        /// Takes the opponent's move. A list that never arrived (null) counts as empty; a missing
        /// history starts again from the position given.
        /// </summary>
        public void SetStones(List<Stone> white, List<Stone> black, List<List<State>> states)
        {
            m_white = white ?? new List<Stone>();
            m_black = black ?? new List<Stone>();
            m_states = states ?? new List<List<State>>();
            if (m_states.Count == 0)
                m_states.Add(Position(Board()));
            Invalidate();
            CheckEnd();
        }

        /// <summary>
        /// Area score of this side: its stones plus the empty points that only its stones surround.
        /// </summary>
        public int CountScore()
        {
            bool?[,] b = Board();
            List<Point> counted = new List<Point>();
            int score = 0;
            for (int x = 0; x < BoardSize; x++)
                for (int y = 0; y < BoardSize; y++)
                {
                    if (b[x, y] == myIsWhite)
                        score++;
                    else if (b[x, y] == null && !counted.Contains(new Point(x, y)))
                    {
                        List<bool?> around = new List<bool?>();
                        List<Point> region = Flood(b, x, y, around);
                        counted.AddRange(region);
                        if (around.Count == 1 && around[0] == myIsWhite)
                            score += region.Count;
                    }
                }
            return score;
        }

        private void GoControl_MouseClick(object sender, MouseEventArgs e)
        {
            if (!myTurn)
                return;
            if (e.Button == MouseButtons.Right)
            {
                bool?[,] b = Board();
                Commit(b, Position(b));
            }
            else if (e.Button == MouseButtons.Left)
            {
                int x = (e.X - Offset + Spacing / 2) / Spacing;
                int y = (e.Y - Offset + Spacing / 2) / Spacing;
                if (x < BoardSize && y < BoardSize)
                    Play(x, y);
            }
        }

        private void Play(int x, int y)
        {
            bool?[,] b = Board();
            if (b[x, y] != null)
                return;
            b[x, y] = myIsWhite;
            foreach (Point n in Neighbours(new Point(x, y)))
            {
                if (b[n.X, n.Y] == !myIsWhite)
                {
                    List<bool?> around = new List<bool?>();
                    List<Point> group = Flood(b, n.X, n.Y, around);
                    if (!around.Contains(null))
                        foreach (Point p in group)
                            b[p.X, p.Y] = null;
                }
            }
            List<bool?> own = new List<bool?>();
            Flood(b, x, y, own);
            if (!own.Contains(null))
                return;
            List<State> position = Position(b);
            foreach (List<State> earlier in m_states)
                if (Same(earlier, position))
                    return;
            Commit(b, position);
        }

        /// <summary>
        /// Stores the new board and history, hands them on, and ends the game after a second pass.
        /// </summary>
        private void Commit(bool?[,] b, List<State> position)
        {
            m_white = new List<Stone>();
            m_black = new List<Stone>();
            for (int x = 0; x < BoardSize; x++)
                for (int y = 0; y < BoardSize; y++)
                {
                    if (b[x, y] == true)
                        m_white.Add(new Stone(x, y));
                    else if (b[x, y] == false)
                        m_black.Add(new Stone(x, y));
                }
            m_states.Add(position);
            myTurn = false;
            Invalidate();
            if (GoodMove != null)
                GoodMove(m_white, m_black, m_states);
            CheckEnd();
        }

        /// <summary>
        /// A move always changes the position, so three equal positions at the end of the history
        /// are two passes in a row.
        /// </summary>
        private void CheckEnd()
        {
            int n = m_states.Count;
            if (n >= 3 && Same(m_states[n - 1], m_states[n - 2]) && Same(m_states[n - 2], m_states[n - 3]))
                if (NoMoreMoves != null)
                    NoMoreMoves(this, EventArgs.Empty);
        }

        /// <summary>
        /// The board as a grid: true is white, false black, null empty.
        /// </summary>
        private bool?[,] Board()
        {
            bool?[,] b = new bool?[BoardSize, BoardSize];
            foreach (Stone s in m_white)
                b[s.boardX, s.boardY] = true;
            foreach (Stone s in m_black)
                b[s.boardX, s.boardY] = false;
            return b;
        }

        private static List<State> Position(bool?[,] b)
        {
            List<State> position = new List<State>();
            for (int x = 0; x < BoardSize; x++)
                for (int y = 0; y < BoardSize; y++)
                    if (b[x, y] != null)
                        position.Add(new State(x, y, b[x, y].Value));
            return position;
        }

        private static bool Same(List<State> a, List<State> b)
        {
            if (a.Count != b.Count)
                return false;
            for (int i = 0; i < a.Count; i++)
                if (a[i].boardX != b[i].boardX || a[i].boardY != b[i].boardY || a[i].white != b[i].white)
                    return false;
            return true;
        }

        /// <summary>
        /// Returns the points joined to (x, y) that hold the same as it (a group, or an empty
        /// region) and adds to around each other value found next to them; a group whose around
        /// holds no null has no liberty.
        /// </summary>
        private static List<Point> Flood(bool?[,] b, int x, int y, List<bool?> around)
        {
            List<Point> region = new List<Point>();
            region.Add(new Point(x, y));
            for (int i = 0; i < region.Count; i++)
                foreach (Point n in Neighbours(region[i]))
                {
                    if (b[n.X, n.Y] == b[x, y])
                    {
                        if (!region.Contains(n))
                            region.Add(n);
                    }
                    else if (!around.Contains(b[n.X, n.Y]))
                        around.Add(b[n.X, n.Y]);
                }
            return region;
        }

        private static List<Point> Neighbours(Point p)
        {
            List<Point> l = new List<Point>();
            if (p.X > 0)
                l.Add(new Point(p.X - 1, p.Y));
            if (p.X < BoardSize - 1)
                l.Add(new Point(p.X + 1, p.Y));
            if (p.Y > 0)
                l.Add(new Point(p.X, p.Y - 1));
            if (p.Y < BoardSize - 1)
                l.Add(new Point(p.X, p.Y + 1));
            return l;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int end = Offset + Spacing * (BoardSize - 1);
            g.FillRectangle(Brushes.BurlyWood, Offset - Spacing / 2, Offset - Spacing / 2, Spacing * BoardSize, Spacing * BoardSize);
            for (int i = 0; i < BoardSize; i++)
            {
                g.DrawLine(Pens.Black, Offset, Offset + Spacing * i, end, Offset + Spacing * i);
                g.DrawLine(Pens.Black, Offset + Spacing * i, Offset, Offset + Spacing * i, end);
            }
            foreach (Stone s in m_white)
                DrawStone(g, s, Brushes.White);
            foreach (Stone s in m_black)
                DrawStone(g, s, Brushes.Black);
        }

        private static void DrawStone(Graphics g, Stone s, Brush brush)
        {
            Rectangle r = new Rectangle(Offset + Spacing * s.boardX - 13, Offset + Spacing * s.boardY - 13, 26, 26);
            g.FillEllipse(brush, r);
            g.DrawEllipse(Pens.Black, r);
        }
    }
}
