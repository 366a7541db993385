/*
 * Implements the minister: a two-square diagonal step that needs the middle square empty and may
 * land on any board value except its own faction's or -1. Captures come from the base split of
 * that list.
 */
using System.Collections.Generic;
using ChessMelee.RuntimeRules;
using UnityEngine;

// 相棋子
// 机制：四个斜线上，隔一个格子且该格子为空，可落子；否则不能走
public class MinisterPiece : BasePiece
{
    #region 公开方法

    // 返回所有可行落子点
    public override List<Vector2Int> GetAvailableMoves()
    {
        List<Vector2Int> vectors = new List<Vector2Int>();
        if (pieceData == null || pieceData.moveRange <= 0 || isSpirit)
            return vectors;
        int myVal = FactionMapping.ToBoardValue(pieceColor);

        // 四个斜向
        foreach (Vector2Int dir in offsets)
        {
            int r = row + dir.y;
            int c = col + dir.x;
            if (GameMgr.Instance.GetBoardAt(r, c) != 0)
                continue;

            // Example: from (2,2) with direction (1,1), the middle square is (3,3) and the landing
            // is (4,4).
            r = row + dir.y * 2;
            c = col + dir.x * 2;
            int target = GameMgr.Instance.GetBoardAt(r, c);
            if (target == -1)
                continue;
            if (target == 0 || target != myVal)
                vectors.Add(new Vector2Int(r, c));
        }

        return vectors;
    }

    // 返回全部可行消灭走法
    public override List<Vector2Int> GetEatablePieces(List<Vector2Int> vectors)
    {
        return base.GetEatablePieces(vectors);
    }

    #endregion
}
