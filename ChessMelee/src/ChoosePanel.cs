/*
 * Main mode menu. Each button hides this panel and opens another one, except the settings button,
 * which opens SetPanel on top without hiding this panel.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public class ChoosePanel : BasePanel
{
    public Button btnChoose;
    public Button btnTeach;
    public Button buttonConect;
    public Button btnSet;
    public Button btnBack;

    public override void Init()
    {
        btnChoose.onClick.AddListener(() => {
            // The entry mode is set before LevelPanel is shown, so the same level panel serves
            // both local AI and network matches; the connect button does the same with
            // NetworkMatch.
            LevelPanel.PrepareForEntry(LevelPanel.EntryMode.LocalAI);
            UIMgr.Instance.HideUI<ChoosePanel>(true);
            UIMgr.Instance.ShowUI<LevelPanel>();
        });
        btnTeach.onClick.AddListener(() => {
            UIMgr.Instance.HideUI<ChoosePanel>(true);
            UIMgr.Instance.ShowUI<TutorialPanel>();
        });
        buttonConect.onClick.AddListener(() => {
            LevelPanel.PrepareForEntry(LevelPanel.EntryMode.NetworkMatch);
            UIMgr.Instance.HideUI<ChoosePanel>(true);
            UIMgr.Instance.ShowUI<LevelPanel>();
        });
        btnSet.onClick.AddListener(() => { UIMgr.Instance.ShowUI<SetPanel>(); });
        btnBack.onClick.AddListener(() => {
            UIMgr.Instance.HideUI<ChoosePanel>(true);
            UIMgr.Instance.ShowUI<BeginPanel>();
        });
    }
}
