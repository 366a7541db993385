/*
 * Keeps a Unity-side picture of the match (an integer colour grid, a GameObject grid, per-side
 * stock and graveyard lists, turn fields) in line with the authoritative Core GameState held by
 * CoreGameSession. Local input becomes Core actions: place, move, four-chain capture or revive,
 * concede and timeout. An accepted RuleTransition is either held in lastCoreTransition until the
 * caller has updated the Unity objects and calls CheckAndProcessCombos, or applied at once through
 * ApplyAuthoritativeTransition. Non-master network clients only forward intents, and host
 * snapshots replace their board through ApplyNetworkSnapshot. Init must run first, since it
 * allocates the grids, seeds Core and builds the players for the chosen mode.
 */
using System;
using System.Collections.Generic;
using ChessMelee.Core;
using ChessMelee.RuntimeRules;
using UnityEngine;


public class GameMgr
{
    /// <summary>
    /// Chooses which environment LoadEnvironmentByMode builds; every mode except Network also runs
    /// the local turn deadline clock.
    /// </summary>
    public enum GameMode
    {
        LocalAI,
        Network,
        Tutorial,
        LocalHotseat
    }

    /// <summary>
    /// Signals handed back by PresentCoreRuleEvents; one FourChainTrigger is added for each
    /// FourChainChoiceRequired event in a transition.
    /// </summary>
    public enum ComboResult
    {
        None,
        FourChainTrigger
    }

    /// <summary>
    /// Unity-side end reasons; TryEvaluateRealGameEnd maps three Core reasons onto these and leaves
    /// None for any other Core reason.
    /// </summary>
    public enum GameEndReason
    {
        None,
        BoardFull,
        PieceExhausted,
        UncatchableSpiritLead
    }

    /// <summary>
    /// Created eagerly and never replaced. Because this is a plain class rather than a component,
    /// its fields survive from one match to the next until Init resets them.
    /// </summary>
    private static GameMgr instance = new GameMgr();
    public static GameMgr Instance { get { return instance; } }

    public GameMode CurrentMode;
    public TutorialLevelConfig pendingTutorialConfig;
    /// <summary>
    /// Mirrors Core's TurnNumber; SwitchTurn and network snapshots overwrite it, and Init starts it
    /// at 1.
    /// </summary>
    public int turnCount;
    /// <summary>
    /// Remaining seconds last pushed to the game panel; RefreshLocalTurnClockUi rewrites it
    /// whenever the clock value changes.
    /// </summary>
    public int timeLimit;
    /// <summary>
    /// Whether input may act now. Init sets it false; SwitchTurn sets it from Core's unfinished
    /// result; it is also cleared on game end or when Core is unavailable.
    /// </summary>
    public bool canAct;
    public bool isGameOver;
    /// <summary>
    /// Side the Unity layer treats as moving; in Tutorial mode SwitchTurn leaves it untouched, so
    /// tutorials can hold one side across Core turns.
    /// </summary>
    public PieceColor pieceColor;

    public Vector3 BoardOriginPos { get; private set; }
    /// <summary>
    /// Both are set only by Init and read by GetWorldPos and GetClampedWorldPos, so world positions
    /// are invalid before the first Init.
    /// </summary>
    public float GridSize { get; private set; }
    /// <summary>
    /// Static so InBounds and every board loop share one size; Init replaces the default 19 with
    /// the configured board size and reallocates both grids to match.
    /// </summary>
    public static int SIZE { get; private set; } = 19;
    /// <summary>
    /// One direction per axis: row, column and the two diagonals. x is the column step and y the
    /// row step, and GetConnectedLineAt walks each both ways, so four entries cover all eight
    /// neighbours.
    /// </summary>
    static readonly Vector2Int[] LineDirs = new Vector2Int[] {
        new Vector2Int(1, 0),
        new Vector2Int(0, 1),
        new Vector2Int(1, 1),
        new Vector2Int(1, -1),
    };

    private Player blackPlayer;
    /// <summary>
    /// One seat per colour; RegisterPlayer replaces an existing seat of the same colour rather than
    /// adding a second one.
    /// </summary>
    private Player whitePlayer;
    public event Action<Player> PlayerRegistered;
    public event Action<Player> PlayerUnregistered;
    public event Action<PieceColor> TurnChanged;
    private AIPlayer localAiPlayer;
    /// <summary>
    /// Host object for the clock driver component; created once by EnsureTurnClockDriver and reused
    /// by later Init calls.
    /// </summary>
    private GameObject turnClockDriverObject;
    /// <summary>
    /// Deadline clock for all non-network modes; it remembers which turn it was started for, its
    /// anchor and its deadline, and it decides when a timeout may be claimed.
    /// </summary>
    private readonly TurnDeadlineClock localTurnClock =
        new TurnDeadlineClock(new ChessMelee.Timing.UnityUnscaledClock());
    /// <summary>
    /// Last value sent to the panel; -1 forces the next RefreshLocalTurnClockUi to draw even when
    /// the seconds match.
    /// </summary>
    private int lastLocalRenderedTime = -1;
    /// <summary>
    /// Set when a local-enemy four-chain hint was shown masked, so the next SwitchTurn knows to
    /// lift the mask.
    /// </summary>
    private bool localEnemyFourChainMaskActive;
    /// <summary>
    /// While true, the TryApplyCore methods and ApplyCoreFourChainCapture report success without
    /// contacting Core, and ValidateCoreProjection does nothing; Init holds it true while it
    /// resets, builds and projects the initial state.
    /// </summary>
    private bool suppressCoreSubmissions;
    /// <summary>
    /// Accepted transition from ApplyDeferred that has not yet been published.
    /// CheckAndProcessCombos or ApplyCoreFourChainCapture consumes it, and MovePiece reads it to
    /// avoid resubmitting a move that PrepareCoreMove already got accepted.
    /// </summary>
    private RuleTransition lastCoreTransition;

    public Player BlackPlayer { get { return blackPlayer; } }
    public Player WhitePlayer { get { return whitePlayer; } }
    public AIPlayer LocalAiPlayer { get { return localAiPlayer; } }
    public double LocalTurnAnchor { get { return localTurnClock.Anchor; } }
    public double LocalTurnDeadline { get { return localTurnClock.Deadline; } }
    /// <summary>
    /// In Network mode this is the seat whose PhotonView was created by this client, black checked
    /// first. Otherwise, or when neither matches, it falls back to black and then white, and it is
    /// null when both seats are empty.
    /// </summary>
    public Player LocalPlayer
    {
        get
        {
            if (CurrentMode == GameMode.Network)
            {
                if (blackPlayer != null &&
                    PhotonSessionPolicy.IsViewCreatedByLocalPlayer(blackPlayer.pv))
                    return blackPlayer;
                if (whitePlayer != null &&
                    PhotonSessionPolicy.IsViewCreatedByLocalPlayer(whitePlayer.pv))
                    return whitePlayer;
            }

            return blackPlayer != null ? blackPlayer : whitePlayer;
        }
    }

    public void RegisterPlayer(Player player)
    {
        // Null players and players with an undefined colour are ignored; registering the same
        // object twice is a no-op.
        if (player == null || !FactionMapping.IsDefined(player.color))
            return;

        Player existingPlayer = player.color == PieceColor.Black ? blackPlayer : whitePlayer;
        if (existingPlayer == player)
            return;
        // A different object for an occupied colour replaces it. Unregistered fires for the old
        // seat before Registered fires for the new one, so listeners never see two seats of one
        // colour.
        if (existingPlayer != null)
        {
            Debug.LogWarning($"[GameMgr] Replacing registered {player.color} Player '{existingPlayer.name}' with '{player.name}'.");
            PlayerUnregistered?.Invoke(existingPlayer);
        }

        if (player.color == PieceColor.Black)
        {
            blackPlayer = player;
        }
        else
        {
            whitePlayer = player;
        }

        PlayerRegistered?.Invoke(player);
    }

    public void UnregisterPlayer(Player player)
    {
        if (player == null)
            return;

        // Both slots are checked because one object may fill both seats; the event still fires
        // only once.
        bool removed = false;
        if (blackPlayer == player)
        {
            blackPlayer = null;
            removed = true;
        }

        if (whitePlayer == player)
        {
            whitePlayer = null;
            removed = true;
        }

        if (removed)
            PlayerUnregistered?.Invoke(player);
    }

    public Player GetPlayer(PieceColor color)
    {
        return color == PieceColor.Black ? blackPlayer : whitePlayer;
    }

    public void NotifyTurnChanged()
    {
        TurnChanged?.Invoke(pieceColor);
    }

    public void RegisterAIPlayer(AIPlayer aiPlayer)
    {
        // Last registration wins. The matching check in UnregisterAIPlayer stops an older AI's
        // unregister from clearing a newer one.
        localAiPlayer = aiPlayer;
    }

    public void UnregisterAIPlayer(AIPlayer aiPlayer)
    {
        if (localAiPlayer == aiPlayer)
            localAiPlayer = null;
    }

    /// <summary>
    /// The only wall-clock source for local, tutorial, and AI modes.
    /// </summary>
    public void UpdateLocalTurnClock()
    {
        // Runs once per driver tick. Each pass pauses or resumes the clock, restarts it when
        // Core's turn has moved on, pushes the seconds to the UI, and runs the timeout when the
        // clock lets this turn claim it. Network play and finished games skip all of this.
        if (CurrentMode == GameMode.Network || !CoreGameSession.Instance.IsInitialized || isGameOver)
            return;

        // Any mode other than Tutorial always counts down; a tutorial counts only while its
        // manager exists and reports the timer as enabled.
        bool tutorialCountdown = CurrentMode != GameMode.Tutorial ||
            (TutorialMgr.Instance != null && TutorialMgr.Instance.IsTimerEnabled);
        if (!tutorialCountdown)
        {
            localTurnClock.Pause();
            return;
        }

        localTurnClock.Resume();
        int authoritativeTurn = CoreGameSession.Instance.State.TurnNumber;
        // The clock is tied to one turn number, so it restarts whenever Core has advanced, for
        // example after the opponent moves or a timeout commit.
        if (!localTurnClock.IsForTurn(authoritativeTurn))
            BeginLocalTurnDeadline(authoritativeTurn);
        // GamePanel's end-turn button writes timeLimit = 0: the running deadline is spent now.
        else if (timeLimit == 0 && localTurnClock.RemainingSeconds > 0)
            localTurnClock.Restore(authoritativeTurn, localTurnClock.Anchor, localTurnClock.Anchor);

        RefreshLocalTurnClockUi();
        // The claim is made against the authoritative turn, so the timeout for one turn is
        // executed only when the clock grants it.
        if (localTurnClock.TryClaimTimeout(authoritativeTurn))
            ExecuteLocalAuthorityTimeout();
    }

    private void EnsureTurnClockDriver(Transform owner)
    {
        // Idempotent: later Init calls keep the first driver. SetParent with false keeps the
        // driver's local transform under the board origin.
        if (turnClockDriverObject != null)
            return;

        turnClockDriverObject = new GameObject("[TurnClockRuntimeDriver]");
        if (owner != null)
            turnClockDriverObject.transform.SetParent(owner, false);
        turnClockDriverObject.AddComponent<ChessMelee.Timing.TurnClockRuntimeDriver>();
    }

    private void BeginLocalTurnDeadline(int authoritativeTurn)
    {
        if (CurrentMode == GameMode.Network)
            return;

        // Both values are clamped to at least 1, so a configured limit of 0 yields a one-second
        // turn and turn 0 is treated as turn 1.
        localTurnClock.StartTurn(
            Mathf.Max(1, authoritativeTurn),
            Mathf.Max(1, LevelConfig.CurrentTimeLimitPerTurn));
        // Forgetting the last drawn value makes the refresh below redraw even if the new limit
        // equals the old display.
        lastLocalRenderedTime = -1;
        RefreshLocalTurnClockUi();
    }

    private void RefreshLocalTurnClockUi()
    {
        int remaining = localTurnClock.RemainingSeconds;
        // Skips only when the drawn value and timeLimit both already equal the remaining seconds,
        // so an outside write to timeLimit still triggers a redraw.
        if (remaining == lastLocalRenderedTime && timeLimit == remaining)
            return;

        lastLocalRenderedTime = remaining;
        timeLimit = remaining;
        GamePanel panel = UIMgr.Instance.GetPanel<GamePanel>();
        if (panel != null)
            panel.RefreshTime(remaining);
    }

