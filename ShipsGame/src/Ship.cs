namespace ShipsGame
{
    /// <summary>
    /// One cell of a board. A ship's cells share its id (10 down to 1); empty and missed cells
    /// keep id 0.
    /// </summary>
    public class Ship
    {
        public ShipKind kind;
        public bool hit;
        public int id;

        public Ship(ShipKind _kind, bool _hit)
        {
            kind = _kind;
            hit = _hit;
        }

        public Ship(ShipKind _kind, bool _hit, int _id)
            : this(_kind, _hit)
        {
            id = _id;
        }
    }
}
