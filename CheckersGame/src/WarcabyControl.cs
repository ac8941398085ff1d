using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace CheckersGame
{
    /// <summary>
    /// Keeps the whole game state in its own fields: both stone lists, the colour the local player
    /// controls, whose turn it is and the loss and win flags are public, so a host can read or
    /// change them directly between moves.
    /// </summary>
    public class WarcabyControl : UserControl
    {
        #region Fields
        private IContainer components;
        /// <summary>
        /// Flattened capture paths for men (manPaths) and kings (kingPaths). CountLongestAndSet fills
        /// them and FindAndSet empties them.
        /// </summary>
        List<string> manPaths = new List<string>();
        List<string> kingPaths = new List<string>();
        #endregion
        #region Delegates
        /// <summary>
        /// Handlers receive the control's own whiteStones and blackStones lists, not copies, so a
        /// change made by a handler is what the next paint and the next move check see.
        /// </summary>
        public delegate void GoodMoveDelegate(List<Stone> white, List<Stone> black);
        public delegate void MovePathDelegate(TreeNode node);
        #endregion
        #region Events
        /// <summary>
        /// Raised from MouseUp once a move has passed CheckIfCorrect, captured stones have been
        /// removed, the opponent's forced stones have been marked, promotions applied and myTurn
        /// flipped, so a handler sees the board as it stands after the move.
        /// </summary>
        public event GoodMoveDelegate GoodMoveEvent;
        /// <summary>
        /// Raised only by CheckGameEnd, with EventArgs.Empty, so the handler is not told which side
        /// ran out of moves.
        /// </summary>
        public event EventHandler GameOverEvent;
        #endregion
        #region Vars
        /// <summary>
        /// Pixel position of the board's top-left corner. Every square is 50 pixels, so a pixel x
        /// maps to column (x − 30) / 50 and a pixel y to row (y − 31) / 50; for example, y 131
        /// gives row 2.
        /// </summary>
        private const int offsetX = 30;
        private const int offsetY = 31;
        /// <summary>
        /// Root of the tree of the opponent kings' capture chains. IfDamkaMustHit clears and
        /// refills it after each accepted move, with each child level holding one capture, and
        /// CountLongestAndSet walks it.
        /// </summary>
        TreeNode dnode = new TreeNode();
        /// <summary>
        /// The roots node and dnode are added to nview and dview before they are walked, because
        /// TreeNode.FullPath, used by CountLongestAndSet, needs its node to belong to a TreeView.
        /// The default path separator is a backslash, which is what FindAndSet splits on.
        /// </summary>
        TreeView dview = new TreeView();
        TreeView nview = new TreeView();
        /// <summary>
        /// Loaded when the control is built. Each stone image is drawn unscaled with its top-left
        /// corner at the stone's realX and realY, and the board image at the control's origin.
        /// </summary>
        Bitmap board = new Bitmap(Properties.Resources.szachownica);
        Bitmap wStone = new Bitmap(Properties.Resources.b_kamien);
        Bitmap wDamka = new Bitmap(Properties.Resources.b_damka);
        Bitmap bStone = new Bitmap(Properties.Resources.cz_kamien);
        Bitmap bDamka = new Bitmap(Properties.Resources.cz_damka);
        /// <summary>
        /// The 32 squares stones can stand on, as 49-pixel hit rectangles on a 50-pixel grid,
        /// filled by SetUpStones. The one-pixel gaps between them mean a cursor can lie in no
        /// square at all.
        /// </summary>
        List<Rectangle> bCoordTab = new List<Rectangle>();
        /// <summary>
        /// Squares entered during the current drag, in the order first entered and each at most
        /// once. CheckIfCorrect compares this course with forced paths, and MouseUp empties it
        /// after every release.
        /// </summary>
        List<Rectangle> currentDragCourse= new List<Rectangle>();
        /// <summary>
        /// Captured stones stay in these lists, flagged gone, until MouseUp removes them with
        /// RemoveGone right after CheckIfCorrect accepts the move.
        /// </summary>
        public List<Stone> whiteStones = new List<Stone>();
        public List<Stone> blackStones = new List<Stone>();

        /// <summary>
        /// Colour the local player controls. It picks the list GetClickedStone searches and
        /// CheckIfCorrect judges, and the direction men may move. Reversed, it gives the side whose
        /// captures IfMustHit, IfDamkaMustHit and FindAndSet work out.
        /// </summary>
        public bool myIsWhite;
        private int jumpCount; //do obliczania max porzucanych kamieni na raz
        /// <summary>
        /// Last cursor position seen during a drag. DrawStoneAfterMouse draws the dragged stone
        /// with its top-left corner 15 pixels above and to the left of it.
        /// </summary>
        int currMouseX;
        int currMouseY;

        /// <summary>
        /// Set by the first MouseMove with the left button down on the local player's turn, and
        /// cleared by MouseUp or by any MouseMove without that button.
        /// </summary>
        bool isDragging;

        /// <summary>
        /// The local stone under the cursor when the drag began, or null when the drag began on an
        /// empty square or off the board. The pixel position to restore is saved in its backRealX
        /// and backRealY.
        /// </summary>
        Stone draggedStone;

        /// <summary>
        /// Last square of bCoordTab that held the cursor. It keeps that value while the cursor
        /// crosses a gap or leaves the board, and MouseUp treats it as the target square.
        /// </summary>
        Rectangle draggingRect;

        /// <summary>
        /// Drags start only while this is true. MouseUp flips it after each accepted move, and
        /// KeyPress flips it as well.
        /// </summary>
        public bool myTurn = true;

        /// <summary>
        /// When either flag is set, Paint stops drawing drags and shows a banner instead, with
        /// youLost taking precedence. Within this class only KeyPress sets youLost.
        /// </summary>
        public bool youWon;
        public bool youLost;

        /// <summary>
        /// Root of the tree of the opponent men's capture chains. IfMustHit only adds to it, so it
        /// relies on CheckIfCorrect having cleared its children earlier in the same move.
        /// </summary>
        TreeNode node = new TreeNode();

        #endregion
        #region Constructor
        /// <summary>
        /// The stones and hit rectangles exist from construction, so the first paint already shows
        /// the starting position.
        /// </summary>
        public WarcabyControl()
        {
            InitializeComponent();
            SetUpStones();
        }
        #endregion

        #region Component
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Minimum and maximum size are both fixed at 464 by 467 because all drawing and hit
        /// testing use fixed pixel positions. Double buffering matters because MouseMove repaints
        /// the whole control on every move. No MouseDown handler is wired, so a drag begins with
        /// the first mouse move made while the left button is held.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleMode = AutoScaleMode.None;
            this.DoubleBuffered = true;
            this.MaximumSize = new Size(464, 467);
            this.MinimumSize = new Size(464, 467);
            this.Name = "WarcabyControl";
            this.Size = new Size(464, 467);
            this.DoubleClick += new EventHandler(this.WarcabyControl_DoubleClick);
            this.MouseMove += new MouseEventHandler(this.WarcabyControl_MouseMove);
            this.KeyPress += new KeyPressEventHandler(this.WarcabyControl_KeyPress);
            this.Paint += new PaintEventHandler(this.WarcabyControl_Paint);
            this.MouseUp += new MouseEventHandler(this.WarcabyControl_MouseUp);
            this.ResumeLayout(false);
        }
        #endregion
       
        #region PaintMethods
        /// <summary>
        /// Draws the background first, then the stones, then the dragged stone last so it lies over
        /// everything else. Once a game is won or lost, the dragged stone and the red outline are
        /// no longer drawn.
        /// </summary>
        private void WarcabyControl_Paint(object sender, PaintEventArgs e)
        {
            DrawBackground(e.Graphics);//rysuje tło(szachownicę)
            // While dragging, the red outline goes on first, so stones standing in that square
            // cover it.
            if (isDragging && !youLost && !youWon)
            {
                DrawRectangle(e.Graphics);//rysuje prostokątna kratke która chwilowo "w niej przebywa"
                DrawStones(e.Graphics);
                DrawStoneAfterMouse(e.Graphics);
            }
            else if (!isDragging && !youLost && !youWon)
            {
                DrawStones(e.Graphics);
            }
            else if (youWon || youLost)
            {
                // The banner rectangles and text sit at fixed pixel positions over the middle of
                // the board. youLost is tested first, so "You lost" shows when both flags are set.
                DrawStones(e.Graphics);
                e.Graphics.FillRectangle(Brushes.Beige, 110, 200, 240, 60);
                e.Graphics.FillRectangle(Brushes.Black, 120, 210, 220, 40);
                if (youLost)
                    e.Graphics.DrawString("You lost", new Font("Courier New", 12, FontStyle.Bold), Brushes.White, 186, 220);
                else
                    e.Graphics.DrawString("You won", new Font("Courier New", 12, FontStyle.Bold), Brushes.White, 186, 220);
            }
        }

        /// <summary>
        /// Outlines the square the cursor is in, or was last in, using draggingRect.
        /// </summary>
        private void DrawRectangle(Graphics graphics)
        {
            graphics.DrawRectangle(Pens.Red, draggingRect);//rysuje prostokątna kratke która chwilowo "w niej przebywa"

        }

        /// <summary>
        /// Picks the king or man image of the dragged stone's colour. Nothing is drawn when the
        /// drag began away from a local stone.
        /// </summary>
        private void DrawStoneAfterMouse(Graphics graphics)
        {
            if(draggedStone!=null)
            {
                if(draggedStone.white)
                {
                    if(draggedStone.sheIsALady)
                        graphics.DrawImageUnscaled(wDamka,currMouseX-15, currMouseY-15);
                    else
                        graphics.DrawImageUnscaled(wStone, currMouseX - 15, currMouseY - 15);
                }
                else
                {
                    if (draggedStone.sheIsALady)
                        graphics.DrawImageUnscaled(bDamka, currMouseX - 15, currMouseY - 15);
                    else
                        graphics.DrawImageUnscaled(bStone, currMouseX - 15, currMouseY - 15);
                }
            }
        }
        #region DrawStones
        /// <summary>
        /// A dragged stone is skipped here so it appears only under the cursor, not also at its old
        /// place. The opponent's colour is drawn first and the local colour second, so local stones
        /// end up on top where images overlap.
        /// </summary>
        private void DrawStones(Graphics g)
        {
            if(myIsWhite)
            {
                foreach (Stone s in blackStones)
                {
                    if (s != draggedStone || !isDragging)
                        if (!s.sheIsALady)
                            g.DrawImageUnscaled(bStone, s.realX, s.realY);
                        else
                            g.DrawImageUnscaled(bDamka, s.realX, s.realY);
                }
                foreach (Stone s in whiteStones)
                {
                    if (s != draggedStone || !isDragging)
                        if (!s.sheIsALady)
                            g.DrawImageUnscaled(wStone, s.realX, s.realY);
                        else
                            g.DrawImageUnscaled(wDamka, s.realX, s.realY);
                }
            }
            else
            {
                foreach (Stone s in whiteStones)
                {
                    if (s != draggedStone || !isDragging)
                        if (!s.sheIsALady)
                            g.DrawImageUnscaled(wStone, s.realX, s.realY);
                        else
                            g.DrawImageUnscaled(wDamka, s.realX, s.realY);
                }
                foreach (Stone s in blackStones)
                {
                    if (s != draggedStone || !isDragging)
                        if (!s.sheIsALady)
                            g.DrawImageUnscaled(bStone, s.realX, s.realY);
                        else
                            g.DrawImageUnscaled(bDamka, s.realX, s.realY);
                }
            }
        }

        #endregion



        private void DrawBackground(Graphics graphics)
        {
            graphics.DrawImageUnscaled(board, 0, 0);//rysuje szachownicę
        }
        #endregion


        #region Coordinator Methods
        /// <summary>
        /// Places twelve stones per side in three rows. For i = 1, 3, 5, 7, white gets (i, 0), (i −
        /// 1, 1) and (i, 2), and black gets (i − 1, 7), (i, 6) and (i − 1, 5). For example, i = 1
        /// gives white (1, 0), (0, 1), (1, 2) and black (0, 7), (1, 6), (0, 5).
        /// </summary>
        private void SetUpStones()
        {
            for (int i = 1; i < 8; i += 2)
            {
                whiteStones.Add(new Stone(i, 0, true, false, offsetX, offsetY));
                whiteStones.Add(new Stone(i - 1, 1, true, false, offsetX, offsetY));
                whiteStones.Add(new Stone(i, 2, true, false, offsetX, offsetY));
                blackStones.Add(new Stone(i - 1, 7, false, false, offsetX, offsetY));
                blackStones.Add(new Stone(i, 6, false, false, offsetX, offsetY));
                blackStones.Add(new Stone(i - 1, 5, false, false, offsetX, offsetY));
            }
            // Each row gets four rectangles 100 pixels apart, with rows 50 pixels apart from y 31.
            // Even rows start at x 80 and odd rows at x 31, so (x − 30) / 50 gives odd columns on
            // even rows and even columns on odd rows, the same squares the stones use. For i = 2
            // on row 0, x is 280 and the column is (280 − 30) / 50 = 5.
            for (int i = 0; i < 4; i++)
            {
                bCoordTab.Add(new Rectangle(80 + 49 * i + 51 * i, offsetY, 49, 49));
                bCoordTab.Add(new Rectangle(offsetY + 49 * i + 51 * i, 81, 49, 49));
                bCoordTab.Add(new Rectangle(80 + 49 * i + 51 * i, 131, 49, 49));
                bCoordTab.Add(new Rectangle(offsetY + 49 * i + 51 * i, 181, 49, 49));
                bCoordTab.Add(new Rectangle(80 + 49 * i + 51 * i, 231, 49, 49));
                bCoordTab.Add(new Rectangle(offsetY + 49 * i + 51 * i, 281, 49, 49));
                bCoordTab.Add(new Rectangle(80 + 49 * i + 51 * i, 331, 49, 49));
                bCoordTab.Add(new Rectangle(offsetY + 49 * i + 51 * i, 381, 49, 49));
            }
        }

        /// <summary>
        /// Returns the first stone of the local colour on the square under the pixel point. It
        /// returns null when the point is off the board or the square holds no local stone, so the
        /// opponent's stones can never be picked up.
        /// </summary>
        private Stone GetClickedStone(int x, int y)
        {
            // 430 is offsetX plus 8 squares of 50 px. The column is (x − 30) / 50, so x 135 gives
            // 2.
            if (x < offsetX || x > 430)
                return null;
            if (y < offsetY || y > 430)
                return null;

            if (!myIsWhite)
            {
                foreach (Stone s in blackStones)
                {
                    if (s != null)
                        if (s.boardX == (x - offsetX) / 50 && s.boardY == (y - offsetY) / 50)
                            return s; 
                }
            }
            else
            {
                foreach (Stone s in whiteStones)
                {
                    if (s != null)
                        if (s.boardX == (x - offsetX) / 50 && s.boardY == (y - offsetY) / 50)
                            return s; 
                }
            }
            return null;
        }
        #endregion

        #region MouseEventHandlers
        /// <summary>
        /// A drag has no separate start event. The first move with the left button down on the
        /// local player's turn picks the stone and saves its position; each later move updates the
        /// cursor, the target square and the course, then repaints.
        /// </summary>
        private void WarcabyControl_MouseMove(object sender, MouseEventArgs e)
        {

            if (e.Button == MouseButtons.Left && myTurn)
            {
                if (!isDragging)
                {
                    // Chosen only when a drag starts, so moving over other stones during the drag
                    // does not change which stone is carried.
                    draggedStone = GetClickedStone(e.X, e.Y);
                    if (draggedStone != null)
                    {
                        draggedStone.backRealX = draggedStone.realX;
                        draggedStone.backRealY = draggedStone.realY;
                    }
                }
                // Set even when no stone was found, so an empty drag still shows the red square
                // outline until release.
                isDragging = true;
                currMouseX = e.X;
                currMouseY = e.Y;
                GetDraggingRect(e.X, e.Y);//uaktualnia się za każdym razem kiedy tworzony jest nowy prostokąt
                Refresh();//a więc kiedy myszka przepływa z jednego prostokąta do drugiego i wtedy odrysowywane są kamienie
            }
            else
            {
                // A move without the left button, or off turn, only clears the flag. Putting a
                // stone back at its saved position is left to MouseUp.
                isDragging = false;
            }
        }

        /// <summary>
        /// Finds the hit rectangle holding the point. A point in a gap between rectangles changes
        /// nothing, and a square already in the course is not added again, so going back over a
        /// square keeps its first position in the course.
        /// </summary>
        private void GetDraggingRect(int x, int y)
        {
            foreach (Rectangle r in bCoordTab)
            {
                if (r.Contains(x, y))
                {
                    draggingRect = new Rectangle(r.X, r.Y, r.Width, r.Height);
                    if (!currentDragCourse.Contains(draggingRect))
                        currentDragCourse.Add(draggingRect);
                }
            }
        }


        /// <summary>
        /// method is called when mouse button leaves its hold, after last mouse move operation, what causes KLIK!
        /// </summary>
        private void WarcabyControl_MouseUp(object sender, MouseEventArgs e)
        {
            // Cleared first so that the repaint at the end draws every stone in its place and none
            // under the cursor.
            isDragging = false;

            if (draggedStone!=null)
                 if (myTurn)
            {
                // The drop counts only when the release point, shifted by 5 pixels, lies in the
                // last square entered; otherwise the stone goes back. The same shifted point goes
                // to CheckIfCorrect, which derives the target from it. For example, a release at
                // (130, 128) becomes (135, 133), giving column (135 − 30) / 50 = 2 and row (133 −
                // 31) / 50 = 2.
                if (draggingRect.Contains(e.X+5,e.Y+5))
                {
                // The target square comes from the rectangle's corner; for example, corner (231,
                // 131) gives (231 − 30) / 50 = 4 and (131 − 31) / 50 = 2.
                int movedToX = (draggingRect.X - offsetX) / 50;
                int movedToY = (draggingRect.Y - offsetY) / 50;
                // Dropping the stone back on its own square is not a move: the stone is restored
                // and the turn stays.
                if (draggedStone.boardX != movedToX || draggedStone.boardY != movedToY)
                {
                    //sprawdzanie czy ruch do zrobienia jest dozwolony
                    if (CheckIfCorrect(e.X+5, e.Y+5))
                    {
                        // The stone is snapped to the target square's corner before
                        // RecalculateBoardPosition is called and before the capture searches below
                        // read the stones' board positions.
                        draggedStone.realX = draggingRect.X;
                        draggedStone.realY = draggingRect.Y;
                        draggedStone.RecalculateBoardPosition();
                        // Stones flagged gone by CheckIfCorrect leave both lists here, before the
                        // capture searches below, so the pieces just captured are neither drawn
                        // nor counted as targets.
                        whiteStones.RemoveAll(RemoveGone);//usuwanie kamieni z listy stawianych
                        blackStones.RemoveAll(RemoveGone);

                        
                        // Order matters here. CheckIfCorrect cleared node, IfMustHit refills it,
                        // CountLongestAndSet flattens it into manPaths, and FindAndSet marks the
                        // opponent's forced stones and empties it.
                        IfMustHit();
                        CountLongestAndSet(node, manPaths, false);
                        FindAndSet(manPaths, false);

                        // The same three steps for the opponent's kings, using dnode and kingPaths,
                        // whose entries carry the "{n}" count.
                        IfDamkaMustHit();
                        CountLongestAndSet(dnode, kingPaths, true);
                        FindAndSet(kingPaths, true);

                        draggedStone = null;
                        // Promotion is checked for every stone of both colours after each accepted
                        // move: a white man on row 7 or a black man on row 0 becomes a king.
                        foreach (Stone s in whiteStones)
                        {
                            if (s.boardY == 7 && !s.sheIsALady)
                            {
                                s.sheIsALady = true;
                            }
                        }
                        foreach (Stone s in blackStones)
                        {
                            if (s.boardY == 0 && !s.sheIsALady)
                            {
                                s.sheIsALady = true;
                            }
                        }

                        // Flipped before GoodMoveEvent is raised, so a handler already sees that
                        // the local player can no longer drag.
                        myTurn = !myTurn;
                        if (GoodMoveEvent != null)
                            GoodMoveEvent(whiteStones, blackStones);
                    }
                    else
                    {
                        //trzeba sprawdzić czy nie należy przywrócić kamienia na miejsce
                        draggedStone.realX = draggedStone.backRealX;
                        draggedStone.realY = draggedStone.backRealY;
                    }
                }
                else
                {
                    // Reached when the stone is released on its starting square.
                    draggedStone.realX = draggedStone.backRealX;
                    draggedStone.realY = draggedStone.backRealY;
                }
                }
                else
                {
                    // Reached when the shifted release point is outside the last square entered,
                    // for example in a gap or off the board.
                    draggedStone.realX = draggedStone.backRealX;
                    draggedStone.realY = draggedStone.backRealY;
                }
            }
            // Emptied after every release, accepted or not, so the next drag's course starts
            // fresh.
            currentDragCourse.Clear();
            Refresh();//kamień zostaje narysowany w miejscu, gdzie go zostawiono        
        }

        /// <summary>
        /// Keeps only the longest paths of l and marks the stones where they begin. A man path's
        /// length is its string length; a king path's length is the number inside its closing
        /// braces, so "1,6:2,5:3,4{2}" gives 2. Each path equal to the maximum is split into
        /// squares, and the stone at its first square, in the list of the colour the local player
        /// does not control, gets isForced, the path's points appended to forcedPath, and
        /// pathLength. Empty input marks nothing.
        /// </summary>
        private void FindAndSet(List<string> l,bool damka)//jeżeli więcej niż 1 droga jest równie długa to muszę się odwołać do listy list z najdłuższymi drogami
        {
            //uwaga damki!

            int[] tab= new int[l.Count];
            for (int i = 0; i < l.Count; i++)
            {
                if (!damka)
                {
                    // Each man capture adds the same text, a backslash plus "x,y:x,y:x,y", which
                    // is 12 characters with single-digit coordinates. A one-capture path is
                    // therefore 12 characters long and a two-capture path 24, so string length
                    // orders paths by number of captures.
                    tab[i] = l[i].Length;
                }
                else
                {
                    // The substring starts after the last '{' and stops before the closing '}', so
                    // a path ending in "{12}" gives 12.
                    tab[i] = Convert.ToInt32(l[i].Substring(l[i].LastIndexOf('{') + 1, l[i].Length - l[i].LastIndexOf('{') - 2));
                }

            }
            List<int> list = new List<int>();
            foreach (int a in tab)
            {
                list.Add(a);
            }
            // Sorting ascending and then reversing puts the maximum at list[0]. When l is empty
            // the loops below do not run, so list[0] is never read.
            list.Sort();
            list.Reverse();

            int licznik = 0;

            for (int i = 1; i < list.Count; i++)
            {
                if (list[i] == list[0])
                    licznik++;
            }
            
            // Every path whose length equals the maximum is kept, so equally long chains each mark
            // their starting stone.
            List<string> korekta = new List<string>();
            for (int i = 0; i < l.Count; i++)
            {
                if (damka)
                {
                    if (Convert.ToInt32(l[i].Substring(l[i].LastIndexOf('{') + 1, l[i].Length - l[i].LastIndexOf('{') - 2)) == list[0])
                        korekta.Add(l[i]);
                }
                else if (l[i].Length == list[0])
                    korekta.Add(l[i]);
            }

            List<List<string>> finalna = new List<List<string>>();
            for (int i = 0; i < korekta.Count; i++)
            {
                List<string> elem = new List<string>();
                // The path text comes from TreeNode.FullPath, so captures are separated by
                // backslashes. The root's text is empty, so the first piece of the split is empty
                // and is skipped below.
                string[] jumps = korekta[i].Split('\\');

                foreach (string el in jumps)
                {
                    if(el!="")
                    {
                        // Each capture text is a colon-separated list of "x,y" squares. A man's
                        // capture has exactly three: start, jumped and landing. A king's lists the
                        // squares it passes and ends with the captured square.
                        string[] squares = el.Split(':');
                        foreach (string el2 in squares)
                        {
                            // A square "x,y" is three characters, so indexes 0 and 2 are its two
                            // single digits; for example, "3,4" becomes "34".
                            elem.Add(el2[0] + "" + el2[2]);
                        }
                    }
                }

                finalna.Add(elem);
            }
            
                for (int i = 0; i < finalna.Count; i++)
                {
                    if (finalna[i].Count != 0)
                    {
                        if (myIsWhite)
                        {
                            foreach (Stone s in blackStones)
                            {
                                // The path's first square is its starting square, and the opponent
                                // stone standing there is the one forced. Converting a
                                // one-character string gives that digit's value.
                                if (s.boardX == Convert.ToInt32(finalna[i][0][0].ToString()))
                                {
                                    if (s.boardY == Convert.ToInt32(finalna[i][0][1].ToString()))
                                    {
                                        s.isForced = true;

                                        // Consecutive man captures share a square, because the
                                        // landing of one is the start of the next, so duplicates
                                        // are dropped. For example, "\2,5:3,4:4,3\4,3:5,2:6,1"
                                        // gives (2,5), (3,4), (4,3), (5,2), (6,1).
                                        List<Point> path = new List<Point>();
                                        foreach (string square in finalna[i])
                                        {
                                            if (!path.Contains(new Point(Convert.ToInt32(square[0].ToString()), Convert.ToInt32(square[1].ToString()))))
                                                path.Add(new Point(Convert.ToInt32(square[0].ToString()), Convert.ToInt32(square[1].ToString())));
                                        }
                                        // A stone that starts several equally long paths gets one
                                        // entry in forcedPath for each.
                                        s.forcedPath.Add(path);

                                        // pathLength takes jumpCount as CountLongestAndSet left it.
                                        // CheckIfCorrect compares these values between stones of
                                        // the side to move.
                                        s.pathLength = jumpCount;
                                    }
                                }
                            }
                        }
                        // Uses a second if rather than else; since myIsWhite does not change in
                        // between, only one of the two blocks runs.
                        if (!myIsWhite)
                        {
                            foreach (Stone s in whiteStones)
                            {
                                if (s.boardX == Convert.ToInt32(finalna[i][0][0].ToString()))
                                {
                                    if (s.boardY == Convert.ToInt32(finalna[i][0][1].ToString()))
                                    {
                                        s.isForced = true;

                                        List<Point> path = new List<Point>();
                                        foreach (string square in finalna[i])
                                        {
                                            if (!path.Contains(new Point(Convert.ToInt32(square[0].ToString()), Convert.ToInt32(square[1].ToString()))))
                                                path.Add(new Point(Convert.ToInt32(square[0].ToString()), Convert.ToInt32(square[1].ToString())));
                                        }
                                        s.forcedPath.Add(path);

                                        s.pathLength = jumpCount;
                                    }
                                }
                            }
                        }
                    }
                }

                //uaktualnianie
                l.Clear();
                // l (manPaths or kingPaths) and jumpCount are shared fields; both must start empty for
                // the search after the next move.
                jumpCount = 0;
                
        }

        /// <summary>
        /// Depth-first walk that adds one entry to l per leaf: the leaf's FullPath, plus the
        /// current jumpCount in braces for kings. The root is never added, so a tree with no
        /// children leaves l empty.
        /// </summary>
        private void CountLongestAndSet(TreeNode node, List<string> l,bool damka)
        {
            // Every child visited adds one to the shared jumpCount before descending, and a leaf records
            // its path and resets jumpCount. The body always returns, so the loop runs at most once.
            while (node.Nodes.Count != 0)
            {
                // Trace: for root → A → B, jumpCount is 1 at A and 2 at B, so B is recorded with
                // "{2}" and the count returns to 0. A second child C of A, visited after B, is
                // counted from that 0 and recorded with "{1}".
                for (int i = 0; i < node.Nodes.Count; i++)
                {
                	jumpCount++;
                	CountLongestAndSet(node.Nodes[i], l, damka);
                }
                return;
            }
            // Level 0 is the root itself, whose text is empty.
            if (node.Level != 0)
            {
                if (!damka)
                {
                    l.Add(node.FullPath);
                }
                else
                {
                    l.Add(node.FullPath +"{"+jumpCount.ToString()+"}");
                }
                jumpCount = 0;
            }
        }



        /// <summary>
        /// czy dobry ruch do wykonania
        /// </summary>
        private bool CheckIfCorrect(int ex, int ey)
        {
            // Returns whether dropping draggedStone at the shifted release point (ex, ey) is
            // allowed, and for an accepted capture flags the jumped opponent stones as gone. The
            // rules are tried in order: a longer or other forced capture elsewhere rejects the
            // move; a forced stone's course must match one of its forced paths; the target must be
            // empty; a man moving more than one square must jump along a forced path; a king must
            // move in a straight line unless forced; and men may not move backwards. Forced flags
            // on both sides are cleared whenever the move is accepted.
            int counter=0;
            // Cleared on every call, accepted or not; IfMustHit refills it only after an accepted
            // move.
            node.Nodes.Clear();

            // longestPath starts from the dragged stone's own pathLength, or 0 if it is not
            // forced. Any forced local stone with a larger pathLength rejects the drop, so a
            // longer capture elsewhere must be taken first. For example, a dragged stone with
            // pathLength 2 and another forced stone with 3 gives false.
            bool forcedBefore = false;
            int longestPath=0;
            if (draggedStone.isForced)
                longestPath = draggedStone.pathLength;

            #region foreach
            if (myIsWhite)
            {
                foreach (Stone s in whiteStones)
                {
                    if (s.isForced && !s.Equals(draggedStone))
                    {
                        forcedBefore = true;
                        
                    }
                    if (s.isForced && s.pathLength > longestPath)
                        return false;
                }
            }
            else
            {
                foreach (Stone s in blackStones)
                {
                    if (s.isForced && !s.Equals(draggedStone))
                    {
                        forcedBefore = true;

                    }
                    if (s.isForced && s.pathLength > longestPath)
                        return false;
                }
            } 
            #endregion

            // Capturing is compulsory: when another local stone is forced and this one is not, the
            // drop is refused.
            if (forcedBefore && !draggedStone.isForced)
            {
                return false;
            }
            if (draggedStone.isForced)
            {
                // The course is turned into board points, the same form as the forced paths, so
                // the two can be compared index by index.
                List<Point> temporaryP = new List<Point>();
                foreach (Rectangle r in currentDragCourse)
                {
                    temporaryP.Add(new Point((r.X - offsetX) / 50, (r.Y - offsetY) / 50));
                }

                //jeżeli nie damki, to spr czy to kwadrat na końcu ruchu się zgadza
                if (!draggedStone.sheIsALady)
                {
                    //najpierw końcówka sciezki musi byc taka sama
                    int nowy_x = (ex - offsetX) / 50;
                    int nowy_y = (ey - offsetY) / 50;
                    // A forced man must be released on the last square its course entered, and the
                    // course must equal one of its forced paths point for point, so the drag has
                    // to trace the capture over each jumped piece.
                    if (nowy_x != temporaryP[temporaryP.Count - 1].X)
                        return false;
                    if (nowy_y != temporaryP[temporaryP.Count - 1].Y)
                        return false;
                    bool isok = false;
                    foreach (List<Point> l in draggedStone.forcedPath)
                    {
                        if (l.Count == temporaryP.Count)
                        {
                            // unmatched counts down once for each index where both points agree,
                            // and reaches 0 only when all of them match.
                            int unmatched = l.Count;
                            for (int i = 0; i < l.Count; i++)
                            {
                                if (temporaryP[i].X == l[i].X)
                                    if (temporaryP[i].Y == l[i].Y)
                                    {
                                        unmatched--;
                                    }

                            }
                            if (unmatched == 0)
                            {
                                isok = true;
                            }
                        }
                    }
                    if (!isok)
                    {
                        return false;
                    }
                }
                else//jesli damka
                {
                    bool ok = false;
                    foreach (List<Point> l in draggedStone.forcedPath)
                    {
                        // counter grows by one for each forced path that is not the start of the
                        // course. Its final value indexes forcedPath in the king checks below.
                        int same = 0;
                        // same counts the leading points the course shares with this forced path.
                        // The path is accepted when the course holds all of it and goes on
                        // further; a course no longer than the path is not accepted here. For
                        // example, a 3-point path and a 5-point course starting with those 3
                        // points give same 3 and ok.
                        while (same < l.Count && same < temporaryP.Count && temporaryP[same].X == l[same].X && temporaryP[same].Y == l[same].Y)
                            same++;
                        if (l.Count >= temporaryP.Count || same < l.Count)
                            counter++;
                        else
                        {
                            ok = true;
                            break;
                        }
                    }
                    if (!ok)
                        return false;
                }
            }

            #region ifColideCheckers
            // Rejects the drop when any stone other than the dragged one, and not already flagged
            // gone, stands in the target square. The 5-pixel shift puts the test point inside the
            // square from the stone's top-left corner.
            for (int i = 0; i < whiteStones.Count; i++)
            {
                if (!whiteStones[i].gone && draggingRect.Contains(whiteStones[i].realX + 5, whiteStones[i].realY + 5) && !whiteStones[i].Equals(draggedStone))
                {
                    return false;
                }
            }
            for (int i = 0; i < blackStones.Count; i++)
            {
                if (!blackStones[i].gone && draggingRect.Contains(blackStones[i].realX + 5, blackStones[i].realY + 5) && !blackStones[i].Equals(draggedStone))
                {
                    return false;
                }
            } 
            #endregion

            // Same mapping as for the target square above: the shifted release point divided into
            // 50-pixel columns and rows.
            int newBoardX = (ex - offsetX) / 50;
            int newBoardY = (ey - offsetY) / 50;

            //if damka != true
            if (!draggedStone.sheIsALady)
            {
                // A man may move more than one square only by capturing: its course must step
                // column by column, as DragCourseIsConsistent checks, and have the same number of
                // squares as one of its forced paths.
                if (Math.Abs(newBoardX - draggedStone.boardX) > 1 || Math.Abs(newBoardY - draggedStone.boardY) > 1)//jeżeli uzytkownik "podrzucił" kamien i wylądował o krok dalej
                {
                    if (!DragCourseIsConsistent())//czy  nie przeskoczył pola, na którym nie ma kamienia?
                        return false;


                    List<Point> temporaryPoints = new List<Point>();
                    foreach (Rectangle r in currentDragCourse)
                    {
                        temporaryPoints.Add(new Point((r.X - offsetX) / 50, (r.Y - offsetY) / 50));
                    }
                    bool isok = false;
                    // Only lengths are compared here, because for a forced man the point-by-point
                    // check above has already run. A man with an empty forcedPath finds no match,
                    // so a long move by it is refused.
                    foreach (List<Point> l in draggedStone.forcedPath)
                    {
                        if (temporaryPoints.Count == l.Count)
                        {
                            isok = true;
                        }
                    }
                    if (!isok)
                    {
                        return false;
                    }
                    
                    // Every opponent stone on any square of the course is flagged gone, and
                    // RemoveGone in MouseUp takes them out of the lists once the move is accepted.
                    for (int i = 0; i < temporaryPoints.Count; i++)
                    {
                        if (myIsWhite)
                        {
                            for (int j = 0; j < blackStones.Count; j++) //dzięki temu wiem, że przeskoczył przez pionek
                            {
                                if (blackStones[j].boardX == temporaryPoints[i].X)
                                    if (blackStones[j].boardY == temporaryPoints[i].Y)
                                    {
                                        blackStones[j].gone = true;
                                    }
                            }
                        }
                        else
                        {
                            for (int j = 0; j < whiteStones.Count; j++)
                            {
                                if (whiteStones[j].boardX == temporaryPoints[i].X)
                                    if (whiteStones[j].boardY == temporaryPoints[i].Y)
                                    {
                                        whiteStones[j].gone = true;
                                    }
                            }
                        }
                    }
                    //najpierw muszę oznaczyć kamienie jako "usunięte" dla obliczeń ostatniego if'a
                    if (isok)
                    {
                        // Accepted man captures clear all forced flags and paths of both colours
                        // and return at once, so the backward-move test at the end does not apply
                        // to them.
                        foreach (Stone s in whiteStones)
                        {
                            if (s.isForced)
                            {
                                s.isForced = false;
                                s.forcedPath.Clear();
                            }
                        }
                        foreach (Stone s in blackStones)
                        {
                            if (s.isForced)
                            {
                                s.isForced = false;
                                s.forcedPath.Clear();
                            }
                        }
                        return true;
                    }
                }
            }
            // if damka == true
            else//jeżeli wybrana figura to damka, to rozpatrujemy to w inny dla niej charakterystyczny sposób
            {
                // Kings also check the course with DragCourseIsConsistent, then count the changes
                // of direction along it.
                if (Math.Abs(newBoardX - draggedStone.boardX) > 1 || Math.Abs(newBoardY - draggedStone.boardY) > 1)//jeżeli uzytkownik "podrzucił" kamien i wylądował o krok dalej
                {
                    if (!DragCourseIsConsistent())//czy  nie przeskoczył pola, na którym nie ma kamienia?
                        return false;


                    List<Point> temporaryPoints = new List<Point>();
                    foreach (Rectangle r in currentDragCourse)
                    {
                        temporaryPoints.Add(new Point((r.X - offsetX) / 50, (r.Y - offsetY) / 50));
                    }

                    // N counts direction changes, and courseTurns keeps the square before each
                    // change. The first step sets the starting direction and is never counted as a
                    // change. For example, (2,5), (3,4), (4,3), (5,4) steps (+1,−1), (+1,−1),
                    // (+1,+1), so N is 1 and the turn is at (4,3).
                    int difX = temporaryPoints[1].X - temporaryPoints[0].X;
                    int difY = temporaryPoints[1].Y - temporaryPoints[0].Y;
                    int N = 0;
                    List<Point> courseTurns = new List<Point>();
                    for (int i = 1; i < temporaryPoints.Count; i++)
                    {
                        int difXn = temporaryPoints[i].X - temporaryPoints[i - 1].X;
                        int difYn = temporaryPoints[i].Y - temporaryPoints[i - 1].Y;
                        if (difX != difXn || difY != difYn)
                        {
                            N++;
                            courseTurns.Add(new Point(temporaryPoints[i - 1].X, temporaryPoints[i - 1].Y));
                        }
                        difX = difXn;
                        difY = difYn;
                    }

                    // For a forced king, the turns of the matched path forcedPath[counter] are
                    // counted the same way, and the number of turns must agree with the course's.
                    if (draggedStone.isForced)
                    {
                        difX = draggedStone.forcedPath[counter][1].X - draggedStone.forcedPath[counter][0].X;
                        difY = draggedStone.forcedPath[counter][1].Y - draggedStone.forcedPath[counter][0].Y;
                        int M = 0;
                        List<Point> pathTurns = new List<Point>();
                        for (int i = 1; i < draggedStone.forcedPath[counter].Count; i++)
                        {
                            int difXn = draggedStone.forcedPath[counter][i].X - draggedStone.forcedPath[counter][i - 1].X;
                            int difYn = draggedStone.forcedPath[counter][i].Y - draggedStone.forcedPath[counter][i - 1].Y;
                            if (difX != difXn || difY != difYn)
                            {
                                M++;
                                pathTurns.Add(new Point(draggedStone.forcedPath[counter][i - 1].X, draggedStone.forcedPath[counter][i - 1].Y));
                            }
                            difX = difXn;
                            difY = difYn;
                        }
                        if (courseTurns.Count != pathTurns.Count)
                        {
                            return false;
                        }
                        //sprawdzam czy nie chce wejsc dalej ani nic z boku
                        for (int i = draggedStone.forcedPath[counter].Count; i < temporaryPoints.Count; i++)
                        {
                            // Course squares past the end of the matched path are where the king
                            // slides after its last capture; any stone on one of them rejects the
                            // drop.
                            if (whiteStones.Exists(IdEquals(temporaryPoints[i].X, temporaryPoints[i].Y)))
                                return false;
                            if (blackStones.Exists(IdEquals(temporaryPoints[i].X, temporaryPoints[i].Y)))
                                return false;
                        }
                    }
                    
                    // Without a forced capture, a king must move in one straight line over empty
                    // squares only; the course's first square is skipped.
                    if (!draggedStone.isForced && N != 0)
                    {
                        return false;
                    }

                    if (!draggedStone.isForced)
                    {
                        for (int i = 1; i < temporaryPoints.Count; i++)
                        {
                            foreach (Stone s in whiteStones)
                            {
                                if (temporaryPoints[i].X == s.boardX)
                                    if (temporaryPoints[i].Y == s.boardY)
                                        return false;
                            }
                            foreach (Stone s in blackStones)
                            {
                                if (temporaryPoints[i].X == s.boardX)
                                    if (temporaryPoints[i].Y == s.boardY)
                                        return false;
                            }

                        }
                    }



                    // Flags every opponent stone on the course as gone. For a king that was not
                    // forced, the check above already required all course squares after the first
                    // to be empty, so nothing is flagged beyond the first square.
                    for (int i = 0; i < temporaryPoints.Count; i++)
                    {
                        if (myIsWhite)
                        {
                            for (int j = 0; j < blackStones.Count; j++) //dzięki temu wiem, że przeskoczył przez pionek
                            {
                                if (blackStones[j].boardX == temporaryPoints[i].X)
                                    if (blackStones[j].boardY == temporaryPoints[i].Y)
                                    {
                                        blackStones[j].gone = true;
                                    }
                            }
                        }
                        else
                        {
                            for (int j = 0; j < whiteStones.Count; j++)
                            {
                                if (whiteStones[j].boardX == temporaryPoints[i].X)
                                    if (whiteStones[j].boardY == temporaryPoints[i].Y)
                                    {
                                        whiteStones[j].gone = true;
                                    }
                            }
                        }
                    }

                }
            }


            //najpierw muszę  oznaczyć kamienie jako "usunięte" dla obliczeń ostatniego if'a
            foreach (Stone s in whiteStones)
            {
                // Every move reaching this point, capture or not, clears the forced flags and
                // paths on both colours, including a drop that the direction test below then
                // refuses.
                if (s.isForced)
                {
                    s.isForced = false;
                    s.forcedPath.Clear();
                }
            }
            foreach (Stone s in blackStones)
            {
                if (s.isForced)
                {
                    s.isForced = false;
                    s.forcedPath.Clear();
                }
            }

            // The loops above cleared isForced on every local stone, draggedStone included, so
            // this test passes for every stone that reaches it.
            if (!draggedStone.isForced)
            {
                if (!draggedStone.sheIsALady)//nie damki!
                {
                    // Men may not move backwards: a white man's row may not decrease and a black
                    // man's may not increase. For example, a white man on row 2 dropped on row 1
                    // is refused.
                    if (myIsWhite)
                    {
                        //dzięki temu biale nie poruszają się w przeciwnym do celu kierunku
                        if (draggedStone.boardY > newBoardY)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        //dzięki temu czarne nie poruszają się w przeciwnym do celu kierunku
                        if (draggedStone.boardY < newBoardY)
                        {
                            return false;
                        }
                    } 
                }
            }

            return true;
        }
        #endregion
        /// <summary>
        /// Raises GameOverEvent when the local colour has no stones, or when none of its stones has
        /// an open square on either forward diagonal. For each stone it looks two squares along
        /// each diagonal and codes each on-board square as 2 for a black stone, 1 for a white one
        /// and 0 for empty; off-board squares add nothing. The first stone found with an open
        /// forward diagonal ends the method without an event.
        /// </summary>
        public void CheckGameEnd()
        {
            if (myIsWhite)
            {
                //jezeli nie ma na boardzie zadnej moich figur(free) to koniec
                if (whiteStones.Count == 0)
                {
                    if (GameOverEvent != null)
                        GameOverEvent(this, EventArgs.Empty);
                }
                else
                {
                    // For white, a direction counts as closed when its entries are two black
                    // stones, one black stone with the board edge behind it, or none at all. Only
                    // closed[1] and closed[2], the directions with increasing rows, are tested.
                    // For example, a white stone at (0, 1) has (−1, 2) and (−2, 3) off the board,
                    // so closed[2] is true, but a white stone on (1, 2) makes t2 start with 1 and
                    // the method returns.
                    foreach (Stone w in whiteStones)
                    {
                        //gdy wszystkie figury otoczone
                        List<int> t1 = new List<int>();
                        List<int> t2 = new List<int>();
                        List<int> t3 = new List<int>();
                        List<int> t4 = new List<int>();

                        #region set0

                        if (blackStones.Exists(IdEquals(w.boardX + 1, w.boardY - 1)))
                        {
                            t1.Add(2);
                        }
                        else if (whiteStones.Exists(IdEquals(w.boardX + 1, w.boardY - 1)))
                        {
                            t1.Add(1);
                        }
                        else if (w.boardX + 1 <= 7 && w.boardY - 1 >= 0)
                        {
                            t1.Add(0);
                        }

                        if (blackStones.Exists(IdEquals(w.boardX + 2, w.boardY - 2)))
                        {
                            t1.Add(2);
                        }
                        else if (whiteStones.Exists(IdEquals(w.boardX + 2, w.boardY - 2)))
                        {
                            t1.Add(1);
                        }
                        else if (w.boardX + 2 <= 7 && w.boardY - 2 >= 0)
                        {
                            t1.Add(0);
                        }

                        #endregion
                        #region set1
                        if (blackStones.Exists(IdEquals(w.boardX + 1, w.boardY + 1)))
                        {
                            t2.Add(2);
                        }
                        else if (whiteStones.Exists(IdEquals(w.boardX + 1, w.boardY + 1)))
                        {
                            t2.Add(1);
                        }
                        else if (w.boardX + 1 <= 7 && w.boardY + 1 <= 7)
                        {
                            t2.Add(0);
                        }

                        if (blackStones.Exists(IdEquals(w.boardX + 2, w.boardY + 2)))
                        {
                            t2.Add(2);
                        }
                        else if (whiteStones.Exists(IdEquals(w.boardX + 2, w.boardY + 2)))
                        {
                            t2.Add(1);
                        }
                        else if (w.boardX + 2 <= 7 && w.boardY + 2 <= 7)
                        {
                            t2.Add(0);
                        }
                        #endregion
                        #region set2
                        if (blackStones.Exists(IdEquals(w.boardX - 1, w.boardY + 1)))
                        {
                            t3.Add(2);
                        }
                        else if (whiteStones.Exists(IdEquals(w.boardX - 1, w.boardY + 1)))
                        {
                            t3.Add(1);
                        }
                        else if (w.boardX - 1 >= 0 && w.boardY + 1 <= 7)
                        {
                            t3.Add(0);
                        }

                        if (blackStones.Exists(IdEquals(w.boardX - 2, w.boardY + 2)))
                        {
                            t3.Add(2);
                        }
                        else if (whiteStones.Exists(IdEquals(w.boardX - 2, w.boardY + 2)))
                        {
                            t3.Add(1);
                        }
                        else if (w.boardX - 2 >= 0 && w.boardY + 2 <= 7)
                        {
                            t3.Add(0);
                        }
                        #endregion
                        #region set3
                        if (blackStones.Exists(IdEquals(w.boardX - 1, w.boardY - 1)))
                        {
                            t4.Add(2);
                        }
                        else if (whiteStones.Exists(IdEquals(w.boardX - 1, w.boardY - 1)))
                        {
                            t4.Add(1);
                        }
                        else if (w.boardX - 1 >= 0 && w.boardY - 1 >= 0)
                        {
                            t4.Add(0);
                        }

                        if (blackStones.Exists(IdEquals(w.boardX - 2, w.boardY - 2)))
                        {
                            t4.Add(2);
                        }
                        else if (whiteStones.Exists(IdEquals(w.boardX - 2, w.boardY - 2)))
                        {
                            t4.Add(1);
                        }
                        else if (w.boardX - 2 >= 0 && w.boardY - 2 >= 0)
                        {
                            t4.Add(0);
                        } 
                        #endregion

                        // The four lists are in the direction order used by CheckLongestHit and
                        // DamkaRekurencja: (+1, −1), (+1, +1), (−1, +1), (−1, −1).
                        List<List<int>> final = new List<List<int>>();
                        final.Add(t1);
                        final.Add(t2);
                        final.Add(t3);
                        final.Add(t4);

                        bool[] closed = new bool[4];
                        for (int i = 0; i < 4; i++)
                        {
                            if (final[i].Count == 2 && final[i][0] == 2 && final[i][1] == 2)
                                closed[i] = true;
                            if (final[i].Count == 1 && final[i][0] == 2)
                                closed[i] = true;
                            if (final[i].Count == 0)
                                closed[i] = true;
                        }

                        //jak jakieś potworki to przerwij
                        if (!closed[1] || !closed[2])
                            return;



                    }
                    //uwaga tu bez else
                    if (GameOverEvent != null)
                        GameOverEvent(this, EventArgs.Empty);
                }
            }
            else //myisblack
            {
                if (blackStones.Count == 0)
                {
                    if (GameOverEvent != null)
                        GameOverEvent(this, EventArgs.Empty);
                }
                else
                {
                    // The same scan for a black local player, where 1 (a white stone) closes a
                    // direction and only closed[0] and closed[3], the directions with decreasing
                    // rows, are tested.
                    foreach (Stone w in blackStones)
                    {
                        //gdy wszystkie figury otoczone
                        List<int> t1 = new List<int>();
                        List<int> t2 = new List<int>();
                        List<int> t3 = new List<int>();
                        List<int> t4 = new List<int>();

                        #region set0

                        if (blackStones.Exists(IdEquals(w.boardX + 1, w.boardY - 1)))
                        {
                            t1.Add(2);
                        }
                        else if (whiteStones.Exists(IdEquals(w.boardX + 1, w.boardY - 1)))
                        {
                            t1.Add(1);
                        }
                        else if (w.boardX + 1 <= 7 && w.boardY - 1 >= 0)
                        {
                            t1.Add(0);
                        }

                        if (blackStones.Exists(IdEquals(w.boardX + 2, w.boardY - 2)))
                        {
                            t1.Add(2);
                        }
                        else if (whiteStones.Exists(IdEquals(w.boardX + 2, w.boardY - 2)))
                        {
                            t1.Add(1);
                        }
                        else if (w.boardX + 2 <= 7 && w.boardY - 2 >= 0)
                        {
                            t1.Add(0);
                        }

                        #endregion
                        #region set1
                        if (blackStones.Exists(IdEquals(w.boardX + 1, w.boardY + 1)))
                        {
                            t2.Add(2);
                        }
                        else if (whiteStones.Exists(IdEquals(w.boardX + 1, w.boardY + 1)))
                        {
                            t2.Add(1);
                        }
                        else if (w.boardX + 1 <= 7 && w.boardY + 1 <= 7)
                        {
                            t2.Add(0);
                        }

                        if (blackStones.Exists(IdEquals(w.boardX + 2, w.boardY + 2)))
                        {
                            t2.Add(2);
                        }
                        else if (whiteStones.Exists(IdEquals(w.boardX + 2, w.boardY + 2)))
                        {
                            t2.Add(1);
                        }
                        else if (w.boardX + 2 <= 7 && w.boardY + 2 <= 7)
                        {
                            t2.Add(0);
                        }
                        #endregion
                        #region set2
                        if (blackStones.Exists(IdEquals(w.boardX - 1, w.boardY + 1)))
                        {
                            t3.Add(2);
                        }
                        else if (whiteStones.Exists(IdEquals(w.boardX - 1, w.boardY + 1)))
                        {
                            t3.Add(1);
                        }
                        else if (w.boardX - 1 >= 0 && w.boardY + 1 <= 7)
                        {
                            t3.Add(0);
                        }

                        if (blackStones.Exists(IdEquals(w.boardX - 2, w.boardY + 2)))
                        {
                            t3.Add(2);
                        }
                        else if (whiteStones.Exists(IdEquals(w.boardX - 2, w.boardY + 2)))
                        {
                            t3.Add(1);
                        }
                        else if (w.boardX - 2 >= 0 && w.boardY + 2 <= 7)
                        {
                            t3.Add(0);
                        }
                        #endregion
                        #region set3
                        if (blackStones.Exists(IdEquals(w.boardX - 1, w.boardY - 1)))
                        {
                            t4.Add(2);
                        }
                        else if (whiteStones.Exists(IdEquals(w.boardX - 1, w.boardY - 1)))
                        {
                            t4.Add(1);
                        }
                        else if (w.boardX - 1 >= 0 && w.boardY - 1 >= 0)
                        {
                            t4.Add(0);
                        }

                        if (blackStones.Exists(IdEquals(w.boardX - 2, w.boardY - 2)))
                        {
                            t4.Add(2);
                        }
                        else if (whiteStones.Exists(IdEquals(w.boardX - 2, w.boardY - 2)))
                        {
                            t4.Add(1);
                        }
                        else if (w.boardX - 2 >= 0 && w.boardY - 2 >= 0)
                        {
                            t4.Add(0);
                        } 
                        #endregion

                        List<List<int>> final = new List<List<int>>();
                        final.Add(t1);
                        final.Add(t2);
                        final.Add(t3);
                        final.Add(t4);

                        bool[] closed = new bool[4];
                        for (int i = 0; i < 4; i++)
                        {
                            if (final[i].Count == 2 && final[i][0] == 1 && final[i][1] == 1)
                                closed[i] = true;
                            if (final[i].Count == 1 && final[i][0] == 1)
                                closed[i] = true;
                            if (final[i].Count == 0)
                                closed[i] = true;
                        }

                        //jak jakieś potworki to przerwij
                        if (!closed[0] || !closed[3])
                            return;
                    }
                    if (GameOverEvent != null)
                        GameOverEvent(this, EventArgs.Empty);
                }
            }

        }

        #region Special fields move methods

        /// <summary>
        /// Rebuilds dnode from scratch with the capture chains of every king of the colour the
        /// local player does not control. It makes one DamkaRekurencja call per direction from the
        /// king's square, each with fresh empty lists, then puts the root into dview so FullPath
        /// can be read later.
        /// </summary>
        private void IfDamkaMustHit()
        {
            if (myIsWhite)//musi być mniej, czyli dla czarnej dziedziny
            {
                dnode.Nodes.Clear();
                foreach (Stone s in blackStones)
                {
                    if (s.sheIsALady)
                    {
                        DamkaRekurencja(dnode, 0, s.boardX, s.boardY, new List<Point>(),new List<Point>());
                        DamkaRekurencja(dnode, 1, s.boardX, s.boardY, new List<Point>(), new List<Point>());
                        DamkaRekurencja(dnode, 2, s.boardX, s.boardY, new List<Point>(), new List<Point>());
                        DamkaRekurencja(dnode, 3, s.boardX, s.boardY, new List<Point>(), new List<Point>());
                    }
                }
            }
            else
            {
                dnode.Nodes.Clear();
                foreach (Stone s in whiteStones)
                {
                    if (s.sheIsALady)
                    {
                        DamkaRekurencja(dnode, 0, s.boardX, s.boardY, new List<Point>(), new List<Point>());
                        DamkaRekurencja(dnode, 1, s.boardX, s.boardY, new List<Point>(), new List<Point>());
                        DamkaRekurencja(dnode, 2, s.boardX, s.boardY, new List<Point>(), new List<Point>());
                        DamkaRekurencja(dnode, 3, s.boardX, s.boardY, new List<Point>(), new List<Point>());
                    }
                }
            }
            dview.Nodes.Clear();
            dview.Nodes.Add(dnode);
        }

        /// <summary>
        /// sx,xy dla ktorej damki tworzymy stream 
        /// direction 0=SkosGT, 1=SkosDT, 2=SkosGD, 3=SkosDD
        /// </summary>
        private void DamkaRekurencja(TreeNode node, int direction, int sx, int sy, List<Point> list, List<Point> crossedSquares)
        {
            //tworzymy 4 listy dla przekatnych
            List<int> first = new List<int>();
            List<int> second = new List<int>();
            List<int> third = new List<int>();
            List<int> fourth = new List<int>();


            // Each call fills only the list for its own direction with the squares of that
            // diagonal, from (sx, sy) itself to the board edge: 0 empty, 1 white stone, 2 black
            // stone. The directions step (+1, −1), (+1, +1), (−1, +1) and (−1, −1); the two
            // branches differ only in which coordinate drives the loop.
            if (direction == 0)
            {
                if (sx > sy)
                {
                    int m = sy;
                    for (int n = sx; n < 8; n++)
                    {
                        if (!blackStones.Exists(IdEquals(n, m)) && !whiteStones.Exists(IdEquals(n, m)))
                            first.Add(0);
                        else if (!blackStones.Exists(IdEquals(n, m)) && whiteStones.Exists(IdEquals(n, m)))
                            first.Add(1);
                        else if (blackStones.Exists(IdEquals(n, m)) && !whiteStones.Exists(IdEquals(n, m)))
                            first.Add(2);
                        if (m <= 0)
                            break;
                        else
                            m--;
                    }
                }
                else
                {
                    int m = sx;
                    for (int n = sy; n >= 0; n--)
                    {
                        if (!blackStones.Exists(IdEquals(m, n)) && !whiteStones.Exists(IdEquals(m, n)))
                            first.Add(0);
                        else if (!blackStones.Exists(IdEquals(m, n)) && whiteStones.Exists(IdEquals(m, n)))
                            first.Add(1);
                        else if (blackStones.Exists(IdEquals(m, n)) && !whiteStones.Exists(IdEquals(m, n)))
                            first.Add(2);
                        if (m >= 7)
                            break;
                        else
                            m++;
                    }
                }
            }
            if (direction == 1)
            {
                if (sx > sy)
                {
                    int m = sy;
                    for (int n = sx; n < 8; n++)
                    {
                        if (!blackStones.Exists(IdEquals(n, m)) && !whiteStones.Exists(IdEquals(n, m)))
                            second.Add(0);
                        else if (!blackStones.Exists(IdEquals(n, m)) && whiteStones.Exists(IdEquals(n, m)))
                            second.Add(1);
                        else if (blackStones.Exists(IdEquals(n, m)) && !whiteStones.Exists(IdEquals(n, m)))
                            second.Add(2);
                        if (m >= 7)
                            break;
                        else
                            m++;
                    }
                }
                else
                {
                    int m = sx;
                    for (int n = sy; n < 8; n++)
                    {
                        if (!blackStones.Exists(IdEquals(m, n)) && !whiteStones.Exists(IdEquals(m, n)))
                            second.Add(0);
                        else if (!blackStones.Exists(IdEquals(m, n)) && whiteStones.Exists(IdEquals(m, n)))
                            second.Add(1);
                        else if (blackStones.Exists(IdEquals(m, n)) && !whiteStones.Exists(IdEquals(m, n)))
                            second.Add(2);
                        if (m >= 7)
                            break;
                        else
                            m++;
                    }
                }
            }
            if (direction == 2)
            {
                if (sx > sy)
                {
                    int m = sy;
                    for (int n = sx; n >= 0; n--)
                    {
                        if (!blackStones.Exists(IdEquals(n, m)) && !whiteStones.Exists(IdEquals(n, m)))
                            third.Add(0);
                        else if (!blackStones.Exists(IdEquals(n, m)) && whiteStones.Exists(IdEquals(n, m)))
                            third.Add(1);
                        else if (blackStones.Exists(IdEquals(n, m)) && !whiteStones.Exists(IdEquals(n, m)))
                            third.Add(2);
                        if (m >= 7)
                            break;
                        else
                            m++;
                    }
                }
                else
                {
                    int m = sx;
                    for (int n = sy; n < 8; n++)
                    {
                        if (!blackStones.Exists(IdEquals(m, n)) && !whiteStones.Exists(IdEquals(m, n)))
                            third.Add(0);
                        else if (!blackStones.Exists(IdEquals(m, n)) && whiteStones.Exists(IdEquals(m, n)))
                            third.Add(1);
                        else if (blackStones.Exists(IdEquals(m, n)) && !whiteStones.Exists(IdEquals(m, n)))
                            third.Add(2);
                        if (m <= 0)
                            break;
                        else
                            m--;
                    }
                }
            }
            if (direction == 3)
            {
                if (sx > sy)
                {
                    int m = sy;
                    for (int n = sx; n >= 0; n--)
                    {
                        if (!blackStones.Exists(IdEquals(n,m)) && !whiteStones.Exists(IdEquals(n, m)))
                            fourth.Add(0);
                        else if (!blackStones.Exists(IdEquals(n, m)) && whiteStones.Exists(IdEquals(n, m)))
                            fourth.Add(1);
                        else if (blackStones.Exists(IdEquals(n, m)) && !whiteStones.Exists(IdEquals(n, m)))
                            fourth.Add(2);
                        if (m <= 0)
                            break;
                        else
                            m--;
                    }
                }
                else
                {
                    int m = sx;
                    for (int n = sy; n >= 0; n--)
                    {
                        if (!blackStones.Exists(IdEquals(m, n)) && !whiteStones.Exists(IdEquals(m, n)))
                            fourth.Add(0);
                        else if (!blackStones.Exists(IdEquals(m, n)) && whiteStones.Exists(IdEquals(m, n)))
                            fourth.Add(1);
                        else if (blackStones.Exists(IdEquals(m, n)) && !whiteStones.Exists(IdEquals(m, n)))
                            fourth.Add(2);
                        if (m <= 0)
                            break;
                        else
                            m--;
                    }
                }
            }


            // fin holds all four lists, but only fin[direction] was filled; the others stay empty.
            List<List<int>> fin = new List<List<int>>();
            fin.Add(first);
            fin.Add(second);
            fin.Add(third);
            fin.Add(fourth);


            bool nopossiblemove = true;
            int foundedObstacle = -1;
            // Index 0 is the king's own square, so the scan starts at 1. When the local player is
            // white, the searched kings are black: the first white stone (1) before any black one
            // (2) is the piece to capture, at distance foundedObstacle, and a black stone met
            // first blocks the direction. For example, [2, 0, 1, 0, 0] gives foundedObstacle 2.
            for (int n = 1; n < fin[direction].Count; n++)
            {
                if (myIsWhite)
                {
                    if (fin[direction][n] == 1)
                    {
                        foundedObstacle = n;
                        nopossiblemove = false;
                        break;
                    }
                    else if (fin[direction][n] == 2)
                        break;
                }
                else
                {
                    if (fin[direction][n] == 2)
                    {
                        foundedObstacle = n;
                        nopossiblemove = false;
                        break;
                    }
                    else if (fin[direction][n] == 1)
                        break;
                }
            }
            

            if (!nopossiblemove)
            {
                //uaktualniamy ew. dane na liście do przeszukiwania
                int landings = 0;
                // landings counts the empty squares directly behind the captured piece. Each is a
                // possible landing square; none means no capture.
                for (int i = foundedObstacle + 1; i < fin[direction].Count; i++)
                {
                    if (fin[direction][i] != 0)
                        break;
                    landings++;
                }
                // With no empty square right behind the piece, there is no capture in this
                // direction and no node is added; the example above has two landings.
                if (landings == 0)
                    return;
                else
                {
                    // (x1, y1) is the square of the piece to capture, foundedObstacle squares from
                    // the king along the direction.
                    int x1 = sx;
                    int y1 = sy;
                    switch (direction)
                    {
                        case 0: x1 = x1 + foundedObstacle; y1 = y1 - foundedObstacle; break;
                        case 1: x1 = x1 + foundedObstacle; y1 = y1 + foundedObstacle; break;
                        case 2: x1 = x1 - foundedObstacle; y1 = y1 + foundedObstacle; break;
                        case 3: x1 = x1 - foundedObstacle; y1 = y1 - foundedObstacle; break;
                    }

                    //tworzymy bajerki do zapisu
                    int difX = sx - x1;
                    // approachText lists the squares from the king's start up to, but not
                    // including, the captured square. For example, a king at (1, 6) in direction 0
                    // with foundedObstacle 2 gives (x1, y1) = (3, 4), difX −2 and difY 2, so the
                    // second branch writes "1,6:2,5:".
                    int difY = sy - y1;
                    StringBuilder approachText = new StringBuilder();
                    if (difX > 0 && difY > 0)
                        for (int i = 0; i < Math.Abs(difX); i++)
                        {
                            approachText.Append(Convert.ToString(sx - i) + "," + Convert.ToString(sy - i));
                            approachText.Append(":");
                        }
                    if (difX < 0 && difY > 0)
                        for (int i = 0; i < Math.Abs(difX); i++)
                        {
                            approachText.Append(Convert.ToString(sx + i) + "," + Convert.ToString(sy - i));
                            approachText.Append(":");
                        }
                    if (difX < 0 && difY < 0)
                        for (int i = 0; i < Math.Abs(difX); i++)
                        {
                            approachText.Append(Convert.ToString(sx + i) + "," + Convert.ToString(sy + i));
                            approachText.Append(":");
                        }
                    if (difX > 0 && difY < 0)
                        for (int i = 0; i < Math.Abs(difX); i++)
                        {
                            approachText.Append(Convert.ToString(sx - i) + "," + Convert.ToString(sy + i));
                            approachText.Append(":");
                        }
                    // list holds the squares captured so far in this chain. A piece already
                    // captured cannot be captured again, which also keeps the chain from looping.
                    if (list.Exists(PointEquals(x1, y1)))
                        return;

                    // crossedSquares carries the squares passed after the previous capture, so the text
                    // continues from where the king landed.
                    StringBuilder crossedText = new StringBuilder();
                    if (crossedSquares.Count != 0)
                    {
                        foreach (Point a in crossedSquares)
                        {
                            crossedText.Append(a.X.ToString() + "," + a.Y.ToString());
                            crossedText.Append(":");
                        }
                    }
                    list.Add(new Point(x1, y1));
                    // The node text is the crossed squares, then the approach, then the captured
                    // square, for example "1,6:2,5:3,4". The recursive calls below hang under this
                    // node as node.LastNode.
                    node.Nodes.Add(crossedText.ToString() + approachText.ToString() + x1.ToString() + "," + y1.ToString());
                    // Landing i lies i+1 squares behind the piece, and a new crossedSquares gets the i
                    // squares crossed between the piece and that landing, so that the calls below
                    // cannot change the squares their sibling directions read.
                    for (int i = 0; i < landings; i++)
                    {
	                    crossedSquares = new List<Point>();
	                    for (int j = 1; j <= i; j++)
	                    {
	                        switch (direction)
	                        {
	                            case 0: crossedSquares.Add(new Point(x1 + j, y1 - j)); break;
	                            case 1: crossedSquares.Add(new Point(x1 + j, y1 + j)); break;
	                            case 2: crossedSquares.Add(new Point(x1 - j, y1 + j)); break;
	                            case 3: crossedSquares.Add(new Point(x1 - j, y1 - j)); break;
	                        }
	                    }
	
	                    // One copy of the captured-squares list is made per landing square, so
	                    // landings do not see each other's captures; the three directions tried
	                    // from one landing share that copy.
	                    List<Point> temporaryList = new List<Point>();
	                    foreach (Point p in list)
	                    {
	                        temporaryList.Add(p);
	                    }
	
	                    // From each landing the search continues in the three directions other
	                    // than straight back: 0 skips 2, 1 skips 3, 2 skips 0 and 3 skips 1. The
	                    // landing lies foundedObstacle + i + 1 squares from (sx, sy) along the
	                    // direction.
	                    for (int j = 0; j < 4; j++)
	                    {
	                        if (direction == 0)
	                        {
	                            if (j != 2)
	                                DamkaRekurencja(node.LastNode, j, (sx + foundedObstacle +i+1), (sy - foundedObstacle -i-1), temporaryList,crossedSquares);
	                        }
	                        if (direction == 1)
	                        {
	                            if (j != 3)
	                                DamkaRekurencja(node.LastNode, j, (sx + foundedObstacle +i+1), (sy + foundedObstacle +i+1), temporaryList,crossedSquares);
	                        }
	                        if (direction == 2)
	                        {
	                            if (j != 0)
	                                DamkaRekurencja(node.LastNode, j, (sx - foundedObstacle -i-1), (sy + foundedObstacle +i+1), temporaryList,crossedSquares);
	                        }
	                        if (direction == 3)
	                        {
	                            if (j != 1)
	                                DamkaRekurencja(node.LastNode, j, (sx - foundedObstacle -i-1), (sy - foundedObstacle -i-1), temporaryList,crossedSquares);
	                        }
	                    }
	                }
                }
            }
        }

        #region Predicates
        /// <summary>
        /// Builds a predicate for List.Exists that matches a stone on board square (x, y); the
        /// anonymous method captures x and y.
        /// </summary>
        private Predicate<Stone> IdEquals(int x,int y)
        {
            return delegate(Stone item)
            {
                return item.boardX == x && item.boardY == y;
            };

        }
        /// <summary>
        /// The same for points, used on the lists of squares already captured or landed on.
        /// </summary>
        private Predicate<Point> PointEquals(int x, int y)
        {
            return delegate(Point item)
            {
                return item.X == x && item.Y == y;
            };

        } 
        #endregion
        /// <summary>
        /// Adds to node a capture search for every man of the colour the local player does not
        /// control that stands diagonally next to a local stone, aimed at that stone. The direction
        /// comes from the offset: a local stone at (b.boardX + 1, b.boardY − 1) gives difX 1, difY
        /// −1 and direction 0. Men are searched in all four directions. node is not cleared here,
        /// because CheckIfCorrect cleared it earlier in the same move.
        /// </summary>
        private void IfMustHit()
        {

            if (myIsWhite)
            {

                foreach (Stone b in blackStones)
                {
                    if (!b.sheIsALady)
                    {
                        foreach (Stone w in whiteStones)
                        {
                            //beda bity?
                            int x = w.boardX;
                            int y = w.boardY;

                            //bede bic?
                            if (b.boardX == x - 1 || b.boardX == x + 1)
                            {
                                if (b.boardY == y - 1 || b.boardY == y + 1)//jestem przy przeciwiku
                                {
                                    //liczenie opcji
                                    int difX = x - b.boardX;
                                    int difY = y - b.boardY;
                                    // Built from the attacked local stone's coordinates;
                                    // CheckLongestHit reads only its boardX and boardY, to check
                                    // that the first jump is aimed at it.
                                    Stone temporaryStone = new Stone(x, y, true, false, offsetX, offsetY);
                                    if (difX == -1 && difY == 1)
                                    {
                                        //sprawdzenie czy lewo dol moze bic
                                        CheckLongestHit(b.boardX, b.boardY, 2, node, temporaryStone, new List<Point>());
                                    }
                                    if (difX == -1 && difY == -1)
                                    {
                                        //lewo gora
                                        CheckLongestHit(b.boardX, b.boardY, 3, node, temporaryStone, new List<Point>());
                                    }
                                    if (difX == 1 && difY == -1)
                                    {
                                        //prawo gora
                                        CheckLongestHit(b.boardX, b.boardY, 0, node, temporaryStone, new List<Point>());
                                    }
                                    if (difX == 1 && difY == 1)
                                    {
                                        //prawo dol
                                        CheckLongestHit(b.boardX, b.boardY, 1, node, temporaryStone, new List<Point>());
                                    }
                                }
                            }
                        }
                    }
                }

            }
            else
            {
                // Mirror of the branch above for a black local player: white men are searched for
                // captures of black stones.
                foreach (Stone w in whiteStones)
                {
                    if (!w.sheIsALady)
                    {
                        foreach (Stone b in blackStones)
                        {
                            //beda bity?
                            int x = b.boardX;
                            int y = b.boardY;

                            if (w.boardX == x - 1 || w.boardX == x + 1)
                            {
                                if (w.boardY == y - 1 || w.boardY == y + 1)//jestem przy przeciwiku
                                {
                                    int difX = x - w.boardX;//liczenie opcji
                                    int difY = y - w.boardY;
                                    Stone temporaryStone = new Stone(x, y, true, false, offsetX, offsetY);
                                    if (difX == -1 && difY == 1)
                                    {
                                        //sprawdzenie czy lewo dol moze bic
                                        CheckLongestHit(w.boardX, w.boardY, 2, node, temporaryStone, new List<Point>());
                                    }
                                    if (difX == -1 && difY == -1)
                                    {
                                        //lewo gora
                                        CheckLongestHit(w.boardX, w.boardY, 3, node, temporaryStone, new List<Point>());
                                    }
                                    if (difX == 1 && difY == -1)
                                    {
                                        //prawo gora
                                        CheckLongestHit(w.boardX, w.boardY, 0, node, temporaryStone, new List<Point>());
                                    }
                                    if (difX == 1 && difY == 1)
                                    {
                                        //prawo dol
                                        CheckLongestHit(w.boardX, w.boardY, 1, node, temporaryStone, new List<Point>());
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // The root goes into nview so CountLongestAndSet can read the FullPath of its nodes.
            nview.Nodes.Clear();
            nview.Nodes.Add(node);
        }

        /// <summary>
        /// konstruuje dziedzine od najglebszego streamu do drzewa (TreeNode)
        /// </summary>
        private void CheckLongestHit(int sx, int sy, int sdirection, TreeNode node, Stone jumpedStone,List<Point> list)
        {
            //sprawdza bicie, rekurencyjnie bije dalej
            //sx, sy wspolrzedne dla ktorych sprawdzamy kolor, jesli wlasne to odwracamy
            int dirX = 0;
            // (dirX, dirY) is the square next to (sx, sy) in sdirection, and (dirX2, dirY2) is the
            // landing square beyond it; from (2, 5) in direction 0 they are (3, 4) and (4, 3).
            int dirY = 0;
            int dirX2 = 0;
            int dirY2 = 0;

            if (sdirection == 0)
            {
                dirX = sx + 1;
                dirY = sy - 1;
                dirX2 = sx + 2;
                dirY2 = sy - 2;
            }
            if (sdirection == 1)
            {
                dirX = sx + 1;
                dirY = sy + 1;
                dirX2 = sx + 2;
                dirY2 = sy + 2;
            }
            if (sdirection == 2)
            {
                dirX = sx - 1;
                dirY = sy + 1;
                dirX2 = sx - 2;
                dirY2 = sy + 2;
            }
            if (sdirection == 3)
            {
                dirX = sx - 1;
                dirY = sy - 1;
                dirX2 = sx - 2;
                dirY2 = sy - 2;
            }

            // On the first call, jumpedStone stands on the piece to be jumped and the caller already aimed
            // at it; the call returns only when neither coordinate matches. Later calls pass null
            // and inspect the adjacent square themselves.
            if (jumpedStone != null)
            {
                if (dirX != jumpedStone.boardX && dirY != jumpedStone.boardY)
                    { return; }
            }
            else
            {
                // On later jumps the adjacent square must lie inside the bounds tested here and
                // hold a stone of the local colour and none of the other colour; otherwise the
                // chain ends at the previous landing.
                bool inlist = false;
                if (dirX < 8 && dirX > 0 && dirY >= 0 && dirY < 8)//jeżeli wogóle jest w planszy-kwadraciku
                {
                    if (myIsWhite)
                    {
                        foreach (Stone w in whiteStones)
                        {
                            if (dirX == w.boardX)
                            {
                                if (dirY == w.boardY)
                                {
                                    inlist = true;
                                }
                            }
                        }
                        foreach (Stone b in blackStones)
                        {
                            if (dirX == b.boardX)
                            {
                                if (dirY == b.boardY)
                                {
                                    inlist = false;
                                }
                            }
                        }
                    }
                    if (!myIsWhite)
                    {
                        foreach (Stone b in blackStones)
                        {
                            if (dirX == b.boardX)
                            {
                                if (dirY == b.boardY)
                                {
                                    inlist = true;
                                }
                            }
                        }
                        foreach (Stone w in whiteStones)
                        {
                            if (dirX == w.boardX)
                            {
                                if (dirY == w.boardY)
                                {
                                    inlist = false;
                                }
                            }
                        }
                    }

                    if (!inlist)
                        return;
                }
                else return;
            }

            //czy tam gdzie wymagany przeskok kamienia jest wolne pole
            if (sx < 8 && sy < 8 && sx >= 0 && sy >= 0 && dirX2 < 8 && dirX2 >= 0 && dirY2 < 8 && dirY2 >= 0)
            {
                // The landing square must be on the board and empty; otherwise no node is added
                // and this branch of the chain stops.
                foreach (Stone w in whiteStones)
                {
                    if (dirX2 == w.boardX)
                    {
                        if (dirY2 == w.boardY)
                            return;
                    }
                }
                foreach (Stone b in blackStones)
                {
                    if (dirX2 == b.boardX)
                    {
                        if (dirY2 == b.boardY)
                            return;
                    }
                }
                // A landing already used in this chain is refused, so a chain cannot loop around
                // the same squares.
                if (list.Exists(PointEquals(dirX2,dirY2)))//zabezpieczenie by nie zapetlało się po jednym punkcie
                       return;
                // The landing squares of this path so far; other paths keep their own.
                list = new List<Point>(list) { new Point(dirX2, dirY2) };
                // Each node holds one jump as "start:jumped:landing", for example "2,5:3,4:4,3",
                // and FindAndSet later reads its squares in this order.
                node.Nodes.Add(sx + "," + sy + ":" + Convert.ToString(dirX) + "," + Convert.ToString(dirY) + ":" + Convert.ToString(dirX2) + "," + Convert.ToString(dirY2));
                // The chain continues from the landing in each direction except back the way it
                // came. jumpedStone is passed as null, so the adjacent square is checked against
                // the stone lists.
                for (int i = 0; i < 4; i++)
                {
                    switch (sdirection)
                    {
                        case 0: if (i != 2) { CheckLongestHit(dirX2, dirY2, i, node.LastNode, null,list); } break;
                        case 1: if (i != 3) { CheckLongestHit(dirX2, dirY2, i, node.LastNode, null,list); } break;
                        case 2: if (i != 0) { CheckLongestHit(dirX2, dirY2, i, node.LastNode, null,list); } break;
                        case 3: if (i != 1) { CheckLongestHit(dirX2, dirY2, i, node.LastNode, null,list); } break;
                    }
                }
            }
        }

        /// <summary>
        /// checks if movement is right - not going over a stone
        /// </summary>
        private bool DragCourseIsConsistent()
        {
            // Neighbouring squares on a diagonal have rectangle X values 49 or 51 apart (31 and
            // 80, or 80 and 131), so each step of the course must move exactly one column. A step
            // that skips a square or stays in the same column fails; Y is not compared.
            for (int i = 0; i < currentDragCourse.Count - 1; i++)
            {
                Rectangle r = currentDragCourse[i];
                if (Math.Abs(r.X - currentDragCourse[i + 1].X) < 49 || Math.Abs(r.X - currentDragCourse[i + 1].X) > 51)
                    return false;

            }
            return true;
        }
        #endregion

        /// <summary>
        /// removes white or black stones that were "mowed" while my move
        /// </summary>
        public static bool RemoveGone(Stone s)
        {
            // Predicate for List.RemoveAll in MouseUp: a stone is removed exactly when
            // CheckIfCorrect flagged it gone.
            if (s.gone)
            {
                return true;
            }
            else
                return false;
        }

        private void WarcabyControl_DoubleClick(object sender, EventArgs e)
        {


        }

        /// <summary>
        /// Any key press swaps the side the local player controls and the turn, sets youLost and
        /// repaints, so the "You lost" banner replaces the drag drawing.
        /// </summary>
        private void WarcabyControl_KeyPress(object sender, KeyPressEventArgs e)
        {
            myIsWhite = !myIsWhite;
            myTurn = !myTurn;
            youLost = true;
            Refresh();
        }
    }
}
