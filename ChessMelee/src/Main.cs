using UnityEngine;

public class Main : MonoBehaviour
{
    public static bool AutoShowBeginPanel = true;

    void Start()
    {
        // The flag is read once and then reset, so a caller can suppress the begin panel for
        // exactly one scene start.
        bool shouldShowBeginPanel = AutoShowBeginPanel;
        // Ensure legacy scenes without an instance always boot into BeginPanel.
        AutoShowBeginPanel = true;
        if (shouldShowBeginPanel)
        {
            UIMgr.Instance.ShowUI<BeginPanel>();
        }
    }
}
