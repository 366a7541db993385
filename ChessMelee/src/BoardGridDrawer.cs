using UnityEngine;

/// <summary>
/// 棋盘 19×19 线条绘制器
/// 挂载到 Board Transform 下的任意 GameObject 上（推荐直接挂在 BoardTransform 本身）
///
/// 结构说明（参考 ChessScene 硬编码场景）：
///   BoardTransform（挂载本脚本，占位符，X=-2.5, Y=0, 19.5x19.5，无贴图）
///   └── BoardGridLines（自动创建，所有横竖线的父物体）
///       ├── HLine_0  ~ HLine_18（横线）
///       └── VLine_0  ~ VLine_18（竖线）
/// </summary>
public class BoardGridDrawer : MonoBehaviour
{
    [Header("棋盘原点")]
    public Transform originPosition;

    [Header("线条设置")]
    public Color lineColor = new Color(0.3f, 0.3f, 0.3f, 1f);
    public float lineWidth = 0.01f;
    public int sortingOrder = 2;

    [Header("线条材质（可选）")]
    public Material lineMaterial;

    // 线条容器
    private GameObject linesContainer;
    // 未指定材质时所有线条共用的运行时材质
    private Material runtimeLineMaterial;

    private void Start()
    {
        // Lines are drawn before GameMgr is given the origin; both read the same originPosition,
        // which must be assigned in the Inspector.
        DrawGrid();
        GameMgr.Instance.Init(originPosition);
    }

    /// <summary>
    /// 绘制 19×19 的棋盘线条网格
    /// </summary>
    public void DrawGrid()
    {
        // Destroy is deferred to end of frame, so the old container and the new one coexist for
        // one frame; dropping the reference here keeps later calls from touching the old one.
        ClearGrid();

        linesContainer = new GameObject("BoardGridLines");
        linesContainer.transform.SetParent(transform);
        linesContainer.transform.localPosition = Vector3.zero;

        // Grid size and origin come from LevelConfig, so SetDifficulty must run before this for
        // the lines to match the chosen board.
        int boardSize = LevelConfig.CurrentBoardSize;
        float gridSize = LevelConfig.CurrentGridSize;
        Vector3 originWorldPos = originPosition.position;
        // Lines are offset half a cell down-left of the origin, so the origin sits at the centre
        // of the first cell rather than on a corner.
        float halfGrid = gridSize * 0.5f;
        Vector3 gridOrigin = new Vector3(
            originWorldPos.x - halfGrid,
            originWorldPos.y - halfGrid,
            0f
        );

        // 横线：y 固定，x 从 0 到 boardSize
        for (int i = 0; i < boardSize + 1; i++)
        {
            Vector3 start = new Vector3(gridOrigin.x, gridOrigin.y + i * gridSize, 0f);
            Vector3 end = new Vector3(gridOrigin.x + boardSize * gridSize, gridOrigin.y + i * gridSize, 0f);
            CreateLine($"HLine_{i}", start, end);
        }

        // 竖线：x 固定，y 从 0 到 boardSize
        for (int i = 0; i < boardSize + 1; i++)
        {
            Vector3 start = new Vector3(gridOrigin.x + i * gridSize, gridOrigin.y, 0f);
            Vector3 end = new Vector3(gridOrigin.x + i * gridSize, gridOrigin.y + boardSize * gridSize, 0f);
            CreateLine($"VLine_{i}", start, end);
        }
    }

    /// <summary>
    /// 创建单条线
    /// </summary>
    private void CreateLine(string name, Vector3 start, Vector3 end)
    {
        GameObject lineObj = new GameObject(name);
        lineObj.transform.SetParent(linesContainer.transform);

        LineRenderer lr = lineObj.AddComponent<LineRenderer>();
        lr.positionCount = 2;
        lr.SetPosition(0, start);
        lr.SetPosition(1, end);

        lr.startWidth = lineWidth;
        lr.endWidth = lineWidth;
        lr.startColor = lineColor;
        lr.endColor = lineColor;

        if (lineMaterial != null)
        {
            lr.material = lineMaterial;
        }
        else
        {
            // Lines without a shared material share one runtime material, made once per drawer,
            // so redraws do not pile up new ones.
            if (runtimeLineMaterial == null)
                runtimeLineMaterial = new Material(Shader.Find("Sprites/Default"));
            runtimeLineMaterial.color = lineColor;
            lr.material = runtimeLineMaterial;
        }

        lr.sortingOrder = sortingOrder;
        // Positions are world coordinates, so moving the parent after drawing does not move the
        // lines.
        lr.useWorldSpace = true;
    }

    /// <summary>
    /// 清除线条网格
    /// </summary>
    public void ClearGrid()
    {
        if (linesContainer != null)
        {
            Destroy(linesContainer);
            linesContainer = null;
        }
    }

    /// <summary>
    /// 重新绘制（用于代码中动态刷新）
    /// </summary>
    public void RedrawGrid()
    {
        DrawGrid();
    }
}
