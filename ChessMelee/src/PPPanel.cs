/*
 * Waiting panel for network matchmaking or rematch confirmation. Callers stage the next mode with
 * the static Prepare methods, and ShowMe consumes and resets them. ShowMe then sets Network mode,
 * starts a looping spinner and asks NetworkLobbyMgr either to start matchmaking in a
 * difficulty-suffixed room or to request a rematch confirmation. From then on the lobby's
 * OnStateChanged events drive the status text, the cancel button and the hiding of the panel. A
 * sceneLoaded hook hides the choose and level panels once the game scene loads.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections;
using Photon.Pun;
using UnityEngine.SceneManagement;

public sealed class PPPanel : BasePanel
{
    private enum ShowMode
    {
        Matchmaking,
        RematchConfirm
    }

    [Header("Loading Animation")]
    [SerializeField] private float rotateSpeed = 180f;
    [SerializeField] private float fillDuration = 1.2f;

    [Header("UI")]
    [SerializeField] private Button buttonBack;
    [SerializeField] private Image imageRotateSlider;
    [SerializeField] private TextMeshProUGUI textStatus;

    [Header("Match")]
    [SerializeField] private string roomName = "Room1";
    [SerializeField] private int maxPlayers = 2;
    [SerializeField] private string gameSceneName = "GameScene";
    [SerializeField] private string defaultMatchText = "匹配中，等待对手进入...";
    [SerializeField] private string defaultRematchWaitText = "等待玩家确认";

    /// <summary>
    /// Handle of the running spinner coroutine; null while stopped.
    /// </summary>
    private Coroutine _animCo;
    /// <summary>
    /// +1 while the fill grows, -1 while it shrinks.
    /// </summary>
    private float _fillDir = 1f;
    private NetworkLobbyMgr _lobbyMgr;
    /// <summary>
    /// Mode of the current showing; it gates the cancel click and decides how Cancelled is handled.
    /// </summary>
    private ShowMode _activeShowMode = ShowMode.Matchmaking;
    private LevelConfig.Difficulty _activeMatchDifficulty = LevelConfig.CurrentDifficulty;
    /// <summary>
    /// Staged by the Prepare methods and read once by the next ShowMe. Mode and text are reset
    /// after reading, but the difficulty is not, so it carries over to later showings.
    /// </summary>
    private static ShowMode s_nextShowMode = ShowMode.Matchmaking;
    private static string s_nextStatusText = string.Empty;
    private static LevelConfig.Difficulty s_nextMatchDifficulty = LevelConfig.CurrentDifficulty;

    public static void PrepareForMatch(LevelConfig.Difficulty difficulty)
    {
        s_nextShowMode = ShowMode.Matchmaking;
        s_nextStatusText = string.Empty;
        s_nextMatchDifficulty = difficulty;
    }

    /// <summary>
    /// Leaves the staged difficulty unchanged.
    /// </summary>
    public static void PrepareForRematchConfirm(string statusText)
    {
        s_nextShowMode = ShowMode.RematchConfirm;
        s_nextStatusText = statusText;
    }

    public override void Init()
    {
        ResolveStatusTextReference();
        if (buttonBack != null)
        {
            // RemoveAllListeners keeps a repeated Init from stacking click handlers.
            buttonBack.onClick.RemoveAllListeners();
            buttonBack.onClick.AddListener(OnCancelClicked);
        }
    }

    public override void ShowMe()
    {
        base.ShowMe();
        StartLoadingAnimation();
        GameMgr.Instance.CurrentMode = GameMgr.GameMode.Network;

        // Also assigns _lobbyMgr, which both lobby calls below need.
        BindLobbyEvents();
        _activeShowMode = s_nextShowMode;
        _activeMatchDifficulty = s_nextMatchDifficulty;
        // Copied before the statics are reset, so one Prepare call affects only one showing.
        string requestedStatusText = s_nextStatusText;
        s_nextShowMode = ShowMode.Matchmaking;
        s_nextStatusText = string.Empty;

        if (_activeShowMode == ShowMode.RematchConfirm)
        {
            // Empty or whitespace staged text falls back to the default. The cancel button is
            // hidden for the whole rematch wait.
            SetStatusText(string.IsNullOrWhiteSpace(requestedStatusText) ? defaultRematchWaitText : requestedStatusText);
            SetCancelEnabled(false);
            _lobbyMgr.RequestRematchConfirm(gameSceneName);
        }
        else
        {
            SetStatusText(defaultMatchText);
            SetCancelEnabled(true);
            // For example, roomName "Room1" at Medium requests room "Room1_medium", so each
            // difficulty matches in its own room.
            _lobbyMgr.StartMatchmaking(GetMatchRoomName(_activeMatchDifficulty), maxPlayers, gameSceneName);
        }
    }

    public override void HideMe(UnityEngine.Events.UnityAction callBack)
    {
        // The spinner is stopped before base HideMe so the coroutine does not keep running.
        StopLoadingAnimation();
        base.HideMe(callBack);
    }

    private void OnEnable()
    {
        // OnEnable and ShowMe both bind, and BindLobbyEvents removes before it adds, so the
        // handler is attached only once.
        BindLobbyEvents();
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private void OnDisable()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        UnbindLobbyEvents();
        StopLoadingAnimation();
    }

    private void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        UnbindLobbyEvents();
    }

    private void BindLobbyEvents()
    {
        _lobbyMgr = NetworkLobbyMgr.EnsureInstance();
        _lobbyMgr.OnStateChanged -= HandleMatchStateChanged;
        _lobbyMgr.OnStateChanged += HandleMatchStateChanged;
    }

    private void UnbindLobbyEvents()
    {
        if (_lobbyMgr == null)
            return;

        _lobbyMgr.OnStateChanged -= HandleMatchStateChanged;
    }

    private void StartLoadingAnimation()
    {
        // Restarting resets the spinner: fill 0, no rotation, clockwise fill, growing direction.
        StopLoadingAnimation();

        if (imageRotateSlider != null)
        {
            imageRotateSlider.fillAmount = 0f;
            imageRotateSlider.rectTransform.localRotation = Quaternion.identity;
            imageRotateSlider.fillClockwise = true;
        }

        _fillDir = 1f;
        _animCo = StartCoroutine(LoadingAnimLoop());
    }

    private void StopLoadingAnimation()
    {
        if (_animCo != null)
        {
            StopCoroutine(_animCo);
            _animCo = null;
        }
    }

    private IEnumerator LoadingAnimLoop()
    {
        while (true)
        {
            // Unscaled time keeps the spinner moving even when timeScale is 0.
            float dt = Time.unscaledDeltaTime;

            // A negative z angle turns it clockwise at rotateSpeed degrees per second.
            if (imageRotateSlider != null)
                imageRotateSlider.rectTransform.Rotate(0f, 0f, -rotateSpeed * dt);

            // A near-zero fillDuration skips the fill step so nothing is divided by it.
            if (imageRotateSlider != null && fillDuration > 0.0001f)
            {
                // The fill ping-pongs between 0 and 1, taking fillDuration each way. With 1.2 s
                // and dt 0.02 each frame adds about 0.0167. At either end the fill is clamped, the
                // direction reverses and fillClockwise flips.
                float fillStep = dt / fillDuration;
                float nextFill = imageRotateSlider.fillAmount + fillStep * _fillDir;

                if (nextFill >= 1f)
                {
                    nextFill = 1f;
                    _fillDir = -1f;
                    imageRotateSlider.fillClockwise = false;
                }
                else if (nextFill <= 0f)
                {
                    nextFill = 0f;
                    _fillDir = 1f;
                    imageRotateSlider.fillClockwise = true;
                }

                imageRotateSlider.fillAmount = nextFill;
            }

            yield return null;
        }
    }

    private void OnCancelClicked()
    {
        // Clicks are ignored in rematch mode, where the button is also hidden.
        if (_activeShowMode == ShowMode.RematchConfirm)
            return;

        // Rebinding guarantees _lobbyMgr is set before the cancel call.
        BindLobbyEvents();
        _lobbyMgr.CancelMatchmaking();
    }

    private void HandleMatchStateChanged(NetworkLobbyMgr.MatchState state, string message)
    {
        // WaitingOpponent returns the panel to matchmaking mode and re-enables cancel, even if the
        // showing began as a rematch.
        if (state == NetworkLobbyMgr.MatchState.WaitingOpponent)
        {
            SetStatusText(string.IsNullOrWhiteSpace(message) ? defaultMatchText : message);
            _activeShowMode = ShowMode.Matchmaking;
            SetCancelEnabled(true);
            return;
        }

        if (state == NetworkLobbyMgr.MatchState.WaitingConfirm)
        {
            SetStatusText(string.IsNullOrWhiteSpace(message) ? defaultRematchWaitText : message);
            SetCancelEnabled(false);
            return;
        }

        if (state == NetworkLobbyMgr.MatchState.WaitingLoad)
        {
            SetStatusText(string.IsNullOrWhiteSpace(message) ? "正在同步新对局..." : message);
            SetCancelEnabled(false);
            return;
        }

        if (state == NetworkLobbyMgr.MatchState.MatchSuccess)
        {
            // The hide is requested only while the panel is active in the hierarchy.
            if (gameObject.activeInHierarchy)
                UIMgr.Instance.HideUI<PPPanel>(true);
            return;
        }

        if (state == NetworkLobbyMgr.MatchState.Error)
        {
            SetStatusText(string.IsNullOrWhiteSpace(message) ? "匹配失败，请重试" : message);
            // An error ends any rematch wait, so the enabled cancel leaves as in matchmaking.
            _activeShowMode = ShowMode.Matchmaking;
            SetCancelEnabled(true);
            return;
        }

        if (state == NetworkLobbyMgr.MatchState.Cancelled)
        {
            // A cancelled rematch keeps the panel open with failure text. The cancel button stays
            // disabled, since every path that enables it also switches to matchmaking mode.
            if (_activeShowMode == ShowMode.RematchConfirm)
            {
                SetStatusText(string.IsNullOrWhiteSpace(message) ? "重开确认失败" : message);
                return;
            }

            // A cancelled matchmaking reverts to LocalAI mode, hides this panel and makes sure a
            // LevelPanel is shown.
            GameMgr.Instance.CurrentMode = GameMgr.GameMode.LocalAI;
            if (gameObject.activeInHierarchy)
                UIMgr.Instance.HideUI<PPPanel>(true);
            EnsureLevelPanelVisibleForNetworkMatch();
        }
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (scene.name == gameSceneName)
        {
            UIMgr.Instance.HideUI<ChoosePanel>(true);
            UIMgr.Instance.HideUI<LevelPanel>(true);
        }
    }

    private void ResolveStatusTextReference()
    {
        if (textStatus != null)
            return;

        // When nothing is assigned, the first text, inactive ones included, whose parent is not
        // named "ButtonBack" becomes the status text. This skips the cancel button's label, and a
        // text with no parent also qualifies.
        TextMeshProUGUI[] texts = GetComponentsInChildren<TextMeshProUGUI>(true);
        for (int i = 0; i < texts.Length; i++)
        {
            TextMeshProUGUI text = texts[i];
            if (text == null)
                continue;

            if (text.transform.parent == null || text.transform.parent.name != "ButtonBack")
            {
                textStatus = text;
                return;
            }
        }
    }

    private void SetStatusText(string value)
    {
        // Resolved lazily here as well, in case a state event arrives before Init.
        ResolveStatusTextReference();
        if (textStatus != null)
            textStatus.text = value;
    }

    private void SetCancelEnabled(bool enabled)
    {
        if (buttonBack != null)
        {
            buttonBack.interactable = enabled;
            // SetActive is called only when the active state actually changes.
            if (buttonBack.gameObject.activeSelf != enabled)
                buttonBack.gameObject.SetActive(enabled);
        }
    }

    private string GetMatchRoomName(LevelConfig.Difficulty difficulty)
    {
        // An empty or whitespace roomName falls back to "Room1"; any other value is trimmed.
        string sanitizedRoomName = string.IsNullOrWhiteSpace(roomName) ? "Room1" : roomName.Trim();
        return sanitizedRoomName + "_" + GetDifficultySuffix(difficulty);
    }

    private static string GetDifficultySuffix(LevelConfig.Difficulty difficulty)
    {
        switch (difficulty)
        {
            case LevelConfig.Difficulty.Easy:
                return "easy";
            case LevelConfig.Difficulty.Medium:
                return "medium";
            // Any value other than Easy or Medium maps to "hard".
            default:
                return "hard";
        }
    }

    private void EnsureLevelPanelVisibleForNetworkMatch()
    {
        // An existing LevelPanel is left as it is; otherwise one is shown with NetworkMatch entry
        // staged first.
        if (UIMgr.Instance.GetPanel<LevelPanel>() != null)
            return;

        LevelPanel.PrepareForEntry(LevelPanel.EntryMode.NetworkMatch);
        UIMgr.Instance.ShowUI<LevelPanel>();
    }
}
