/*
 * Holds difficulty state in static members. SetDifficulty picks the board size, piece count and
 * per-turn time limit, then derives grid spacing and piece scale from them. The static constructor
 * applies Hard, so the initial values callers see are 19, 361 and 90, whatever the field
 * initializers say.
 */
using UnityEngine;

/// <summary>
/// 关卡难度配置
/// </summary>
public static class LevelConfig
{
    public enum Difficulty
    {
        Easy,
        Medium,
        Hard
    }
    public const float BoardWorldSize = 7.7f;
    public static Difficulty CurrentDifficulty { get; private set; } = Difficulty.Hard;
    public static int CurrentBoardSize { get; private set; } = 19;
    public static float CurrentGridSize { get; private set; }
    public static int CurrentPieceCount { get; private set; } = 100;
    /// <summary>
    /// Unlike its neighbours this is a public field, so outside code can write it; SetDifficulty
    /// overwrites it.
    /// </summary>
    public static int CurrentTimeLimitPerTurn = 100;
    public static float CurrentPieceScale { get; private set; }

    private const float PiecePixelSize = 512f;
    private const float PixelsPerUnit = 100f;
    private const float PieceToGridRatio = 0.9f;
    private static readonly float PieceOriginalSize = PiecePixelSize / PixelsPerUnit;

    static LevelConfig()
    {
        SetDifficulty(Difficulty.Hard);
    }

    public static void SetDifficulty(Difficulty difficulty)
    {
        CurrentDifficulty = difficulty;
        switch (difficulty)
        {
            case Difficulty.Easy:
                CurrentBoardSize = 9;
                CurrentPieceCount = 81;
                CurrentTimeLimitPerTurn = 30;
                break;
            case Difficulty.Medium:
                CurrentBoardSize = 14;
                CurrentPieceCount = 196;
                CurrentTimeLimitPerTurn = 60;
                break;
            case Difficulty.Hard:
            // An out-of-range value gets the Hard settings but is still stored in
            // CurrentDifficulty, so GetDifficultyName returns "未知".
            default:
                CurrentBoardSize = 19;
                CurrentPieceCount = 361;
                CurrentTimeLimitPerTurn = 90;
                break;
        }
        // Spacing is the fixed board width over the number of gaps between lines: Hard gives
        // 7.7/18 ≈ 0.428, Easy gives 7.7/8 = 0.9625.
        CurrentGridSize = BoardWorldSize / (CurrentBoardSize - 1);
        // A 512-pixel sprite at 100 pixels per unit is 5.12 units wide, and the scale shrinks it
        // to 90% of a cell: Hard gives 0.428 × 0.9 / 5.12 ≈ 0.075.
        CurrentPieceScale = CurrentGridSize * PieceToGridRatio / PieceOriginalSize;
    }

    public static string GetDifficultyName()
    {
        switch (CurrentDifficulty)
        {
            case Difficulty.Easy: return "简单";
            case Difficulty.Medium: return "中等";
            case Difficulty.Hard: return "困难";
            default: return "未知";
        }
    }
}
