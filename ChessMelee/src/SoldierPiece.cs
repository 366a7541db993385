/*
 * Builds a soldier's candidate cells from GameMgr's board grid. It moves one step forward or
 * sideways into empty cells only, and captures one step diagonally forward. Forward is +1 row for
 * Black and -1 row for every other colour.
 */
using System.Collections.Generic;
using UnityEngine;
using ChessMelee.RuntimeRules;

public class SoldierPiece : BasePiece
{
    public override List<Vector2Int> GetAvailableMoves()
    {
        List<Vector2Int> vectors = new List<Vector2Int>();
        // 统一隔离、休眠和未配置数据：它们都不得创建候选落点。
        if (pieceData == null || isSpirit)
            return vectors;
        int forward = pieceColor == PieceColor.Black ? 1 : -1;

        TryAddEmptyCell(row + forward, col, vectors);
        TryAddEmptyCell(row, col + 1, vectors);
        TryAddEmptyCell(row, col - 1, vectors);

        return vectors;
    }

    public override List<Vector2Int> GetEatablePieces(List<Vector2Int> vectors)
    {
        List<Vector2Int> result = new List<Vector2Int>();
        if (isSpirit)
            return result;
        // The soldier's own faction value on the board. Cells that hold it are its own pieces and
        // cannot be captured.
        int board = FactionMapping.ToBoardValue(pieceColor);
        int forward = pieceColor == PieceColor.Black ? 1 : -1;

        TryAddEnemyDiagonal(row + forward, col + 1, board, result);
        TryAddEnemyDiagonal(row + forward, col - 1, board, result);

        return result;
    }

    private void TryAddEmptyCell(int r, int c, List<Vector2Int> res)
    {
        int v = GameMgr.Instance.GetBoardAt(r, c);
        // Only cells whose board value is 0 can be entered, so a soldier can never move onto any
        // piece.
        if (v == 0) res.Add(new Vector2Int(r, c));
    }

    private void TryAddEnemyDiagonal(int r, int c, int my, List<Vector2Int> res)
    {
        int v = GameMgr.Instance.GetBoardAt(r, c);
        // Cells with a value of -1, empty cells and own-faction cells are skipped. A target that
        // is a spirit is also skipped, so it cannot be captured.
        if (v == -1) return;
        if (v == 0 || v == my) return;
        BasePiece target = GameMgr.Instance.GetPieceAt(r, c);
        if (target.isSpirit) return;
        res.Add(new Vector2Int(r, c));
    }
}
