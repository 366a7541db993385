/*
 * Implements the horse: eight L-shaped jumps, each blocked when the adjacent leg square holds a
 * piece, landing on an empty or enemy square. Captures use the base split, which moves enemy
 * landings out of the move list and drops dormant enemies from both lists.
 */
using System.Collections.Generic;
using ChessMelee.RuntimeRules;
using UnityEngine;

// 马棋子
// 机制：八个日字跳，若马腿格有棋子则阻挡
public class HorsePiece : BasePiece
{
    #region 公开方法

    //返回所有可行落子点
    public override List<Vector2Int> GetAvailableMoves()
    {
        List<Vector2Int> vectors = new List<Vector2Int>();
        // 统一隔离、休眠和未配置数据：它们都不得创建候选落点。
        if (pieceData == null || isSpirit)
            return vectors;
        int myVal = FactionMapping.ToBoardValue(pieceColor);

        foreach (Vector2Int mv in HorseOffsets)
        {
            if (TryHorseMove(mv, myVal, out Vector2Int target))
                vectors.Add(target);
        }

        return vectors;
    }

    #endregion

    #region 私有方法

    private bool TryHorseMove(Vector2Int mv, int my, out Vector2Int target)
    {
        int r = row, c = col;
        int tr = r + mv.y, tc = c + mv.x;

        // 阻塞检测：第一步格子
        target = default;
        int fr = r, fc = c;
        // mv.x is the column offset and mv.y the row offset. The leg lies one square along the
        // two-square axis: from (4,4) with mv (1,2), the leg is (5,4) and the target is (6,5).
        if (Mathf.Abs(mv.y) == 2) { fr = r + (mv.y > 0 ? 1 : -1); fc = c; }
        else if (Mathf.Abs(mv.x) == 2) { fr = r; fc = c + (mv.x > 0 ? 1 : -1); }
        // Only positive values block, so a piece of either faction on the leg stops the jump.
        if (GameMgr.Instance.GetBoardAt(fr, fc) > 0) return false;

        int t = GameMgr.Instance.GetBoardAt(tr, tc);
        if (t == -1) return false;

        // 目标：空地 或 敌子（己子不可走）
        if (t == 0 || (t != my && t > 0))
        {
            target = new Vector2Int(tr, tc);
            return true;
        }
        return false;
    }
    #endregion
    #region 组件方法
    public override List<Vector2Int> GetEatablePieces(List<Vector2Int> vectors)
    {
        return base.GetEatablePieces(vectors);
    }
    #endregion

    // 马的八个跳跃偏移
    private static readonly Vector2Int[] HorseOffsets =
    {
        new Vector2Int(1, 2), new Vector2Int(-1, 2),
        new Vector2Int(1, -2), new Vector2Int(-1, -2),
        new Vector2Int(2, 1), new Vector2Int(-2, 1),
        new Vector2Int(2, -1), new Vector2Int(-2, -1),
    };
}
