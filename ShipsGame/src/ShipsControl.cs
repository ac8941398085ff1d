/*
 * Runs one player's side of a two-board ship game inside a WinForms control: the left board holds
 * the player's own fleet, and the right board shows what is known of the enemy. During placement,
 * mouse moves drive a preview of the current ship and clicks place ships kind by kind (four
 * one-cell, three two-cell, two three-cell, one four-cell), refusing any ship that would touch
 * another, even at a corner. When the last ship is placed, StatkiRozmieszczoneEvent hands the grid
 * out. After that, clicks on the right board are turned into cell coordinates and raised through
 * ClikEvent. MarkSpot applies incoming shots to the own grid, marks the water around sunk ships
 * and raises YouWon or YouLoose. Both grids must be filled by the Load handler or Reset before any
 * other member touches them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ShipsGame
{
    public partial class ShipsControl : UserControl
    {
        /// <summary>
        /// Board image, drawn once for each half of the control; its width sets the control size in
        /// Load and the offset of the right board and dim rectangles.
        /// </summary>
        public Bitmap plansza;
        /// <summary>
        /// Tile drawn over cells of kind Missed on either board.
        /// </summary>
        public Bitmap mist1;
        /// <summary>
        /// Tile for a hit ship cell on either board.
        /// </summary>
        public Bitmap ship_0;
        /// <summary>
        /// Tile for an intact own ship cell and for the placement preview.
        /// </summary>
        public Bitmap ship_1;

        /// <summary>
        /// Own grid, indexed [column, row], each 0..9; once Load or Reset has run every cell holds
        /// a Ship object, so empty water is a Ship of kind Null rather than null.
        /// </summary>
        public Ship[,] myShips = new Ship[10,10];
        /// <summary>
        /// Grid of what is known of the enemy, drawn on the right board and counted by CheckIfEnd;
        /// this class only fills it with kind Null cells.
        /// </summary>
        public Ship[,] enemyShips = new Ship[10,10];

        /// <summary>
        /// Ships of each kind still to place: 1 + 2 + 3 + 4 gives ten ships, and with lengths 4, 3,
        /// 2 and 1 they cover 20 cells, the total CheckIfEnd waits for.
        /// </summary>
        private int biggestShipsCount = 1;
        private int biggerShipsCount = 2;
        private int bigShipsCount = 3;
        private int smallShipsCount = 4;

        /// <summary>
        /// Id written into every cell of the next placed ship; it drops by one after each
        /// successful placement, so the ten ships get ids 10 down to 1, the range Otocz scans.
        /// </summary>
        private int idCounter = 10;

        /// <summary>
        /// Placement orientation, flipped by a right click.
        /// </summary>
        private bool horizontal = true;
        /// <summary>
        /// Whether OnPaint covers the right or left board with a half-transparent black rectangle;
        /// placement starts with the enemy board dimmed, and finishing placement swaps the two.
        /// </summary>
        public bool dimmRight = true;
        public bool dimmLeft = false;

        /// <summary>
        /// Last mouse position from MouseMove; the placement preview and placement clicks use it
        /// instead of the click's own position.
        /// </summary>
        private int mx;
        private int my;

        /// <summary>
        /// Kind being placed; ShipKind.Null means placement is over and a click is treated as a
        /// shot at the enemy board.
        /// </summary>
        private ShipKind actualKind;

        /// <summary>
        /// Set to Who.Me in Load and passed to PutShip on every placement click.
        /// </summary>
        public Who whoAmI;

        /// <summary>
        /// Must be true for a click on the enemy board to raise ClikEvent; nothing in this class
        /// sets it.
        /// </summary>
        public bool canShoot;

        /// <summary>
        /// Raised with the enemy column and row the player shot at.
        /// </summary>
        public delegate void ClikDelegate(int x, int y);
        public event ClikDelegate ClikEvent;
        /// <summary>
        /// Raised once, with the own grid itself, when the last ship is placed.
        /// </summary>
        public delegate void ShipsPut(Ship[,] s);
        public event ShipsPut StatkiRozmieszczoneEvent;
        /// <summary>
        /// YouWon and YouLoose are raised by CheckIfEnd when all 20 ship cells of one grid are hit.
        /// </summary>
        public delegate void ResultDelegate();
        public event ResultDelegate YouWon;
        public event ResultDelegate YouLoose;

        /// <summary>
        /// Toggles rather than sets the left dim, so two calls restore the earlier state.
        /// </summary>
        public void DimmLeft()
        {
            dimmLeft = !dimmLeft;
        }
        public void DimmRight()
        {

        }

        /// <summary>
        /// Copies the four images from Resource1 before InitializeComponent, so plansza is set
        /// before the Load handler reads its size.
        /// </summary>
        public ShipsControl()
        {
            plansza = new Bitmap(Resource1.plansza);
            mist1 = new Bitmap(Resource1.mist1);
            ship_0 = new Bitmap(Resource1.ship_0);
            ship_1 = new Bitmap(Resource1.ship_1);
            InitializeComponent();
            // Together with DoubleBuffered from the designer and the empty OnPaintBackground, this
            // leaves all drawing to OnPaint.
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            UpdateStyles();
        }
        /// <summary>
        /// Does nothing; OnPaint clears the whole control to black itself, so no separate
        /// background pass is drawn.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }
        /// <summary>
        /// Writes one ship into myShips if it fits and keeps clear of other ships, and returns
        /// whether it did. The end cell is bounds checked first, then CheckMozliwoscUstawienia
        /// checks the cells and their neighbours. Every cell gets the current idCounter, which the
        /// caller lowers only after a true return, so all cells of one ship share an id.
        /// </summary>
        public bool PutShip(int type, int x, int y, ShipKind ship, Orientation o, Who who)
        {
            switch (ship)
            {
                case ShipKind.Small:
                    // A one-cell ship has no orientation; only its column is bounds checked here.
                    if(x<10)
                    {
                        if (CheckMozliwoscUstawienia(x, y, ShipKind.Small, o))
                        {
                            myShips[x, y] = new Ship(ShipKind.Small, false, idCounter);
                            return true;
                        }
                        else
                            return false;   
                    }
                    else
                        return false;

                case ShipKind.Big:
                    // Example: a horizontal two-cell ship at x = 9 needs x + 1 = 10 to be below
                    // 10, which fails, so false is returned before any cell is touched.
                    if (o == Orientation.Horizontal)
                    {
                        if (x + 1 < 10)
                        {
                            if (CheckMozliwoscUstawienia(x, y, ShipKind.Big, o))
                            {
                                myShips[x, y] = new Ship(ShipKind.Big, false, idCounter);
                                myShips[x + 1, y] = new Ship(ShipKind.Big, false, idCounter);
                                return true;
                            }
                            else
                                return false;
                        }
                        else
                            return false;
                    }
                    else
                    {
                        if (y + 1 < 10)
                        {
                            if (CheckMozliwoscUstawienia(x, y, ShipKind.Big, o))
                            {
                                myShips[x, y] = new Ship(ShipKind.Big, false, idCounter);
                                myShips[x, y + 1] = new Ship(ShipKind.Big, false, idCounter);
                                return true;
                            }
                            else
                                return false;
                        }
                        else
                            return false;
                    }

                case ShipKind.Bigger:
                    if (o == Orientation.Horizontal)
                    {
                        if (x + 2 < 10)
                        {
                            if (CheckMozliwoscUstawienia(x, y, ShipKind.Bigger, o))
                            {
                                myShips[x, y] = new Ship(ShipKind.Bigger, false, idCounter);
                                myShips[x + 1, y] = new Ship(ShipKind.Bigger, false, idCounter);
                                myShips[x + 2, y] = new Ship(ShipKind.Bigger, false, idCounter);
                                return true;
                            }
                            else
                                return false;
                        }
                        else
                            return false;
                    }
                    else
                    {
                        // For a vertical three-cell ship, the row bound is left to
                        // CheckMozliwoscUstawienia, which returns false when y + 3 exceeds 10;
                        // this branch also returns false whenever who is not Who.Me.
                        if (who == Who.Me)
                        {
                            if (CheckMozliwoscUstawienia(x, y, ShipKind.Bigger, o))
                            {
                                myShips[x, y] = new Ship(ShipKind.Bigger, false, idCounter);
                                myShips[x, y + 1] = new Ship(ShipKind.Bigger, false, idCounter);
                                myShips[x, y + 2] = new Ship(ShipKind.Bigger, false, idCounter);
                                return true;
                            }
                            else
                                return false;
                        }
                        else
                            return false;
                    }

                case ShipKind.Biggest:
                    if (o == Orientation.Horizontal)
                    {
                        if (x + 3 < 10)
                        {
                            if (CheckMozliwoscUstawienia(x, y, ShipKind.Biggest, o))
                            {
                                // Fills the four cells x..x+3 of row y.
                                for (int i = 0; i < 4; i++)
                                {
                                    myShips[x + i, y] = new Ship(ShipKind.Biggest, false, idCounter);
                                }
                                return true;
                            }
                            else
                                return false;
                        }
                        else
                            return false;
                    }
                    else
                    {
                        if (y + 3 < 10)
                        {
                            if (CheckMozliwoscUstawienia(x, y, ShipKind.Biggest, o))
                            {
                                for (int i = 0; i < 4; i++)
                                {
                                    myShips[x, y + i] = new Ship(ShipKind.Biggest, false, idCounter);
                                }
                                return true;
                            }
                            else
                                return false;
                        }
                        else
                            return false;
                    }
                // Only the four placeable kinds are handled; Null or Missed throws.
                default:
                    throw new Exception("Error");
            }
        }
        /// <summary>
        /// Returns whether a ship of the given kind can start at (x, y). Its cells must be inside
        /// the grid and of kind Null, and so must every cell touching them, diagonals included.
        /// (int)shipKind + 1 is treated as the length in cells, the same count PutShip fills and
        /// OnPaint previews. Example: a horizontal length-2 ship at (3, 4) checks (3,4) and (4,4),
        /// then the caps (2,4) and (5,4), then columns 2..5 of rows 3 and 5.
        /// </summary>
        private bool CheckMozliwoscUstawienia(int x,int y,ShipKind shipKind,Orientation o)
        {
            if (o == Orientation.Horizontal)
            {
                // Bounds of the ship itself: with length 3, x may be at most 7.
                if (x + (int)shipKind + 1 <= 10)
                {
                    for (int i = x; i < x + (int)shipKind+1; i++)
                    {
                        if (myShips[i, y].kind != ShipKind.Null)
                            return false;
                    }
                }
                else
                { 
                    return false;
                }

                // Interior case: the row has a cell both before the start and after the end, so
                // both caps are checked and the rows above and below are scanned across the ship
                // plus both caps.
                if (x > 0 && x + (int)shipKind + 1 <= 9)
                {
                    if (myShips[x - 1, y].kind != ShipKind.Null || myShips[x + (int)shipKind + 1, y].kind != ShipKind.Null)
                        return false;

                    if (y > 0)
                    {
                        for (int i = x - 1; i <= x + (int)shipKind + 1; i++)
                        {
                            if (myShips[i, y - 1].kind != ShipKind.Null)
                                return false;
                        }
                    }
                    if (y < 9)
                    {
                        for (int i = x - 1; i <= x + (int)shipKind + 1; i++)
                        {
                            if (myShips[i, y + 1].kind != ShipKind.Null)
                                return false;
                        }
                    }
                }
                else
                {
                    // At the left border there is no cap before the start, so the neighbouring
                    // rows are scanned from x onward.
                    if (x == 0)
                    {
                        if (myShips[x + (int)shipKind + 1, y].kind != ShipKind.Null)
                            return false;

                        if (y > 0)
                        {
                            for (int i = x; i <= x + (int)shipKind + 1; i++)
                            {
                                if (myShips[i, y - 1].kind != ShipKind.Null)
                                    return false;
                            }
                        }
                        if (y < 9)
                        {
                            for (int i = x; i <= x + (int)shipKind + 1; i++)
                            {
                                if (myShips[i, y + 1].kind != ShipKind.Null)
                                    return false;
                            }
                        }
                    }
                    // At the right border there is no cap after the end, so the neighbouring rows
                    // are scanned from x - 1 to column 9.
                    if (x + (int)shipKind + 1 > 9)
                    {
                        if (myShips[x - 1, y].kind != ShipKind.Null)
                            return false;

                        if (y > 0)
                        {
                            for (int i = x - 1; i <= 9; i++)
                            {
                                if (myShips[i, y - 1].kind != ShipKind.Null)
                                    return false;
                            }
                        }
                        if (y < 9)
                        {
                            for (int i = x - 1; i <= 9; i++)
                            {
                                if (myShips[i, y + 1].kind != ShipKind.Null)
                                    return false;
                            }
                        }
                    }
                }
            }
            else
            {
                // Vertical ships repeat the same checks with rows and columns swapped.
                if (y + (int)shipKind + 1 <= 10)
                {
                    for (int i = y; i < y + (int)shipKind + 1; i++)
                    {
                        if (myShips[x, i].kind != ShipKind.Null)
                            return false;
                    }
                }
                else
                {
                    return false;
                }

                // Interior case for a vertical ship: caps above and below, plus the full columns
                // on either side.
                if (y > 0 && y + (int)shipKind + 1 <= 9)
                {
                    if (myShips[x, y - 1].kind != ShipKind.Null || myShips[x, y + (int)shipKind + 1].kind != ShipKind.Null)
                        return false;

                    if (x > 0)
                    {
                        for (int i = y - 1; i <= y + (int)shipKind + 1; i++)
                        {
                            if (myShips[x - 1, i].kind != ShipKind.Null)
                                return false;
                        }
                    }
                    if (x < 9)
                    {
                        for (int i = y - 1; i <= y + (int)shipKind + 1; i++)
                        {
                            if (myShips[x + 1, i].kind != ShipKind.Null)
                                return false;
                        }
                    }
                }
                else
                {
                    // Top border: no cell above, so the side columns are scanned from row 0.
                    if (y == 0)
                    {
                        if (myShips[x, y + (int)shipKind + 1].kind != ShipKind.Null)
                            return false;

                        if (x > 0)
                        {
                            for (int i = 0; i <= y + (int)shipKind + 1; i++)
                            {
                                if (myShips[x - 1, i].kind != ShipKind.Null)
                                    return false;
                            }
                        }
                        if (x < 9)
                        {
                            for (int i = 0; i <= y + (int)shipKind + 1; i++)
                            {
                                if (myShips[x + 1, i].kind != ShipKind.Null)
                                    return false;
                            }
                        }
                    }
                    // Bottom border: no cell below, so the side columns are scanned from y - 1 to
                    // row 9.
                    if (y + (int)shipKind + 1 > 9)
                    {
                        if (myShips[x, y - 1].kind != ShipKind.Null)
                            return false;

                        if (x > 0)
                        {
                            for (int i = y-1; i <= 9; i++)
                            {
                                if (myShips[x - 1, i].kind != ShipKind.Null)
                                    return false;
                            }
                        }
                        if (x < 9)
                        {
                            for (int i = y-1; i <= 9; i++)
                            {
                                if (myShips[x + 1, i].kind != ShipKind.Null)
                                    return false;
                            }
                        }
                    }
                }

            }

            // Reached only when no check found an occupied cell.
            return true;
        }
        /// <summary>
        /// Applies an enemy shot at (x, y) to the own grid. On a ship cell it sets hit and returns
        /// a list that starts with that cell, followed by any water Otocz marked as Missed around
        /// ships now fully hit. On any other cell it marks the cell Missed and returns null, so
        /// null tells the caller the shot missed. Both paths end with CheckIfEnd.
        /// </summary>
        public List<Point> MarkSpot(int x, int y,Who who) 
        {
            // A cell already Missed counts as water here and is simply marked Missed again.
            if (myShips[x, y].kind != ShipKind.Null && myShips[x, y].kind != ShipKind.Missed)
            {
                myShips[x, y].hit = true;
                List<Point> lista = new List<Point>();
                lista.Add(new Point(x, y));

                // Must run after hit is set, so the ship just struck can count as sunk.
                Otocz(lista);

                CheckIfEnd();

                return lista;
            }
            else
            {
                myShips[x, y].kind = ShipKind.Missed;

                CheckIfEnd();

                return null;
            }
            
        }
        /// <summary>
        /// Marks as Missed the empty cells around each ship with no intact cell left, and appends
        /// them to list. For each id 1..10 it scans the whole grid for an unhit cell of that id; if
        /// none is found, it visits the eight neighbours of every cell with that id. Example: ship
        /// 9 at (2,3) and (3,3), both hit, turns every Null cell in columns 1..4 of rows 2..4 into
        /// Missed.
        /// </summary>
        private void Otocz(List<Point> list)
        {
            for (int j = 1; j <= 10; j++)
            {
                // Stays false when no cell has id j at all; the marking loop then finds no cells
                // and changes nothing.
                bool afloat = false;

                for (int a = 0; a < 10; a++)
                {
                    for (int b = 0; b < 10; b++)
                    {
                        if (myShips[a, b].id == j)
                        {
                            if (!myShips[a, b].hit)
                                afloat = true;
                        }
                    }
                }

                if (!afloat)
                {
                    for (int a = 0; a < 10; a++)
                    {
                        for (int b = 0; b < 10; b++)
                        {
                            if (myShips[a, b].id == j)
                            {
                                if (a - 1 >= 0)
                                {
                                    // Only Null cells change, so ship cells stay as they are, and
                                    // a neighbour shared by two cells of the ship is listed once;
                                    // a ship sunk earlier adds nothing on later calls.
                                    if (myShips[a - 1, b].kind == ShipKind.Null)
                                    {
                                        myShips[a - 1, b].kind = ShipKind.Missed;
                                        list.Add(new Point(a - 1, b));
                                    }
                                }
                                if (a + 1 < 10)
                                {
                                    if (myShips[a + 1, b].kind == ShipKind.Null)
                                    {
                                        myShips[a + 1, b].kind = ShipKind.Missed;
                                        list.Add(new Point(a + 1, b));
                                    }
                                }
                                if (b - 1 >= 0)
                                {
                                    if (myShips[a, b - 1].kind == ShipKind.Null)
                                    {
                                        myShips[a, b - 1].kind = ShipKind.Missed;
                                        list.Add(new Point(a, b - 1));
                                    }
                                }
                                if (b + 1 < 10)
                                {
                                    if (myShips[a, b + 1].kind == ShipKind.Null)
                                    {
                                        myShips[a, b + 1].kind = ShipKind.Missed;
                                        list.Add(new Point(a, b + 1));
                                    }
                                }
                                // Diagonal neighbours are included because ships may not touch at
                                // corners either.
                                if (a - 1 >= 0 && b - 1 >= 0)
                                {
                                    if (myShips[a - 1, b - 1].kind == ShipKind.Null)
                                    {
                                        myShips[a - 1, b - 1].kind = ShipKind.Missed;
                                        list.Add(new Point(a - 1, b - 1));
                                    }
                                }
                                if (a + 1 < 10 && b - 1 >= 0)
                                {
                                    if (myShips[a + 1, b - 1].kind == ShipKind.Null)
                                    {
                                        myShips[a + 1, b - 1].kind = ShipKind.Missed;
                                        list.Add(new Point(a + 1, b - 1));
                                    }
                                }
                                if (a - 1 >= 0 && b + 1 < 10)
                                {
                                    if (myShips[a - 1, b + 1].kind == ShipKind.Null)
                                    {
                                        myShips[a - 1, b + 1].kind = ShipKind.Missed;
                                        list.Add(new Point(a - 1, b + 1));
                                    }
                                }
                                if (a + 1 < 10 && b + 1 < 10)
                                {
                                    if (myShips[a + 1, b + 1].kind == ShipKind.Null)
                                    {
                                        myShips[a + 1, b + 1].kind = ShipKind.Missed;
                                        list.Add(new Point(a + 1, b + 1));
                                    }
                                }
                            }
                        }
                    }
                }
            }

        }
        /// <summary>
        /// Counts hit cells in both grids, and raises YouLoose when the own count equals 20 and
        /// YouWon when the enemy count does.
        /// </summary>
        private void CheckIfEnd()
        {
            //rozmiar statkow na mojej planszy
            int shipCells = 20;
            // shipCells above is the full fleet, 4×1 + 3×2 + 2×3 + 1×4 = 20 cells; only hit flags
            // are counted, not kinds.
            int hitCells = 0;

            //rozmiar statkow na przeciwniku
            int enemyShipCells = 20;
            int enemyHitCells = 0;
            foreach (Ship s in myShips)
            {
                if (s.hit)
                {
                    hitCells++;
                }
            }
            if (hitCells == shipCells)
            {
                if (YouLoose != null)
                    YouLoose();
            }

            foreach (Ship e in enemyShips)
            {
                if (e.hit)
                {
                    enemyHitCells++;
                }
            }
                if (enemyHitCells == enemyShipCells)
                {
                    if (YouWon != null)
                        YouWon();
                }
            
        }

        /// <summary>
        /// Draws the whole control: black clear, both boards, own ship cells, known enemy cells,
        /// dim overlays and, while placing, a preview of the current ship at the mouse. Cell (x, y)
        /// sits at pixel (30 + 28x, 30 + 28y) on the left board, a 24-pixel tile plus a 4-pixel
        /// gap, so column 3 starts at 114. The right board starts 322 pixels further, at 352,
        /// matching the offset GetCoordinates adds for Who.Enemy.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Color.Black);

            if (plansza == null)
                return;

            e.Graphics.DrawImage(plansza, new Point(0, 0));        //plansza 1
            e.Graphics.DrawImage(plansza, new Point(plansza.Width, 0));             //plansza 2

            for (int x = 0; x < 10; x++) //plansza 1  -statki
            {
                for (int y = 0; y < 10; y++)
                {
                    if (myShips[x, y].kind != ShipKind.Null)
                    {
                        // Missed takes priority; otherwise a ship cell shows ship_0 once hit and
                        // ship_1 while intact.
                        if (myShips[x, y].kind == ShipKind.Missed)
                        {
                            e.Graphics.DrawImage(mist1, 30 + 24 * x + 4 * x, 30 + 24 * y + 4 * y);
                        }
                        else
                        {
                            if (myShips[x, y].hit)
                            {
                                e.Graphics.DrawImage(ship_0, 30 + 24 * x + 4 * x, 30 + 24 * y + 4 * y);
                            }
                            else
                            {
                                e.Graphics.DrawImage(ship_1, 30 + 24 * x + 4 * x, 30 + 24 * y + 4 * y);
                            }
                        }
                    }

                    

                }
            }

            for (int x = 0; x < 10; x++) //plansza 2 - tutaj rysujemy strały i trafienia tego co o przeciwniku wiemy
            {
                for (int y = 0; y < 10; y++)
                {
                    // Enemy cells are drawn only as misses and hits; any other enemy cell stays
                    // blank.
                    if (enemyShips[x,y].kind != ShipKind.Null)       
                    {
                        if (enemyShips[x, y].kind == ShipKind.Missed)
                        {
                            e.Graphics.DrawImage(mist1, 352 + 24 * x + 4 * x, 30 + 24 * y + 4 * y);
                        }
                        if (enemyShips[x, y].hit)
                        {
                            e.Graphics.DrawImage(ship_0, 352 + 24 * x + 4 * x, 30 + 24 * y + 4 * y);
                           
                        }
                    }
                }
            }

            // Overlays are drawn after the cells so they dim those too.
            if (dimmLeft)
            {
                e.Graphics.FillRectangle(new SolidBrush(Color.FromArgb(128, 0, 0, 0)), new Rectangle(0, 0, plansza.Width, plansza.Height));
            }
            if (dimmRight)
            {
                e.Graphics.FillRectangle(new SolidBrush(Color.FromArgb(128, 0, 0, 0)), new Rectangle(plansza.Width, 0, plansza.Width, plansza.Height));
            }

            // The preview is drawn only during placement; after the last ship actualKind is Null.
            if (actualKind != ShipKind.Null)
            {
                // size is one less than the ship's length, so the loops below draw size + 1 tiles.
                int size = (int)actualKind;

                //horizontal
                if (horizontal)
                {
                    int x;
                    int y;

                    // When the mouse is in a gap between tiles, GetCoordinates gives 999 and the
                    // cell is estimated as (m - 24) / 30 instead; at mx = 56 this gives column 1.
                    int[] table = GetCoordinates(mx, my, Who.Me);
                    if (table[0] != 999 && table[1] != 999)
                    {
                        x = table[0];
                        y = table[1];
                    }
                    else
                    {
                        x = (mx - 24) / 30;
                        y = (my - 24) / 30;
                    }
                    for (int i = 0; i <= size; i++)
                    {
                        if (my < 306) //czy nie wyjdziemy poza planszę pionowo?
                        {
                            // If the ship would run past the right edge, it is drawn ending at
                            // column 9 instead: size 3 at mx = 250 gives 250 + 84 = 334, not below
                            // 306, so tiles go to columns 6..9.
                            if (mx + 24 * size + 4 * size < 306)//czy nie wyjdziemy poza planszę poziomo?
                            {
                                e.Graphics.DrawImage(ship_1, 30 + 24 * (x + i) + 4 * (x + i), 30 + 24 * y + 4 * y);
                            }
                            else
                            {
                                e.Graphics.DrawImage(ship_1, 30 + 24 * (9 - size + i) + 4 * (9 - size + i), 30 + 24 * y + 4 * y);
                            }
                        }
                        else
                        {
                            // Below the board, the row is pinned to pixel 282, the top of row 9.
                            if (mx + 24 * size + 4 * size < 306)
                            {
                                e.Graphics.DrawImage(ship_1, 30 + 24 * (x + i) + 4 * (x + i), 282);
                            }
                            else
                            {
                                e.Graphics.DrawImage(ship_1, 30 + 24 * (9 - size + i) + 4 * (9 - size + i), 282);
                            }
                        }
                    }
                }

                //vertical
                else
                {
                    int x;
                    int y;

                    int[] table = GetCoordinates(mx, my, Who.Me);

                    if (table[0] != 999 && table[1] != 999)
                    {
                        x = table[0];
                        y = table[1];
                    }
                    else
                    {
                        x = (mx - 24) / 30;
                        y = (my - 24) / 30;
                    }

                    for (int i = 0; i <= size; i++)
                    {
                        // Vertical preview uses the same clamping with rows: the ship ends at row
                        // 9 when it would run past the bottom, and the column is pinned to 282
                        // when the mouse is right of the board.
                        if (my + 24 * size + 4 * size < 306)
                        {
                            if (mx < 306)
                            {
                                e.Graphics.DrawImage(ship_1, 30 + 24 * x + 4 * x, 30 + 24 * (y + i) + 4 * (y + i));
                            }
                            else
                            {
                                e.Graphics.DrawImage(ship_1, 282, 30 + 24 * (y + i) + 4 * (y + i));
                            }
                        }
                        else
                        {
                            if (mx < 306)
                            {
                                e.Graphics.DrawImage(ship_1, 30 + 24 * x + 4 * x, 30 + 24 * (9 - size + i) + 4 * (9 - size + i));
                            }
                            else
                            {
                                e.Graphics.DrawImage(ship_1, 282, 30 + 24 * (9 - size + i) + 4 * (9 - size + i));
                            }
                        }
                    }
                }
            }
        }              
        /// <summary>
        /// Sizes the control to two boards side by side and fills both grids with kind Null cells;
        /// every other member indexes the grids, so this or Reset must run first. Placement starts
        /// with one-cell ships.
        /// </summary>
        private void ShipsControl_Load(object sender, EventArgs e)
        {
            if (plansza == null)
                return;
            whoAmI = Who.Me;

            Size = new Size(plansza.Width * 2, plansza.Height);

            for (int i = 0; i < 10; i++)
            {
                for (int j = 0; j < 10; j++)
                {
                    myShips[i,j] = new Ship(ShipKind.Null,false);
                    enemyShips[i, j] = new Ship(ShipKind.Null, false);
                }
            }

            actualKind = ShipKind.Small;
        }
        /// <summary>
        /// Returns the control to the start of placement: empty grids, full ship counts, ids from
        /// 10 and the enemy board dimmed. horizontal, whoAmI and canShoot keep their values.
        /// </summary>
        public void Reset()
        {
            for (int i = 0; i < 10; i++)
            {
                for (int j = 0; j < 10; j++)
                {
                    myShips[i, j] = new Ship(ShipKind.Null, false);
                    enemyShips[i, j] = new Ship(ShipKind.Null, false);
                }
            }
            biggestShipsCount = 1;
            biggerShipsCount = 2;
            bigShipsCount = 3;
            smallShipsCount = 4;
            actualKind = ShipKind.Small;

            dimmRight = true;
            dimmLeft = false;
            idCounter = 10;
        }
        /// <summary>
        /// During placement, a left click tries to put the current kind at the cell under the last
        /// mouse position, and a right click flips orientation. Each successful PutShip lowers that
        /// kind's count and idCounter. When the count reaches 0 the next kind starts: one-cell,
        /// two-cell, three-cell, four-cell, then Null.
        /// </summary>
        private void ShipsControl_MouseClick(object sender, MouseEventArgs e)
        {
            int x;
            int y;

            // Same fallback as the preview; for mx below 54 the estimate truncates toward zero, so
            // mx = 10 gives (10 - 24) / 30 = 0, never a negative column.
            int[] table = GetCoordinates(mx, my, Who.Me);
            if (table[0] != 999 && table[1] != 999)
            {
                x = table[0];
                y = table[1];
            }
            else
            {
                x = (mx - 24) / 30;
                y = (my - 24) / 30;
            }
            // Clamps so a mouse right of or below the board still maps to a valid index.
            if (x > 9) x = 9;
            if (y > 9) y = 9;

            switch (actualKind)
            {
                case ShipKind.Small:
                    if (e.Button == MouseButtons.Left)
                    {
                        // One-cell ships are always passed as horizontal, whatever the current
                        // orientation.
                        if(PutShip(0, x, y, ShipKind.Small, Orientation.Horizontal, whoAmI))
                        {
                            smallShipsCount--;
                            idCounter--;
                        }
                            
                    }
                    if (e.Button == MouseButtons.Right)
                    {
                        if (horizontal)
                        { 
                            horizontal = false;
                        }
                        else
                        {
                            horizontal = true;
                        }
                    }
                    // Checked after the click is handled, so the click that places the last ship
                    // of a kind also switches to the next kind.
                    if(smallShipsCount == 0)
                    {
                        actualKind = ShipKind.Big;
                        return;
                    }
                    break;

                case ShipKind.Big:
                    if (e.Button == MouseButtons.Left)
                    {
                        if (horizontal)
                        {
                            if (PutShip(0, x, y, ShipKind.Big, Orientation.Horizontal, whoAmI))
                            {
                                bigShipsCount--;
                                idCounter--;
                            }
                               
                        }
                        else
                        if(PutShip(0, x, y, ShipKind.Big, Orientation.Vertical, whoAmI))
                        {
                            bigShipsCount--;
                            idCounter--;
                        }
                          
                    }
                    if (e.Button == MouseButtons.Right)
                    {
                        if (horizontal)
                        {
                            horizontal = false;
                        }
                        else
                        {
                            horizontal = true;
                        }
                    }
                    if (bigShipsCount == 0)
                    {
                        actualKind = ShipKind.Bigger;
                        return;
                    }
                    break;

                case ShipKind.Bigger:
                    if (e.Button == MouseButtons.Left)
                    {
                        if (horizontal)
                        {
                            if (PutShip(0, x, y, ShipKind.Bigger, Orientation.Horizontal, whoAmI))
                            {
                                biggerShipsCount--;
                                idCounter--;
                            }
                               
                        }
                        else
                        if (PutShip(0, x, y, ShipKind.Bigger, Orientation.Vertical, whoAmI))
                        {
                            biggerShipsCount--;
                            idCounter--;
                        }
                           
                    }
                    if (e.Button == MouseButtons.Right)
                    {
                        if (horizontal)
                        {
                            horizontal = false;
                        }
                        else
                        {
                            horizontal = true;
                        }
                    }
                    if (biggerShipsCount == 0)
                    {
                        actualKind = ShipKind.Biggest;
                        return;
                    }
                    break;

                case ShipKind.Biggest:
                    if (e.Button == MouseButtons.Left)
                    {
                        if (horizontal)
                        {
                            if (PutShip(0, x, y, ShipKind.Biggest, Orientation.Horizontal, whoAmI))
                            {
                                biggestShipsCount--;
                                idCounter--;
                            }
                              
                        }
                        else
                        if (PutShip(0, x, y, ShipKind.Biggest, Orientation.Vertical, whoAmI))
                        {
                            biggestShipsCount--;
                            idCounter--;
                        }
                          
                    }
                    if (e.Button == MouseButtons.Right)
                    {
                        if (horizontal)
                        {
                            horizontal = false;
                        }
                        else
                        {
                            horizontal = true;
                        }
                    }
                    if (biggestShipsCount == 0)
                    {
                        // Null here ends placement; later clicks take the firing path.
                        actualKind = ShipKind.Null;

                        if(StatkiRozmieszczoneEvent != null)
                            StatkiRozmieszczoneEvent(this.myShips);

                        // Swaps the dimming so the enemy board is lit and the own board dimmed.
                        dimmLeft = true;
                        dimmRight = false;
                        
                        return;
                    }
                    break;

                // Firing: the enemy cell is not marked here. Its column and row are passed on only
                // when ClikEvent has a subscriber and canShoot is set.
                case ShipKind.Null: //oznacza że statki zostały rozmieszczone i do przeciwnika można strzelać :)
                    // Uses the click position rather than mx and my, and Who.Enemy so the right
                    // board's offset is applied; clicks in gaps or off that board give 999 and are
                    // ignored.
                    int[] t = GetCoordinates(e.X, e.Y, Who.Enemy);
                    
                    if(t[0] != 999 && t[1] != 999)
                    {
                        if (ClikEvent != null && canShoot)
                        {
                            ClikEvent(t[0], t[1]);
                           
                        }  
                    }
                    break;
            }

        }
        /// <summary>
        /// Refresh repaints at once, so the placement preview follows the cursor.
        /// </summary>
        private void ShipsControl_MouseMove(object sender, MouseEventArgs e)
        {
            mx = e.X;
            my = e.Y;
            Refresh();
        }
        /// <summary>
        /// Maps a pixel position to a [column, row] pair by testing it against ten spans, each
        /// strictly between 30 + 28i and 54 + 28i. An index is 999 when no span contains it, which
        /// happens on tile borders, in the 4-pixel gaps and outside the board. Who.Enemy shifts
        /// only the x spans, by 322. Example: (120, 60) for Who.Me gives column 3, since 114 &lt;
        /// 120 &lt; 138, and row 1, since 58 &lt; 60 &lt; 82.
        /// </summary>
        private int[] GetCoordinates(int x, int y, Who who)
        {
            int[,] table = new int[10, 2];

            table[0, 0] = 30;
            table[0, 1] = 54;
            table[1, 0] = 58;
            table[1, 1] = 82;
            table[2, 0] = 86;
            table[2, 1] = 110;
            table[3, 0] = 114;
            table[3, 1] = 138;
            table[4, 0] = 142;
            table[4, 1] = 166;
            table[5, 0] = 170;
            table[5, 1] = 194;
            table[6, 0] = 198;
            table[6, 1] = 222;
            table[7, 0] = 226;
            table[7, 1] = 250;
            table[8, 0] = 254;
            table[8, 1] = 278;
            table[9, 0] = 282;
            table[9, 1] = 306;

            int a, b;

            // 999 is the "no cell" marker every caller tests for.
            a = b = 999;

            for (int i = 0; i < 10; i++)
            {
                if (who == Who.Me)
                {
                    if (x > table[i, 0] && x < table[i, 1])
                    {
                        a = i;
                    }
                    if (y > table[i, 0] && y < table[i, 1])
                    {
                        b = i;
                    }
                }
                else
                {
                    if (x > table[i, 0]+322 && x < table[i, 1]+322)
                    {
                        a = i;
                    }
                    if (y > table[i, 0] && y < table[i, 1])
                    {
                        b = i;
                    }
                }
            }
            // Index 0 holds the column and index 1 the row.
            int[] cell = new int[2];
            cell[0] = a;
            cell[1] = b;
            return cell;
        }
    }
}
