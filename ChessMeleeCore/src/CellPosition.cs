/*
 * Value type naming a board cell by row and column, compared field by field, so equal positions
 * match as dictionary keys and with == and !=.
 */
using System;

namespace ChessMelee.Core
{
    /// <summary>
    /// A board cell by row and column; (-1, -1) stands for "no cell".
    /// </summary>
    [Serializable]
    public struct CellPosition : IEquatable<CellPosition>
    {
        public int Row;
        public int Column;

        public CellPosition(int row, int column)
        {
            Row = row;
            Column = column;
        }

        public bool Equals(CellPosition other)
        {
            return Row == other.Row && Column == other.Column;
        }

        public override bool Equals(object obj)
        {
            return obj is CellPosition other && Equals(other);
        }

        public override int GetHashCode()
        {
            // The row is scaled by 397 before the XOR, so swapped coordinates rarely collide:
            // (1,2) hashes to 399 and (2,1) to 795.
            return (Row * 397) ^ Column;
        }

        public static bool operator ==(CellPosition left, CellPosition right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(CellPosition left, CellPosition right)
        {
            return !left.Equals(right);
        }

        public override string ToString()
        {
            return "(" + Row + "," + Column + ")";
        }
    }
}
