using ChessMelee.RuntimeRules;

/// <summary>
/// Legacy board codes. Red is the code on the White side's cells and White the code on the Black
/// side's cells, as FactionMapping writes them.
/// </summary>
public enum Chess
{
    White = FactionMapping.BlueBoardValue,
    Red = FactionMapping.RedBoardValue
}
