/*
 * Builds straight-line move candidates along the four base directions only, each ray walked from
 * step 1 up to moveRange. Empty squares are kept, the first non-own piece is kept and ends the
 * ray, and an own piece or the -1 wall value ends it without being added.
 */
using System.Collections.Generic;
using ChessMelee.RuntimeRules;
using UnityEngine;

// 棋子"一直线攻击"
// 机制：一枚棋子只有上下左右四个方向持续直线攻击。
// 消灭规则：
//    任意方向上遇到的第一枚敌子可被消灭
public class LinePiece : BasePiece
{
    #region 公开方法
    //返回所有可行落子点
    public override List<Vector2Int> GetAvailableMoves()
    {
        List<Vector2Int> vectors = new List<Vector2Int>();
        int myVal = FactionMapping.ToBoardValue(pieceColor);

        // 统一隔离、休眠和未配置数据：它们都不得创建候选落点。
        if (pieceData == null || pieceData.moveRange <= 0 || isSpirit)
            return vectors;

        //四个基础方向
        foreach (Vector2Int dir in dirs)
        {
            // moveRange caps each ray; with range 2, a piece at (3,3) reaches at most two squares
            // per direction.
            for(int step = 1; step <= pieceData.moveRange; step++)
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
                    // Any non-zero board value other than our own counts as an enemy here.
                    vectors.Add(new Vector2Int(r, c));
                    break;
                }

                // 自子：停止该方向
                break;
            }
        }

        return vectors;
    }
    #endregion
    #region 组件方法
    public override List<Vector2Int> GetEatablePieces(List<Vector2Int> vectors)
    {
        return base.GetEatablePieces(vectors);
    }
    #endregion

}
