using System;
using System.Collections.Generic;
using System.Drawing;

namespace CheckersGame
{
    [Serializable]
    public class Stone
    {
        #region Declarations
        public bool white, sheIsALady;
        public int boardX, boardY, realX, realY, 
                   backRealX, backRealY;
        /// <summary>
        /// Board offset, kept so RecalculateBoardPosition can undo the pixel conversion.
        /// </summary>
        private int oX, oY;
        #endregion
        public bool isForced, gone;
        public bool[] mustHit = new bool[] { false, false, false, false };
        public List<List<Point>> forcedPath = new List<List<Point>>();
        public int pathLength;
        /// <summary>
        /// Leaves the offset at zero, so recalculation treats pixel coordinates as measured from
        /// the origin.
        /// </summary>
        public Stone() { }
        public Stone(int _boardX,
                     int _boardY,
                     bool _white, 
                     bool _sheIsALady, 
                     int offsetX, 
                     int offsetY)
        {
            boardX = _boardX;
            boardY = _boardY;
            white = _white;
            sheIsALady = _sheIsALady;
            // Each square is 50 pixels, so square (2,3) with offset (10,20) gives pixel position
            // (110,170).
            realX = offsetX + 50 * boardX;
            realY = offsetY + 50 * boardY;
            //handling offset
            oX = offsetX;
            oY = offsetY;
        }

        public void RecalculateBoardPosition(){
            // Reverses the constructor's mapping; integer division floors positive distances, so
            // pixel x 134 with offset 10 maps to column 2.
            boardX = (realX - oX) / 50;
            boardY = (realY - oY) / 50;
        }
    }
}
