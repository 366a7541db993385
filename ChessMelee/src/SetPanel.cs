/*
 * Settings panel that binds two toggles and two sliders to DataMgr's musicData. Init copies the
 * stored values into the controls and then adds the listeners. The music controls also act on the
 * Music player at once, while the sound controls only update the data. Nothing is written to
 * storage until SaveAndClose or Save calls SaveMusicData.
 */
using UnityEngine.UI;

public class SetPanel : BasePanel
{
    public Toggle toggleMusic;
    public Toggle toggleSound;        // 音效开关 Toggle
    public Slider sliderMusic;        // 音乐调节滑动条
    public Slider sliderSound;
    public Button buttonSaveAndClose;

    public override void Init()
    {
        // The controls are filled before any listener is added, so none of the handlers below run
        // during this initial sync.
        MusicData musicData = DataMgr.Instance.musicData;

        // 初始化 Toggle 和 Slider 的 UI 状态（与数据同步）
        toggleMusic.isOn = musicData.isMusicOn;
        sliderMusic.value = musicData.musicVolume;
        sliderSound.value = musicData.soundVolume;    // 同步音效音量条
        toggleSound.isOn = musicData.isSoundOn;       // 同步音效开关

        // 监听音乐开关 Toggle：控制音乐播放/暂停，并实时更新数据
        toggleMusic.onValueChanged.AddListener((bool isOn) =>
        {
            Music.Instance.SetIsPlay(isOn);          // 控制音乐播放器暂停/继续
            DataMgr.Instance.musicData.isMusicOn = isOn; // 更新数据对象的音乐开关状态
        });

        // 监听音乐滑动条 Slider：控制音乐音量，并实时更新数据
        sliderMusic.onValueChanged.AddListener((float value) =>
        {
            Music.Instance.SetVolume(value);         // 调节音乐播放器音量
            DataMgr.Instance.musicData.musicVolume = value; // 更新数据对象的音量值
        });

        // 音效开关：只更新开关状态
        toggleSound.onValueChanged.AddListener((bool isOn) =>
        {
            DataMgr.Instance.musicData.isSoundOn = isOn;
        });

        // 音效滑动条：只更新音效音量
        sliderSound.onValueChanged.AddListener((float value) =>
        {
            DataMgr.Instance.musicData.soundVolume = value;
        });

        // 监听保存并关闭按钮：保存数据并隐藏面板
        buttonSaveAndClose.onClick.AddListener(SaveAndClose);
    }

    // 保存数据并关闭面板的核心逻辑
    public void SaveAndClose()
    {
        // Data is saved before the panel hides. Only this method and Save persist changes.
        DataMgr.Instance.SaveMusicData(); // 保存音乐数据
        UIMgr.Instance.HideUI<SetPanel>(true); // 隐藏设置面板
    }
    /// <summary>
    /// Persists the current settings without closing the panel.
    /// </summary>
    public void Save()
    {
        DataMgr.Instance.SaveMusicData();
    }
}
