/*
 * Shows combo feedback for a chess match: queued toast banners, an overlay while a player is
 * choosing after a four-chain, a red mask for an enemy four-chain, and short world-space effects
 * for two-chain and five-chain events. A single persistent instance listens to the players
 * registered with GameMgr. On each player state change it works out who, if anyone, is in the
 * four-chain choice state, and it enters or leaves the overlay when that answer changes. UI is
 * built lazily under the best canvas it can find and reused after that. Each timed animation runs
 * as a coroutine whose handle is kept in a field, so it can be stopped or restarted. Sprites and
 * materials are cached by name.
 */
using System.Collections.Generic;
using ChessMelee.Core;
using ChessMelee.Performance;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.U2D;

public sealed class ComboHintController : MonoBehaviour
{
    /// <summary>
    /// Name of the fallback overlay canvas. FindBestCanvas skips any canvas with this name, so the
    /// fallback never counts as a candidate.
    /// </summary>
    private const string ComboCanvasName = "ComboHintCanvas";

    /// <summary>
    /// The registered singleton. Awake sets it and OnDestroy clears it, and only the instance
    /// stored here does either.
    /// </summary>
    private static ComboHintController instance;

    /// <summary>
    /// Loaded lazily from Resources on the first uncached sprite lookup; it stays null if the asset
    /// is missing.
    /// </summary>
    private ComboHintSpriteAtlasRef atlasRef;
    /// <summary>
    /// Shared unit quad for every radial effect, built once by GetQuadMesh.
    /// </summary>
    private Mesh quadMesh;
    /// <summary>
    /// Shader property that the radial effect coroutines drive from 0 to 1 over their lifetime.
    /// </summary>
    private static readonly int ProgressId = Shader.PropertyToID("_Progress");
    /// <summary>
    /// Pending toasts. Only PlayToastQueue dequeues them, one at a time, so banners never overlap.
    /// </summary>
    private readonly Queue<ToastRequest> toastQueue = new Queue<ToastRequest>();
    /// <summary>
    /// Holds only sprites that were found. Names that were not found are looked up again on every
    /// call.
    /// </summary>
    private readonly Dictionary<string, Sprite> spriteCache = new Dictionary<string, Sprite>();
    /// <summary>
    /// Keyed by resource path, not shader, so two paths that fall back to the same shader get two
    /// separate materials.
    /// </summary>
    private readonly Dictionary<string, Material> materialCache = new Dictionary<string, Material>();
    /// <summary>
    /// Marker pulses advanced each frame by Update. Entries that are null or have stopped pulsing
    /// are removed there.
    /// </summary>
    private readonly List<ComboHintMarkerPulse> activeMarkerPulses = new List<ComboHintMarkerPulse>(64);
    /// <summary>
    /// Players whose StateChanged and MarkerActivated events are subscribed. The set keeps a player
    /// from being subscribed twice.
    /// </summary>
    private readonly HashSet<Player> observedPlayers = new HashSet<Player>();

    private Canvas canvas;
    private RectTransform root;
    private CanvasGroup toastGroup;
    private Image toastBg;
    private TextMeshProUGUI toastNumberText;
    private TextMeshProUGUI toastTitleText;
    private TextMeshProUGUI toastSubtitleText;
    private TextMeshProUGUI toastTagText;

    private CanvasGroup fourChainGroup;
    private RectTransform fourChainRoot;
    private RectTransform fourChainScreenFxRoot;
    private Image fourChainSolidDim;
    private Image fourChainDim;
    private Image[] screenBorderEdges;
    private Image[] screenBorderCorners;
    private CanvasGroup graveyardGlowGroup;
    private CanvasGroup enemyFourChainMaskGroup;
    private RectTransform enemyFourChainMaskRoot;

    private TMP_FontAsset uiFont;
    private Coroutine toastRoutine;
    private Coroutine fourChainRoutine;
    private Coroutine fourChainFadeRoutine;
    private Coroutine graveyardGlowRoutine;
    private Coroutine enemyFourChainMaskRoutine;
    /// <summary>
    /// True while the overlay was entered by EvaluateFourChainState, so the matching exit is done
    /// only for that entry.
    /// </summary>
    private bool watcherFourChainActive;
    /// <summary>
    /// The player last seen in the choice state. EvaluateFourChainState does nothing while this is
    /// unchanged.
    /// </summary>
    private Player activeFourChainPlayer;
    /// <summary>
    /// Extra units on each side of the screen effects root. A value of 25 makes it 50 units wider
    /// and taller than the screen.
    /// </summary>
    private const float FourChainScreenFxOverscan = 25f;

    private const string AtlasRefPath = "ComboFX/ComboHintSpriteAtlasRef";
    private const string ToastOrangeGold = "ComboToast_Bg_OrangeGold";
    private const string ToastBlueGold = "ComboToast_Bg_BlueGold";
    private const string ToastPurpleRune = "ComboToast_Bg_PurpleRune";
    private const string ToastWhiteGold = "ComboToast_Bg_WhiteGold";
    private const string ScreenRuneCorner = "FX_ScreenRuneBorder_Corner";
    private const string MatLinePulseOrange = "ComboFX/ComboLinePulseOrange";
    private const string MatLinePulseWhiteGold = "ComboFX/ComboLinePulseWhiteGold";
    private const string MatHitBurstOrange = "ComboFX/ComboHitBurstOrange";
    private const string MatSpiritGlowWhiteGold = "ComboFX/ComboSpiritGlowWhiteGold";
    private const string MatScreenDim = "ComboFX/ComboScreenDimVignette";
    private const string MatRuneBorder = "ComboFX/ComboRuneBorderFlow";
    private const string MatGraveyardGlow = "ComboFX/ComboGraveyardGlow";
    private const string MatSpriteRuneGlow = "ComboFX/ComboSpriteRuneGlow";
    private const string ShaderLinePulse = "ChessMelee/ComboFX/LinePulse";
    private const string ShaderRadialBurst = "ChessMelee/ComboFX/RadialBurst";
    private const string ShaderUIScreenDim = "ChessMelee/ComboFX/UI Screen Dim";
    private const string ShaderUIRuneFlow = "ChessMelee/ComboFX/UI Rune Flow";
    private const string ShaderSpriteGlow = "ChessMelee/ComboFX/Sprite Glow";

    /// <summary>
    /// Creates the controller on first access if none exists. AddComponent runs Awake at once,
    /// which sets instance and subscribes to GameMgr before the getter returns.
    /// </summary>
    public static ComboHintController Instance
    {
        get
        {
            if (instance != null)
                return instance;

            var go = new GameObject("ComboHintController");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<ComboHintController>();
            return instance;
        }
    }

    /// <summary>
    /// Static helper that does nothing when no controller exists, so callers do not create one just
    /// to reset it.
    /// </summary>
    public static void ResetTransientEffectsIfExists()
    {
        if (instance == null)
            return;

        instance.ResetTransientEffects();
    }

    /// <summary>
    /// Same as above for the enemy mask: it never creates the controller.
    /// </summary>
    public static void ExitEnemyFourChainMaskIfExists()
    {
        if (instance == null)
            return;

        instance.ExitEnemyFourChainMask();
    }

    /// <summary>
    /// A second copy destroys itself here. Its OnDestroy then sees instance != this and skips
    /// unsubscribing, which leaves the first instance's subscriptions in place.
    /// </summary>
    private void Awake()
    {
        if (instance != null && instance != this)
        {
            Destroy(gameObject);
            return;
        }

        instance = this;
        DontDestroyOnLoad(gameObject);

        // GameMgr.Instance must be usable when this runs. Players already registered are observed
        // directly, because their registration events have already fired.
        GameMgr.Instance.PlayerRegistered += HandlePlayerRegistered;
        GameMgr.Instance.PlayerUnregistered += HandlePlayerUnregistered;
        ObservePlayer(GameMgr.Instance.BlackPlayer);
        ObservePlayer(GameMgr.Instance.WhitePlayer);
        // Picks up a player who is already in the choice state at startup.
        EvaluateFourChainState();
    }

    /// <summary>
    /// Only the registered instance unsubscribes and clears state. This matches the guard in Awake.
    /// </summary>
    private void OnDestroy()
    {
        if (instance != this)
            return;

        GameMgr.Instance.PlayerRegistered -= HandlePlayerRegistered;
        GameMgr.Instance.PlayerUnregistered -= HandlePlayerUnregistered;
        foreach (Player observed in observedPlayers)
        {
            if (observed == null)
                continue;
            observed.StateChanged -= HandlePlayerStateChanged;
            observed.MarkerActivated -= HandleMarkerActivated;
        }
        observedPlayers.Clear();

        // Resets each marker's pulse visual before the list is cleared, so pulses do not stay on
        // the markers.
        ResetMarkerPulses();
        instance = null;
    }

