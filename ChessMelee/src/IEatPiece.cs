/*
 * Contract that maps a list of grid coordinates to the positions a piece can eat.
 */
using System.Collections.Generic;
using UnityEngine;

public interface IEatPiece
{
    List<Vector2Int> GetEatablePieces(List<Vector2Int> vectors);
}
