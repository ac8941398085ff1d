namespace GoGame
{
    /// <summary>
    /// A stone on the board by column and row, 0 to 8. Its colour is the list that holds it.
    /// Public with a parameterless constructor, so the lists can be sent as XML.
    /// </summary>
    public class Stone
    {
        public int boardX, boardY;

        public Stone() { }
        public Stone(int _boardX, int _boardY)
        {
            boardX = _boardX;
            boardY = _boardY;
        }
    }
}