    /// <summary>
    /// Walks backward because RemoveMarkerPulseAt moves the last entry into the removed slot. That
    /// entry has already been advanced this frame, so it is neither skipped nor advanced twice.
    /// </summary>
    private void Update()
    {
        float deltaTime = Time.deltaTime;
        for (int i = activeMarkerPulses.Count - 1; i >= 0; i--)
        {
            ComboHintMarkerPulse pulse = activeMarkerPulses[i];
            if (pulse == null || !pulse.IsPulsing)
            {
                RemoveMarkerPulseAt(i);
                continue;
            }

            pulse.Advance(deltaTime);
        }
    }

    /// <summary>
    /// Stops every running effect and hides or destroys its UI. It also clears the four-chain
    /// tracking, so the next state evaluation enters the overlay again if a player is still
    /// choosing.
    /// </summary>
    public void ResetTransientEffects()
    {
        toastQueue.Clear();
        watcherFourChainActive = false;
        activeFourChainPlayer = null;
        ResetMarkerPulses();
        if (toastRoutine != null) { StopCoroutine(toastRoutine); toastRoutine = null; }
        if (fourChainRoutine != null) { StopCoroutine(fourChainRoutine); fourChainRoutine = null; }
        if (fourChainFadeRoutine != null) { StopCoroutine(fourChainFadeRoutine); fourChainFadeRoutine = null; }
        if (graveyardGlowRoutine != null) { StopCoroutine(graveyardGlowRoutine); graveyardGlowRoutine = null; }
        if (enemyFourChainMaskRoutine != null) { StopCoroutine(enemyFourChainMaskRoutine); enemyFourChainMaskRoutine = null; }
        if (toastGroup != null)
        {
            toastGroup.alpha = 0f;
            toastGroup.gameObject.SetActive(false);
        }
        if (fourChainGroup != null)
            fourChainGroup.alpha = 0f;
        if (fourChainRoot != null)
            fourChainRoot.gameObject.SetActive(false);
        // The graveyard glow is destroyed rather than hidden, because it may live under a game
        // panel that this controller does not own.
        if (graveyardGlowGroup != null)
        {
            Destroy(graveyardGlowGroup.gameObject);
            graveyardGlowGroup = null;
        }
        if (enemyFourChainMaskGroup != null)
            enemyFourChainMaskGroup.alpha = 0f;
        if (enemyFourChainMaskRoot != null)
            enemyFourChainMaskRoot.gameObject.SetActive(false);
    }

    public void ShowCombo(ComboHintType type)
    {
        EnqueueToast(type, false);
    }

    /// <summary>
    /// Marks the toast as enemy when actorColor is not the local player's color, as judged by
    /// IsEnemyActor.
    /// </summary>
    public void ShowCombo(ComboHintType type, PieceColor actorColor)
    {
        EnqueueToast(type, IsEnemyActor(actorColor));
    }

    /// <summary>
    /// forceEnemyVisual gives the enemy styling even when actorColor belongs to the local player.
    /// </summary>
    public void ShowCombo(ComboHintType type, PieceColor actorColor, bool forceEnemyVisual)
    {
        EnqueueToast(type, forceEnemyVisual || IsEnemyActor(actorColor));
    }

    /// <summary>
    /// EnsureUI runs on every call, so the overlay root follows whichever canvas scores best at
    /// that moment.
    /// </summary>
    private void EnqueueToast(ComboHintType type, bool isEnemy)
    {
        EnsureUI();
        // The enemy four-chain mask starts at once and is not queued, so it can show while an
        // earlier toast is still playing.
        if (isEnemy && type == ComboHintType.FourChoice)
            PlayEnemyFourChainMask();
        toastQueue.Enqueue(new ToastRequest(type, isEnemy));
        // A running queue coroutine picks up the new request in its while loop, so a second
        // coroutine is started only when none is running.
        if (toastRoutine == null)
            toastRoutine = StartCoroutine(PlayToastQueue());
    }

    /// <summary>
    /// Each call starts its own coroutine, so several eliminations can animate at once.
    /// </summary>
    public void PlayTwoChainElimination(Vector2Int chainA, Vector2Int chainB, Vector2Int victim)
    {
        StartCoroutine(PlayTwoChainEliminationRoutine(chainA, chainB, victim));
    }

    public void PlayFiveChainAscend(Vector2Int pos)
    {
        StartCoroutine(PlayFiveChainAscendRoutine(pos));
    }

    /// <summary>
    /// Both the toast UI and the overlay must exist before the overlay can be shown. A fade-out
    /// still in progress is cancelled so the overlay goes straight back to full alpha.
    /// </summary>
    public void EnterFourChainChoiceState(PieceColor color)
    {
        EnsureUI();
        EnsureFourChainOverlay();

        if (fourChainFadeRoutine != null)
        {
            StopCoroutine(fourChainFadeRoutine);
            fourChainFadeRoutine = null;
        }

        fourChainRoot.gameObject.SetActive(true);
        fourChainGroup.alpha = 1f;
        // Rebuilds the graveyard glow on every entry. The game panel's graveyard root may differ
        // from the one used last time.
        SyncGraveyardGlowTarget();
        if (fourChainRoutine != null)
            StopCoroutine(fourChainRoutine);
        fourChainRoutine = StartCoroutine(PulseFourChainOverlay(color));
    }

    /// <summary>
    /// Safe to call when the overlay was never built. The fade runs only if the overlay root is
    /// active, and it hides the root when it finishes.
    /// </summary>
    public void ExitFourChainChoiceState()
    {
        if (fourChainRoutine != null)
        {
            StopCoroutine(fourChainRoutine);
            fourChainRoutine = null;
        }
        if (graveyardGlowRoutine != null)
        {
            StopCoroutine(graveyardGlowRoutine);
            graveyardGlowRoutine = null;
        }
        if (graveyardGlowGroup != null)
        {
            Destroy(graveyardGlowGroup.gameObject);
            graveyardGlowGroup = null;
        }
        if (fourChainRoot != null && fourChainRoot.gameObject.activeSelf)
        {
            if (fourChainFadeRoutine != null)
                StopCoroutine(fourChainFadeRoutine);
            fourChainFadeRoutine = StartCoroutine(FadeOutFourChainOverlay());
        }
    }

    /// <summary>
    /// Asks GamePanel about the local color first. If that lookup throws or returns no panel, it
    /// compares with GameMgr's local player, and with neither available the actor counts as
    /// friendly.
    /// </summary>
    private bool IsEnemyActor(PieceColor actorColor)
    {
        try
        {
            GamePanel panel = UIMgr.Instance.GetPanel<GamePanel>();
            if (panel != null)
                return !panel.IsLocalPlayerColor(actorColor);
        }
        catch
        {
        }

        Player local = GameMgr.Instance.LocalPlayer;
        if (local != null)
            return local.color != actorColor;

        return false;
    }

    /// <summary>
    /// Gives a capture or enemy-highlight marker the rune-glow material, a raised sorting order and
    /// a pulse. A pooled marker is enhanced only once until the pool resets its flag; a non-pooled
    /// marker is skipped while its pulse is running.
    /// </summary>
    public void ApplyFourChainMarkerVisual(GameObject marker)
    {
        if (marker == null)
            return;

        PooledPlayerMarker pooledMarker = marker.GetComponent<PooledPlayerMarker>();
        ComboHintMarkerPulse pulse = marker.GetComponent<ComboHintMarkerPulse>();
        if (pooledMarker != null && pooledMarker.IsFourChainEnhanced)
            return;
        if (pooledMarker == null && pulse != null && pulse.IsPulsing)
            return;

        SpriteRenderer sr = marker.GetComponentInChildren<SpriteRenderer>();
        if (sr != null)
        {
            Material mat = GetFxMaterial(MatSpriteRuneGlow, ShaderSpriteGlow);
            if (mat != null)
                sr.sharedMaterial = mat;
            // The sorting order is taken from the pooled marker's default, so repeated enhancement
            // never stacks. A non-pooled marker is based on its current order, so a marker whose
            // pulse has ended and is enhanced again goes up by 4 once more.
            sr.sortingOrder = (pooledMarker != null ? pooledMarker.DefaultSortingOrder : sr.sortingOrder) + 4;
            sr.color = Color.white;
        }

        if (pulse == null)
            pulse = marker.AddComponent<ComboHintMarkerPulse>();

        pulse.BeginPulse();
        // Contains is a linear scan. It keeps a re-enhanced marker from being advanced twice per
        // frame.
        if (!activeMarkerPulses.Contains(pulse))
            activeMarkerPulses.Add(pulse);

        if (pooledMarker != null)
            pooledMarker.MarkFourChainEnhanced();
    }

