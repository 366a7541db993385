/*
 * Difficulty picker whose routing depends on an entry mode set before it is shown. PrepareForEntry
 * stores the mode in a static field. ShowMe copies it into the instance and resets the static
 * field to LocalAI, so each preparation applies to one showing only and an unprepared showing
 * counts as local. A network entry sets the difficulty, prepares PPPanel and shows it. A local
 * entry opens LocalModeSelectPanel configured with the chosen difficulty.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>难度选择；单机进入本地模式选择，联机进入匹配。</summary>
public class LevelPanel : BasePanel
{
    public enum EntryMode
    {
        LocalAI,
        NetworkMatch
    }

    private static EntryMode s_nextEntryMode = EntryMode.LocalAI;

    public Button btnLevel1;
    public Button btnLevel2;
    public Button btnLevel3;
    public Button btnClose;
    public Button btnSet;

    private EntryMode _entryMode;

    public static void PrepareForEntry(EntryMode entryMode)
    {
        s_nextEntryMode = entryMode;
    }

    public override void ShowMe()
    {
        base.ShowMe();
        _entryMode = s_nextEntryMode;
        s_nextEntryMode = EntryMode.LocalAI;
    }

    public override void Init()
    {
        btnLevel1.onClick.AddListener(() => OnDifficultySelected(LevelConfig.Difficulty.Easy));
        btnLevel2.onClick.AddListener(() => OnDifficultySelected(LevelConfig.Difficulty.Medium));
        btnLevel3.onClick.AddListener(() => OnDifficultySelected(LevelConfig.Difficulty.Hard));
        btnClose.onClick.AddListener(() =>
        {
            CloseLevel();
            UIMgr.Instance.ShowUI<ChoosePanel>();
        });
        btnSet.onClick.AddListener(() => UIMgr.Instance.ShowUI<SetPanel>());
    }

    private void OnDifficultySelected(LevelConfig.Difficulty difficulty)
    {
        if (_entryMode == EntryMode.NetworkMatch)
        {
            LevelConfig.SetDifficulty(difficulty);
            PPPanel.PrepareForMatch(difficulty);
            UIMgr.Instance.ShowUI<PPPanel>();
            return;
        }

        UIMgr.Instance.ShowUI<LocalModeSelectPanel>().Configure(difficulty);
    }

    public void CloseLevel()
    {
        UIMgr.Instance.HideUI<LevelPanel>(true);
    }
}
