/*
 * Generates the knight's moves by anchoring on its own king's square from GetKingPosition, and
 * returns nothing if either coordinate is negative. The piece's position relative to the king
 * picks one of three routines: on the king's row or column, on a corner of the 3×3 around the
 * king, or anywhere else. The two ray routines share AddDiagonalRaysWithLimit. Enemy squares
 * reached go into the same list, and the base GetEatablePieces later separates them out as
 * captures.
 */
using System.Collections.Generic;
using ChessMelee.RuntimeRules;
using UnityEngine;

// 棋子"锚定攻击"，走法以己方帅的位置为锚点
// 与帅同排/同列：朝帅方向的两条斜线
// 在帅周围 3×3 内：四斜向各走 1 步（不出 3×3）
// 其余位置：朝帅靠近的斜线方向
// 斜线进入帅周围 3×3 或到达帅所在行/列时停止
public class KnightPiece : BasePiece
{
    #region 公开方法
    public override List<Vector2Int> GetAvailableMoves()
    {
        List<Vector2Int> res = new List<Vector2Int>();

        if (pieceData == null || isSpirit) return res;

        Vector2Int kingPos = GameMgr.Instance.GetKingPosition(pieceColor);
        if (kingPos.x < 0 || kingPos.y < 0) return res;

        // kingPos.x is the king's row and kingPos.y its column, and the 3×3 box spans each ±1.
        int kingMinRow = kingPos.x - 1, kingMaxRow = kingPos.x + 1;
        int kingMinCol = kingPos.y - 1, kingMaxCol = kingPos.y + 1;
        bool inKingInner = row >= kingMinRow && row <= kingMaxRow &&
                           col >= kingMinCol && col <= kingMaxCol;

        // 同排/同列：锚向帅方向
        if (row == kingPos.x || col == kingPos.y)
        {
            // This check runs first, so squares directly beside the king also use the two rays,
            // and the 3×3 branch below only ever sees the box's four corner squares.
            AddDiagonalLinesTowardKing(kingPos, kingMinRow, kingMaxRow, kingMinCol, kingMaxCol, res);
        }
        // 在帅中心 3×3 内（含边），四斜向 1 步，不出 3×3
        else if (inKingInner)
        {
            AddPalaceDiagonalSteps(kingPos, kingMinRow, kingMaxRow, kingMinCol, kingMaxCol, res);
        }
        // 对角区域：朝帅靠近的方向斜线
        else
        {
            AddDirectionalDiagonalRays(kingPos, kingMinRow, kingMaxRow, kingMinCol, kingMaxCol, res);
        }

        return res;
    }
    #endregion

    #region 私有方法

    // 朝帅方向的两条斜线
    private void AddDiagonalLinesTowardKing(Vector2Int kingPos,
        int minR, int maxR, int minC, int maxC, List<Vector2Int> res)
    {
        Vector2Int ur = new Vector2Int(1, 1);
        Vector2Int dr = new Vector2Int(1, -1);
        Vector2Int ul = new Vector2Int(-1, 1);
        Vector2Int dl = new Vector2Int(-1, -1);

        List<Vector2Int> targetDirs = new List<Vector2Int>();

        if (row == kingPos.x)
        {
            // Since direction vectors carry the column step in x, a piece left of the king (col <
            // king col) gets two rays that both step one column right, one moving a row up and one
            // a row down.
            if (col < kingPos.y) { targetDirs.Add(ur); targetDirs.Add(dr); }
            else if (col > kingPos.y) { targetDirs.Add(ul); targetDirs.Add(dl); }
        }
        else if (col == kingPos.y)
        {
            if (row < kingPos.x) { targetDirs.Add(ur); targetDirs.Add(ul); }
            else if (row > kingPos.x) { targetDirs.Add(dr); targetDirs.Add(dl); }
        }

        // This is empty only when the piece sits on the king's own square.
        if (targetDirs.Count == 0) return;

        AddDiagonalRaysWithLimit(targetDirs, kingPos, minR, maxR, minC, maxC, res);
    }

