/*
 * Draws a faint reference grid for the board as scene-view gizmos in the XY plane, with cell size
 * and origin copied from GameMgr when the component's fields are initialized.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// 解耦版 Visualizer: 负责在编辑模式下通过 Gizmos 绘制棋盘网格参考
/// </summary>
public class TutorialVisualizer : MonoBehaviour
{
    [Header("场景对象引用 (请拖入场景中的物体)")]
    public TutorialMask maskCtrl;
    public TutorialDialog dialogCtrl;
    public PieceBasket basketCtrl;

    [Header("当前要编辑的数据")]
    public TutorialStageSO targetStageSO;
    [Header("当前编辑的步骤")]
    [Min(0)] public int editingStepIndex = 0;
    [Header("配置")]
    public float gridSize = GameMgr.Instance.GridSize;
    public Vector3 boardOrigin = GameMgr.Instance.BoardOriginPos;

    private void OnDrawGizmos()
    {
        // 绘制棋盘网格参考
        Gizmos.color = new Color(0.5f, 0.5f, 0.5f, 0.2f);
        int size = GameMgr.SIZE;
        // Using <= draws SIZE + 1 lines per axis, which closes the outer border.
        for (int i = 0; i <= size; i++)
        {
            // With SIZE 8 and gridSize 1, lines sit at offsets 0 through 8, each spanning 8 units
            // from boardOrigin.
            float offset = i * gridSize;
            // 垂直线
            Gizmos.DrawLine(boardOrigin + new Vector3(offset, 0, 0), boardOrigin + new Vector3(offset, size * gridSize, 0));
            // 水平线
            Gizmos.DrawLine(boardOrigin + new Vector3(0, offset, 0), boardOrigin + new Vector3(size * gridSize, offset, 0));
        }
    }
}
