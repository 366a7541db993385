/// <summary>
/// Selects the JSON backend to use: Unity's JsonUtility or LitJson.
/// </summary>
public enum JsonType
{
    JsonUtility,
    LitJson
}