    private void ExecuteLocalAuthorityTimeout()
    {
        // Guards are repeated because this can also be reached after the game ended between the
        // claim and this call.
        if (CurrentMode == GameMode.Network || !CoreGameSession.Instance.IsInitialized)
            return;

        GameState beforeState = CoreGameSession.Instance.State;
        if (beforeState.Result.IsFinished)
            return;

        // The loop below stops as soon as Core's turn differs from this one, which is how a
        // successful timeout ends it.
        int observedTurn = beforeState.TurnNumber;
        PieceColor timedOutColor = LegacyGameStateProjection.ToLegacyColor(beforeState.CurrentTeam);

        // Stop the AI thread before Core commits. The recovery rule then uses the
        // normal turn action, RNG, draw streak, and win/draw reducers.
        if (localAiPlayer != null && localAiPlayer.myColor == timedOutColor &&
            localAiPlayer.CancelSearchForAuthoritativeTimeout())
            Debug.Log("[TurnClock] Cancelled the expired local AI search; Core will apply the shared deterministic timeout.");

        // Upper bound on timeout commits that leave the turn unchanged: the larger of 4 and twice
        // the cell count, for example 19 × 19 × 2 = 722 tries on a 19-line board.
        int maximumRepeatedTurns = Mathf.Max(4, beforeState.BoardSize * beforeState.BoardSize * 2);
        for (int repeatGuard = 0; repeatGuard < maximumRepeatedTurns; repeatGuard++)
        {
            GameState current = CoreGameSession.Instance.State;
            if (current.Result.IsFinished || current.TurnNumber != observedTurn)
                return;

            // Each attempt reads a fresh state and pins ExpectedRevision to it; accepted commits
            // are projected through ApplyAuthoritativeTransition before the next check.
            RuleTransition commit = CoreGameSession.Instance.ApplyWithProjection(
                new TurnTimeoutAction(current.CurrentTeam) { ExpectedRevision = current.Revision },
                ApplyAuthoritativeTransition);
            // A rejection ends recovery at once, since repeating the same action against the same
            // state cannot succeed.
            if (commit.Result == null || !commit.Result.Accepted)
            {
                Debug.LogError("[TurnClock] Local authoritative timeout was rejected: " +
                    (commit.Result?.RejectionCode));
                return;
            }
        }

        // Reached only when every bounded attempt was accepted without advancing the turn or
        // finishing the match.
        Debug.LogError("[TurnClock] Local timeout recovery exceeded its safety bound.");
    }
    
    // 存储所有棋子的二维数组
    private GameObject[,] pieces;
    
    // 存储棋盘状态
    private int[,] board;
    
    // 棋盘管理
    public int blackChessNum;
    /// <summary>
    /// Basic pieces left per side. PlacePiece decrements them for basic placements, and
    /// SyncLegacyResourcesFromCore and snapshots overwrite them with authoritative counts.
    /// </summary>
    public int whiteChessNum;
    
    // 存储当前资源（蓝方 / 红方）
    private Dictionary<PieceColor, List<PieceData>> specialPieceStocks = new Dictionary<PieceColor, List<PieceData>>();
    // 存储亡语区 (死亡后的特殊棋子)
    private Dictionary<PieceColor, List<PieceData>> deadSpecialPieces = new Dictionary<PieceColor, List<PieceData>>();

    // 最近棋子
    private GameObject lastOperateMarker;
    /// <summary>
    /// Loaded fresh by each Init; when it is missing, UpdateLastOperateMarker silently shows no
    /// marker.
    /// </summary>
    private GameObject lastOperatePrefab;

    /// <summary>
    /// Shows only the final successful operation marker.
    /// </summary>
    private void UpdateLastOperateMarker(int r, int c)
    {
        // Out-of-range cells and a missing prefab do nothing. The marker is created once, scaled
        // like pieces, re-enabled after snapshots hide it, and only moved afterwards.
        if (!InBounds(r, c))
            return;

        if (lastOperatePrefab == null)
            return;

        Vector3 worldPos = GetWorldPos(r, c);

        if (lastOperateMarker == null)
        {
            lastOperateMarker = GameObject.Instantiate(lastOperatePrefab);
            lastOperateMarker.transform.localScale = Vector3.one * LevelConfig.CurrentPieceScale;
        }

        if (!lastOperateMarker.activeSelf)
            lastOperateMarker.SetActive(true);

        lastOperateMarker.transform.position = worldPos;
    }

    public Vector3 GetWorldPos(int r, int c)
    {
        // r 是行索引, c 是列索引
        float x = BoardOriginPos.x + c * GridSize;
        // Columns map to x and rows to y. For example, origin (0,0) and grid 0.5 put cell r=2, c=3
        // at (1.5, 1.0, 0).
        float y = BoardOriginPos.y + r * GridSize;
        return new Vector3(x, y, 0);
    }

    // 将世界坐标转换为对齐后的世界坐标 (吸附网格)
    public Vector3 GetClampedWorldPos(Vector3 worldPos)
    {
        // 1. 算出偏移量
        Vector3 localPos = worldPos - BoardOriginPos;
        
        // 2. 算出格子索引
        // Mathf.RoundToInt 做四舍五入，这样鼠标拖在方格中间也能吸附到最近的格子
        int c = Mathf.RoundToInt(localPos.x / GridSize);
        // Rounding snaps to the nearest intersection. With origin (0,0) and grid 1, a pointer at
        // (2.6, -0.4) gives c=3 and r=0, because -0.4 rounds to 0.
        int r = Mathf.RoundToInt(localPos.y / GridSize);
        
        // 3. 限制在 0 ~ SIZE-1 范围内
        c = Mathf.Clamp(c, 0, SIZE - 1);
        // Clamping keeps off-board pointers on the edge; with SIZE 19, a column index of 25
        // becomes 18.
        r = Mathf.Clamp(r, 0, SIZE - 1);
        
        // 4. 返回对齐后的真实世界坐标
        return GetWorldPos(r, c);
    }
    // 亡语使用：返回最后进入墓地的特殊棋子
    public PieceData PeekTopDeadPiece(PieceColor color)
    {
        // Reads the most recently recorded dead special piece without removing it; a missing
        // colour or an empty list gives null.
        if (!deadSpecialPieces.ContainsKey(color)) return null;
        // 取栈顶元素：从最后一个死亡的开始选择
        var list = deadSpecialPieces[color];
        if (list == null || list.Count == 0) return null;
        return list[list.Count - 1];
    }

    public void RecordDeadPiece(BasePiece deadPiece, bool refreshPanel = true)
    {
        if (deadPiece == null || deadPiece.pieceData == null)
            return;

        // Basic pieces never enter the graveyard; only ids other than 1 and 2 are recorded.
        if (!IsSpecialPieceId(deadPiece.pieceData.id))
            return;

        if (!deadSpecialPieces.ContainsKey(deadPiece.pieceColor))
            deadSpecialPieces[deadPiece.pieceColor] = new List<PieceData>();

        // Appending keeps death order, which PeekTopDeadPiece relies on to return the latest
        // entry.
        deadSpecialPieces[deadPiece.pieceColor].Add(deadPiece.pieceData);
        Debug.Log($"记录亡语: {deadPiece.pieceData.name} 进入 {deadPiece.pieceColor} 墓地");

        // CapturePieceAt passes false here, so a batch of deaths does not redraw the graveyard
        // once per piece.
        if (refreshPanel)
        {
            GamePanel panel = UIMgr.Instance.GetPanel<GamePanel>();
            if (panel != null)
                panel.RefreshGraveyard();
        }
    }

    public bool IsSpecialPieceId(int pieceId)
    {
        // Any id other than 1 and 2 counts as special, including ids that have no piece data.
        return pieceId != 1 && pieceId != 2;
    }

    public bool IsSpecialPiece(BasePiece piece)
    {
        return piece != null && piece.pieceData != null && IsSpecialPieceId(piece.pieceData.id);
    }

    // 查询四连复活的候选棋子
    public PieceData PeekRevivePiece(PieceColor color)
    {
        // Asks Core which piece a four-chain revive would bring back for this side, discarding the
        // source; null when Core is not ready, has no candidate, or the id has no local data.
        if (!CoreGameSession.Instance.IsInitialized)
        {
            return null;
        }

        Team team = LegacyGameStateProjection.ToCoreTeam(color);
        PieceSource source;
        int definitionId;
        if (!RuleQueries.TryGetFourChainReviveCandidate(
            CoreGameSession.Instance.State,
            team,
            out source,
            out definitionId))
        {
            return null;
        }

        return DataMgr.Instance.GetPieceDataById(definitionId);
    }

    public PieceData PeekNextStockPiece(PieceColor color)
    {
        // Same lookup as PeekRevivePiece, but for the next normal placement candidate.
        if (!CoreGameSession.Instance.IsInitialized)
        {
            return null;
        }

        Team team = LegacyGameStateProjection.ToCoreTeam(color);
        PieceSource source;
        int definitionId;
        if (!RuleQueries.TryGetNormalPlacementCandidate(
            CoreGameSession.Instance.State,
            team,
            out source,
            out definitionId))
        {
            return null;
        }

        return DataMgr.Instance.GetPieceDataById(definitionId);
    }
    public GameObject  GeneratePieceGameObject(PieceData piece)
    {
        // Checks run before instantiation, so bad data, a missing sprite name or a missing base
        // prefab never create an object.
        if (piece == null)
        {
            Debug.LogError("[GameMgr] 无法生成棋子：PieceData 为空。");
            return null;
        }

        PieceColor pieceColor;
        if (!FactionMapping.TryFromPieceDataColor(piece.color, out pieceColor))
        {
            Debug.LogError($"[GameMgr] 无法生成棋子 {piece.id}：阵营值 {piece.color} 无效。");
            return null;
        }

        if (string.IsNullOrWhiteSpace(piece.res))
        {
            Debug.LogError($"[GameMgr] 无法生成棋子 {piece.id}：Sprite 资源名为空。");
            return null;
        }

        GameObject basePrefab = Resources.Load<GameObject>("ChessRes/basicPiece");
        if (basePrefab == null)
        {
            Debug.LogError("[GameMgr] 无法生成棋子：缺少 Resources/ChessRes/basicPiece 预制体。");
            return null;
        }

        GameObject newPieceObj = null;
        try
        {
            newPieceObj = GameObject.Instantiate(basePrefab);
            if (newPieceObj == null)
            {
                Debug.LogError("[GameMgr] 无法生成棋子：基础预制体实例化失败。");
                return null;
            }

            newPieceObj.transform.localScale = Vector3.one * LevelConfig.CurrentPieceScale;

            BasePiece pieceScript = null;
            if (!string.IsNullOrEmpty(piece.script))
            {
                // First resolves the script name in Assembly-CSharp, then does a case-insensitive
                // lookup in BasePiece's assembly. Types that are abstract or not BasePiece fall
                // back to plain BasePiece with a warning.
                Type pieceType = Type.GetType(piece.script + ",Assembly-CSharp");
                if (pieceType == null)
                    pieceType = typeof(BasePiece).Assembly.GetType(piece.script, false, true);
                if (pieceType != null && typeof(BasePiece).IsAssignableFrom(pieceType) && !pieceType.IsAbstract)
                    pieceScript = (BasePiece)newPieceObj.AddComponent(pieceType);
                else
                    Debug.LogWarning("[GameMgr] 脚本 " + piece.script + " 反射失败，回退为 BasePiece");
            }

            // Covers an empty script name and failed reflection alike, so every returned piece
            // carries a BasePiece.
            if (pieceScript == null)
                pieceScript = newPieceObj.AddComponent<BasePiece>();
            // Each failure after instantiation destroys the half-built object, so a null return
            // never leaves a stray object in the scene.
            if (pieceScript == null)
            {
                Debug.LogError($"[GameMgr] 无法生成棋子 {piece.id}：BasePiece 组件创建失败。");
                UnityEngine.Object.Destroy(newPieceObj);
                return null;
            }

            SpriteRenderer sr = newPieceObj.GetComponent<SpriteRenderer>();
            if (sr == null)
            {
                Debug.LogError($"[GameMgr] 无法生成棋子 {piece.id}：基础预制体缺少 SpriteRenderer。");
                UnityEngine.Object.Destroy(newPieceObj);
                return null;
            }

            if (ChessResMgr.Instance == null)
            {
                Debug.LogError($"[GameMgr] 无法生成棋子 {piece.id}：ChessResMgr 尚未初始化。");
                UnityEngine.Object.Destroy(newPieceObj);
                return null;
            }

            Sprite sprite = ChessResMgr.Instance.GetChessSprite(piece.res);
            if (sprite == null)
            {
                Debug.LogError($"[GameMgr] 无法生成棋子 {piece.id}：Sprite '{piece.res}' 不存在。");
                UnityEngine.Object.Destroy(newPieceObj);
                return null;
            }

            // InitPiece runs before the sprite and animator are attached, so both see the
            // initialised piece data.
            pieceScript.InitPiece(piece);
            sr.sprite = sprite;
            ChessPieceAnimator.Attach(newPieceObj, pieceScript);

            return newPieceObj;
        }
        catch (Exception ex)
        {
            if (newPieceObj != null)
                UnityEngine.Object.Destroy(newPieceObj);

            Debug.LogError($"[GameMgr] 生成棋子 {piece.id} 失败：{ex}");
            return null;
        }
    }


