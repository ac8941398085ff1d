namespace GoGame
{
    /// <summary>
    /// One stone of a past position. GoControl keeps the position after each move or pass as a
    /// list of State in column order, starting with the empty board; the list of those is the
    /// game's history. A move may not bring back a position in it (ko), and three equal positions
    /// at its end mean that both players passed.
    /// </summary>
    public class State
    {
        public int boardX, boardY;
        public bool white;

        public State() { }
        public State(int _boardX, int _boardY, bool _white)
        {
            boardX = _boardX;
            boardY = _boardY;
            white = _white;
        }
    }
}
