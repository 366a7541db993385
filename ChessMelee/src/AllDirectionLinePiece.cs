/*
 * Builds queen-style move candidates: each of the eight directions is walked one step at a time up
 * to moveRange. Empty squares are kept, the first non-own piece is kept and ends that ray, and an
 * own piece or the -1 wall value ends it without being added. Choosing which squares can be eaten
 * is left to the base class.
 */
using System.Collections.Generic;
using ChessMelee.RuntimeRules;
using UnityEngine;

// 棋子"一直线八方向"
// 机制：一枚棋子可以像皇后一样，在八个方向上直线移动。
// 消灭规则：
//   - 某方向上遇到的第一枚敌子可以被消灭
//   - 遇到己子或墙，该方向停止
public class AllDirectionLinePiece : BasePiece
{
    #region 公开方法

    // 返回所有可行落子点：一个方向从 1 开始直到 moveRange；
    // 遇到敌子 → 加入并立即停止；遇到己子或墙 → 停止。
    public override List<Vector2Int> GetAvailableMoves()
    {
        // Entries are stored as (row, column), so x holds the row even though direction vectors
        // use x for the column.
        List<Vector2Int> vectors = new List<Vector2Int>();
        int myVal = FactionMapping.ToBoardValue(pieceColor);

        // 统一隔离、休眠和未配置数据：它们都不得创建候选落点。
        if (pieceData == null || pieceData.moveRange <= 0 || isSpirit)
            return vectors;

        //四个基础方向
        foreach (Vector2Int dir in dirs)
        {
            for (int step = 1; step <= pieceData.moveRange; step++)
            {
                // Example: from (4,4) with moveRange 3 and direction (1,0), the ray reaches (4,5),
                // (4,6), (4,7); an enemy at (4,6) makes it the last entry.
                int r = row + dir.y * step;
                int c = col + dir.x * step;

                int target = GameMgr.Instance.GetBoardAt(r, c);
                // -1 marks a wall or off-board square; it ends the ray and is never added.
                if (target == -1)
                    break;

                // 空地：可走
                if (target == 0)
                {
                    vectors.Add(new Vector2Int(r, c));
                    continue;
                }

                // 敌子：最后一步，可消灭
                if (target != myVal)
                {
                    vectors.Add(new Vector2Int(r, c));
                    break;
                }

                // 自子：停止该方向
                break;
            }
        }

        // 四个斜向
        foreach (Vector2Int dir in offsets)
        {
            for (int step = 1; step <= pieceData.moveRange; step++)
            {
                int r = row + dir.y * step;
                int c = col + dir.x * step;

                int target = GameMgr.Instance.GetBoardAt(r, c);
                if (target == -1)
                    break;

                // 空地：可走
                if (target == 0)
                {
                    vectors.Add(new Vector2Int(r, c));
                    continue;
                }

                // 敌子：最后一步，可消灭
                if (target != myVal)
                {
                    vectors.Add(new Vector2Int(r, c));
                    break;
                }

                // 自子：停止该方向
                break;
            }
        }

        return vectors;
    }

    // 返回全部可行消灭走法
    public override List<Vector2Int> GetEatablePieces(List<Vector2Int> vectors)
    {
        // The base class picks the eatable squares from the candidates built above.
        return base.GetEatablePieces(vectors);
    }

    #endregion
}