    // 帅中心 3×3 内：四斜向 1 步
    private void AddPalaceDiagonalSteps(Vector2Int kingPos,
        int minR, int maxR, int minC, int maxC, List<Vector2Int> res)
    {
        int myVal = FactionMapping.ToBoardValue(pieceColor);

        foreach (Vector2Int d in offsets)
        {
            // From a corner of the 3×3, the only diagonal step that stays inside the box lands on
            // the king's square.
            int nr = row + d.y;            int nc = col + d.x;

            // 越界
            if (nr < minR || nr > maxR || nc < minC || nc > maxC) continue;

            int nb = GameMgr.Instance.GetBoardAt(nr, nc);
            if (nb == -1) continue;

            if (nb == 0 ||
                (nb != myVal && nb > 0 && !GameMgr.Instance.GetPieceAt(nr, nc).isSpirit))
            {
                res.Add(new Vector2Int(nr, nc));
            }
        }
    }

    // 帅对角区域：朝帅靠近的斜方向
    private void AddDirectionalDiagonalRays(Vector2Int kingPos,
        int minR, int maxR, int minC, int maxC, List<Vector2Int> res)
    {
        List<Vector2Int> closerDirs = new List<Vector2Int>();

        foreach (Vector2Int d in offsets) // ur, dr, ul, dl
        {
            int nr = row + d.y;            int nc = col + d.x;
            // Off the king's row and column, every diagonal changes both distances by one, so
            // exactly one direction qualifies. For example, at (1,1) with the king at (5,5), only
            // (1,1) qualifies; its ray probes (2,2) and (3,3), then stops after (4,4) inside the
            // 3×3.
            if (IsCloserToKing(nr, nc, kingPos))
                closerDirs.Add(d);
        }

        if (closerDirs.Count == 0) return;

        AddDiagonalRaysWithLimit(closerDirs, kingPos, minR, maxR, minC, maxC, res);
    }

    // 斜射线公共逻辑：进入帅周围 3×3 或到达帅行/帅列时截断，遇子截断
    private void AddDiagonalRaysWithLimit(List<Vector2Int> dirs, Vector2Int kingPos,
        int minR, int maxR, int minC, int maxC, List<Vector2Int> res)
    {
        int myVal = FactionMapping.ToBoardValue(pieceColor);
        foreach (Vector2Int d in dirs)
        {
            for (int step = 1; ; step++)
            {
                int nr = row + d.y * step;
                int nc = col + d.x * step;

                int nb = GameMgr.Instance.GetBoardAt(nr, nc);
                if (nb == -1) break;

                bool inKingZone = nr >= minR && nr <= maxR && nc >= minC && nc <= maxC;
                bool isKingBoundary = nr == kingPos.x || nc == kingPos.y;

                if (nb == 0)
                {
                    // 空地
                    res.Add(new Vector2Int(nr, nc));
                    // Example: with the piece at (5,1) and the king at (5,5), the ray (1,1) probes
                    // (6,2), (7,3) and (8,4), then stops after (9,5) on the king's column,
                    // provided all of these are empty.
                    if (inKingZone || isKingBoundary)
                        break; // 进入 3×3 或到达帅行/列，停止
                    continue;
                }

                // (nr, nc) 有棋子
                if (nb == myVal || nb <= 0)
                {
                    // 己子或墙阻挡
                    break;
                }

                // 敌子
                BasePiece targetPiece = GameMgr.Instance.GetPieceAt(nr, nc);
                // A dormant enemy is neither listed nor passed through. A null lookup skips this
                // check and is listed like any enemy.
                if (targetPiece != null && targetPiece.isSpirit)
                {
                    // 休眠中的敌子不受攻击，阻挡射线
                    break;
                }

                // **可消灭路径上的第一枚敌子**，加入后停止
                res.Add(new Vector2Int(nr, nc));
                break;
            }
        }
    }

    // 判断 (r, c) 与帅的行距、列距是否都不大于当前位置
    private bool IsCloserToKing(int r, int c, Vector2Int kingPos)
    {
        int currRowDist = Mathf.Abs(row - kingPos.x);
        int currColDist = Mathf.Abs(col - kingPos.y);
        int newRowDist = Mathf.Abs(r - kingPos.x);
        int newColDist = Mathf.Abs(c - kingPos.y);
        return newRowDist <= currRowDist && newColDist <= currColDist;
    }

    #endregion

    #region 组件方法
    public override List<Vector2Int> GetEatablePieces(List<Vector2Int> vectors)
    {
        return base.GetEatablePieces(vectors);
    }
    #endregion
}
