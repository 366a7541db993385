/*
 * Main menu panel: Init attaches click handlers so start hides this panel and shows ChoosePanel,
 * end quits the application, and settings opens SetPanel.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public class BeginPanel : BasePanel
{
    public Button startButton;
    public Button endButton;
    public Button setButton;

    /// <summary>
    /// Each call adds another set of listeners, so Init should run once per panel.
    /// </summary>
    public override void Init()
    {
        startButton.onClick.AddListener(() =>
        {
            UIMgr.Instance.HideUI<BeginPanel>(true);
            UIMgr.Instance.ShowUI<ChoosePanel>();
        });
        endButton.onClick.AddListener(() =>
        {
            Application.Quit();
        });
        // Settings opens on top without hiding this panel.
        setButton.onClick.AddListener(() => {UIMgr.Instance.ShowUI<SetPanel>();
        });
    }
}
