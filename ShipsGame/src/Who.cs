namespace ShipsGame
{
    /// <summary>
    /// Which board a point belongs to: Me is the left (own) board, Enemy the right one.
    /// </summary>
    public enum Who
    {
        Me,
        Enemy
    }
}
