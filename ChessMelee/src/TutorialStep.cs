/*
 * Tutorial event types plus a serializable step holding dialog, grid targets, an auto-piece id and
 * timer settings.
 */
using UnityEngine;

public enum TutorialEventType
{
    /// <summary>
    /// Keep these values explicit: Unity saves enums as integers, so renumbering breaks saved
    /// steps.
    /// </summary>
    None = 0,
    ClickBasket = 1,
    PlacePiece = 2,
    SelectPiece = 3,
    ConfirmMove = 4,
    EnemyAutoPlace = 5,
    EnemyAutoMove = 6,
    AnyClick = 7,
    ComboTwo = 8,
    ComboThree = 9,
    ComboFour = 10,
    ComboFive = 11,
    CapturePiece = 12,
    RevivePiece = 13,
    MatchEnded = 14,
}

[System.Serializable]
public struct TutorialStep
{
    public string note;

    public TutorialEventType requiredEvent;

    [Header("对话框设置")]
    [TextArea(2, 5)]
    public string dialogContent; // 对话框内容

    public Vector2 dialogPos; // 对话框位置

    [Header("目标设置")]
    public Vector2Int targetGridPos; // 目标格子

    public Vector2Int startGridPos; // 起始格子

    public int autoPieceDefinitionId; // 自动落子时使用的棋子定义 ID

    public bool isBasketTarget; // 是否以篮子为目标

    public bool enableTimer;

    /// <summary>
    /// Range only limits the inspector slider; code can still assign any float.
    /// </summary>
    [Range(0, 1000)]
    public float radius;
}