    /// <summary>
    /// Swap-and-pop removal in O(1); the order of the list is not kept.
    /// </summary>
    private void RemoveMarkerPulseAt(int index)
    {
        int last = activeMarkerPulses.Count - 1;
        activeMarkerPulses[index] = activeMarkerPulses[last];
        activeMarkerPulses.RemoveAt(last);
    }

    private void ResetMarkerPulses()
    {
        for (int i = 0; i < activeMarkerPulses.Count; i++)
        {
            if (activeMarkerPulses[i] != null)
                activeMarkerPulses[i].ResetPulse();
        }
        activeMarkerPulses.Clear();
    }

    private void HandlePlayerRegistered(Player player)
    {
        ObservePlayer(player);
        EvaluateFourChainState();
    }

    /// <summary>
    /// Unsubscribes only if the player was actually observed, and then re-evaluates, because the
    /// player who left may have been the one choosing.
    /// </summary>
    private void HandlePlayerUnregistered(Player player)
    {
        if (player != null && observedPlayers.Remove(player))
        {
            player.StateChanged -= HandlePlayerStateChanged;
            player.MarkerActivated -= HandleMarkerActivated;
        }
        EvaluateFourChainState();
    }

    private void ObservePlayer(Player player)
    {
        if (player == null || !observedPlayers.Add(player))
            return;

        player.StateChanged += HandlePlayerStateChanged;
        player.MarkerActivated += HandleMarkerActivated;
    }

    private void HandlePlayerStateChanged(Player player, IPlayerState state)
    {
        EvaluateFourChainState();
    }

    /// <summary>
    /// Only markers that appear while their player is in the choice state, and only capture or
    /// enemy-highlight kinds, get the four-chain look.
    /// </summary>
    private void HandleMarkerActivated(Player player, GameObject marker, PlayerMarkerKind kind)
    {
        if (player == null || !(player.GetCurrentState() is StateFourChainChoice))
            return;
        if (kind != PlayerMarkerKind.Capture && kind != PlayerMarkerKind.EnemyHighlight)
            return;

        ApplyFourChainMarkerVisual(marker);
    }

    /// <summary>
    /// Black is checked first, so if both players were in the choice state at once, black's color
    /// would drive the overlay. When the choosing player changes directly from one to another, the
    /// overlay exits and re-enters. The re-entry cancels the fade that the exit started.
    /// </summary>
    private void EvaluateFourChainState()
    {
        Player choicePlayer = null;
        Player black = GameMgr.Instance.BlackPlayer;
        Player white = GameMgr.Instance.WhitePlayer;
        if (black != null && black.GetCurrentState() is StateFourChainChoice)
            choicePlayer = black;
        else if (white != null && white.GetCurrentState() is StateFourChainChoice)
            choicePlayer = white;

        if (choicePlayer == activeFourChainPlayer)
            return;

        if (watcherFourChainActive)
        {
            watcherFourChainActive = false;
            ExitFourChainChoiceState();
        }

        activeFourChainPlayer = choicePlayer;
        if (activeFourChainPlayer == null)
            return;

        watcherFourChainActive = true;
        EnterFourChainChoiceState(activeFourChainPlayer.ActingColor);
        // Markers that existed before the state was entered never raised MarkerActivated, so they
        // are enhanced here.
        activeFourChainPlayer.VisitActiveMarkers(EnhanceActiveFourChainMarker);
    }

    private void EnhanceActiveFourChainMarker(GameObject marker, PlayerMarkerKind kind)
    {
        if (kind == PlayerMarkerKind.Capture || kind == PlayerMarkerKind.EnemyHighlight)
            ApplyFourChainMarkerVisual(marker);
    }

    /// <summary>
    /// Runs until the queue is empty, including requests added while it plays. Each request takes
    /// about 1.63 s of real time: 0.18 s in, 1.2 s hold, 0.25 s out.
    /// </summary>
    private System.Collections.IEnumerator PlayToastQueue()
    {
        while (toastQueue.Count > 0)
        {
            ToastRequest request = toastQueue.Dequeue();
            ApplyToastData(request.Type, request.IsEnemy);
            yield return PlayToastOnce();
        }

        // Cleared only when the queue is empty, which tells EnqueueToast to start a new coroutine
        // next time.
        toastRoutine = null;
    }

    /// <summary>
    /// Uses unscaled time throughout, so toasts still play while Time.timeScale is 0.
    /// </summary>
    private System.Collections.IEnumerator PlayToastOnce()
    {
        toastGroup.gameObject.SetActive(true);

        RectTransform rt = toastGroup.transform as RectTransform;
        Vector2 start = new Vector2(0f, 92f);
        Vector2 show = new Vector2(0f, -84f);

        float t = 0f;
        while (t < 0.18f)
        {
            t += Time.unscaledDeltaTime;
            float k = Mathf.Clamp01(t / 0.18f);
            toastGroup.alpha = SmoothStep(k);
            // EaseOutBack goes past 1 before settling. At k = 0.8 it is about 1.046, so the banner
            // moving from y 92 to -84 briefly reaches about -92.
            rt.anchoredPosition = Vector2.LerpUnclamped(start, show, EaseOutBack(k));
            yield return null;
        }

        // Snaps to the exact end values, because the last frame of the loop usually stops short of
        // k = 1.
        toastGroup.alpha = 1f;
        rt.anchoredPosition = show;
        yield return new WaitForSecondsRealtime(1.2f);

        t = 0f;
        while (t < 0.25f)
        {
            t += Time.unscaledDeltaTime;
            float k = Mathf.Clamp01(t / 0.25f);
            toastGroup.alpha = 1f - SmoothStep(k);
            // The exit drifts 20 units further down while fading out.
            rt.anchoredPosition = Vector2.Lerp(show, new Vector2(0f, -104f), k);
            yield return null;
        }

        toastGroup.alpha = 0f;
        toastGroup.gameObject.SetActive(false);
    }

    /// <summary>
    /// Runs on scaled time, so it freezes when the game is paused. The pulse shape is k = sin(pi *
    /// p): 0 at the start, 1 at the midpoint of 0.24 s, 0 at the end. At the midpoint the outer
    /// line is at alpha 0.52 and 0.34 grid wide.
    /// </summary>
    private System.Collections.IEnumerator PlayTwoChainEliminationRoutine(Vector2Int chainA, Vector2Int chainB, Vector2Int victim)
    {
        if (GameMgr.Instance == null)
            yield break;

        float grid = GameMgr.Instance.GridSize;
        Vector3 a = GameMgr.Instance.GetWorldPos(chainA.x, chainA.y);
        Vector3 b = GameMgr.Instance.GetWorldPos(chainB.x, chainB.y);
        Vector3 v = GameMgr.Instance.GetWorldPos(victim.x, victim.y);
        // The widths and alphas given here are replaced on the first frame of the loop below.
        LineRenderer outer = CreateWorldLine("ComboHint_TwoChain_OuterPulse", a, b, grid * 0.24f, 0.42f, 950, MatLinePulseOrange);
        LineRenderer core = CreateWorldLine("ComboHint_TwoChain_CorePulse", a, b, grid * 0.08f, 0.95f, 951, MatLinePulseOrange);

        // The hit burst at the victim runs as its own coroutine, over the same 0.48 s as the
        // lines.
        StartCoroutine(PlayRadialBurstRoutine("ComboHint_TwoChain_HitBurst", v, grid * 1.7f, 0.48f, MatHitBurstOrange, 952));

        float duration = 0.48f;
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float k = Mathf.Sin(Mathf.Clamp01(elapsed / duration) * Mathf.PI);
            SetLineAlpha(outer, Mathf.Lerp(0.12f, 0.52f, k));
            SetLineAlpha(core, Mathf.Lerp(0.36f, 1f, k));
            SetLineWidth(outer, grid * Mathf.Lerp(0.15f, 0.34f, k));
            SetLineWidth(core, grid * Mathf.Lerp(0.05f, 0.12f, k));
            yield return null;
        }

