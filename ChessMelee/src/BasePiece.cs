/*
 * Holds a piece's faction, board square, dormant (spirit) flag and configuration, and supplies the
 * default move generation that the other pieces override. Squares in the returned lists are stored
 * as (row, column) in x and y, while direction vectors keep the column step in x and the row step
 * in y. GetAvailableMoves produces candidate squares. GetEatablePieces then moves the
 * enemy-occupied ones out of that same list into a capture list, so it must run after move
 * generation, on the list that generation returned.
 */
using ChessMelee.RuntimeRules;
using System.Collections.Generic;
using ChessMelee.Core;
using UnityEngine;

public class BasePiece : MonoBehaviour, IEatPiece
{
    public PieceColor pieceColor;
    public int row;
    public int col;
    public bool isSpirit = false;
    public PieceData pieceData;
    [System.NonSerialized]
    public int coreInstanceId;

    public void SetPosition(int r, int c)
    {
        row = r;
        col = c;
    }

    public void InitPiece(PieceData data)
    {
        if (data == null)
            throw new System.ArgumentNullException(nameof(data));

        pieceData = data;
        // Reused scene pieces must not retain the spirit state of a previous assignment.
        isSpirit = false;
        pieceColor = FactionMapping.FromPieceDataColor(data.color);
    }

    // 子类重写此方法，返回该棋子当前可行的所有落子点（不含消灭走法）
    public virtual List<Vector2Int> GetAvailableMoves()
    {
        var vectors = new List<Vector2Int>();
        int mine = FactionMapping.ToBoardValue(pieceColor);

        // 统一隔离、休眠和未配置数据：它们都不得创建候选落点。
        if (pieceData == null || pieceData.moveRange <= 0 || isSpirit)
            return vectors;

        // 四个基础方向
        foreach (Vector2Int dir in dirs)
        {
            // Walks up to moveRange squares per direction and stops at the first non-zero board
            // value, so any piece and any -1 square both end the ray. For example, at row 3, col 4
            // with moveRange 2 and direction (1,0), it probes (3,5) and then (3,6).
            for (int step = 1; step <= pieceData.moveRange; step++)
            {
                int r = row + dir.y * step;
                int c = col + dir.x * step;

                int target = GameMgr.Instance.GetBoardAt(r, c);
                if (target != 0) //如果不是空地，停止此方向
                    break;

                // 普通走法：只加空地
                vectors.Add(new Vector2Int(r, c));
            }
        }

        return vectors;
    }

    // 子类重写此方法，返回该棋子当前可行的所有消灭走法
    public virtual List<Vector2Int> GetEatablePieces(List<Vector2Int> vectors)
    {
        // Null or empty input yields null, not an empty list.
        if (vectors == null || vectors.Count == 0)
            return null;

        List<Vector2Int> res = new List<Vector2Int>();
        int myVal = FactionMapping.ToBoardValue(pieceColor);
        
        // 倒序遍历，避免 RemoveAt 导致的跳过元素
        for (int i = vectors.Count - 1; i >= 0; i--)
        {
            Vector2Int v = vectors[i];
            // 该点被敌子占据，就可以被吃
            int val = GameMgr.Instance.GetBoardAt(v.x, v.y);
            if (val != -1 && val != 0 && val != myVal)
            {
                // An enemy spirit is still removed from the move list below but is never added as
                // a capture, so that square ends up in neither list.
                if(!GameMgr.Instance.GetPieceAt(v.x, v.y).isSpirit)
                {
                    res.Add(v);
                }
                // 从通用列表中移除，因为它被归类到了消灭走法
                vectors.RemoveAt(i);
            }
        }

        return res;
    }

    // 该棋子四个基础方向
    protected Vector2Int[] dirs =
    {
        new Vector2Int(1, 0), new Vector2Int(-1, 0),
        new Vector2Int(0, 1), new Vector2Int(0, -1),
    };

    // 该棋子四个斜向
    protected static readonly Vector2Int[] offsets =
    {
        new Vector2Int(1, 1), new Vector2Int(1, -1),
        new Vector2Int(-1, 1), new Vector2Int(-1, -1),
    };
}
