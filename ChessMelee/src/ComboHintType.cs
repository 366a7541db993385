/// <summary>
/// Enumerates four combo hint kinds, named for combo sizes two through five.
/// </summary>
public enum ComboHintType
{
    TwoEliminate,
    ThreeSummon,
    FourChoice,
    FiveAscend
}
