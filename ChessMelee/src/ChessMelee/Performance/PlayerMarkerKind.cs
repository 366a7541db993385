/*
 * Distinguishes the kinds of player board markers: move, capture and enemy highlight.
 */
namespace ChessMelee.Performance
{
    public enum PlayerMarkerKind { Move, Capture, EnemyHighlight }
}