        DestroyLine(outer);
        DestroyLine(core);
    }

    /// <summary>
    /// The glow grows from 1.25 to 2.25 grid while the trail rises 1.35 grid above the origin, both
    /// eased by EaseOutCubic over 0.82 s of scaled time.
    /// </summary>
    private System.Collections.IEnumerator PlayFiveChainAscendRoutine(Vector2Int pos)
    {
        if (GameMgr.Instance == null)
            yield break;

        float grid = GameMgr.Instance.GridSize;
        Vector3 origin = GameMgr.Instance.GetWorldPos(pos.x, pos.y);
        // The initial 2.05 grid scale is replaced by the loop on its first frame.
        RuntimeFxQuad glow = CreateRadialFx("ComboHint_FiveChain_SpiritGlow", origin, grid * 2.05f, MatSpiritGlowWhiteGold, 960);

        TrailRenderer trail = CreateSpiritTrail(origin, grid);

        float duration = 0.82f;
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float p = Mathf.Clamp01(elapsed / duration);
            float eased = EaseOutCubic(p);
            if (glow != null)
            {
                glow.Material.SetFloat(ProgressId, p);
                glow.GameObject.transform.localScale = Vector3.one * grid * Mathf.Lerp(1.25f, 2.25f, eased);
            }
            if (trail != null)
                trail.transform.position = origin + Vector3.up * grid * Mathf.Lerp(0f, 1.35f, eased);
            yield return null;
        }

        DestroyFxQuad(glow);
        if (trail != null)
        {
            // Emission stops first, and the coroutine waits one trail lifetime (0.45 s) so the
            // existing segments fade out before the object is destroyed.
            trail.emitting = false;
            yield return new WaitForSeconds(trail.time);
            // Checked again because the trail object may have been destroyed, for example by a
            // scene change, during the wait.
            if (trail != null)
                Destroy(trail.gameObject);
        }
    }

    /// <summary>
    /// Ends at once if no material could be made. Otherwise progress goes from 0 to 1, and the
    /// scale eases from 0.86 to 1.15 times size.
    /// </summary>
    private System.Collections.IEnumerator PlayRadialBurstRoutine(string name, Vector3 worldPosition, float size, float duration, string materialPath, int sortingOrder)
    {
        RuntimeFxQuad burst = CreateRadialFx(name, worldPosition, size, materialPath, sortingOrder);
        if (burst == null)
            yield break;

        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float p = Mathf.Clamp01(elapsed / duration);
            burst.Material.SetFloat(ProgressId, p);
            burst.GameObject.transform.localScale = Vector3.one * size * Mathf.Lerp(0.86f, 1.15f, EaseOutCubic(p));
            yield return null;
        }

        DestroyFxQuad(burst);
    }

    /// <summary>
    /// The fallback canvas is used only when no other active canvas is found. An existing root is
    /// moved to the chosen canvas, stretched again and made the last sibling, and the toast UI is
    /// built only once.
    /// </summary>
    private void EnsureUI()
    {
        Canvas best = FindBestCanvas();
        if (best == null)
            best = EnsureFallbackCanvas();

        canvas = best;

        if (root != null)
        {
            if (root.parent != canvas.transform)
                root.SetParent(canvas.transform, false);
            StretchRect(root, 0f);
            root.SetAsLastSibling();
            return;
        }

        // The font has to be found before BuildToastUI, because CreateText applies uiFont when
        // each text is created.
        ResolveUIFont();

        GameObject rootObj = new GameObject("ComboHintOverlay", typeof(RectTransform));
        rootObj.transform.SetParent(canvas.transform, false);
        root = rootObj.GetComponent<RectTransform>();
        StretchRect(root, 0f);
        root.SetAsLastSibling();

        BuildToastUI();
    }

    /// <summary>
    /// Reuses the current fallback or one found by name, and creates it if neither exists. In every
    /// case it is set to a screen-space overlay at sorting order 5000, scaled to a 1920x1080
    /// reference with width and height weighted equally.
    /// </summary>
    private Canvas EnsureFallbackCanvas()
    {
        if (canvas != null && canvas.gameObject != null && canvas.gameObject.name == ComboCanvasName)
            return canvas;

        GameObject canvasGo = GameObject.Find(ComboCanvasName);
        if (canvasGo == null)
        {
            canvasGo = new GameObject(ComboCanvasName);
            DontDestroyOnLoad(canvasGo);
        }

        canvas = canvasGo.GetComponent<Canvas>();
        if (canvas == null)
            canvas = canvasGo.AddComponent<Canvas>();

        if (canvasGo.GetComponent<CanvasScaler>() == null)
            canvasGo.AddComponent<CanvasScaler>();

        if (canvasGo.GetComponent<GraphicRaycaster>() == null)
            canvasGo.AddComponent<GraphicRaycaster>();

        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 5000;

        CanvasScaler scaler = canvas.GetComponent<CanvasScaler>();
        if (scaler != null)
        {
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
        }

        return canvas;
    }

    /// <summary>
    /// Fills the parent and pushes each edge out by overscan. Negative offsetMin and positive
    /// offsetMax together grow the rect by 2 * overscan per axis.
    /// </summary>
    private void StretchRect(RectTransform rect, float overscan)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(-overscan, -overscan);
        rect.offsetMax = new Vector2(overscan, overscan);
    }

    /// <summary>
    /// Score is the sorting order plus 10000 for overlay or 5000 for camera mode. An overlay at
    /// order 0 scores 10000, so a camera canvas at order 6000 (11000) beats it. Ties keep the first
    /// canvas found, and the search order is unsorted.
    /// </summary>
    private Canvas FindBestCanvas()
    {
        Canvas[] canvases = FindObjectsByType<Canvas>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        Canvas best = null;
        int bestScore = int.MinValue;
        for (int i = 0; i < canvases.Length; i++)
        {
            Canvas c = canvases[i];
            if (c == null || !c.isActiveAndEnabled || c.gameObject.name == ComboCanvasName)
                continue;
            int score = c.sortingOrder;
            if (c.renderMode == RenderMode.ScreenSpaceOverlay)
                score += 10000;
            else if (c.renderMode == RenderMode.ScreenSpaceCamera)
                score += 5000;
            if (best == null || score > bestScore)
            {
                best = c;
                bestScore = score;
            }
        }
        return best;
    }

    /// <summary>
    /// Takes the font of the first active TMP text found, in no set order. With none found, uiFont
    /// stays null and new texts keep the TMP default.
    /// </summary>
    private void ResolveUIFont()
    {
        TextMeshProUGUI[] texts = FindObjectsByType<TextMeshProUGUI>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        for (int i = 0; i < texts.Length; i++)
        {
            if (texts[i] != null && texts[i].font != null)
            {
                uiFont = texts[i].font;
                return;
            }
        }
    }

    /// <summary>
    /// The toast is anchored and pivoted at top center and starts at y 92, above the top edge,
    /// which is the start position PlayToastOnce animates from. The texts set here are
    /// placeholders; ApplyToastData replaces them for each request.
    /// </summary>
    private void BuildToastUI()
    {
        GameObject toast = new GameObject("ComboToast", typeof(RectTransform), typeof(CanvasGroup));
        toast.transform.SetParent(root, false);
        RectTransform rt = toast.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(0.5f, 1f);
        rt.anchorMax = new Vector2(0.5f, 1f);
        rt.pivot = new Vector2(0.5f, 1f);
        rt.sizeDelta = new Vector2(720f, 180f);
        rt.anchoredPosition = new Vector2(0f, 92f);
        toastGroup = toast.GetComponent<CanvasGroup>();
        toastGroup.alpha = 0f;
        toastGroup.blocksRaycasts = false;
        toast.SetActive(false);

        toastBg = CreateUIImage("Toast Background", rt, Vector2.zero, new Vector2(720f, 180f), null);
        toastBg.color = Color.white;

        // CreateText pivots at the center. A y of -90 in a 180-tall banner is therefore its
        // vertical middle.
        toastNumberText = CreateText("Toast Number", rt, new Vector2(-258f, -90f), new Vector2(116f, 96f), "2", 58, TextAlignmentOptions.Center, true);
        toastTitleText = CreateText("Toast Title", rt, new Vector2(52f, -74f), new Vector2(456f, 54f), "2连·淘汰", 40, TextAlignmentOptions.Midline, true);
        toastSubtitleText = CreateText("Toast Subtitle", rt, new Vector2(52f, -114f), new Vector2(456f, 30f), "二连淘汰", 23, TextAlignmentOptions.Midline, true);
        toastTagText = CreateText("Toast Tag", rt, new Vector2(254f, -116f), new Vector2(104f, 30f), "触发", 19, TextAlignmentOptions.Center, false);
    }

    /// <summary>
    /// Needs root, so EnsureUI must have run first. Made the first sibling so the toast and the
    /// enemy mask draw above it, and left inactive until EnterFourChainChoiceState.
    /// </summary>
    private void EnsureFourChainOverlay()
    {
        if (fourChainRoot != null)
            return;

        GameObject overlayObj = new GameObject("FourChainChoiceOverlay", typeof(RectTransform), typeof(CanvasGroup));
        overlayObj.transform.SetParent(root, false);
        fourChainRoot = overlayObj.GetComponent<RectTransform>();
        StretchRect(fourChainRoot, 0f);
        fourChainRoot.SetAsFirstSibling();
        fourChainGroup = overlayObj.GetComponent<CanvasGroup>();
        fourChainGroup.blocksRaycasts = false;
        fourChainGroup.alpha = 0f;

        GameObject fxRoot = new GameObject("FourChain Screen FX", typeof(RectTransform));
        fxRoot.transform.SetParent(fourChainRoot, false);
        fourChainScreenFxRoot = fxRoot.GetComponent<RectTransform>();
        // The effects root uses overscan so the edge-hugging border and vignette still reach past
        // the screen bounds.
        StretchRect(fourChainScreenFxRoot, FourChainScreenFxOverscan);
        fourChainScreenFxRoot.SetAsFirstSibling();

        // Zero size from CreateUIImage is replaced by StretchRect just below, which fills the
        // effects root.
        fourChainSolidDim = CreateUIImage("FourChain Solid Purple Dim", fourChainScreenFxRoot, Vector2.zero, Vector2.zero, null);
        StretchRect(fourChainSolidDim.rectTransform, 0f);
        fourChainSolidDim.color = new Color(0.24f, 0.08f, 0.36f, 0.24f);

        fourChainDim = CreateUIImage("Board Dim Vignette", fourChainScreenFxRoot, Vector2.zero, Vector2.zero, null);
        StretchRect(fourChainDim.rectTransform, 0f);
        fourChainDim.color = new Color(1f, 1f, 1f, 0.78f);
        fourChainDim.material = GetFxMaterial(MatScreenDim, ShaderUIScreenDim);

        BuildScreenBorder(fourChainScreenFxRoot);
        BuildDecisionBar(fourChainRoot);
        fourChainRoot.gameObject.SetActive(false);
    }

    /// <summary>
    /// Each edge sits 28 units in from its side, and its -192 sizeDelta trims 96 units from each
    /// end so the corners can fill the gaps. The corners use one sprite, mirrored by negative
    /// scales on the axes that face away from the top-left corner.
    /// </summary>
    private void BuildScreenBorder(RectTransform parent)
    {
        Material runeMat = GetFxMaterial(MatRuneBorder, ShaderUIRuneFlow);

        screenBorderEdges = new Image[4];
        screenBorderEdges[0] = CreateEdge("Rune Border Top", parent, true, 1f, -28f, new Color(0.78f, 0.48f, 1f, 0.62f), runeMat);
        screenBorderEdges[1] = CreateEdge("Rune Border Bottom", parent, true, 0f, 28f, new Color(1f, 0.78f, 0.28f, 0.50f), runeMat);
        screenBorderEdges[2] = CreateEdge("Rune Border Left", parent, false, 0f, 28f, new Color(0.78f, 0.48f, 1f, 0.48f), runeMat);
        screenBorderEdges[3] = CreateEdge("Rune Border Right", parent, false, 1f, -28f, new Color(1f, 0.78f, 0.28f, 0.48f), runeMat);

        Sprite cornerSprite = GetUISprite(ScreenRuneCorner);
        screenBorderCorners = new Image[4];
        screenBorderCorners[0] = CreateCorner("Rune Corner TL", parent, new Vector2(0f, 1f), new Vector2(104f, -104f), cornerSprite, new Vector3(1f, 1f, 1f), runeMat);
        screenBorderCorners[1] = CreateCorner("Rune Corner TR", parent, new Vector2(1f, 1f), new Vector2(-104f, -104f), cornerSprite, new Vector3(-1f, 1f, 1f), runeMat);
        screenBorderCorners[2] = CreateCorner("Rune Corner BL", parent, new Vector2(0f, 0f), new Vector2(104f, 104f), cornerSprite, new Vector3(1f, -1f, 1f), runeMat);
        screenBorderCorners[3] = CreateCorner("Rune Corner BR", parent, new Vector2(1f, 0f), new Vector2(-104f, 104f), cornerSprite, new Vector3(-1f, -1f, 1f), runeMat);
    }

    /// <summary>
    /// A bar 760x72, hanging 196 units below the top center, with a separator and two hint texts
    /// placed 190 units left and right of its middle.
    /// </summary>
    private void BuildDecisionBar(RectTransform parent)
    {
        GameObject barGo = new GameObject("FourChain Decision Bar", typeof(RectTransform), typeof(Image));
        barGo.transform.SetParent(parent, false);
        RectTransform rt = barGo.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(0.5f, 1f);
        rt.anchorMax = new Vector2(0.5f, 1f);
        rt.pivot = new Vector2(0.5f, 1f);
        rt.anchoredPosition = new Vector2(0f, -196f);
        rt.sizeDelta = new Vector2(760f, 72f);

        Image bar = barGo.GetComponent<Image>();
        bar.raycastTarget = false;
        bar.color = new Color(0.44f, 0.25f, 0.68f, 0.82f);
        bar.material = GetFxMaterial(MatRuneBorder, ShaderUIRuneFlow);

        CreateUIImage("FourChain Separator", rt, new Vector2(0f, -36f), new Vector2(2f, 38f), null).color = new Color(1f, 0.78f, 0.28f, 0.72f);
        CreateText("FourChain Kill Hint", rt, new Vector2(-190f, -36f), new Vector2(300f, 44f), "点敌子淘汰", 28, TextAlignmentOptions.Center, true);
        CreateText("FourChain Revive Hint", rt, new Vector2(190f, -36f), new Vector2(340f, 44f), "点击传送阵复活棋子", 24, TextAlignmentOptions.Center, true);
    }

    /// <summary>
    /// The glow goes under the game panel's graveyard root and extends 8% beyond it on each side.
    /// It is the first sibling, so it draws behind the graveyard's contents. Without that root, a
    /// fixed panel at the overlay's right edge takes its place.
    /// </summary>
    private void SyncGraveyardGlowTarget()
    {
        if (graveyardGlowGroup != null)
        {
            Destroy(graveyardGlowGroup.gameObject);
            graveyardGlowGroup = null;
        }

        GamePanel panel = null;
        try { panel = UIMgr.Instance.GetPanel<GamePanel>(); } catch { panel = null; }

        RectTransform graveyardRect = panel != null && panel.lastOutRoot != null ? panel.lastOutRoot.transform as RectTransform : null;
        if (graveyardRect != null)
        {
            GameObject glowGo = new GameObject("FourChain Graveyard Glow", typeof(RectTransform), typeof(CanvasGroup), typeof(Image), typeof(Outline));
            glowGo.transform.SetParent(graveyardRect, false);
            glowGo.transform.SetAsFirstSibling();
            RectTransform glowRt = glowGo.GetComponent<RectTransform>();
            glowRt.anchorMin = new Vector2(-0.08f, -0.08f);
            glowRt.anchorMax = new Vector2(1.08f, 1.08f);
            glowRt.offsetMin = Vector2.zero;
            glowRt.offsetMax = Vector2.zero;

            Image glow = glowGo.GetComponent<Image>();
            glow.raycastTarget = false;
            glow.color = new Color(1f, 0.82f, 0.32f, 0.82f);
            glow.material = GetFxMaterial(MatGraveyardGlow, ShaderUIRuneFlow);

            Outline outline = glowGo.GetComponent<Outline>();
            outline.effectColor = new Color(1f, 0.78f, 0.26f, 0.72f);
            outline.effectDistance = new Vector2(8f, -8f);

            graveyardGlowGroup = glowGo.GetComponent<CanvasGroup>();
        }
        else
        {
            GameObject fallback = new GameObject("FourChain Graveyard Glow Fallback", typeof(RectTransform), typeof(CanvasGroup), typeof(Image));
            fallback.transform.SetParent(fourChainRoot, false);
            RectTransform rt = fallback.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(1f, 0.5f);
            rt.anchorMax = new Vector2(1f, 0.5f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.anchoredPosition = new Vector2(-180f, 0f);
            rt.sizeDelta = new Vector2(220f, 180f);
            Image img = fallback.GetComponent<Image>();
            img.raycastTarget = false;
            img.color = new Color(1f, 0.82f, 0.32f, 0.82f);
            img.material = GetFxMaterial(MatGraveyardGlow, ShaderUIRuneFlow);
            graveyardGlowGroup = fallback.GetComponent<CanvasGroup>();
        }

        graveyardGlowGroup.blocksRaycasts = false;
        if (graveyardGlowRoutine != null)
            StopCoroutine(graveyardGlowRoutine);
        // Alpha swings between 0.35 and 0.92 with a 1.1 s period, until the glow is destroyed.
        graveyardGlowRoutine = StartCoroutine(PulseCanvasGroup(graveyardGlowGroup, 0.35f, 0.92f, 1.1f));
    }

    /// <summary>
    /// Runs while the overlay root is active, on a 1.35 s period. Each border edge is phase-shifted
    /// by 0.21 cycle more than the one before, so the four edges pulse one after another. Only
    /// alpha changes; each edge keeps its own RGB.
    /// </summary>
    private System.Collections.IEnumerator PulseFourChainOverlay(PieceColor color)
    {
        float t = 0f;
        while (fourChainRoot != null && fourChainRoot.gameObject.activeSelf)
        {
            t += Time.unscaledDeltaTime;
            float k = (Mathf.Sin(t * Mathf.PI * 2f / 1.35f) + 1f) * 0.5f;
            if (fourChainDim != null)
                fourChainDim.color = new Color(1f, 1f, 1f, Mathf.Lerp(0.68f, 0.88f, k));
            if (screenBorderEdges != null)
            {
                for (int i = 0; i < screenBorderEdges.Length; i++)
                {
                    if (screenBorderEdges[i] == null)
                        continue;
                    Color c = screenBorderEdges[i].color;
                    float edgeK = (Mathf.Sin((t / 1.35f + i * 0.21f) * Mathf.PI * 2f) + 1f) * 0.5f;
                    c.a = Mathf.Lerp(0.34f, 0.58f, edgeK);
                    screenBorderEdges[i].color = c;
                }
            }
            if (screenBorderCorners != null)
            {
                for (int i = 0; i < screenBorderCorners.Length; i++)
                {
                    if (screenBorderCorners[i] == null)
                        continue;
                    Color c = screenBorderCorners[i].color;
                    c.a = Mathf.Lerp(0.58f, 0.90f, k);
                    screenBorderCorners[i].color = c;
                }
            }
            yield return null;
        }
    }

    /// <summary>
    /// Ends when the group is destroyed, which Unity reports as null. A group that is never
    /// destroyed keeps the coroutine running until it is stopped.
    /// </summary>
    private System.Collections.IEnumerator PulseCanvasGroup(CanvasGroup group, float min, float max, float duration)
    {
        float t = 0f;
        while (group != null)
        {
            t += Time.unscaledDeltaTime;
            float k = (Mathf.Sin(t * Mathf.PI * 2f / duration) + 1f) * 0.5f;
            group.alpha = Mathf.Lerp(min, max, k);
            yield return null;
        }
    }

    /// <summary>
    /// Fades from the current alpha over 0.25 s, so an interrupted pulse fades without a jump. The
    /// handle is cleared only when the fade finishes.
    /// </summary>
    private System.Collections.IEnumerator FadeOutFourChainOverlay()
    {
        float startAlpha = fourChainGroup != null ? fourChainGroup.alpha : 0f;
        float t = 0f;
        while (t < 0.25f && fourChainGroup != null)
        {
            t += Time.unscaledDeltaTime;
            fourChainGroup.alpha = Mathf.Lerp(startAlpha, 0f, SmoothStep(Mathf.Clamp01(t / 0.25f)));
            yield return null;
        }

        if (fourChainRoot != null)
            fourChainRoot.gameObject.SetActive(false);
        fourChainFadeRoutine = null;
    }

    /// <summary>
    /// Restarting stops any fade that is running. The fade-in starts from the current alpha, so it
    /// continues smoothly from a partial fade-out.
    /// </summary>
    private void PlayEnemyFourChainMask()
    {
        EnsureEnemyFourChainMask();
        if (enemyFourChainMaskRoutine != null)
            StopCoroutine(enemyFourChainMaskRoutine);
        Debug.Log("[ComboHint] Play enemy four-chain red mask");
        enemyFourChainMaskRoutine = StartCoroutine(FadeEnemyFourChainMaskInRoutine());
    }

    /// <summary>
    /// Does nothing if the mask was never built; otherwise it fades out from the current alpha over
    /// 0.42 s.
    /// </summary>
    public void ExitEnemyFourChainMask()
    {
        if (enemyFourChainMaskRoot == null)
            return;

        if (enemyFourChainMaskRoutine != null)
            StopCoroutine(enemyFourChainMaskRoutine);
        Debug.Log("[ComboHint] Exit enemy four-chain red mask");
        enemyFourChainMaskRoutine = StartCoroutine(FadeEnemyFourChainMaskOutRoutine());
    }

    /// <summary>
    /// The mask fills root and is placed above the other overlay children, but the toast is moved
    /// after it so banners stay readable over the red tint.
    /// </summary>
    private void EnsureEnemyFourChainMask()
    {
        if (enemyFourChainMaskRoot != null)
            return;

        GameObject maskGo = new GameObject("EnemyFourChainRedMask", typeof(RectTransform), typeof(CanvasGroup), typeof(Image));
        maskGo.transform.SetParent(root, false);
        enemyFourChainMaskRoot = maskGo.GetComponent<RectTransform>();
        enemyFourChainMaskRoot.anchorMin = Vector2.zero;
        enemyFourChainMaskRoot.anchorMax = Vector2.one;
        enemyFourChainMaskRoot.offsetMin = Vector2.zero;
        enemyFourChainMaskRoot.offsetMax = Vector2.zero;
        enemyFourChainMaskRoot.SetAsLastSibling();

        if (toastGroup != null)
            toastGroup.transform.SetAsLastSibling();

        enemyFourChainMaskGroup = maskGo.GetComponent<CanvasGroup>();
        enemyFourChainMaskGroup.alpha = 0f;
        enemyFourChainMaskGroup.blocksRaycasts = false;
        enemyFourChainMaskGroup.interactable = false;

        Image img = maskGo.GetComponent<Image>();
        img.raycastTarget = false;
        img.color = new Color(0.88f, 0.03f, 0.02f, 0.46f);
        maskGo.SetActive(false);
    }

    /// <summary>
    /// Raises root to the top of its canvas, then puts the mask and then the toast last again.
    /// Another UI object added since the mask was built cannot cover it.
    /// </summary>
    private System.Collections.IEnumerator FadeEnemyFourChainMaskInRoutine()
    {
        root.SetAsLastSibling();
        enemyFourChainMaskRoot.gameObject.SetActive(true);
        enemyFourChainMaskRoot.SetAsLastSibling();
        if (toastGroup != null)
            toastGroup.transform.SetAsLastSibling();

        float t = 0f;
        float startAlpha = enemyFourChainMaskGroup.alpha;
        while (t < 0.16f)
        {
            t += Time.unscaledDeltaTime;
            enemyFourChainMaskGroup.alpha = Mathf.Lerp(startAlpha, 1f, SmoothStep(Mathf.Clamp01(t / 0.16f)));
            yield return null;
        }
        enemyFourChainMaskGroup.alpha = 1f;
        enemyFourChainMaskRoutine = null;
    }

    private System.Collections.IEnumerator FadeEnemyFourChainMaskOutRoutine()
    {
        float t = 0f;
        float startAlpha = enemyFourChainMaskGroup.alpha;
        while (t < 0.42f)
        {
            t += Time.unscaledDeltaTime;
            enemyFourChainMaskGroup.alpha = Mathf.Lerp(startAlpha, 0f, SmoothStep(Mathf.Clamp01(t / 0.42f)));
            yield return null;
        }
        enemyFourChainMaskGroup.alpha = 0f;
        enemyFourChainMaskRoot.gameObject.SetActive(false);
        enemyFourChainMaskRoutine = null;
    }

    /// <summary>
    /// Enemy toasts get a fixed dark red tint and 85% scale, and prefix the same fixed string to
    /// the title and subtitle; the tag shows that string alone. A missing background sprite leaves
    /// the tint at the type's fallback color for a friendly toast. The number uses the title color
    /// and the tag uses the subtitle color.
    /// </summary>
    private void ApplyToastData(ComboHintType type, bool isEnemy)
    {
        ComboToastData data = GetToastData(type);
        Sprite bgSprite = GetUISprite(data.SpriteName);
        toastBg.sprite = bgSprite;
        toastBg.color = isEnemy
            ? new Color(0.52f, 0.12f, 0.08f, 0.78f)
            : (bgSprite != null ? Color.white : data.FallbackColor);
        toastGroup.transform.localScale = Vector3.one * (isEnemy ? 0.85f : 1f);
        toastNumberText.rectTransform.anchoredPosition = GetToastNumberPosition(type);
        // The three-chain and five-chain numbers use Midline alignment together with their own
        // offsets from GetToastNumberPosition; the other types use Center.
        toastNumberText.alignment = type == ComboHintType.ThreeSummon || type == ComboHintType.FiveAscend ? TextAlignmentOptions.Midline : TextAlignmentOptions.Center;
        toastNumberText.text = data.Number;
        toastTitleText.text = isEnemy ? "敌方" + data.Title : data.Title;
        toastSubtitleText.text = isEnemy ? "敌方" + data.Subtitle : data.Subtitle;
        toastTagText.text = isEnemy ? "敌方" : data.Tag;
        Color titleColor = isEnemy ? new Color(1f, 0.66f, 0.28f, 0.92f) : data.TitleColor;
        Color subtitleColor = isEnemy ? new Color(0.72f, 0.38f, 0.2f, 0.86f) : data.SubtitleColor;
        toastTitleText.color = titleColor;
        toastSubtitleText.color = subtitleColor;
        toastNumberText.color = titleColor;
        toastTagText.color = subtitleColor;
    }

    /// <summary>
    /// Any type not listed, including the two-chain type, gets the default orange-gold styling.
    /// </summary>
    private ComboToastData GetToastData(ComboHintType type)
    {
        switch (type)
        {
            case ComboHintType.ThreeSummon:
                return new ComboToastData(ToastBlueGold, "3", "3连·召子", "获得特殊棋子", "奖励",
                    new Color(0.10f, 0.55f, 0.92f, 0.94f),
                    new Color(0.86f, 0.98f, 1f),
                    new Color(1f, 0.78f, 0.26f));
            case ComboHintType.FourChoice:
                return new ComboToastData(ToastPurpleRune, "4", "4连·抉择", "杀敌或复活", "选择",
                    new Color(0.42f, 0.24f, 0.70f, 0.94f),
                    new Color(1f, 0.86f, 0.36f),
                    new Color(0.90f, 0.72f, 1f));
            case ComboHintType.FiveAscend:
                return new ComboToastData(ToastWhiteGold, "5", "5连·飞升", "灵魂飞升", "飞升",
                    new Color(0.92f, 0.86f, 0.60f, 0.94f),
                    new Color(0.42f, 0.26f, 0.05f),
                    new Color(0.68f, 0.40f, 0.06f));
            default:
                return new ComboToastData(ToastOrangeGold, "2", "2连·淘汰", "二连淘汰", "触发",
                    new Color(0.94f, 0.48f, 0.12f, 0.94f),
                    new Color(1f, 0.93f, 0.48f),
                    new Color(0.36f, 0.18f, 0.06f));
        }
    }

    /// <summary>
    /// Small horizontal changes per type: -245 for three-chain and -247 for five-chain, with the
    /// default at -258, which is also where BuildToastUI placed the text.
    /// </summary>
    private Vector2 GetToastNumberPosition(ComboHintType type)
    {
        switch (type)
        {
            case ComboHintType.ThreeSummon:
                return new Vector2(-245f, -90f);
            case ComboHintType.FiveAscend:
                return new Vector2(-247f, -90f);
            default:
                return new Vector2(-258f, -90f);
        }
    }

    /// <summary>
    /// Looks in the atlas referenced from Resources first, then in ChessResMgr. Null or empty names
    /// return null without a lookup.
    /// </summary>
    private Sprite GetUISprite(string spriteName)
    {
        if (string.IsNullOrEmpty(spriteName))
            return null;

        Sprite cached;
        if (spriteCache.TryGetValue(spriteName, out cached))
            return cached;

        Sprite sprite = null;
        if (atlasRef == null)
            atlasRef = Resources.Load<ComboHintSpriteAtlasRef>(AtlasRefPath);
        SpriteAtlas atlas = atlasRef != null ? atlasRef.uiAtlas : null;
        if (atlas != null)
            sprite = atlas.GetSprite(spriteName);

        if (sprite == null && ChessResMgr.Instance != null)
            sprite = ChessResMgr.Instance.GetChessSprite(spriteName);

        if (sprite != null)
            spriteCache[spriteName] = sprite;
        return sprite;
    }

    /// <summary>
    /// Tries a material asset at the Resources path, then creates a new material from the fallback
    /// shader. When both fail the result is null and it is tried again on the next call, because
    /// only non-null materials are cached.
    /// </summary>
    private Material GetFxMaterial(string resourcePath, string fallbackShaderName)
    {
        Material cached;
        if (materialCache.TryGetValue(resourcePath, out cached))
            return cached;

        Material mat = Resources.Load<Material>(resourcePath);
        if (mat == null && !string.IsNullOrEmpty(fallbackShaderName))
        {
            Shader shader = Shader.Find(fallbackShaderName);
            if (shader != null)
                mat = new Material(shader);
        }

        if (mat != null)
            materialCache[resourcePath] = mat;
        return mat;
    }

    /// <summary>
    /// Anchored and pivoted at top center, so the anchored position is measured down from the
    /// parent's top edge. Callers that need a full-size image stretch it afterward.
    /// </summary>
    private Image CreateUIImage(string name, RectTransform parent, Vector2 anchoredPosition, Vector2 size, Sprite sprite)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(0.5f, 1f);
        rt.anchorMax = new Vector2(0.5f, 1f);
        rt.pivot = new Vector2(0.5f, 1f);
        rt.anchoredPosition = anchoredPosition;
        rt.sizeDelta = size;
        Image img = go.GetComponent<Image>();
        img.sprite = sprite;
        img.raycastTarget = false;
        return img;
    }

    private TextMeshProUGUI CreateText(string name, RectTransform parent, Vector2 anchoredPosition, Vector2 size, string text, int fontSize, TextAlignmentOptions alignment, bool addShadow)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(0.5f, 1f);
        rt.anchorMax = new Vector2(0.5f, 1f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = anchoredPosition;
        rt.sizeDelta = size;

        TextMeshProUGUI tmp = go.GetComponent<TextMeshProUGUI>();
        if (uiFont != null)
            tmp.font = uiFont;
        tmp.text = text;
        tmp.fontSize = fontSize;
        tmp.alignment = alignment;
        tmp.raycastTarget = false;
        tmp.color = Color.white;
        // Word wrapping is off, so long titles run past the rect instead of wrapping.
        tmp.enableWordWrapping = false;

        if (addShadow)
        {
            Shadow shadow = go.AddComponent<Shadow>();
            shadow.effectColor = new Color(0.12f, 0.06f, 0.02f, 0.55f);
            shadow.effectDistance = new Vector2(2f, -2f);
        }

        return tmp;
    }

    /// <summary>
    /// horizontal = true builds a 10-unit-tall strip across the width at the given vertical anchor;
    /// false builds a 10-unit-wide strip down the height. Either way it is shortened by 192 units
    /// overall.
    /// </summary>
    private Image CreateEdge(string name, RectTransform parent, bool horizontal, float anchor, float offset, Color color, Material material)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.pivot = new Vector2(0.5f, 0.5f);
        if (horizontal)
        {
            rt.anchorMin = new Vector2(0f, anchor);
            rt.anchorMax = new Vector2(1f, anchor);
            rt.anchoredPosition = new Vector2(0f, offset);
            rt.sizeDelta = new Vector2(-192f, 10f);
        }
        else
        {
            rt.anchorMin = new Vector2(anchor, 0f);
            rt.anchorMax = new Vector2(anchor, 1f);
            rt.anchoredPosition = new Vector2(offset, 0f);
            rt.sizeDelta = new Vector2(10f, -192f);
        }
        Image img = go.GetComponent<Image>();
        img.raycastTarget = false;
        img.color = color;
        img.material = material;
        return img;
    }

    private Image CreateCorner(string name, RectTransform parent, Vector2 anchor, Vector2 position, Sprite sprite, Vector3 scale, Material material)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = anchor;
        rt.anchorMax = anchor;
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = position;
        rt.sizeDelta = new Vector2(192f, 192f);
        rt.localScale = scale;

        Image img = go.GetComponent<Image>();
        img.sprite = sprite;
        // Without a sprite, the corner falls back to a translucent purple square so it stays
        // visible.
        img.color = sprite == null ? new Color(0.78f, 0.48f, 1f, 0.45f) : new Color(1f, 1f, 1f, 0.82f);
        img.material = material;
        img.raycastTarget = false;
        return img;
    }

    /// <summary>
    /// A view-aligned two-point line in world space. Its material comes from the cache, so all
    /// lines created with the same path share one material.
    /// </summary>
    private LineRenderer CreateWorldLine(string name, Vector3 start, Vector3 end, float width, float alpha, int sortingOrder, string materialPath)
    {
        GameObject go = new GameObject(name);
        LineRenderer line = go.AddComponent<LineRenderer>();
        line.positionCount = 2;
        line.SetPosition(0, start);
        line.SetPosition(1, end);
        line.startWidth = width;
        line.endWidth = width;
        line.startColor = new Color(1f, 1f, 1f, alpha);
        line.endColor = new Color(1f, 1f, 1f, alpha);
        line.useWorldSpace = true;
        line.alignment = LineAlignment.View;
        line.textureMode = LineTextureMode.Stretch;
        line.numCapVertices = 8;
        line.numCornerVertices = 4;
        line.sortingOrder = sortingOrder;
        line.sharedMaterial = GetFxMaterial(materialPath, ShaderLinePulse);
        return line;
    }

    /// <summary>
    /// The trail lasts 0.45 s and tapers from 0.16 grid to nothing. The gradient goes from
    /// near-white at 0.95 alpha at the head to gold at zero alpha at the tail.
    /// </summary>
    private TrailRenderer CreateSpiritTrail(Vector3 origin, float gridSize)
    {
        GameObject go = new GameObject("ComboHint_FiveChain_SpiritTrail");
        go.transform.position = origin;
        TrailRenderer trail = go.AddComponent<TrailRenderer>();
        trail.sharedMaterial = GetFxMaterial(MatLinePulseWhiteGold, ShaderLinePulse);
        trail.time = 0.45f;
        trail.minVertexDistance = 0.02f;
        trail.startWidth = gridSize * 0.16f;
        trail.endWidth = 0f;
        trail.numCapVertices = 8;
        trail.alignment = LineAlignment.View;
        trail.textureMode = LineTextureMode.Stretch;
        trail.sortingOrder = 962;
        trail.emitting = true;

        Gradient gradient = new Gradient();
        gradient.SetKeys(
            new GradientColorKey[]
            {
                new GradientColorKey(new Color(1f, 1f, 0.92f), 0f),
                new GradientColorKey(new Color(1f, 0.78f, 0.28f), 1f)
            },
            new GradientAlphaKey[]
            {
                new GradientAlphaKey(0.95f, 0f),
                new GradientAlphaKey(0f, 1f)
            });
        trail.colorGradient = gradient;
        return trail;
    }

    /// <summary>
    /// Returns null when no material can be made; both callers check for that. Each quad gets its
    /// own copy of the material, so setting _Progress on one burst does not change the cached
    /// template or other bursts.
    /// </summary>
    private RuntimeFxQuad CreateRadialFx(string name, Vector3 worldPosition, float size, string materialPath, int sortingOrder)
    {
        Material template = GetFxMaterial(materialPath, ShaderRadialBurst);
        if (template == null)
            return null;

        GameObject go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
        go.transform.position = worldPosition;
        go.transform.localScale = Vector3.one * size;

        MeshFilter filter = go.GetComponent<MeshFilter>();
        filter.sharedMesh = GetQuadMesh();

        Material materialCopy = new Material(template);
        MeshRenderer renderer = go.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = materialCopy;
        renderer.sortingOrder = sortingOrder;

        return new RuntimeFxQuad(go, materialCopy);
    }

    /// <summary>
    /// A unit square centered on the origin, made of two triangles, so a transform scale of s makes
    /// it s world units wide.
    /// </summary>
    private Mesh GetQuadMesh()
    {
        if (quadMesh != null)
            return quadMesh;

        quadMesh = new Mesh();
        quadMesh.name = "ComboHint_QuadMesh";
        quadMesh.vertices = new Vector3[]
        {
            new Vector3(-0.5f, -0.5f, 0f),
            new Vector3(-0.5f, 0.5f, 0f),
            new Vector3(0.5f, 0.5f, 0f),
            new Vector3(0.5f, -0.5f, 0f)
        };
        quadMesh.uv = new Vector2[]
        {
            new Vector2(0f, 0f),
            new Vector2(0f, 1f),
            new Vector2(1f, 1f),
            new Vector2(1f, 0f)
        };
        quadMesh.triangles = new int[] { 0, 1, 2, 0, 2, 3 };
        quadMesh.RecalculateBounds();
        return quadMesh;
    }

    private void SetLineAlpha(LineRenderer line, float alpha)
    {
        if (line == null)
            return;
        Color s = line.startColor;
        Color e = line.endColor;
        s.a = alpha;
        e.a = alpha;
        line.startColor = s;
        line.endColor = e;
    }

    private void SetLineWidth(LineRenderer line, float width)
    {
        if (line == null)
            return;
        line.startWidth = width;
        line.endWidth = width;
    }

    private void DestroyLine(LineRenderer line)
    {
        if (line == null)
            return;
        Destroy(line.gameObject);
    }

    /// <summary>
    /// Destroys the per-quad material copy as well as the object. DestroyFxQuad is the only place
    /// these copies are freed.
    /// </summary>
    private void DestroyFxQuad(RuntimeFxQuad fx)
    {
        if (fx == null)
            return;
        if (fx.Material != null)
            Destroy(fx.Material);
        if (fx.GameObject != null)
            Destroy(fx.GameObject);
    }

    /// <summary>
    /// Cubic 3t^2 - 2t^3 with zero slope at both ends; t = 0.5 gives 0.5.
    /// </summary>
    private static float SmoothStep(float t)
    {
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Fast start with a soft landing: t = 0.5 gives 0.875.
    /// </summary>
    private static float EaseOutCubic(float t)
    {
        float u = 1f - t;
        return 1f - u * u * u;
    }

    /// <summary>
    /// Returns 0 at t = 0 and 1 at t = 1, rising above 1 in between: about 1.046 at t = 0.8. The
    /// overshoot value sets how far it goes past the target.
    /// </summary>
    private static float EaseOutBack(float t)
    {
        const float overshoot = 1.70158f;
        return 1f + (overshoot + 1f) * Mathf.Pow(t - 1f, 3f) + overshoot * Mathf.Pow(t - 1f, 2f);
    }

    /// <summary>
    /// Fixed per-type toast content: background sprite name, texts, the tint used when the sprite
    /// is missing, and the colors for the title and subtitle.
    /// </summary>
    private readonly struct ComboToastData
    {
        public readonly string SpriteName;
        public readonly string Number;
        public readonly string Title;
        public readonly string Subtitle;
        public readonly string Tag;
        public readonly Color FallbackColor;
        public readonly Color TitleColor;
        public readonly Color SubtitleColor;

        public ComboToastData(string spriteName, string number, string title, string subtitle, string tag, Color fallbackColor, Color titleColor, Color subtitleColor)
        {
            SpriteName = spriteName;
            Number = number;
            Title = title;
            Subtitle = subtitle;
            Tag = tag;
            FallbackColor = fallbackColor;
            TitleColor = titleColor;
            SubtitleColor = subtitleColor;
        }
    }

    /// <summary>
    /// One queued toast; IsEnemy selects the enemy styling in ApplyToastData.
    /// </summary>
    private readonly struct ToastRequest
    {
        public readonly ComboHintType Type;
        public readonly bool IsEnemy;

        public ToastRequest(ComboHintType type, bool isEnemy)
        {
            Type = type;
            IsEnemy = isEnemy;
        }
    }

    /// <summary>
    /// Pairs a radial effect object with its own material copy, so DestroyFxQuad can free both.
    /// </summary>
    private sealed class RuntimeFxQuad
    {
        public readonly GameObject GameObject;
        public readonly Material Material;

        public RuntimeFxQuad(GameObject gameObject, Material material)
        {
            GameObject = gameObject;
            Material = material;
        }
    }
}
