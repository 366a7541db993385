/// <summary>
/// Saved audio settings; both start on, with volumes at 0.5.
/// </summary>
public class MusicData
{
    public bool isMusicOn = true;
    public bool isSoundOn = true;
    public float musicVolume = 0.5f;
    public float soundVolume = 0.5f;
}
