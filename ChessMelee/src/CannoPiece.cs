/*
 * Implements the cannon. Its moves run along the four straight directions through empty squares
 * and include the first occupied square met. Captures jump over that occupied square.
 * GetEatablePieces treats every occupied square in the move list as a screen and scans past it
 * along the same line to the first piece. It then strips the screens from the move list, leaving
 * only empty squares as plain moves.
 */
using System.Collections.Generic;
using ChessMelee.RuntimeRules;
using UnityEngine;

// 棋子"隔山直线攻击"（炮）
// 机制：四个基础方向直线移动，经过空地，遇到第一枚棋子（任意阵营）停止。
// 吃子规则：以走法中遇到的棋子为炮架，越过其后的空地，第一枚非休眠敌子可被消灭。
public class CannoPiece : BasePiece
{
    #region 公开方法

    // 返回全部可行走法（含空地与遇到的第一枚棋子）
    public override List<Vector2Int> GetAvailableMoves()
    {
        List<Vector2Int> vectors = new List<Vector2Int>();
        int myVal = FactionMapping.ToBoardValue(pieceColor);

        // 统一隔离、休眠和未配置数据：它们都不得创建候选落点。
        if (pieceData == null || pieceData.moveRange <= 0 || isSpirit)
            return vectors;

        // BasePiece 四个基础方向
        foreach (Vector2Int dir in dirs)
        {
            for (int step = 1; step <= pieceData.moveRange; step++)
            {
                int r = row + dir.y * step;
                int c = col + dir.x * step;

                int target = GameMgr.Instance.GetBoardAt(r, c);
                // A value of -1 ends the direction without adding anything.
                if (target == -1)
                    break;

                // 空地：可走
                if (target == 0)
                {
                    vectors.Add(new Vector2Int(r, c));
                    continue;
                }

                // 棋子：加入并停止该方向
                vectors.Add(new Vector2Int(r, c));
                // The occupied square added above, of either faction, serves only as a screen.
                // GetEatablePieces removes it from the move list, so the cannon never takes it
                // directly.
                break;
            }
        }

        return vectors;
    }

    // 返回全部可行消灭走法（炮架之后遇到的第一枚敌子位置）
    public override List<Vector2Int> GetEatablePieces(List<Vector2Int> vectors)
    {
        if (vectors == null || vectors.Count == 0 || isSpirit)
            return null;

        List<Vector2Int> res = new List<Vector2Int>();
        int myVal = FactionMapping.ToBoardValue(pieceColor);

        // 走法中被棋子占据的格子作为炮架
        List<Vector2Int> jumpers = new List<Vector2Int>();
        foreach (Vector2Int pos in vectors)
        {
            // Any positive board value counts as a screen, whatever its faction or spirit state.
            if(GameMgr.Instance.GetBoardAt(pos.x, pos.y) > 0)
            {
                jumpers.Add(pos);
            }
        }

        foreach (Vector2Int jumper in jumpers)
        {
            int r = jumper.x;
            int c = jumper.y;

            // 必须与炮在同一行或同一列
            if (r != row && c != col)
                continue;

            // 水平方向：跳子在同一行
            if (r == row)
            {
                int step = c > col ? 1 : -1;
                // The scan past the screen has no moveRange limit and runs until the board returns
                // -1 or a piece. For example, with the cannon at (2,2) and the screen at (2,5), it
                // probes (2,6), (2,7) and onward, and captures the first piece found only if it is
                // a non-spirit enemy.
                int colNow = c + step;
                while (true)
                {
                    int board = GameMgr.Instance.GetBoardAt(row, colNow);
                    if (board == -1)
                        break;

                    // 跳过空地
                    if (board == 0)
                    {
                        colNow += step;
                        continue;
                    }

                    // 找到了敌子 → 候选消灭点
                    if (board != myVal && !GameMgr.Instance.GetPieceAt(row, colNow).isSpirit)
                    {
                        Vector2Int jump = new Vector2Int(row, colNow);
                        res.Add(jump);
                    }
                    break; // 无论敌子或己子都停止该方向
                }
            }
            // 垂直方向：跳子在同一列
            else
            {
                int step = r > row ? 1 : -1;
                int rowNow = r + step;
                while (true)
                {
                    int board = GameMgr.Instance.GetBoardAt(rowNow, col);
                    if (board == -1)
                        break;

                    if (board == 0)
                    {
                        rowNow += step;
                        continue;
                    }

                    // 找到了敌子 → 候选消灭点
                    if (board != myVal && !GameMgr.Instance.GetPieceAt(rowNow, col).isSpirit)
                    {
                        Vector2Int jump = new Vector2Int(rowNow, col);
                        res.Add(jump);
                    }
                    break; // 无论敌子或己子都停止该方向
                }
            }
        }

        // 把所有参与跳跃的跳子从通用 vectors 中移除
        if (jumpers.Count > 0)
        {
            // After this, the caller's list holds only empty squares. That only holds if the list
            // passed in is the one GetAvailableMoves returned.
            vectors.RemoveAll(v => jumpers.Contains(v));
        }

        return res;
    }

    #endregion
}
