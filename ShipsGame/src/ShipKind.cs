namespace ShipsGame
{
    /// <summary>
    /// (int)kind + 1 is a ship's length in cells. Null is an empty cell, Missed a shot into water
    /// or a cell ringed around a sunk ship.
    /// </summary>
    public enum ShipKind
    {
        Small = 0,
        Big = 1,
        Bigger = 2,
        Biggest = 3,
        Null,
        Missed
    }
}
