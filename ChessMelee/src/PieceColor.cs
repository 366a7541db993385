/*
 * Two piece colors; Black is first, so it is the default value 0.
 */
using UnityEngine;

public enum PieceColor
{
    Black,
    White
}
