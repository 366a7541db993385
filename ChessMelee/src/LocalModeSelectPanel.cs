/*
 * Lets the player choose AI or hotseat for a difficulty passed in through Configure, which should
 * run before each use. If any button is unbound, Init logs and wires nothing. While a launch is
 * pending, isLaunching and the disabled buttons block repeated starts and closing.
 */
using UnityEngine;
using UnityEngine.UI;

public sealed class LocalModeSelectPanel : BasePanel
{
    [SerializeField] private Button aiButton;
    [SerializeField] private Button hotseatButton;
    [SerializeField] private Button closeButton;

    private LevelConfig.Difficulty pendingDifficulty;
    private bool isLaunching;

    public override void Init()
    {
        if (aiButton == null || hotseatButton == null || closeButton == null)
        {
            Debug.LogError("[LocalModeSelectPanel] Three buttons must be assigned.");
            return;
        }

        aiButton.onClick.AddListener(() => StartMatch(GameMgr.GameMode.LocalAI));
        hotseatButton.onClick.AddListener(() => StartMatch(GameMgr.GameMode.LocalHotseat));
        closeButton.onClick.AddListener(Close);
    }

    public void Configure(LevelConfig.Difficulty difficulty)
    {
        pendingDifficulty = difficulty;
        // Reopening with a new difficulty clears any earlier launch lock.
        isLaunching = false;
        SetButtonsInteractable(true);
    }

    private void StartMatch(GameMgr.GameMode mode)
    {
        if (isLaunching)
        {
            return;
        }

        isLaunching = true;
        SetButtonsInteractable(false);
        // The lock is released only when the launcher refuses. On success it stays set while the
        // scene loads.
        if (!LocalMatchLauncher.TryStart(mode, pendingDifficulty))
        {
            isLaunching = false;
            SetButtonsInteractable(true);
        }
    }

    private void Close()
    {
        if (isLaunching)
        {
            return;
        }

        UIMgr.Instance.HideUI<LocalModeSelectPanel>(true);
    }

    private void SetButtonsInteractable(bool interactable)
    {
        if (aiButton != null)
        {
            aiButton.interactable = interactable;
        }
        if (hotseatButton != null)
        {
            hotseatButton.interactable = interactable;
        }
        if (closeButton != null)
        {
            closeButton.interactable = interactable;
        }
    }
}
