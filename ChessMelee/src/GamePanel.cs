/*
 * In-match HUD. It shows the countdown, round, score bars, the last dead piece for the local view
 * and a reconnect banner, and it handles the end-turn and concede buttons. Init looks up the local
 * Player, logs any missing bindings, refreshes the display once and wires the buttons. If no
 * player exists yet, a coroutine retries every frame. State shared across methods: the cached
 * player, which callers refill lazily through EnsureLocalPlayerRef; one animation coroutine handle
 * per score bar; and the reconnect banner, which is built on first use.
 */
using Photon.Pun;
using Photon.Realtime;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GamePanel : BasePanel
{
    // ===== 面板顶部：倒计时 =====
    [Header("倒计时文本")]
    public TextMeshProUGUI textTime;  // 倒计时文本 TMP

    // ===== 面板顶部：回合 =====
    [Header("回合数文本")]
    public TextMeshProUGUI textRound; // 回合数文本 TMP

    /// <summary>
    /// If this is unset, the banner font falls back to textRound's font and then to textTime's
    /// font.
    /// </summary>
    [SerializeField, Header("重连提示字体（未指定时继承回合文本字体）")]
    private TMP_FontAsset reconnectStatusFont;

    // ===== 左右功能按钮 =====
    [Header("设置按钮")]
    public Button buttonSet;    // 设置按钮 Button
    [Header("结束回合按钮")]
    public Button buttonEnd;    // 结束回合按钮 Button
    [Header("认输按钮")]
    public Button buttonConced; // 认输按钮 Button

    // ===== 红蓝得分进度条 =====
    [Header("红蓝进度条设置")]
    public Image blueBarImage;  // 蓝色进度条的 Image
    public Image redBarImage; // 红色进度条的 Image

    [Header("红蓝积分")]
    public TextMeshProUGUI textBlueScore; // 蓝方积分文本（TMP）
    public TextMeshProUGUI textRedScore; // 红方积分文本（TMP）

    [Header("倒计时颜色")]
    [SerializeField] private Color blueTurnTimeColor = new Color32(110, 220, 255, 255);
    [SerializeField] private Color redTurnTimeColor = new Color32(255, 95, 95, 255);

    // ===== 最近阵亡（墓地）显示 =====
    [Header("墓地/最近阵亡显示")]
    public GameObject lastOutRoot; // 承载【最近阵亡棋子图标】与【名字】Text的父物体（用于整体显隐）
    public Image lastOutPieceImg; // 头像棋子图的 Image（显示最近阵亡棋子）
    public TextMeshProUGUI lastOutNameText; // 名称文本

    /// <summary>
    /// Stays null until a matching Player is found. In network mode that means the Player whose
    /// view was created locally.
    /// </summary>
    private Player player;

    // 进度条动画协程引用
    private Coroutine blueBarRoutine;
    private Coroutine redBarRoutine;

    // 重连状态提示（运行时创建，避免预制体迁移）
    private GameObject reconnectStatusRoot;
    private TextMeshProUGUI reconnectStatusText;

    public override void Init()
    {

        // May return null if the Player has not spawned yet. The retry coroutine at the end of
        // Init covers that case.
        player = FindLocalPlayer();

        // ===== 参数合法性校验：预制件未绑定时直观报错 =====
        if (textRound == null)
            Debug.LogError("GamePanel: textRound 未在预制体中绑定。");
        if (textTime == null)
            Debug.LogError("GamePanel: textTime 未在预制体中绑定。");
        if (buttonSet == null)
            Debug.LogError("GamePanel: buttonSet 未在预制体中绑定。");
        if (buttonEnd == null)
            Debug.LogError("GamePanel: buttonEnd 未在预制体中绑定。");
        if (buttonConced == null)
            Debug.LogError("GamePanel: buttonConced 未在预制体中绑定。");

        // ===== 墓地UI 可选校验（不影响主流程）=====
        if (lastOutRoot == null)
            Debug.LogWarning("GamePanel: lastOutRoot 未绑定");
        if (lastOutPieceImg == null)
            Debug.LogWarning("GamePanel: lastOutPieceImg 未绑定");
        if (lastOutNameText == null)
            Debug.LogWarning("GamePanel: lastOutNameText 未绑定");

        // ===== 进入面板时刷新一次UI =====
        if (textRound != null)
        {
            // A turnCount of 0 is shown as round 1.
            RefreshRound(GameMgr.Instance.NumToChinese(GameMgr.Instance.turnCount == 0 ? 1 : GameMgr.Instance.turnCount));
        }

        // ===== 倒计时颜色 =====
        UpdateTimeTextColorByTurn();

        // ===== 绑定按钮：设置 / 结束回合 / 认输 =====
        if (buttonSet != null)
        {
            buttonSet.onClick.AddListener(() =>
            {
                UIMgr.Instance.ShowUI<SetPanel>();
            });
        }
        
        if (buttonEnd != null)
        {
            buttonEnd.onClick.AddListener(() =>
            {
                // Ending the turn only zeroes GameMgr.timeLimit. It does so only if it is the
                // local actor's turn, the game is not over, in network mode the player's view was
                // created locally, and the coordinator is missing or not freezing input.
                EnsureLocalPlayerRef();
                if (player == null)
                {
                    return;
                }
                if (!GameMgr.Instance.TryGetLocalActionActor(out var localActor))
                {
                    return;
                }

                bool isLocalPlayerView = true;
                if (GameMgr.Instance.CurrentMode == GameMgr.GameMode.Network)
                {
                    isLocalPlayerView = PhotonSessionPolicy.IsViewCreatedByLocalPlayer(player.pv);
                }

                if (GameMgr.Instance.pieceColor == localActor &&
                    isLocalPlayerView &&
                    !GameMgr.Instance.isGameOver)
                {
                    if (NetworkMatchCoordinator.Instance == null || !NetworkMatchCoordinator.Instance.IsLocalInputFrozen)
                    {
                        GameMgr.Instance.timeLimit = 0;
                    }
                }
            });
        }

        if (buttonConced != null)
        {
            // In network mode a concede is only broadcast through the coordinator and is never
            // decided locally. Offline modes call TryConcede directly.
            buttonConced.onClick.AddListener(() =>
            {
                EnsureLocalPlayerRef();
                if (player == null)
                {
                    return;
                }
                if (!GameMgr.Instance.TryGetLocalActionActor(out var localActor))
                {
                    return;
                }

                if (GameMgr.Instance.CurrentMode == GameMgr.GameMode.Network)
                {
                    if (!PhotonSessionPolicy.IsViewCreatedByLocalPlayer(player.pv))
                    {
                        return;
                    }

                    if (NetworkMatchCoordinator.Instance != null)
                    {
                        NetworkMatchCoordinator.Instance.BroadcastConcede(localActor);
                    }
                    else
                    {
                        Debug.LogError("[CoreNetwork] 缺少 NetworkMatchCoordinator，拒绝在普通客户端本地判定投降。");
                    }
                    return;
                }

                GameMgr.Instance.TryConcede(localActor);
            });
        }

        RefreshGraveyard();

        if (player == null)
        {
            // The player lookup can fail when the Player spawns after the panel, so it is retried
            // each frame.
            StartCoroutine(BindPlayerNextFrame());
        }

    }


    /// <summary>
    /// Polls with no timeout until a Player is found. It then refreshes the graveyard, which had
    /// been cleared while player was null.
    /// </summary>
    private IEnumerator BindPlayerNextFrame()
    {
        while (player == null)
        {
            player = FindLocalPlayer();
            yield return null;
        }
        RefreshGraveyard();
    }

    private void EnsureLocalPlayerRef()
    {
        if (player != null)
        {
            return;
        }
        player = FindLocalPlayer();
    }

    private Player FindLocalPlayer()
    {
        // Inactive Players are excluded and the order is unsorted.
        var players = FindObjectsByType<Player>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        if (players == null || players.Length == 0)
        {
            return null;
        }

        // In network mode only the player whose view was created locally counts; until it spawns
        // none is found and binding retries. Otherwise the first found player is used, and with
        // several players that pick has no set order.
        if (GameMgr.Instance.CurrentMode == GameMgr.GameMode.Network)
        {
            foreach (var candidate in players)
            {
                if (candidate == null)
                {
                    continue;
                }

                if (PhotonSessionPolicy.IsViewCreatedByLocalPlayer(candidate.pv))
                {
                    return candidate;
                }
            }
            return null;
        }

        return players[0];
    }

    /// <summary>按本地资源视角的棋色刷新最近阵亡棋子显示。</summary>
    public void RefreshGraveyard()
    {
        EnsureLocalPlayerRef();
        if (lastOutRoot == null || lastOutPieceImg == null)
        {
            return;
        }

        PieceColor viewColor = GameMgr.Instance.LocalResourceViewColor;
        if (player == null)
        {
            ClearGraveyardVisual();
            return;
        }

        PieceData topDead = GameMgr.Instance.PeekTopDeadPiece(viewColor);
        if (topDead != null)
        {
            if (!lastOutRoot.activeSelf)
            {
                lastOutRoot.SetActive(true);
            }
            lastOutPieceImg.enabled = true;
            lastOutPieceImg.sprite = ChessResMgr.Instance.GetChessSprite(topDead.res);
            if (lastOutNameText != null)
            {
                lastOutNameText.text = topDead.name;
            }
        }
        else
        {
            ClearGraveyardVisual();
        }
    }

    /// <summary>
    /// Keeps the root active and hides only the image and name, so the slot stays visible but empty
    /// instead of disappearing.
    /// </summary>
    private void ClearGraveyardVisual()
    {
        if (lastOutRoot != null && !lastOutRoot.activeSelf)
        {
            lastOutRoot.SetActive(true);
        }
        if (lastOutPieceImg != null)
        {
            lastOutPieceImg.enabled = false;
            lastOutPieceImg.sprite = null;
        }
        if (lastOutNameText != null)
        {
            lastOutNameText.text = "";
        }
    }

    /// <summary>棋色是否为当前客户端本地资源视角的一方。</summary>
    public bool IsLocalPlayerColor(PieceColor color)
    {
        EnsureLocalPlayerRef();
        return player != null && GameMgr.Instance.LocalResourceViewColor == color;
    }

    /// <summary>本地双人模式下刷新墓地、回合与计时。</summary>
    public void RefreshLocalHotseatTurn()
    {
        if (GameMgr.Instance.CurrentMode != GameMgr.GameMode.LocalHotseat)
        {
            return;
        }

        EnsureLocalPlayerRef();
        RefreshGraveyard();
        RefreshRound(GameMgr.Instance.NumToChinese(Mathf.Max(
            1,
            GameMgr.Instance.turnCount)));
        RefreshTime(GameMgr.Instance.timeLimit);
    }

    /// <summary>
    /// Maps the on-screen graveyard icon to a world position on the sprite's z plane, and for
    /// orthographic cameras to a matching scale, so a piece sprite can be sent to it. On failure
    /// the outputs stay at a zero position and either the sprite's localScale or a uniform
    /// LevelConfig.CurrentPieceScale.
    /// </summary>
    public bool TryGetLocalGraveyardTarget(
        PieceColor color,
        SpriteRenderer spriteRenderer,
        out Vector3 worldPosition,
        out Vector3 worldScale)
    {
        worldPosition = Vector3.zero;
        worldScale = spriteRenderer != null
            ? spriteRenderer.transform.localScale
            : Vector3.one * LevelConfig.CurrentPieceScale;

        if (!IsLocalPlayerColor(color) || lastOutPieceImg == null)
        {
            return false;
        }

        Camera camera = Camera.main;
        if (camera == null)
        {
            return false;
        }

        RectTransform rectTransform = lastOutPieceImg.rectTransform;
        Canvas canvas = lastOutPieceImg.canvas;
        // An overlay canvas needs a null camera for RectTransformUtility. Other render modes use
        // the canvas's worldCamera.
        Camera uiCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? canvas.worldCamera
            : null;

        Vector3[] corners = new Vector3[4];
        rectTransform.GetWorldCorners(corners);
        // GetWorldCorners fills the array as bottom-left, top-left, top-right, bottom-right, so
        // entries 0 and 2 are opposite corners.
        Vector2 screenBottomLeft = RectTransformUtility.WorldToScreenPoint(uiCamera, corners[0]);
        Vector2 screenTopRight = RectTransformUtility.WorldToScreenPoint(uiCamera, corners[2]);
        Vector2 screenCenter = (screenBottomLeft + screenTopRight) * 0.5f;

        float targetZ = spriteRenderer != null ? spriteRenderer.transform.position.z : 0f;
        // ScreenToWorldPoint takes z as distance from the camera, so the camera-to-plane distance
        // is passed in and z is then forced back to the sprite's plane.
        float depth = Mathf.Abs(camera.transform.position.z - targetZ);
        Vector3 worldCenter = camera.ScreenToWorldPoint(new Vector3(screenCenter.x, screenCenter.y, depth));
        worldCenter.z = targetZ;
        worldPosition = worldCenter;

        float screenHeight = Mathf.Abs(screenTopRight.y - screenBottomLeft.y);
        // Example: orthographicSize 5 and Screen.height 1000 give 0.01 units per pixel. An 80 px
        // tall icon becomes 0.8 units, and a sprite 1.6 units tall gets scale 0.5. The z scale
        // keeps the sprite's own value.
        if (camera.orthographic && spriteRenderer != null && spriteRenderer.sprite != null && screenHeight > 1f)
        {
            float worldUnitsPerPixel = camera.orthographicSize * 2f / Mathf.Max(1, Screen.height);
            float worldHeight = screenHeight * worldUnitsPerPixel;
            float spriteHeight = spriteRenderer.sprite.bounds.size.y;
            if (spriteHeight > 0f)
            {
                float scale = worldHeight / spriteHeight;
                worldScale = new Vector3(scale, scale, spriteRenderer.transform.localScale.z);
            }
        }

        return true;
    }

    /// <summary>
    /// Recolors for the current side, then shows the value with an "s" suffix, for example 30
    /// becomes "30s".
    /// </summary>
    public void RefreshTime(int time)
    {
        //若计时文本丢失则提示但不抛异常
        if (textTime == null)
        {
            Debug.LogWarning("GamePanel: textTime 未绑定，无法刷新倒计时。");
            return;
        }
        UpdateTimeTextColorByTurn();
        textTime.text = time.ToString() + "s";
    }

    /// <summary>
    /// A null message shows as empty text. Visibility and text are set together on every call.
    /// </summary>
    public void SetReconnectStatus(bool visible, string message)
    {
        EnsureReconnectStatusUi();
        if (reconnectStatusRoot == null)
        {
            return;
        }

        reconnectStatusRoot.SetActive(visible);
        if (reconnectStatusText != null)
        {
            reconnectStatusText.text = message ?? string.Empty;
        }
    }

    /// <summary>
    /// Builds the banner once under this panel. It spans the middle 60% of the width and 86% to 95%
    /// of the height. Neither the background nor the text takes raycasts, and the banner starts
    /// hidden until SetReconnectStatus shows it.
    /// </summary>
    private void EnsureReconnectStatusUi()
    {
        if (reconnectStatusRoot != null)
        {
            return;
        }

        reconnectStatusRoot = new GameObject("ReconnectStatus", typeof(RectTransform), typeof(Image));
        RectTransform rootRect = reconnectStatusRoot.GetComponent<RectTransform>();
        rootRect.SetParent(transform, false);
        rootRect.anchorMin = new Vector2(0.2f, 0.86f);
        rootRect.anchorMax = new Vector2(0.8f, 0.95f);
        rootRect.offsetMin = Vector2.zero;
        rootRect.offsetMax = Vector2.zero;

        Image bg = reconnectStatusRoot.GetComponent<Image>();
        bg.color = new Color(0.04f, 0.08f, 0.14f, 0.9f);
        bg.raycastTarget = false;

        GameObject textGo = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
        RectTransform textRect = textGo.GetComponent<RectTransform>();
        textRect.SetParent(rootRect, false);
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = new Vector2(16f, 4f);
        textRect.offsetMax = new Vector2(-16f, -4f);

        reconnectStatusText = textGo.GetComponent<TextMeshProUGUI>();
        reconnectStatusText.alignment = TextAlignmentOptions.Center;
        reconnectStatusText.fontSize = 28f;
        reconnectStatusText.color = Color.white;
        reconnectStatusText.enableWordWrapping = false;
        reconnectStatusText.raycastTarget = false;

        TMP_FontAsset fontAsset = reconnectStatusFont;
        if (fontAsset == null && textRound != null)
        {
            fontAsset = textRound.font;
        }
        if (fontAsset == null && textTime != null)
        {
            fontAsset = textTime.font;
        }
        if (fontAsset != null)
        {
            reconnectStatusText.font = fontAsset;
        }
        else
        {
            Debug.LogWarning("GamePanel: 重连提示未找到支持中文的 TMP 字体。");
        }

        reconnectStatusRoot.SetActive(false);
    }

    /// <summary>
    /// Hotseat and Tutorial modes prefix the side whose turn it is: the blue label for Black and
    /// the red label otherwise. Other modes show only the round label.
    /// </summary>
    public void RefreshRound(string round)
    {
        //若回合文本丢失则提示但不抛异常
        if (textRound == null)
        {
            Debug.LogWarning("GamePanel: textRound 未绑定，无法刷新回合。");
            return;
        }

        var gameMgr = GameMgr.Instance;
        if (gameMgr.CurrentMode == GameMgr.GameMode.LocalHotseat ||
            gameMgr.CurrentMode == GameMgr.GameMode.Tutorial)
        {
            string side = (gameMgr.pieceColor == PieceColor.Black) ? "蓝方" : "红方";
            textRound.text = $"{side}回合 · {round}";
        }
        else
        {
            textRound.text = "回合" + round;
        }
        UpdateTimeTextColorByTurn();
    }


    /// <summary>
    /// If either bar Image is unbound, this returns before the score texts are updated too.
    /// Example: blue 3 and red 1 give fills of 0.75 and 0.25. Both 0 keeps 0.5 each.
    /// </summary>
    public void UpdateScoreBar(int blueCount, int redCount)
    {
        if (blueBarImage == null || redBarImage == null)
        {
            return;
        }

        //计算总数
        float total = blueCount + redCount;

        float blueFill = 0.5f;
        float redFill = 0.5f;

        //更新文本显示
        if (textBlueScore != null)
        {
            textBlueScore.text = $"{blueCount}";
        }
        if (textRedScore != null)
        {
            textRedScore.text = $"{redCount}";
        }

        if (total > 0)
        {
            blueFill = blueCount / total;
            redFill = redCount / total;
        }

        // Stopping the previous routines prevents two coroutines from writing the same fillAmount.
        if (blueBarRoutine != null) { StopCoroutine(blueBarRoutine); blueBarRoutine = null; }
        if (redBarRoutine  != null) { StopCoroutine(redBarRoutine);  redBarRoutine  = null; }

        blueBarRoutine = StartCoroutine(AnimateBar(blueBarImage, blueFill, isBlueBar: true));
        redBarRoutine  = StartCoroutine(AnimateBar(redBarImage,  redFill,  isBlueBar: false));
    }

    //进度条平滑动画
    private IEnumerator AnimateBar(Image targetImg,float targetValue, bool isBlueBar)
    {
        float startValue = targetImg.fillAmount;
        float time = 0f;
        float duration = 0.4f;
        while (time< duration)
        {
            time += Time.deltaTime;
            targetImg.fillAmount = Mathf.Lerp(startValue, targetValue, time / duration);
            yield return null;
        }
        //确保最终值准确
        targetImg.fillAmount = targetValue;

        //清理引用
        if (isBlueBar) blueBarRoutine = null;
        else redBarRoutine = null;
    }

    private void UpdateTimeTextColorByTurn()
    {
        if (textTime == null)
        {
            return;
        }

        textTime.color = GameMgr.Instance.pieceColor == PieceColor.Black ? blueTurnTimeColor : redTurnTimeColor;
    }
}