    /// <summary>
    /// Initializes the authoritative Core snapshot first and then projects it into
    /// the existing Unity objects. Networked clients wait for the master snapshot.
    /// </summary>
    public void Init(UnityEngine.Transform origin)
    {
        // Order matters: the clock is cleared and submissions suppressed before Core is reset, so
        // nothing can time out or submit against a half-built match.
        EnsureTurnClockDriver(origin);
        localTurnClock.Clear();
        lastLocalRenderedTime = -1;
        // Held true until the finally block, so projecting the initial state into the grids does
        // not create fresh Core actions.
        suppressCoreSubmissions = true;
        CoreGameSession.Instance.Reset();
        ComboHintController.ResetTransientEffectsIfExists();
        localEnemyFourChainMaskActive = false;

        DataMgr.Instance.ResetSpecialRemainCounts();  // 重置剩余供应池

        // 资源初始化
        BoardOriginPos = origin.position; 
        GridSize = LevelConfig.CurrentGridSize; 
        // SIZE is static, so changing it here immediately changes InBounds and every board loop;
        // both grids are reallocated right after to match.
        SIZE = LevelConfig.CurrentBoardSize;

        board = new int[SIZE, SIZE];
        pieces = new GameObject[SIZE, SIZE];
        specialPieceStocks[PieceColor.Black] = new List<PieceData>();
        specialPieceStocks[PieceColor.White] = new List<PieceData>();
        deadSpecialPieces[PieceColor.Black] = new List<PieceData>();
        // Per-side stock and graveyard lists are replaced with empty ones; Core resource syncs
        // refill them later.
        deadSpecialPieces[PieceColor.White] = new List<PieceData>();

        // 重置标记
        if (lastOperateMarker != null)
        {
            GameObject.Destroy(lastOperateMarker);
            lastOperateMarker = null;
        }
        lastOperatePrefab = Resources.Load<GameObject>("ChessRes/lastOperateImg"); //重置标签    

        // 重置状态
        blackChessNum = LevelConfig.CurrentPieceCount;
        // Starting basic counts come from the level config; the Core projection can overwrite them
        // afterwards.
        whiteChessNum = LevelConfig.CurrentPieceCount;
        isGameOver = false;
        pieceColor = PieceColor.Black; //当前下子方
        turnCount = 1; 
        timeLimit = LevelConfig.CurrentTimeLimitPerTurn;
        // Init itself never re-enables input; SwitchTurn or a network snapshot sets canAct later.
        canAct = false;
        if (CurrentMode == GameMode.Network && NetworkMatchCoordinator.Instance != null)
            NetworkMatchCoordinator.Instance.ResetTransientStateForNewMatch();

        //唤起对战面板 并注入"回合" "时间" "记分板" 的初始状态
        UIMgr.Instance.ShowUI<GamePanel>();
        var panel = UIMgr.Instance.GetPanel<GamePanel>();
        if (panel != null)
        {
            // The round label is shown in Chinese numerals through NumToChinese, starting from
            // round 1.
            panel.RefreshRound(NumToChinese(turnCount)); // 显示第一回合
            panel.RefreshTime(timeLimit);         // 显示初始时间
            panel.RefreshGraveyard();             // 刷新资源状态
        }

        // 重绘棋盘网格
        BoardGridDrawer gridDrawer = UnityEngine.Object.FindFirstObjectByType<BoardGridDrawer>();
        if (gridDrawer != null)
        {
            gridDrawer.RedrawGrid(); 
        }

        // 生成环境 (网络 vs 单机AI)
        LoadEnvironmentByMode();

      

        // The pending tutorial config is used only in Tutorial mode and is cleared further down
        // whether or not setup succeeds.
        TutorialLevelConfig tutorialConfig = CurrentMode == GameMode.Tutorial ? pendingTutorialConfig : null;
        try
        {
            string authorityMatchId;
            ulong seed;
            // Network matches derive the seed from a coordinator match id, so peers share the same
            // random stream; local modes create a fresh identity tagged with the mode name.
            if (CurrentMode == GameMode.Network)
            {
                authorityMatchId = NetworkMatchCoordinator.CreateMatchIdForNetworkInitialization();
                seed = MatchRandomSeedPolicy.FromMatchId(authorityMatchId);
            }
            else
            {
                AuthoritativeMatchIdentity identity =
                    MatchRandomSeedPolicy.CreateNew(CurrentMode.ToString());
                authorityMatchId = identity.MatchId;
                seed = identity.RandomSeed;
            }

            GameState initialState = CreateAuthoritativeInitialState(
                authorityMatchId,
                seed,
                tutorialConfig);
            // Core is initialised first, then projected onto the Unity grids, and only then are
            // Core instance ids bound to the projected pieces by cell.
            CoreGameSession.Instance.Initialize(initialState);
            LegacyGameStateProjection.ApplyToLegacy(initialState, this);
            BindCorePieceInstances(CoreGameSession.Instance.State);
            if (CurrentMode == GameMode.Network && NetworkMatchCoordinator.Instance != null)
                NetworkMatchCoordinator.Instance.RegisterInitializedMatch(CoreGameSession.Instance.State);


        }
        catch (Exception ex)
        {
            canAct = false;
            Debug.LogError("[CoreRules] 初始化规则核心状态失败：" + ex);
        }
        finally
        {
            suppressCoreSubmissions = false;
        }

        if (CoreGameSession.Instance.IsInitialized)
        {
            if (tutorialConfig != null)
            {
                if (TutorialMgr.Instance != null)
                {
                    TutorialMgr.Instance.InitLevel(tutorialConfig.levelId);
                    TutorialMgr.Instance.StartTutorial();
                }
                else
                {
                    Debug.LogWarning("[GameMgr] 当前为教程模式，但 TutorialMgr.Instance 为空。");
                }
            }
            else
            {
                // Ordinary matches draw the initial spirit score bar; tutorials let the tutorial
                // manager run instead.
                UpdateGamePanelScore();
            }
        }

        pendingTutorialConfig = null;
        NotifyTurnChanged();

        // The first deadline starts only for local modes with a live Core; network timing is not
        // driven from here.
        if (CurrentMode != GameMode.Network && CoreGameSession.Instance.IsInitialized)
            BeginLocalTurnDeadline(CoreGameSession.Instance.State.TurnNumber);
    }

    /// <summary>
    /// Creates the canonical bootstrap snapshot. Tutorial rooms require their
    /// complete authored supply and opening layout; ordinary matches use the
    /// Configured authoritative initialization.
    /// </summary>
    private GameState CreateAuthoritativeInitialState(
        string matchId,
        ulong randomSeed,
        TutorialLevelConfig tutorialConfig)
    {
        // Board size, basic piece count, seed and piece data define the Core configuration;
        // tutorial mode then overrides two settings.
        GameConfiguration configuration = CorePieceDefinitionMapper.CreateConfiguration(
            SIZE,
            LevelConfig.CurrentPieceCount,
            randomSeed,
            DataMgr.Instance.pieceDataList);
        if (CurrentMode == GameMode.Tutorial)
        {
            // Tutorial rooms disable the spirit-lead ending and use strict alternation.
            configuration.EnableUncatchableSpiritLead = false;
            configuration.TurnPolicy = TurnPolicy.Alternating;
        }

        // A config is passed only in Tutorial mode, so ordinary matches always go through
        // GameStateBuilder.
        if (tutorialConfig != null)
        {
            return TutorialInitialStateAdapter.Create(configuration, matchId, tutorialConfig);
        }

        return new GameStateBuilder(configuration, matchId).Build();
    }
   
    
    /// <summary>
    /// Builds per-mode scene objects: the network manager, the tutorial manager with its mask and
    /// dialog, a hotseat player with a coordinator, or a player plus an AI opponent.
    /// </summary>
    private void LoadEnvironmentByMode()
    {
        if (CurrentMode == GameMode.Network)
        {
            GameObject netMgrPrefab = Resources.Load<GameObject>("Object/NetWorkMgr");
            if (netMgrPrefab != null)
            {
                UnityEngine.Object.Instantiate(netMgrPrefab);
            }
            else
            {
                Debug.LogError("找不到 NetWorkMgr 预制体，请检查 Resources/System 路径");
            }
        }
        else if (CurrentMode == GameMode.Tutorial)
        {
            Debug.Log("正在初始化教学模式环境...");

            // 1. 先生成玩家自己
            SpawnLocalPlayer(pieceColor);

            // 2. 加载并生成教学管理器 (TutorialMgr 预制体)
            GameObject tutoPrefab = Resources.Load<GameObject>("Object/TutorialMgr");
            // Mask and dialog are attached only when both the prefab and a Canvas exist; the first
            // Canvas found is used.
            if (tutoPrefab != null)
            {
                Canvas canvas = UnityEngine.Object.FindFirstObjectByType<Canvas>();
                GameObject tutoObj = GameObject.Instantiate(tutoPrefab);
                TutorialMgr mgr = tutoObj.GetComponent<TutorialMgr>();
                //加载遮罩
                GameObject maskPrefab = Resources.Load<GameObject>("UI/TutorialMask");
                 if (maskPrefab != null && canvas != null)
                    {
                        GameObject maskObj = GameObject.Instantiate(maskPrefab);
                        maskObj.transform.SetParent(canvas.transform, false);
                        if (mgr != null)
                            mgr.maskCtrl = maskObj.GetComponent<TutorialMask>();
                    }
                //加载对白面板
                GameObject dialogPrefab = Resources.Load<GameObject>("UI/TutorialDialog");
                if (dialogPrefab != null && canvas != null)
                    {
                      // The prefab variable is reused to hold the instance, which is parented
                      // under the canvas without keeping world position.
                      dialogPrefab = GameObject.Instantiate(dialogPrefab);
                      dialogPrefab.transform.SetParent(canvas.transform, false);
                      TutorialDialog dialog = dialogPrefab.GetComponent<TutorialDialog>();
                        if (mgr != null)
                            mgr.dialogCtrl = dialog;

                      // 初始化
                      dialog.dialogRect = dialogPrefab.GetComponent<RectTransform>();
                     
                    }
           }
        
         else
            {
                Debug.LogError("找不到 TutorialMgr 预制体，请确保它在 Resources/Object/ 路径下！");
            }
        }
        else if (CurrentMode == GameMode.LocalHotseat)
        {
            // Hotseat uses one Player object; the coordinator attached to it manages both colours
            // on one device.
            Player seatPlayer = SpawnLocalPlayer(pieceColor);
            if (seatPlayer != null)
            {
                seatPlayer.gameObject.AddComponent<LocalHotseatTurnCoordinator>()
                    .Initialize(seatPlayer);
            }
        }
        else
        {
            // The human takes pieceColor, which Init has just set to Black, and the AI takes the
            // opponent colour.
            SpawnLocalPlayer(pieceColor);

            // 生成 AI
            GameObject aiPrefab = Resources.Load<GameObject>("Object/AI");
            if (aiPrefab != null)
            {
                GameObject aiObj = GameObject.Instantiate(aiPrefab);
                AIPlayer ai = aiObj.GetComponent<AIPlayer>();
                
                // 如果成功获取到 AIPlayer 脚本，就开始设置它
                if (ai != null) 
                {
                    // 1. 显式初始化颜色（玩家的对手阵营）
                    ai.Initialize(FactionMapping.Opponent(pieceColor));
                   
                    // 2.难度逻辑
                          switch (LevelConfig.CurrentDifficulty)
                            {
                                // Maps the level difficulty onto the AI's own enum; unknown values
                                // fall back to Medium.
                                case LevelConfig.Difficulty.Easy:
                                    ai.difficulty = AIPlayer.Difficulty.Easy;
                                    break;
                                case LevelConfig.Difficulty.Medium:
                                    ai.difficulty = AIPlayer.Difficulty.Medium;
                                    break;
                                case LevelConfig.Difficulty.Hard:
                                    ai.difficulty = AIPlayer.Difficulty.Hard;
                                    break;
                                default:
                                    // 如果配置值异常，保底给个中等难度
                                    ai.difficulty = AIPlayer.Difficulty.Medium; 
                                    break;
                            }
                 }
               
            }
            else
            {
                Debug.LogError("找不到 AI 预制体，请检查 Resources/Object 路径");
            }
        }
    }

    private Player SpawnLocalPlayer(PieceColor initialColor)
    {
        // Returns null on a missing prefab or component and destroys the instance in the latter
        // case, so callers must null-check.
        GameObject playerPrefab = Resources.Load<GameObject>("Object/Player");
        if (playerPrefab == null)
        {
            Debug.LogError("找不到 Player 预制体，请检查 Resources/Object 路径");
            return null;
        }

        GameObject playerObj = GameObject.Instantiate(playerPrefab);
        Player player = playerObj.GetComponent<Player>();
        if (player == null)
        {
            Debug.LogError("Player 预制体缺少 Player 组件。");
            UnityEngine.Object.Destroy(playerObj);
            return null;
        }

        player.Init(initialColor);
        return player;
    }
    /// <summary>
    /// 获取与起点方向相同且【颜色完全一致】的最长连续棋子列表。
    /// </summary>
    public List<Vector2Int> GetConnectedLineAt(int r, int c, Vector2Int dir)
    {
        // Walks backwards along dir from (r,c) while cells hold the same board value and a
        // non-spirit piece, then forward from that start. For example, same-colour pieces at
        // (5,3), (5,4), (5,5) and (5,6) with dir (1,0) give a four-cell line starting at (5,3).
        List<Vector2Int> line = new List<Vector2Int>();
        if (!InBounds(r, c)) return line;

        int target = board[r, c];
        bool IsValid(int rr, int cc)
        {
            if (!InBounds(rr, cc)) return false;
            if (board[rr, cc] != target) return false;
            // 检查该位置的棋子是否为灵魂棋子（灵魂棋子无法作为连击节点）
            BasePiece basePiece = GetPieceAt(rr, cc);
            return basePiece != null && !basePiece.isSpirit;
        }

        // Empty cells return an empty list; out-of-range cells were already rejected above.
        if (target == 0) // 为空则无连击可能
            return line;

        // 往负方向找到起点
        int startR = r;
        int startC = c;
        while (IsValid(startR - dir.y, startC - dir.x))
        {
            startR -= dir.y;
            startC -= dir.x;
        }

        // 从起点往正方向统计
        int curR = startR;
        int curC = startC;
        while (IsValid(curR, curC))
        {
            line.Add(new Vector2Int(curR, curC));
            curR += dir.y;
            curC += dir.x;
        }

        return line;
    }
    public List<List<Vector2Int>> GetLongestConnectedLinesAt(int r, int c)
    {
        // Keeps every direction tied at the longest length, in LineDirs order. For example, a
        // horizontal run of 3, a vertical run of 3 and single diagonals yield two lines.
        List<List<Vector2Int>> longestLines = new List<List<Vector2Int>>();
        if (!InBounds(r, c)) return longestLines;

        int maxCount = 0;
        foreach (var dir in LineDirs)
        {
            List<Vector2Int> line = GetConnectedLineAt(r, c, dir);
            int count = line.Count;
            if (count == 0) continue;

            if (count > maxCount)
            {
                maxCount = count;
                longestLines.Clear();
                longestLines.Add(line);
            }
            else if (count == maxCount)
            {
                longestLines.Add(line);
            }
        }
        
        return longestLines;
    }
    public void SetPieceToSpirit(Vector2Int pos)
    {
        var basePiece = GetPieceAt(pos.x, pos.y);
        // The exact type check limits conversion to plain basic pieces, so subclassed special
        // pieces stay as they are. pos.x is the row and pos.y the column.
        if (basePiece != null && basePiece.GetType() == typeof(BasePiece))  // 确保是基础棋子
        {
            basePiece.isSpirit = true;
            ChessPieceAnimator.DisableForStaticSprite(basePiece.gameObject);

            // 切换灵魂棋子贴图
            if (basePiece.pieceColor == PieceColor.Black)
            {
                basePiece.gameObject.GetComponent<SpriteRenderer>().sprite =
                    ChessResMgr.Instance.GetChessSprite("blueSpirit");
            }
            else
            {
                basePiece.gameObject.GetComponent<SpriteRenderer>().sprite =
                    ChessResMgr.Instance.GetChessSprite("redSpirit");
            }
        }
    }

    public void SwitchTurn()
    {
        // The enemy four-chain mask is lifted first, even when Core is unavailable and the switch
        // is rejected.
        EndLocalEnemyFourChainMaskIfNeeded();

        if (!CoreGameSession.Instance.IsInitialized)
        {
            canAct = false;
            Debug.LogError("[CoreRules] Core unavailable: SwitchTurn rejected.");
            return;
        }

        GameState coreState = CoreGameSession.Instance.State;
        // In Tutorial mode pieceColor keeps its tutorial seat; that is also why the validation
        // below skips turn-flow comparison in tutorials.
        if (CurrentMode != GameMode.Tutorial)
        {
            pieceColor = LegacyGameStateProjection.ToLegacyColor(coreState.CurrentTeam);
        }

        turnCount = coreState.TurnNumber;
        if (CurrentMode != GameMode.Network)
            BeginLocalTurnDeadline(turnCount);
        // Input closes automatically once Core reports a finished result.
        canAct = !coreState.Result.IsFinished;
        NotifyTurnChanged();

        GamePanel panel = UIMgr.Instance.GetPanel<GamePanel>();
        if (panel != null)
        {
            panel.RefreshTime(timeLimit);
            panel.RefreshRound(NumToChinese(turnCount));
        }

        // Network peers are synced before validation. ValidateCoreProjection throws on any
        // difference, so a mismatch surfaces after the UI has already updated.
        TrySyncNetworkState("switch_turn");
        ValidateCoreProjection("turn switch", CurrentMode != GameMode.Tutorial);
    }

    /// <summary>
    /// Reads the authoritative Core result. Legacy board counts are not consulted.
    /// </summary>
    public bool IsGameOver()
    {
        // Unlike the isGameOver field, this reads Core directly and is false while Core is not
        // initialised.
        return CoreGameSession.Instance.IsInitialized &&
            CoreGameSession.Instance.State.Result.IsFinished;
    }

    /// <summary>
    /// Maps a finished Core result to the legacy winner and end reason.
    /// </summary>
    [Obsolete("Use ChessMelee.Core.GameResultEvaluator through CoreGameSession.")]
    public bool TryEvaluateRealGameEnd(out PieceColor winner, out GameEndReason reason)
    {
        // Defaults stay White and None when there is no result. A draw returns true but keeps
        // White, so callers must check the outcome.
        winner = PieceColor.White;
        reason = GameEndReason.None;
        if (!CoreGameSession.Instance.IsInitialized)
            return false;

        MatchResult result = CoreGameSession.Instance.State.Result;
        if (result == null || !result.IsFinished)
            return false;

        if (result.Outcome == MatchOutcome.Win)
            winner = LegacyGameStateProjection.ToLegacyColor(result.Winner);
        if (result.Reason == MatchEndReason.BoardFull)
            reason = GameEndReason.BoardFull;
        else if (result.Reason == MatchEndReason.PieceExhausted)
            reason = GameEndReason.PieceExhausted;
        else if (result.Reason == MatchEndReason.UncatchableSpiritLead)
            reason = GameEndReason.UncatchableSpiritLead;
        return true;
    }

    public bool TryFinishRealGameIfNeeded(string syncReason)
    {
        // isGameOver makes this idempotent: the end panel is shown once, and later calls simply
        // return true.
        if (isGameOver)
            return true;

        if (CoreGameSession.Instance.IsInitialized)
        {
            MatchResult result = CoreGameSession.Instance.State.Result;
            if (result != null && result.IsFinished)
            {
                isGameOver = true;
                canAct = false;
                if (result.Outcome == MatchOutcome.Draw)
                    ShowGameOverDraw();
                else
                    ShowGameOverPanel(LegacyGameStateProjection.ToLegacyColor(result.Winner));
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Submits an immutable concede intent to the generic Core result reducer.
    /// Unity displays the distinct Result.Reason instead of mutating score.
    /// </summary>
    public bool TryConcede(PieceColor loser)
    {
        if (!CoreGameSession.Instance.IsInitialized)
        {
            canAct = false;
            Debug.LogError("[CoreRules] Core unavailable: concede rejected.");
            return false;
        }
        // Undefined colours and already finished matches are refused without logging.
        if (!FactionMapping.IsDefined(loser) ||
            CoreGameSession.Instance.State.Result.IsFinished)
            return false;

        // Network concessions are only broadcast; true means the intent was sent, and the result
        // arrives later as an authoritative transition.
        if (CurrentMode == GameMode.Network)
        {
            if (NetworkMatchCoordinator.Instance == null)
            {
                Debug.LogError("[CoreNetwork] Missing coordinator: concede rejected.");
                return false;
            }
            NetworkMatchCoordinator.Instance.BroadcastConcede(loser);
            return true;
        }

        // Local concessions are pinned to the current revision and projected immediately through
        // ApplyAuthoritativeTransition.
        ConcedeAction action = new ConcedeAction(
            LegacyGameStateProjection.ToCoreTeam(loser))
            { ExpectedRevision = CoreGameSession.Instance.State.Revision };

        RuleTransition commit = CoreGameSession.Instance
            .ApplyWithProjection(action, ApplyAuthoritativeTransition);
        LogCoreRejection(commit, "concede");
        return commit.Result != null && commit.Result.Accepted;
    }

    public string GetWinnerDisplayName(PieceColor winner)
    {
        return FactionMapping.GetDisplayName(winner);
    }

    
    public void ShowGameOverPanel(PieceColor winner)
    {
        // Only the master client in a room marks the room finished; other peers just show the
        // panel.
        if (CurrentMode == GameMode.Network &&
            Photon.Pun.PhotonNetwork.IsMasterClient &&
            Photon.Pun.PhotonNetwork.InRoom)
        {
            PhotonMatchRoomPolicy.MarkFinished(Photon.Pun.PhotonNetwork.CurrentRoom);
        }

        // An already open over panel is reused, so repeated calls only update the winner text.
        OverPanel overPanel = UIMgr.Instance.GetPanel<OverPanel>();
        if (overPanel == null)
        {
            overPanel = UIMgr.Instance.ShowUI<OverPanel>();
        }

        overPanel.SetWinner(GetWinnerDisplayName(winner));
    }

    public void ShowGameOverDraw()
    {
        if (CurrentMode == GameMode.Network &&
            Photon.Pun.PhotonNetwork.IsMasterClient &&
            Photon.Pun.PhotonNetwork.InRoom)
        {
            PhotonMatchRoomPolicy.MarkFinished(Photon.Pun.PhotonNetwork.CurrentRoom);
        }

        OverPanel overPanel = UIMgr.Instance.GetPanel<OverPanel>();
        if (overPanel == null)
        {
            overPanel = UIMgr.Instance.ShowUI<OverPanel>();
        }
        // Draws reuse the winner text slot for the draw label.
        overPanel.SetWinner("平局");
    }

    public PieceColor GetWinner()
    {
        if (CoreGameSession.Instance.IsInitialized &&
            CoreGameSession.Instance.State.Result.Outcome == MatchOutcome.Win)
        {
            return LegacyGameStateProjection.ToLegacyColor(
                CoreGameSession.Instance.State.Result.Winner);
        }
        // White is returned when there is no winner, for draws and unfinished matches alike.
        return PieceColor.White;
    }

    // ================= 逻辑层：棋子获取 ================= 
    private void UpdateGamePanelScore()
    {
        // Counts spirit pieces on the Unity board, not in Core; any non-black spirit counts toward
        // white.
        int blackSpiritCount = 0;
        int whiteSpiritCount = 0;

        // 1. 遍历棋盘统计灵魂棋子
        for (int i = 0; i < SIZE; i++)
        {
            for (int j = 0; j < SIZE; j++)
            {
                BasePiece piece = GetPieceAt(i, j);
                if (piece == null || !piece.isSpirit)
                    continue;

                if (piece.pieceColor == PieceColor.Black)
                    blackSpiritCount++;
                else
                    whiteSpiritCount++;
            }
        }

        // 2. 调用 GamePanel 的方法更新进度条
        GamePanel gamePanel = UIMgr.Instance.GetPanel<GamePanel>();
        if (gamePanel != null)
        {
            gamePanel.UpdateScoreBar(blackSpiritCount, whiteSpiritCount);
        }
    }

    private void TrySyncNetworkState(string reason)
    {
        if (CurrentMode != GameMode.Network)
            return;
        if (NetworkMatchCoordinator.Instance == null)
            return;

        // Only Network mode with a coordinator syncs; the reason string is passed along unchanged.
        NetworkMatchCoordinator.Instance.SyncNow(reason);
    }

    
    private void ShowComboToast(ComboHintType type)
    {
        // Network hints are never masked; masking applies only to local modes.
        if (CurrentMode == GameMode.Network)
        {
            ComboHintController.Instance.ShowCombo(type);
            return;
        }

        // A four-chain choice by a side this device does not control is shown masked, and the flag
        // lets the next SwitchTurn lift the mask.
        bool maskLocalEnemyFourChain =
            CurrentMode != GameMode.Network &&
            type == ComboHintType.FourChoice &&
            IsLocalEnemyActor(pieceColor);

        ComboHintController.Instance.ShowCombo(type, pieceColor, maskLocalEnemyFourChain);
        if (maskLocalEnemyFourChain)
            localEnemyFourChainMaskActive = true;
    }

    private bool IsLocalEnemyActor(PieceColor actorColor)
    {
        // The game panel's view of the local colour is preferred. A missing panel or any exception
        // falls back to LocalPlayer, and with no local player the actor is not treated as an
        // enemy.
        try
        {
            GamePanel gamePanel = UIMgr.Instance.GetPanel<GamePanel>();
            if (gamePanel != null)
                return !gamePanel.IsLocalPlayerColor(actorColor);
        }
        catch
        {
            // Fall back to the local player lookup below.
        }

        Player player = LocalPlayer;
        return player != null && player.color != actorColor;
    }

    private void EndLocalEnemyFourChainMaskIfNeeded()
    {
        if (!localEnemyFourChainMaskActive)
            return;

        localEnemyFourChainMaskActive = false;
        ComboHintController.ExitEnemyFourChainMaskIfExists();
    }


    private bool InBounds(int r, int c)
    {
        // Uses the static SIZE, so results follow the most recent Init.
        return r >= 0 && r < SIZE && c >= 0 && c < SIZE;
    }

    /// <summary>
    /// 获取指定阵营的整局资源库存（返回 ID 列表，用于 RPC 等网络同步）
    /// </summary>
    public List<int> GetStockPieceIds(PieceColor color)
    {
        // Always returns a new list, empty for a missing colour; null entries are skipped.
        if (!specialPieceStocks.ContainsKey(color) || specialPieceStocks[color] == null)
        {
            return new List<int>();
        }

        List<int> ids = new List<int>();
        foreach (var pieceData in specialPieceStocks[color])
        {
            if (pieceData != null)
                ids.Add(pieceData.id);
        }

        return ids;
    }

    /// <summary>
    /// 获取指定阵营的亡语区棋子（返回 ID 列表，用于 RPC 等网络同步）
    /// </summary>
    public List<int> GetDeadPieceIds(PieceColor color)
    {
        // Same copy rules as GetStockPieceIds, applied to the graveyard.
        if (!deadSpecialPieces.ContainsKey(color) || deadSpecialPieces[color] == null)
        {
            return new List<int>();
        }

        List<int> ids = new List<int>();
        foreach (var pieceData in deadSpecialPieces[color])
        {
            if (pieceData != null)
                ids.Add(pieceData.id);
        }

        return ids;
    }

    /// <summary>
    /// 应用网络传来的整局资源库存
    /// </summary>
    public void SetStockPieceIds(PieceColor color, List<int> pieceIds)
    {
        // The whole list is replaced by one rebuilt from the ids; ids without piece data are
        // dropped.
        if (!specialPieceStocks.ContainsKey(color) || specialPieceStocks[color] == null)
        {
            specialPieceStocks[color] = new List<PieceData>();
        }

        specialPieceStocks[color] = BuildPieceDataListFromIds(pieceIds);
    }

    /// <summary>
    /// 应用网络传来的亡语区资源
    /// </summary>
    public void SetDeadPieceIds(PieceColor color, List<int> pieceIds)
    {
        if (!deadSpecialPieces.ContainsKey(color) || deadSpecialPieces[color] == null)
        {
            deadSpecialPieces[color] = new List<PieceData>();
        }

        deadSpecialPieces[color] = BuildPieceDataListFromIds(pieceIds);
    }

   
    /// <summary>
    /// Keeps id order and duplicates, drops unknown ids, and returns an empty list for null input.
    /// </summary>
    private List<PieceData> BuildPieceDataListFromIds(List<int> pieceIds)
    {
        List<PieceData> pieceDataList = new List<PieceData>();
        if (pieceIds == null)
            return pieceDataList;

        foreach (var id in pieceIds)
        {
            var pieceData = DataMgr.Instance.GetPieceDataById(id);
            if (pieceData == null)
                continue;

            pieceDataList.Add(pieceData);
        }

        return pieceDataList;
    }


    /// <summary>
    /// Returns the local seat used only to present resources and action prompts.
    /// The replicated side-to-move is still enforced before a placement intent.
    /// </summary>
    public PieceColor LocalResourceViewColor
    {
        // Hotseat shows the side currently moving; other modes show the local player's colour,
        // falling back to pieceColor when there is none.
        get
        {
            if (CurrentMode == GameMode.LocalHotseat)
                return pieceColor;

            Player localPlayer = LocalPlayer;
            return localPlayer != null ? localPlayer.color : pieceColor;
        }
    }

    /// <summary>
    /// True only when a concrete legal seat can initiate a local or networked
    /// placement intent at the current projected turn.
    /// </summary>
    public bool TryGetLocalActionActor(out PieceColor actor)
    {
        // The actor starts as the view colour. Undefined colours, a finished match or a missing
        // Core refuse at once.
        actor = LocalResourceViewColor;
        if (!FactionMapping.IsDefined(actor) || isGameOver ||
            !CoreGameSession.Instance.IsInitialized)
        {
            return false;
        }

        // In hotseat, acting is allowed only when Core's current team equals pieceColor, so a
        // stale projection blocks input.
        if (CurrentMode == GameMode.LocalHotseat)
        {
            actor = LegacyGameStateProjection.ToLegacyColor(
                CoreGameSession.Instance.State.CurrentTeam);
            return actor == pieceColor;
        }

        // Outside hotseat any existing local player may start an intent; turn order is enforced
        // later by Core.
        return LocalPlayer != null;
    }

    public bool PlacePiece(int r, int c, PieceColor color, GameObject pieceObj, bool playSfx = true)
    {
        // Out-of-range cells and a board before Init are refused before any other check.
        if (!InBounds(r, c) || board == null || pieces == null)
        {
            return false;
        }

        if (!FactionMapping.IsDefined(color))
        {
            return false;
        }

        // 防止同一个 GameObject 二次落盘导致计数/投影错误。
        if (pieceObj == null || pieces[r, c] != null || board[r, c] != 0)
        {
            return false;
        }

        BasePiece incomingPiece = pieceObj.GetComponent<BasePiece>();
        if (incomingPiece == null || incomingPiece.pieceData == null)
        {
            return false;
        }

        // Three colours must agree: the piece data's faction, the piece's runtime colour and the
        // requested colour.
        PieceColor incomingColor;
        if (!FactionMapping.TryFromPieceDataColor(
            incomingPiece.pieceData.color,
            out incomingColor) || incomingColor != color ||
            incomingPiece.pieceColor != color)
        {
            Debug.LogError($"[GameMgr] 拒绝落子：棋子 {incomingPiece.pieceData.id} 的阵营与行动阵营 {color} 不一致。");
            return false;
        }

        // Scans the whole grid, so an object already placed elsewhere is not placed a second time.
        if (IsPieceObjectAlreadyOnBoard(pieceObj))
        {
            Debug.LogError("[GameMgr] 拒绝落子：同一个 GameObject 已经存在于棋盘中。");
            return false;
        }

        // 核心规则位于投影层之前，规则拒绝时棋盘和棋库保持原状。
        if (!TryApplyCorePlace(r, c, color, incomingPiece))
        {
            // Core is asked before the grids change, so a rejection leaves the Unity board
            // untouched. A non-master network client also lands here, because its intent is only
            // forwarded.
            return false;
        }

        // The board value comes from FactionMapping, so 0 stays reserved for empty cells.
        board[r, c] = FactionMapping.ToBoardValue(color);
        pieces[r, c] = pieceObj;

        if (pieceObj != null)
        {
            BasePiece boardPiece = pieceObj.GetComponent<BasePiece>();
            if (boardPiece != null)
            {
                boardPiece.SetPosition(r, c);
            }
        }

        // 计数：只有基础棋消耗基础棋库存。
        BasePiece placedPiece = pieceObj != null ? pieceObj.GetComponent<BasePiece>() : null;
        // Only basic pieces (ids 1 and 2) reduce the basic counter; special placements leave it
        // alone.
        if (placedPiece != null && placedPiece.pieceData != null &&
            !IsSpecialPieceId(placedPiece.pieceData.id))
        {
            if (color == PieceColor.Black) blackChessNum--;
            else whiteChessNum--;
        }

        UpdateLastOperateMarker(r, c);

        if (playSfx)
            Music.Play(GameSfxId.PiecePlaceOrMove, 1.0f);

        return true;
    }

    private bool IsPieceObjectAlreadyOnBoard(GameObject pieceObj)
    {
        // Identity is checked by reference, so a separate object with equal data does not count as
        // already placed.
        if (pieceObj == null || pieces == null)
            return false;

        for (int row = 0; row < SIZE; row++)
        {
            for (int column = 0; column < SIZE; column++)
            {
                if (ReferenceEquals(pieces[row, column], pieceObj))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 移动棋子：将棋子从起点移到终点（终点不能有棋子）。
    /// 不改变阵营颜色，也不改变编号。
    /// </summary>
    public bool MovePiece(int fromR, int fromC, int toR, int toC)
    {
        if (!InBounds(fromR, fromC) || !InBounds(toR, toC))
        {
            return false;
        }

        // The grid must hold both a colour value and an object at the source before Core is
        // consulted.
        if (board[fromR, fromC] == 0)
        {
            return false;
        }

        GameObject sourceObj = pieces[fromR, fromC];

        if (sourceObj == null)
        {
            return false;
        }

        // A move already accepted by PrepareCoreMove with the same cells is reused; otherwise it
        // is submitted now.
        if (!IsPreparedCoreMove(fromR, fromC, toR, toC) &&
            !TryApplyCoreMove(fromR, fromC, toR, toC))
        {
            return false;
        }

        // All deaths caused by one movement are projected together.
        if (!ProjectPieceDeaths(lastCoreTransition))
        {
            // Deaths from the move are applied first, since a capture must clear the target cell
            // before the mover can enter it.
            Debug.LogError("[CoreRules] 死亡事件投影失败，拒绝继续移动以避免扩大状态差异。");
            return false;
        }

        // After the deaths are applied the target must be empty; an occupied target means the
        // Unity board and Core disagree, and the move is refused.
        if (board[toR, toC] != 0 || pieces[toR, toC] != null)
        {
            Debug.LogError($"[CoreRules] Core 已接受移动，但目标格投影仍被占用：({toR},{toC})");
            return false;
        }

        // Both grids move together. lastCoreTransition is left in place for CheckAndProcessCombos
        // to present and publish.
        pieces[toR, toC] = sourceObj;
        pieces[fromR, fromC] = null;

        board[toR, toC] = board[fromR, fromC];
        board[fromR, fromC] = 0;

        BasePiece movedPiece = sourceObj.GetComponent<BasePiece>();
        if (movedPiece != null)
        {
            movedPiece.SetPosition(toR, toC);
        }

        UpdateLastOperateMarker(toR, toC);

        Music.Play(GameSfxId.PiecePlaceOrMove, 1.0f);

        return true;
    }

    public bool ApplyCoreFourChainCapture(int row, int column, PieceColor actorColor)
    {
        // During Init suppression this reports success without touching Core.
        if (suppressCoreSubmissions)
            return true;
        if (!EnsureCoreAvailable("four-chain capture"))
            return false;

        // The target is looked up in Core by cell, so the action carries Core's instance id rather
        // than any Unity-side value.
        PieceState piece = CoreGameSession.Instance.State.GetPieceAt(
            new CellPosition(row, column));
        if (piece == null)
            return false;

        FourChainCaptureAction action = new FourChainCaptureAction(
            LegacyGameStateProjection.ToCoreTeam(actorColor),
            piece.InstanceId)
            { ExpectedRevision = CoreGameSession.Instance.State.Revision };
        // Non-master clients forward the intent and report false, because the host's result will
        // arrive separately.
        if (TrySubmitReplicaIntent(action))
            return false;

        lastCoreTransition = CoreGameSession.Instance.ApplyDeferred(action);
        LogCoreRejection(lastCoreTransition, "four-chain capture");
        if (!lastCoreTransition.Result.Accepted)
            return false;

        if (!ProjectPieceDeaths(lastCoreTransition))
            return false;

        // The pending transition is cleared before presenting, so a later CheckAndProcessCombos
        // cannot present it a second time.
        RuleTransition committed = lastCoreTransition;
        lastCoreTransition = null;
        PresentCoreRuleEvents(committed, row, column);
        SyncLegacyResourcesFromCore(committed.State);
        ValidateCoreProjection("four-chain capture committed", false);
        // Publishing comes last; if validation throws just before, the transition is never
        // published.
        CoreGameSession.Instance.Publish(committed);
        return true;
    }

    public bool PrepareCoreMove(
        int fromRow,
        int fromColumn,
        int toRow,
        int toColumn)
    {
        // Idempotent: repeating the same move after acceptance returns true without resubmitting.
        if (IsPreparedCoreMove(fromRow, fromColumn, toRow, toColumn))
            return true;
        return TryApplyCoreMove(fromRow, fromColumn, toRow, toColumn);
    }

    private bool IsPreparedCoreMove(
        int fromRow,
        int fromColumn,
        int toRow,
        int toColumn)
    {
        // Only an accepted pending MovePieceAction with identical from and to cells counts as
        // prepared.
        if (lastCoreTransition == null || lastCoreTransition.Result == null ||
            !lastCoreTransition.Result.Accepted)
            return false;

        MovePieceAction move = lastCoreTransition.Action as MovePieceAction;
        return move != null && move.From == new CellPosition(fromRow, fromColumn) &&
               move.To == new CellPosition(toRow, toColumn);
    }

    private bool TryApplyCorePlace(int row, int column, PieceColor color, BasePiece piece)
    {
        // Suppression short-circuits before any Core check, which lets Init place pieces while
        // Core is being rebuilt.
        if (suppressCoreSubmissions)
            return true;
        if (!EnsureCoreAvailable("place"))
            return false;
        if (piece == null || piece.pieceData == null)
            return false;

        Team coreTeam = LegacyGameStateProjection.ToCoreTeam(color);
        GameState state = CoreGameSession.Instance.State;
        GameAction action;

        // While Core awaits a four-chain choice, a placement is treated as the revive. The Unity
        // piece must be Core's revive candidate; -1 marks "no candidate" and never matches a real
        // id.
        if (state.Phase == MatchPhase.AwaitingFourChainChoice)
        {
            PieceSource expectedSource;
            int expectedDefinitionId;
            if (!RuleQueries.TryGetFourChainReviveCandidate(
                state,
                coreTeam,
                out expectedSource,
                out expectedDefinitionId))
            {
                expectedDefinitionId = -1;
            }
            if (expectedDefinitionId != piece.pieceData.id)
            {
                Debug.LogError($"[CoreRules] 四连复活棋子不一致：Core={expectedDefinitionId}, Legacy={piece.pieceData.id}");
                return false;
            }
            action = new FourChainReviveAction(coreTeam, new CellPosition(row, column))
                { ExpectedRevision = state.Revision };
        }
        else
        {
            // The placement source follows the id: basic ids 1 and 2 come from basic supply, all
            // others from special stock.
            PieceSource source = IsSpecialPieceId(piece.pieceData.id)
                ? PieceSource.SpecialStock
                : PieceSource.BasicSupply;
            action = new PlacePieceAction(
                coreTeam,
                piece.pieceData.id,
                source,
                new CellPosition(row, column))
            { ExpectedRevision = state.Revision };
        }

        if (TrySubmitReplicaIntent(action))
            return false;

        lastCoreTransition = CoreGameSession.Instance.ApplyDeferred(action);
        LogCoreRejection(lastCoreTransition, "place");
        // The Core instance id of the placed piece is stored, so ProjectPieceDeaths and bindings
        // can later match it by identity.
        if (lastCoreTransition.Result.Accepted)
        {
            PieceState committed = lastCoreTransition.State.GetPieceAt(new CellPosition(row, column));
            if (committed != null)
                piece.coreInstanceId = committed.InstanceId;
        }
        return lastCoreTransition.Result.Accepted;
    }

    private bool TryApplyCoreMove(int fromRow, int fromColumn, int toRow, int toColumn)
    {
        if (suppressCoreSubmissions)
            return true;
        if (!EnsureCoreAvailable("move"))
            return false;

        // Team, instance id and origin come from Core's piece at the source cell, not from the
        // Unity piece.
        GameState state = CoreGameSession.Instance.State;
        PieceState corePiece = state.GetPieceAt(new CellPosition(fromRow, fromColumn));
        if (corePiece == null)
        {
            Debug.LogError($"[CoreRules] Core 中找不到待移动棋子：({fromRow},{fromColumn})");
            return false;
        }

        MovePieceAction action = new MovePieceAction(
            corePiece.Team,
            corePiece.InstanceId,
            corePiece.Position,
            new CellPosition(toRow, toColumn));
        action.ExpectedRevision = state.Revision;
        if (TrySubmitReplicaIntent(action))
            return false;
        lastCoreTransition = CoreGameSession.Instance.ApplyDeferred(action);
        LogCoreRejection(lastCoreTransition, "move");
        return lastCoreTransition.Result.Accepted;
    }

    /// <summary>
    /// Normal clients only synthesize the exact same input; peers finalize
    /// after the master has committed and replicated its Core snapshot.
    /// </summary>
    private bool TrySubmitReplicaIntent(GameAction action)
    {
        // Returns true when the action must not be applied locally. That is the case for
        // non-master network clients, which forward the intent, and also when the coordinator is
        // missing, in which case nothing is sent.
        if (CurrentMode != GameMode.Network || Photon.Pun.PhotonNetwork.IsMasterClient)
            return false;
        if (NetworkMatchCoordinator.Instance == null)
        {
            Debug.LogError("[CoreNetwork] 缺少 NetworkMatchCoordinator，普通客户端拒绝本地提交规则状态。");
            return true;
        }
        NetworkMatchCoordinator.Instance.SubmitActionIntent(action);
        return true;
    }

    private bool ProjectPieceDeaths(RuleTransition transition)
    {
        // Only accepted transitions are projected; anything else counts as failure.
        if (transition == null || transition.Result == null || !transition.Result.Accepted)
            return false;

        // PieceDied events are handled in order. The first missing or mismatched piece stops the
        // loop, and deaths already handled stay applied.
        for (int i = 0; i < transition.Events.Count; i++)
        {
            RuleEvent evt = transition.Events[i];
            if (evt.Kind != RuleEventKind.PieceDied)
                continue;

            int row = evt.To.Row;
            int col = evt.To.Column;
            BasePiece existing = GetPieceAt(row, col);
            if (existing == null)
            {
                Debug.LogError($"[CoreRules] 死亡棋子投影缺失：instance={evt.PieceInstanceId}, pos=({row},{col})");
                return false;
            }

            PieceColor legacyTeam = LegacyGameStateProjection.ToLegacyColor(evt.PieceTeam);
            // Instance id, definition id and colour must all match, so a different piece that
            // happens to sit on the cell is never removed.
            if (existing.coreInstanceId != evt.PieceInstanceId || existing.pieceData == null ||
                existing.pieceData.id != evt.PieceDefinitionId || existing.pieceColor != legacyTeam)
            {
                Debug.LogError(
                    $"[CoreRules] 拒绝删除身份不匹配的棋子：eventInstance={evt.PieceInstanceId}, " +
                    $"viewInstance={existing.coreInstanceId}, pos=({row},{col})");
                return false;
            }

            // Broadcasting is off here because peers receive the same death through the
            // authoritative transition.
            CapturePieceAt(row, col, false);
        }
        return true;
    }

    public void BindCorePieceInstances(GameState state)
    {
        // Matches each cell by definition id and colour; cells that do not match keep their
        // previous instance id.
        if (state == null || pieces == null)
            return;

        for (int row = 0; row < SIZE; row++)
        {
            for (int column = 0; column < SIZE; column++)
            {
                BasePiece unityPiece = GetPieceAt(row, column);
                PieceState corePiece = state.GetPieceAt(new CellPosition(row, column));
                if (unityPiece == null || corePiece == null || unityPiece.pieceData == null)
                    continue;
                if (unityPiece.pieceData.id == corePiece.DefinitionId &&
                    unityPiece.pieceColor == LegacyGameStateProjection.ToLegacyColor(corePiece.Team))
                    unityPiece.coreInstanceId = corePiece.InstanceId;
            }
        }
    }

    private void SyncLegacyResourcesFromCore(GameState state)
    {
        if (state == null)
            return;

        // Copies Core's stock and graveyard ids into new lists, then overwrites the basic
        // counters.
        SetStockPieceIds(PieceColor.Black, new List<int>(state.Black.SpecialStock));
        SetStockPieceIds(PieceColor.White, new List<int>(state.White.SpecialStock));
        SetDeadPieceIds(PieceColor.Black, new List<int>(state.Black.Graveyard));
        SetDeadPieceIds(PieceColor.White, new List<int>(state.White.Graveyard));
        blackChessNum = state.Black.RemainingBasicPieces;
        whiteChessNum = state.White.RemainingBasicPieces;

        // Special supply is passed on as [definition id, remaining] pairs for DataMgr to apply.
        List<int[]> snapshot = new List<int[]>();
        foreach (KeyValuePair<int, int> entry in state.SpecialSupplyRemaining)
            snapshot.Add(new int[] { entry.Key, entry.Value });
        DataMgr.Instance.ApplySpecialRemainSnapshot(snapshot);

        GamePanel panel = UIMgr.Instance.GetPanel<GamePanel>();
        if (panel != null)
            panel.RefreshGraveyard();
    }

    private bool EnsureCoreAvailable(string operation)
    {
        // Every Core submission goes through here, so no move is applied without Core when it is
        // not initialised.
        if (CoreGameSession.Instance.IsInitialized)
            return true;

        Debug.LogError("[CoreRules] 规则核心未初始化，拒绝 " + operation + "，防止绕过统一规则入口。");
        return false;
    }

    private void LogCoreRejection(RuleTransition transition, string operation)
    {
        // Null, result-less and accepted transitions log nothing.
        if (transition == null || transition.Result == null || transition.Result.Accepted)
            return;

        Debug.LogError(string.Format(
            "[CoreRules] 规则核心拒绝 {0}: {1} - {2}",
            operation,
            transition.Result.RejectionCode,
            transition.Result.Message));
    }

    private void ValidateCoreProjection(string checkpoint, bool compareTurnFlow)
    {
        // Skipped during Init suppression, while Core and the Unity board are still being built.
        if (!CoreGameSession.Instance.IsInitialized || suppressCoreSubmissions)
            return;

        List<string> differences = LegacyGameStateProjection.CompareToLegacy(
            CoreGameSession.Instance.State,
            this,
            compareTurnFlow);
        if (differences.Count == 0)
            return;

        // Any difference throws. SwitchTurn, ApplyCoreFourChainCapture and CheckAndProcessCombos
        // do not catch it, so it leaves through them; in the latter two it happens before Publish.
        throw new InvalidOperationException("[CoreRules] " + checkpoint +
            " projection mismatch: " + string.Join(" | ", differences));
    }

    public void RemovePieceAt(int r, int c)
    {
        if (!InBounds(r, c))
        {
            return;
        }

        // Detaches first, then destroys; this adjusts neither counters, graveyard nor Core.
        GameObject pieceObj = DetachPieceAt(r, c);
        if (pieceObj != null)
        {
            GameObject.Destroy(pieceObj);
        }
    }

    /// <summary>
    /// Removes authoritative material without destroying it. Legacy death-time
    /// code may still use the same object immediately after this detachment.
    /// </summary>
    public GameObject DetachPieceAt(int r, int c)
    {
        if (!InBounds(r, c))
            return null;

        // Clears both grids but keeps the object alive for the caller, for example death effects
        // that still need it.
        GameObject pieceObj = pieces[r, c];
        pieces[r, c] = null;
        board[r, c] = 0;
        return pieceObj;
    }

    public BasePiece CapturePieceAt(int r, int c, bool broadcastNetwork)
    {
        BasePiece removedPiece = GetPieceAt(r, c);
        if (removedPiece == null)
            return null;

        // Id and colour are read before detaching; 0 stands in for missing piece data in the
        // broadcast.
        int removedPieceId = removedPiece.pieceData != null ? removedPiece.pieceData.id : 0;
        PieceColor removedColor = removedPiece.pieceColor;
        bool isSpecial = IsSpecialPiece(removedPiece);

        // Special pieces go to the graveyard without a panel redraw; SyncLegacyResourcesFromCore
        // refreshes it afterwards.
        if (isSpecial)
        {
            RecordDeadPiece(removedPiece, false);
        }

        DetachPieceAt(r, c);

        if (broadcastNetwork && NetworkMatchCoordinator.Instance != null)
        {
            NetworkMatchCoordinator.Instance.BroadcastPieceDeath(r, c, removedPieceId, removedColor);
        }

        // The death effect receives the detached piece, which is no longer in either grid.
        PieceDeathEffectController.Instance.PlayDeath(removedPiece, isSpecial);
        return removedPiece;
    }

    public void PlayNetworkPieceDeath(int r, int c, int pieceId, PieceColor color)
    {
        // 本地仍有匹配的棋子时直接播放其死亡效果，否则生成临时棋子播放。
        BasePiece existing = GetPieceAt(r, c);
        if (existing != null && IsPieceIdentityMatch(existing, pieceId, color))
        {
            DetachPieceAt(r, c);
            PieceDeathEffectController.Instance.PlayDeath(existing, false);
            return;
        }

        PieceData data = DataMgr.Instance.GetPieceDataById(pieceId);
        if (data == null)
            return;

        GameObject ghostObj = GeneratePieceGameObject(data);
        if (ghostObj == null)
            return;

        ghostObj.transform.position = GetWorldPos(r, c);
        BasePiece ghostPiece = ghostObj.GetComponent<BasePiece>();
        if (ghostPiece == null)
        {
            UnityEngine.Object.Destroy(ghostObj);
            return;
        }

        ghostPiece.pieceColor = color;
        ghostPiece.SetPosition(r, c);
        PieceDeathEffectController.Instance.PlayDeath(ghostPiece, false);
    }

    private bool IsPieceIdentityMatch(BasePiece piece, int pieceId, PieceColor color)
    {
        // Identity here means definition id and colour only; the Core instance id is not compared.
        return piece != null && piece.pieceData != null && piece.pieceData.id == pieceId &&
               piece.pieceColor == color;
    }

    public int GetBoardAt(int r, int c)
    {
        // Out-of-range cells return -1, which stays distinct from 0 (empty) and from faction
        // values.
        if (!InBounds(r, c))
            return -1;
        return board[r, c];
    }


    public BasePiece  GetPieceAt(int r, int c)
    {
        if (!InBounds(r, c))
            return null;

        if (pieces[r, c] == null)
            return null;

        // Returns null both for empty cells and for objects without a BasePiece.
        return pieces[r, c].GetComponent<BasePiece>();
    }


    public GameObject GetPieceObjectAt(int r, int c)
    {
        if (!InBounds(r, c))
            return null;

        return pieces[r, c];
    }

    /// <summary>
    /// Copies the authoritative target classification into presentation
    /// coordinates.
    /// </summary>
    public bool TryGetCoreMoveTargets(
        int row,
        int column,
        PieceColor actorColor,
        out List<Vector2Int> moveTargets,
        out List<Vector2Int> captureTargets)
    {
        // Both lists start empty and stay empty when this returns false.
        moveTargets = new List<Vector2Int>();
        captureTargets = new List<Vector2Int>();
        if (!CoreGameSession.Instance.IsInitialized)
            return false;

        GameState state = CoreGameSession.Instance.State;
        PieceState piece = state.GetPieceAt(new CellPosition(row, column));
        Team coreTeam = LegacyGameStateProjection.ToCoreTeam(actorColor);
        // The piece must exist in Core and belong to the acting colour; Unity state is not
        // consulted.
        if (piece == null || piece.Team != coreTeam)
            return false;

        IReadOnlyList<CellPosition> legalTargets = MovementRules.GetLegalTargets(state, piece);
        for (int i = 0; i < legalTargets.Count; i++)
        {
            CellPosition target = legalTargets[i];
            Vector2Int presentationTarget = new Vector2Int(target.Row, target.Column);
            // Targets are split by Core occupancy: empty cells are moves, occupied cells are
            // captures.
            if (state.GetPieceAt(target) == null)
                moveTargets.Add(presentationTarget);
            else
                captureTargets.Add(presentationTarget);
        }
        return true;
    }


    // 把整个棋盘置空（用于网络同步前的"先清场"逻辑）
    private void ClearBoardForNetworkSync()
    {
        // Destroys every piece object, zeroes both grids, resets counters to the level start and
        // hides the marker.
        if (board == null || pieces == null)
        {
            return;
        }

        for (int r = 0; r < SIZE; r++)
        {
            for (int c = 0; c < SIZE; c++)
            {
                GameObject go = pieces[r, c];
                if (go != null)
                {
                    GameObject.Destroy(go);
                }

                pieces[r, c] = null;
                board[r, c] = 0;
            }
        }

        // 全部清光后，把计数器重置为初始值，后面由快照再修正到真实值
        blackChessNum = LevelConfig.CurrentPieceCount;
        whiteChessNum = LevelConfig.CurrentPieceCount;

        if (lastOperateMarker != null)
        {
            lastOperateMarker.SetActive(false);
        }
    }

    /// <summary>
    /// 从主机端发来的快照应用到本地：
    /// 1. 替换当前棋盘
    /// 2. 根据 pieceSnapshots 生成所有落子
    /// 3. 覆盖双方的库存 / 亡语 / 回合状态
    /// </summary>
    public bool ApplyNetworkSnapshot(
        List<int[]> pieceSnapshots,
        List<int> blackStockIds,
        List<int> whiteStockIds,
        List<int> blackDeadIds,
        List<int> whiteDeadIds,
        List<int[]> specialRemainSnapshot,
        int syncedPieceColor,
        int syncedTurnCount,
        int syncedTimeLimit,
        bool syncedCanAct,
        bool syncedIsGameOver,
        int syncedBlackChessNum,
        int syncedWhiteChessNum)
    {
        string validationError;
        // Runs in phases: validate the rows, build all new pieces inactive, swap the grids and
        // fields with rollback on failure, then destroy the old objects and show the new ones.
        // Each snapshot row is [row, column, definition id, spirit flag, colour value].
        if (!TryValidateNetworkProjection(
                pieceSnapshots,
                blackStockIds,
                whiteStockIds,
                blackDeadIds,
                whiteDeadIds,
                specialRemainSnapshot,
                syncedPieceColor,
                syncedTurnCount,
                syncedTimeLimit,
                syncedCanAct,
                syncedIsGameOver,
                syncedBlackChessNum,
                syncedWhiteChessNum,
                out validationError))
        {
            Debug.LogError("[CoreNetwork] 拒绝非法 Unity 快照投影：" + validationError);
            return false;
        }

        // Build the complete replacement under temporary handles.  Existing
        // views remain current until every required asset is valid.
        List<GameObject> preparedPieces = new List<GameObject>(pieceSnapshots.Count);
        // Any failed piece build destroys the objects built so far and keeps the current board.
        for (int index = 0; index < pieceSnapshots.Count; index++)
        {
            PieceData data = DataMgr.Instance.GetPieceDataById(pieceSnapshots[index][2]);
            GameObject preparedObject = GeneratePieceGameObject(data);
            if (preparedObject == null)
            {
                DestroyPreparedSnapshotPieces(preparedPieces);
                Debug.LogError("[CoreNetwork] 快照棋子资源准备失败，保留原棋盘。");
                return false;
            }
            // New objects stay inactive so nothing appears until the commit succeeds.
            preparedObject.SetActive(false);
            preparedPieces.Add(preparedObject);
        }

        // Fresh arrays sized by the current SIZE; the live grids are not touched in this phase.
        int[,] replacementBoard = new int[SIZE, SIZE];
        GameObject[,] replacementPieces = new GameObject[SIZE, SIZE];
        try
        {
            for (int index = 0; index < pieceSnapshots.Count; index++)
            {
                int[] pieceData = pieceSnapshots[index];
                int r = pieceData[0];
                int c = pieceData[1];
                PieceColor pieceColor;
                if (!FactionMapping.TryParsePieceColor(pieceData[4], out pieceColor))
                {
                    throw new InvalidOperationException(
                        "已校验快照包含无效棋子阵营。");
                }
                GameObject newPieceObj = preparedPieces[index];
                BasePiece basePiece = newPieceObj.GetComponent<BasePiece>();
                if (basePiece == null)
                {
                    throw new InvalidOperationException(
                        "预创建棋子缺少 BasePiece。");
                }
                newPieceObj.transform.position = GetWorldPos(r, c);
                basePiece.SetPosition(r, c);
                // 覆盖阵营无需修改共享 PieceData，避免快照投影污染配置资源。
                basePiece.pieceColor = pieceColor;

                // Spirit flag 1 turns the piece into a spirit with the matching static sprite; a
                // missing renderer or sprite aborts the whole snapshot.
                if (pieceData[3] == 1)
                {
                    basePiece.isSpirit = true;
                    ChessPieceAnimator.DisableForStaticSprite(newPieceObj);
                    SpriteRenderer renderer = newPieceObj.GetComponent<SpriteRenderer>();
                    Sprite spiritSprite = ChessResMgr.Instance.GetChessSprite(
                        pieceColor == PieceColor.Black
                            ? "blueSpirit"
                            : "redSpirit");
                    if (renderer == null || spiritSprite == null)
                    {
                        throw new InvalidOperationException(
                            "灵魂棋表现资源缺失。");
                    }
                    renderer.sprite = spiritSprite;
                }

                replacementBoard[r, c] = FactionMapping.ToBoardValue(pieceColor);
                replacementPieces[r, c] = newPieceObj;
            }
        }
        catch (Exception ex)
        {
            DestroyPreparedSnapshotPieces(preparedPieces);
            Debug.LogError("[CoreNetwork] 快照预投影失败，保留原棋盘：" + ex);
            return false;
        }

        // Retain the previous state so that a failed commit can be rolled back.
        int[,] previousBoard = board;
        GameObject[,] previousPieces = pieces;
        List<int> previousBlackStockIds = GetStockPieceIds(PieceColor.Black);
        List<int> previousWhiteStockIds = GetStockPieceIds(PieceColor.White);
        List<int> previousBlackDeadIds = GetDeadPieceIds(PieceColor.Black);
        List<int> previousWhiteDeadIds = GetDeadPieceIds(PieceColor.White);
        List<int[]> previousSpecialRemain = DataMgr.Instance.ExportSpecialRemainSnapshot();
        PieceColor previousPieceColor = pieceColor;
        int previousTurnCount = turnCount;
        int previousTimeLimit = timeLimit;
        bool previousCanAct = canAct;
        bool previousIsGameOver = isGameOver;
        int previousBlackChessNum = blackChessNum;
        int previousWhiteChessNum = whiteChessNum;

        try
        {
            // The grids are swapped by reference; the old arrays still hold the previous objects
            // until they are destroyed below.
            board = replacementBoard;
            pieces = replacementPieces;

            // 先把双方的库存/墓地 ID 列表同步完
            SetStockPieceIds(PieceColor.Black, blackStockIds);
            SetStockPieceIds(PieceColor.White, whiteStockIds);
            SetDeadPieceIds(PieceColor.Black, blackDeadIds);
            SetDeadPieceIds(PieceColor.White, whiteDeadIds);
            DataMgr.Instance.ApplySpecialRemainSnapshot(specialRemainSnapshot);

            // 再同步棋局逻辑
            PieceColor parsedPieceColor;
            // The colour value was already checked by TryValidateNetworkProjection.
            FactionMapping.TryParsePieceColor(syncedPieceColor, out parsedPieceColor);
            pieceColor = parsedPieceColor;
            turnCount = syncedTurnCount;
            timeLimit = syncedTimeLimit;
            canAct = syncedCanAct;
            isGameOver = syncedIsGameOver;
            blackChessNum = syncedBlackChessNum;
            whiteChessNum = syncedWhiteChessNum;
        }
        catch (Exception exception)
        {
            board = previousBoard;
            pieces = previousPieces;
            SetStockPieceIds(PieceColor.Black, previousBlackStockIds);
            SetStockPieceIds(PieceColor.White, previousWhiteStockIds);
            SetDeadPieceIds(PieceColor.Black, previousBlackDeadIds);
            SetDeadPieceIds(PieceColor.White, previousWhiteDeadIds);
            DataMgr.Instance.ApplySpecialRemainSnapshot(previousSpecialRemain);
            pieceColor = previousPieceColor;
            turnCount = previousTurnCount;
            timeLimit = previousTimeLimit;
            canAct = previousCanAct;
            isGameOver = previousIsGameOver;
            blackChessNum = previousBlackChessNum;
            whiteChessNum = previousWhiteChessNum;
            DestroyPreparedSnapshotPieces(preparedPieces);
            Debug.LogError("[CoreNetwork] 快照提交失败并已回滚：" + exception);
            return false;
        }

        // Old objects are destroyed only after the commit, and new ones are activated in the same
        // step.
        DestroySnapshotBoardObjects(previousPieces);
        for (int i = 0; i < preparedPieces.Count; i++)
            preparedPieces[i].SetActive(true);

        // The last-move marker is hidden because a snapshot carries no last-move cell.
        if (lastOperateMarker != null)
        {
            lastOperateMarker.SetActive(false);
        }

        GamePanel panel = null;
        // UI errors are caught separately so a committed snapshot is never rolled back for display
        // reasons.
        try
        {
            panel = UIMgr.Instance.GetPanel<GamePanel>();
            if (panel != null)
            {
                panel.RefreshRound(NumToChinese(turnCount));
                panel.RefreshTime(timeLimit);
                panel.RefreshGraveyard();
            }

            UpdateGamePanelScore();
        }
        catch (Exception exception)
        {
            // The snapshot has committed.  A UI failure must not
            // tear down visuals that were already updated.
            Debug.LogWarning("[CoreNetwork] 快照已提交，但 UI 刷新失败：" + exception.Message);
        }

        NotifyTurnChanged();

        return true;
    }

    /// <summary>
    /// Rejects a malformed network row before it can become Unity material.
    /// This deliberately validates the projection, not the host's aggregate rule.
    /// </summary>
    private bool TryValidateNetworkProjection(
        List<int[]> pieceSnapshots,
        List<int> blackStockIds,
        List<int> whiteStockIds,
        List<int> blackDeadIds,
        List<int> whiteDeadIds,
        List<int[]> specialRemainSnapshot,
        int syncedPieceColor,
        int syncedTurnCount,
        int syncedTimeLimit,
        bool syncedCanAct,
        bool syncedIsGameOver,
        int syncedBlackChessNum,
        int syncedWhiteChessNum,
        out string error)
    {
        // Checks the scalar fields first, then each board row, then the four resource lists, then
        // special supply. The first problem sets error and returns false.
        error = null;
        PieceColor parsedPieceColor;
        if (!FactionMapping.TryParsePieceColor(
            syncedPieceColor,
            out parsedPieceColor))
        {
            return Fail("当前行动阵营值无效。", out error);
        }

        if (syncedTurnCount < 1)
            return Fail("回合数必须大于零。", out error);
        if (syncedTimeLimit < 0)
            return Fail("剩余时间不能为负数。", out error);
        // Basic counts must lie between 0 and the level's starting count; for example, with 30
        // starting pieces, 31 is refused.
        if (syncedBlackChessNum < 0 || syncedBlackChessNum > LevelConfig.CurrentPieceCount ||
            syncedWhiteChessNum < 0 || syncedWhiteChessNum > LevelConfig.CurrentPieceCount)
        {
            return Fail("基础棋库存数量越界。", out error);
        }
        // A finished snapshot that still allows input is refused as inconsistent.
        if (syncedIsGameOver && syncedCanAct)
            return Fail("终局快照不能仍允许行动。", out error);
        // More rows than cells cannot fit; 19 × 19 allows at most 361 rows.
        if (pieceSnapshots == null || pieceSnapshots.Count > SIZE * SIZE)
            return Fail("棋盘条目缺失或超过棋盘容量。", out error);

        HashSet<Vector2Int> seen = new HashSet<Vector2Int>();
        for (int i = 0; i < pieceSnapshots.Count; i++)
        {
            int[] data = pieceSnapshots[i];
            if (data == null || data.Length != 5)
                return Fail("棋盘条目格式错误。", out error);
            if (!InBounds(data[0], data[1]))
                return Fail("棋盘坐标越界。", out error);

            Vector2Int cell = new Vector2Int(data[0], data[1]);
            // The set catches two rows for one cell before any object is built.
            if (!seen.Add(cell))
                return Fail("同一坐标存在多个棋子。", out error);
            if (data[3] != 0 && data[3] != 1)
                return Fail("灵魂标记必须为 0 或 1。", out error);

            PieceColor pieceColor;
            if (!FactionMapping.TryParsePieceColor(data[4], out pieceColor))
                return Fail("棋子阵营值无效。", out error);

            PieceData piece = DataMgr.Instance.GetPieceDataById(data[2]);
            PieceColor definitionColor;
            // The row's colour must equal the colour of its piece definition, so a black id sent
            // as white is refused.
            if (piece == null || !FactionMapping.TryFromPieceDataColor(
                    piece.color,
                    out definitionColor) || definitionColor != pieceColor)
            {
                return Fail("棋子 ID 不存在或与阵营不匹配。", out error);
            }
        }

        if (!ValidateSnapshotDefinitionList(
                blackStockIds,
                PieceColor.Black,
                "蓝方库存",
                out error) ||
            !ValidateSnapshotDefinitionList(
                whiteStockIds,
                PieceColor.White,
                "红方库存",
                out error) ||
            !ValidateSnapshotDefinitionList(
                blackDeadIds,
                PieceColor.Black,
                "蓝方墓地",
                out error) ||
            !ValidateSnapshotDefinitionList(
                whiteDeadIds,
                PieceColor.White,
                "红方墓地",
                out error))
        {
            return false;
        }

        if (specialRemainSnapshot == null)
            return Fail("特殊棋供应数据缺失。", out error);

        // Each entry must be a unique [id, remaining] pair for a special piece, with remaining
        // between 0 and its maxCount.
        HashSet<int> remainIds = new HashSet<int>();
        for (int i = 0; i < specialRemainSnapshot.Count; i++)
        {
            int[] entry = specialRemainSnapshot[i];
            if (entry == null || entry.Length != 2 || !remainIds.Add(entry[0]))
                return Fail("特殊棋供应条目格式错误或 ID 重复。", out error);

            PieceData piece = DataMgr.Instance.GetPieceDataById(entry[0]);
            if (piece == null || piece.id == 1 || piece.id == 2 ||
                entry[1] < 0 || entry[1] > piece.maxCount)
            {
                return Fail("特殊棋供应 ID 或数量无效。", out error);
            }
        }
        // Every special piece in the data must appear, so an incomplete supply list is refused
        // even when all its entries are valid.
        foreach (PieceData piece in DataMgr.Instance.pieceDataList)
        {
            if (piece != null && piece.id != 1 && piece.id != 2 &&
                !remainIds.Contains(piece.id))
                return Fail("特殊棋供应缺少棋子 ID " + piece.id + "。", out error);
        }

        return true;
    }

    private bool ValidateSnapshotDefinitionList(
        List<int> ids,
        PieceColor expectedColor,
        string label,
        out string error)
    {
        error = null;
        if (ids == null)
            return Fail(label + "数据缺失。", out error);

        // The cap is the sum of maxCount over special pieces of this colour. For example,
        // maxCounts of 2, 1 and 0 allow at most 3 ids. Duplicates are allowed within that cap.
        int maximum = 0;
        foreach (PieceData piece in DataMgr.Instance.pieceDataList)
        {
            PieceColor pieceColor;
            if (piece != null && piece.id != 1 && piece.id != 2 &&
                FactionMapping.TryFromPieceDataColor(piece.color, out pieceColor) &&
                pieceColor == expectedColor)
            {
                maximum += Mathf.Max(0, piece.maxCount);
            }
        }
        if (ids.Count > maximum)
            return Fail(label + "数量超过配置上限。", out error);

        // Each id must exist, be special and belong to the expected colour.
        for (int i = 0; i < ids.Count; i++)
        {
            PieceData piece = DataMgr.Instance.GetPieceDataById(ids[i]);
            PieceColor pieceColor;
            if (piece == null || piece.id == 1 || piece.id == 2 ||
                !FactionMapping.TryFromPieceDataColor(piece.color, out pieceColor) ||
                pieceColor != expectedColor)
            {
                return Fail(label + "包含非法棋子 ID。", out error);
            }
        }

        return true;
    }

    private static bool Fail(string message, out string error)
    {
        // Lets validators set the message and return false in a single expression.
        error = message;
        return false;
    }

    private static void DestroyPreparedSnapshotPieces(List<GameObject> preparedPieces)
    {
        if (preparedPieces == null)
            return;
        for (int i = 0; i < preparedPieces.Count; i++)
        {
            // Null entries are skipped; Unity destroys the objects later in the frame, not
            // immediately.
            if (preparedPieces[i] != null)
                UnityEngine.Object.Destroy(preparedPieces[i]);
        }
    }

    private static void DestroySnapshotBoardObjects(GameObject[,] snapshotPieces)
    {
        if (snapshotPieces == null)
            return;

        // Uses the array's own dimensions, because the previous grid may have been sized for an
        // earlier SIZE.
        int rows = snapshotPieces.GetLength(0);
        int columns = snapshotPieces.GetLength(1);
        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                if (snapshotPieces[row, column] != null)
                    UnityEngine.Object.Destroy(snapshotPieces[row, column]);
            }
        }
    }

    // 把整数回合转成汉字（1,2,3,...）
    public string NumToChinese(int num)
    {
        string[] chineseNums = { "零", "一", "二", "三", "四", "五", "六", "七", "八", "九" };

        // Values outside 0 to 999 fall back to Arabic digits, so 1000 returns "1000".
        if (num < 0 || num > 999) return num.ToString();

        // 0-9 个位数直接映射：一、二、三...
        if (num < 10) return chineseNums[num];

        // Digits are split by place. For example, 105 gives one hundred plus the zero marker plus
        // five, 110 gives 一百一十, and 11 gives 十一 with no leading one.
        int hundreds = num / 100;
        int tens = (num / 10) % 10;
        int ones = num % 10;

        string result = "";

        // 处理百位
        if (hundreds > 0)
        {
            result += chineseNums[hundreds] + "百";
            // 如果十位是0（如101），需要插一个"零"
            if (tens == 0 && ones != 0) result += "零";
        }

        // 处理十位
        if (tens > 0)
        {
            // 标准写法：11读"十一"而不是"一十一"
            if (hundreds == 0 && tens == 1) result += "";
            else result += chineseNums[tens];
            result += "十";
        }

        // 处理个位
        if (ones > 0)
        {
            result += chineseNums[ones];
        }

        return result;
    }

    public Vector2Int GetKingPosition(PieceColor pieceColor)
    {
        // Undefined colours and a board before Init return (-1,-1).
        if (!FactionMapping.IsDefined(pieceColor) || pieces == null)
        {
            return new Vector2Int(-1, -1);
        }

        int targetKingId = FactionMapping.GetKingDefinitionId(pieceColor);

        // Scans row by row and returns the first matching king; none found also gives (-1,-1).
        for (int r = 0; r < SIZE; r++)
        {
            for (int c = 0; c < SIZE; c++)
            {
                GameObject go = pieces[r, c];
                if (go == null)
                {
                    continue;
                }

                BasePiece bp = go.GetComponent<BasePiece>();
                if (bp == null || bp.pieceData == null)
                {
                    continue;
                }

                if (bp.pieceColor == pieceColor && bp.pieceData.id == targetKingId)
                {
                    return new Vector2Int(r, c);
                }
            }
        }
        return new Vector2Int(-1, -1);
    }

    /// <summary>
    /// Applies one Core-serialized event vocabulary to every peer. Network role
    /// controls eligibility only, never a different rule/event implementation.
    /// </summary>
    public void ApplyAuthoritativeTransition(RuleTransition transition)
    {
        // Only complete accepted transitions are allowed; anything else throws ArgumentException.
        if (transition == null || transition.Result == null || !transition.Result.Accepted ||
            transition.State == null || transition.Action == null)
            throw new ArgumentException("An accepted authoritative transition is required.", "transition");

        // Destruction events are played in event order before the state projection.
        for (int i = 0; i < transition.Events.Count; i++)
        {
            RuleEvent evt = transition.Events[i];
            if (evt.Kind == RuleEventKind.PieceDied)
                PlayNetworkPieceDeath(evt.To.Row, evt.To.Column, evt.PieceDefinitionId,
                    LegacyGameStateProjection.ToLegacyColor(evt.PieceTeam));
        }

        LegacyGameStateProjection.ApplyToLegacy(transition.State, this);

        // pieceColor is set to the action's actor while events are presented, so combo hints and
        // masks use the acting side, then restored.
        PieceColor legacyActor = pieceColor;
        pieceColor = LegacyGameStateProjection.ToLegacyColor(transition.Action.Actor);
        CellPosition presentationCell = GetAuthoritativePresentationCell(transition);
        PresentCoreRuleEvents(transition, presentationCell.Row, presentationCell.Column);
        pieceColor = legacyActor;

        // Resources are synced and then validated with turn-flow comparison; a mismatch throws
        // before the end panels are shown.
        SyncLegacyResourcesFromCore(transition.State);
        ValidateCoreProjection("authoritative commit applied", true);

        // Draws and wins open the over panel here; this does not set isGameOver.
        if (transition.State.Result.Outcome == MatchOutcome.Draw)
        {
            ShowGameOverDraw();
        }
        else if (transition.State.Result.Outcome == MatchOutcome.Win)
        {
            ShowGameOverPanel(LegacyGameStateProjection.ToLegacyColor(transition.State.Result.Winner));
        }

        // Both seats reconcile their input state with the committed state.
        if (blackPlayer != null)
            blackPlayer.ReconcileAuthoritativeInteractionState(transition.State);
        // The inequality check keeps a single object that fills both seats from being reconciled
        // twice.
        if (whitePlayer != null && whitePlayer != blackPlayer)
            whitePlayer.ReconcileAuthoritativeInteractionState(transition.State);
    }

    private static CellPosition GetAuthoritativePresentationCell(RuleTransition transition)
    {
        // The cell used for hints: a placement or revive target or a move destination. Other
        // actions use the first event with a non-negative cell, and (0,0) when there is none.
        PlacePieceAction place = transition.Action as PlacePieceAction;
        if (place != null)
            return place.Target;
        MovePieceAction move = transition.Action as MovePieceAction;
        if (move != null)
            return move.To;
        FourChainReviveAction revive = transition.Action as FourChainReviveAction;
        if (revive != null)
            return revive.Target;

        for (int i = 0; i < transition.Events.Count; i++)
        {
            RuleEvent evt = transition.Events[i];
            if (evt.To.Row >= 0 && evt.To.Column >= 0)
                return evt.To;
        }
        return new CellPosition(0, 0);
    }

    private List<ComboResult> PresentCoreRuleEvents(
        RuleTransition transition,
        int actionRow,
        int actionColumn)
    {
        // One pass over the events. The reward sound plays once per transition at a volume set by
        // the first combo met (0.9 for five or more, 0.8 for four, 0.7 for three), while ascended
        // pieces turn into spirits.
        List<ComboResult> results = new List<ComboResult>();
        bool rewardSoundPlayed = false;
        bool scoreProjectionEventSeen = false;
        bool iceSoundPlayed = false;
        bool scoreProjectionPending = false;

        for (int i = 0; i < transition.Events.Count; i++)
        {
            RuleEvent evt = transition.Events[i];
            if (evt.Kind == RuleEventKind.ComboTriggered)
            {
                // Combos of five or more also play the freeze sound once and an ascend effect for
                // every cell of the combo.
                if (evt.ComboLength >= 5)
                {
                    if (!rewardSoundPlayed)
                    {
                        Music.Play(GameSfxId.RewardCombo, 0.9f);
                        rewardSoundPlayed = true;
                    }
                    if (!iceSoundPlayed)
                    {
                        Music.Play(GameSfxId.ScoreFreeze, 1.0f);
                        iceSoundPlayed = true;
                    }
                    ShowComboToast(ComboHintType.FiveAscend);
                    for (int ascendIndex = 0; ascendIndex < evt.Cells.Count; ascendIndex++)
                    {
                        CellPosition cell = evt.Cells[ascendIndex];
                        ComboHintController.Instance.PlayFiveChainAscend(
                            new UnityEngine.Vector2Int(cell.Row, cell.Column));
                    }
                }
                else if (evt.ComboLength == 4)
                {
                    if (!rewardSoundPlayed)
                    {
                        Music.Play(GameSfxId.RewardCombo, 0.8f);
                        rewardSoundPlayed = true;
                    }
                    ShowComboToast(ComboHintType.FourChoice);
                }
                else if (evt.ComboLength == 3)
                {
                    if (!rewardSoundPlayed)
                    {
                        Music.Play(GameSfxId.RewardCombo, 0.7f);
                        rewardSoundPlayed = true;
                    }
                    ShowComboToast(ComboHintType.ThreeSummon);
                }
                else if (evt.ComboLength == 2)
                {
                    ShowComboToast(ComboHintType.TwoEliminate);
                    // The elimination animation aims from the first two cells of the longest Unity
                    // line through the action cell; ties take the first direction in LineDirs.
                    List<List<Vector2Int>> longestLines = GetLongestConnectedLinesAt(actionRow, actionColumn);
                    if (longestLines.Count > 0 && longestLines[0].Count >= 2)
                    {
                        for (int eraseIndex = 0; eraseIndex < evt.Cells.Count; eraseIndex++)
                        {
                            CellPosition cell = evt.Cells[eraseIndex];
                            Vector2Int target = new Vector2Int(cell.Row, cell.Column);
                            ComboHintController.Instance.PlayTwoChainElimination(
                                longestLines[0][0],
                                longestLines[0][1],
                                target);
                        }
                    }
                }
            }
            else if (evt.Kind == RuleEventKind.PieceDied)
            {
                // Destruction is projected by the death handlers, not here.
            }
            else if (evt.Kind == RuleEventKind.PieceAscended)
            {
                SetPieceToSpirit(new Vector2Int(evt.To.Row, evt.To.Column));
                scoreProjectionPending = true;
            }
            else if (evt.Kind == RuleEventKind.FourChainChoiceRequired)
            {
                results.Add(ComboResult.FourChainTrigger);
            }
        }

        // The score bar and score sound update once after all events, however many pieces
        // ascended.
        if (scoreProjectionPending)
        {
            UpdateGamePanelScore();
            if (!scoreProjectionEventSeen)
            {
                Music.Play(GameSfxId.Score, 1.0f);
                scoreProjectionEventSeen = true;
            }
        }

        return results;
    }

    /// <summary>
    /// Executes the complete side effects of a committed placement/四连 transition.
    /// Returns special public pending signals for the local four-chain switch gate.
    /// </summary>
    public List<ComboResult> CheckAndProcessCombos(
        int r,
        int c,
        BasePiece basepiece,
        bool isActiveMove = false)
    {
        // Only an accepted pending transition is handled. It is cleared first, presented, synced,
        // validated and finally published, so a validation throw leaves it unpublished.
        if (lastCoreTransition != null && lastCoreTransition.Result != null &&
            lastCoreTransition.Result.Accepted)
        {
            RuleTransition presentedTransition = lastCoreTransition;
            lastCoreTransition = null;
            List<ComboResult> coreResults = PresentCoreRuleEvents(
                presentedTransition,
                r,
                c);
            SyncLegacyResourcesFromCore(presentedTransition.State);
            ValidateCoreProjection("core transition committed", false);
            CoreGameSession.Instance.Publish(presentedTransition);
            return coreResults;
        }

        // Without a pending accepted transition nothing is presented and an empty list is
        // returned.
        Debug.LogError("[CoreRules] 缺少已接受的 Core Transition，拒绝执行重复的旧连击规则。");
        return new List<ComboResult>();
    }
}
