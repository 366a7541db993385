/*
 * Handles one side's board interaction: taking a piece from the basket, holding and placing it,
 * selecting and moving a board piece, and resolving the four-chain choice after a combo. Update
 * filters by game over, network ownership, whose turn it is and frozen input, then passes control
 * to the top of a stack of IPlayerState objects, and those states call the public action methods
 * here. Each action asks GameMgr to validate and apply the change, adjusts the state stack, clears
 * canAct once the turn's work is done, and requests a network sync. CheckTurnEnd then sees a lone
 * idle state with canAct false, re-enables canAct and either finishes the game or switches the
 * turn. Board markers come from a PlayerMarkerPool built in Start and are tracked in three lists
 * plus one placement ghost.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using ChessMelee.Core;
using ChessMelee.Performance;
using ChessMelee.RuntimeRules;

public class Player : MonoBehaviour
{
    /// <summary>
    /// The player's own side. ActingColor may report a different side in hotseat mode.
    /// </summary>
    public PieceColor color;
    [HideInInspector] public PhotonView pv;

    [HideInInspector] public float timer;
    /// <summary>
    /// Set by Init. OnEnable, OnDisable and OnDestroy touch GameMgr's player registry only after
    /// this is set. Init also uses it to unregister the old colour before registering the new one.
    /// </summary>
    bool hasInitialized;

    public PieceColor ActingColor
    {
        get
        {
            // In LocalHotseat this returns whichever colour GameMgr currently has to move, so
            // Update's turn test always passes for this player and it acts for both sides.
            return GameMgr.Instance.CurrentMode == GameMgr.GameMode.LocalHotseat ? GameMgr.Instance.pieceColor : color;
        }
    }

    GameObject basketObject;
    public PieceBasket Basket
    {
        get
        {
            // Looks up the component on every call. It is null until InitiatBasket has created the
            // basket object.
            return basketObject != null ? basketObject.GetComponent<PieceBasket>() : null;
        }
    }

    /// <summary>
    /// Move-target markers shown while a board piece is selected. They are created on layer 8,
    /// which TryMovePieceOnClick raycasts against.
    /// </summary>
    List<GameObject> canChooseMarkers = new List<GameObject>();
    /// <summary>
    /// Capture-target markers, created on layer 7 and raycast the same way as move markers.
    /// </summary>
    List<GameObject>
        canEatMarkers = new List<GameObject>();
    /// <summary>
    /// Enemy highlights shown during the four-chain choice. They sit on layer 7 at enemy cells, so
    /// clicking one resolves to that enemy's cell.
    /// </summary>
    List<GameObject> enemyPieceHighlightMarkers = new List<GameObject>();
    /// <summary>
    /// The piece being acted on. While holding, it is a newly generated object that must be
    /// destroyed on cancel. While moving, it is an existing board piece that must only be
    /// dereferenced.
    /// </summary>
    [HideInInspector] public GameObject chessObj;
    /// <summary>
    /// Placement ghost that follows the cursor while holding. It belongs to no marker list, so
    /// ActiveMarkerCount, VisitActiveMarkers and OnDestroy handle it separately.
    /// </summary>
    [HideInInspector] public GameObject canChooseObj;

    public void Init(PieceColor pieceColor)
    {
        // Re-initialising with a different colour first removes the registration made under the
        // old colour. The same colour is simply registered again.
        if (hasInitialized && color != pieceColor)
        {
            GameMgr.Instance.UnregisterPlayer(this);
        }

        color = pieceColor;
        hasInitialized = true;
        // Reuses an existing basket object and only re-initialises it with the new colour.
        InitiatBasket();
        GameMgr.Instance.RegisterPlayer(this);
    }

    /// <summary>
    /// The top entry is the active state. Lower entries are suspended states that PopState
    /// re-enters.
    /// </summary>
    Stack<IPlayerState> stateStack = new Stack<IPlayerState>();
    /// <summary>
    /// Each state is a single reused instance. Pushing the same one twice, as repeated four-chain
    /// triggers do, puts two entries on the stack, and each needs its own pop.
    /// </summary>
    public readonly StateIdle stateIdle = new StateIdle();
    public readonly StateHolding stateHolding = new StateHolding();
    public readonly StateMoving stateMoving = new StateMoving();
    public readonly StateFourChainChoice stateFourChain = new StateFourChainChoice();

    GameObject basicPiecePrefab;
    GameObject canChoosePrefab;
    GameObject canEatPrefab;
    public event Action<Player, IPlayerState> StateChanged;
    public event Action<Player, GameObject, PlayerMarkerKind> MarkerActivated;
    public event Action<Player, GameObject, PlayerMarkerKind> MarkerReleased;
    PlayerMarkerPool markerPool;

    /// <summary>
    /// True only after Start has loaded both marker prefabs and built the pool.
    /// </summary>
    public bool IsMarkerPerformanceReady
    {
        get { return canChoosePrefab != null && canEatPrefab != null && markerPool != null; }
    }

    public int MarkerPoolCreatedCount
    {
        get { return markerPool == null ? 0 : markerPool.CreatedCount; }
    }

    public int ActiveMarkerCount
    {
        // Counts list entries, including any destroyed entries still present, plus one for the
        // ghost if it exists.
        get { return canChooseMarkers.Count + canEatMarkers.Count + enemyPieceHighlightMarkers.Count + (canChooseObj != null ? 1 : 0); }
    }

    void Start()
    {
        pv = GetComponent<PhotonView>();

        basicPiecePrefab = Resources.Load<GameObject>("ChessRes/basicPiece");
        canChoosePrefab = Resources.Load<GameObject>("ChessRes/canChooseImg");
        canEatPrefab = Resources.Load<GameObject>("ChessRes/canEatImg");
        markerPool = new PlayerMarkerPool(this, canChoosePrefab, canEatPrefab);
        // Prewarm sizes scale with the board. For a size of 9 this is 36 move markers, 18 capture
        // markers and (81+1)/2 = 41 highlights, which is half the board rounded up.
        markerPool.Prewarm(PlayerMarkerKind.Move, GameMgr.SIZE * 4);
        markerPool.Prewarm(PlayerMarkerKind.Capture, GameMgr.SIZE * 2);
        markerPool.Prewarm(PlayerMarkerKind.EnemyHighlight, (GameMgr.SIZE * GameMgr.SIZE + 1) / 2);

        // Only pushes Idle when the stack is empty, so a state pushed before Start, for example by
        // reconciliation, is kept.
        if (stateStack.Count == 0)
            PushState(stateIdle);
    }

    void OnEnable()
    {
        // Re-registers after a disable/enable cycle, but never before Init has supplied a colour.
        if (hasInitialized)
            GameMgr.Instance.RegisterPlayer(this);
    }

    void OnDisable()
    {
        if (hasInitialized)
            GameMgr.Instance.UnregisterPlayer(this);
    }

    void OnDestroy()
    {
        // Returns every marker and the ghost to the pool before the object goes away.
        ClearAllMarkers();
        ReleasePlaceHolderMarker();
        if (hasInitialized)
            GameMgr.Instance.UnregisterPlayer(this);
    }

    void Update()
    {
        if (GameMgr.Instance.isGameOver)
            return;

        // In network play, only the instance whose PhotonView was created locally reads input.
        // Remote replicas stay passive.
        if (GameMgr.Instance.CurrentMode == GameMgr.GameMode.Network
            && !PhotonSessionPolicy.IsViewCreatedByLocalPlayer(pv))
            return;

        // The condition is (Tutorial and TutorialMgr exists). Tutorials take turns from
        // TutorialMgr's colour. Every other mode compares ActingColor with GameMgr's side to move.
        bool isActingPlayer = GameMgr.Instance.CurrentMode == GameMgr.GameMode.Tutorial
            && TutorialMgr.Instance != null
                ? color == TutorialMgr.Instance.CurrentTurnColor
                : ActingColor == GameMgr.Instance.pieceColor;

        if (!isActingPlayer)
            return;
        if (GameMgr.Instance.CurrentMode == GameMgr.GameMode.Network
            && NetworkMatchCoordinator.Instance != null
            && NetworkMatchCoordinator.Instance.IsLocalInputFrozen)
            return;

        IPlayerState currentState = GetCurrentState();
        // The state's per-frame update runs first, then a click is routed to HandleInput. The
        // state is read again because Update may have pushed or popped.
        currentState?.Update(this);

        // --- 全局输入检查 ---
        if (GameMgr.Instance.timeLimit > 0 && Input.GetMouseButtonDown(0))
        {
            GetCurrentState()?.HandleInput(this);
        }

        // Runs every frame for the acting player. It does nothing until an action has cleared
        // canAct and the stack is back to a single Idle.
        CheckTurnEnd();
    }

    /// <summary>
    /// Logs and returns without a basket if the prefab is missing. Basket then stays null.
    /// </summary>
    void InitiatBasket()
    {
        GameObject basketPrefab = Resources.Load<GameObject>("ChessRes/ChessBasket");
        if (basketPrefab == null)
        {
            Debug.LogError("Player.Init: 未能加载 ChessRes/ChessBasket 预制体，请检查资源是否存在。");
            return;
        }

        // A basket is instantiated only once and reused on later Init calls.
        GameObject playerBasket = basketObject;
        if (playerBasket == null)
        {
            playerBasket = Instantiate(basketPrefab);
            basketObject = playerBasket;
        }

        PieceBasket basket = playerBasket.GetComponent<PieceBasket>();
        // Passes the basket's own Collider2D, which may be null if the prefab has none.
        if (basket != null)
            basket.Initialize(color, playerBasket.GetComponent<Collider2D>());
    }

    #region [ 状态机方法 ]

    public IPlayerState GetCurrentState()
    {
        return stateStack.Count > 0 ? stateStack.Peek() : null;
    }

    private void NotifyStateChanged()
    {
        StateChanged?.Invoke(this, GetCurrentState());
    }

    /// <summary>
    /// Null entries are skipped. The ghost is reported with the Move kind because it uses the move
    /// prefab.
    /// </summary>
    public void VisitActiveMarkers(Action<GameObject, PlayerMarkerKind> visitor)
    {
        if (visitor == null)
            return;

        VisitMarkerList(canChooseMarkers, PlayerMarkerKind.Move, visitor);
        VisitMarkerList(canEatMarkers, PlayerMarkerKind.Capture, visitor);
        VisitMarkerList(enemyPieceHighlightMarkers, PlayerMarkerKind.EnemyHighlight, visitor);
        if (canChooseObj != null)
            visitor(canChooseObj, PlayerMarkerKind.Move);
    }

    /// <summary>
    /// Includes inactive children, so markers sitting idle in the pool are returned as well as
    /// active ones.
    /// </summary>
    public PooledPlayerMarker[] GetPooledMarkersForValidation()
    {
        return markerPool == null
            ? Array.Empty<PooledPlayerMarker>()
            : markerPool.PoolRoot.GetComponentsInChildren<PooledPlayerMarker>(true);
    }

    private static void VisitMarkerList(
        List<GameObject> markers,
        PlayerMarkerKind kind,
        Action<GameObject, PlayerMarkerKind> visitor)
    {
        for (int i = 0; i < markers.Count; i++)
        {
            GameObject marker = markers[i];
            if (marker != null)
                visitor(marker, kind);
        }
    }

    /// <summary>
    /// Applies only in network mode to the locally owned instance. An instance with no PhotonView
    /// yet is not filtered out.
    /// </summary>
    public void ReconcileAuthoritativeInteractionState(GameState state)
    {
        if (state == null || GameMgr.Instance.CurrentMode != GameMgr.GameMode.Network)
            return;
        if (pv != null && !PhotonSessionPolicy.IsViewCreatedByLocalPlayer(pv))
            return;

        ReconcileInteractionState(state, color);
    }

    public void ReconcileLocalHotseatTurn(GameState state)
    {
        if (state == null || GameMgr.Instance.CurrentMode != GameMgr.GameMode.LocalHotseat)
            return;

        ReconcileInteractionState(state, ActingColor);
    }

    /// <summary>
    /// Discards all local interaction and rebuilds the stack from the authoritative state. The
    /// result is Idle alone, or Idle with the four-chain choice on top when the core is waiting on
    /// that choice from this side's team.
    /// </summary>
    private void ReconcileInteractionState(GameState state, PieceColor actingColor)
    {
        if (chessObj != null)
        {
            BasePiece holdingPiece = chessObj.GetComponent<BasePiece>();
            // A held piece with no positive core id was generated locally and never committed, so
            // it is destroyed. A committed board piece is only dereferenced.
            if (holdingPiece == null || holdingPiece.coreInstanceId <= 0)
                Destroy(chessObj);
            chessObj = null;
        }

        ClearAllMarkers();
        ReleasePlaceHolderMarker();

        // Every entry is exited with no intermediate Enter calls, unlike repeated PopState.
        while (stateStack.Count > 0)
            stateStack.Pop().Exit(this);
        PushState(stateIdle);

        // Requires an unfinished match, the four-chain phase, and this side's team to be the
        // current team. If any fails, Idle is left alone.
        if (!state.Result.IsFinished
            && state.Phase == MatchPhase.AwaitingFourChainChoice
            && LegacyGameStateProjection.ToCoreTeam(actingColor) == state.CurrentTeam)
        {
            PushState(stateFourChain);
        }
    }

    // 状态压入 - 只管切头部
    public void PushState(IPlayerState newState)
    {
        // The previous top is exited but stays on the stack. A later PopState calls its Enter
        // again, so Enter runs on every resume, not just the first activation.
        if (newState == null) return;
        if (stateStack.Count > 0) stateStack.Peek().Exit(this);

        stateStack.Push(newState);
        newState.Enter(this);
        NotifyStateChanged();

        Debug.Log($"[Player] State Push: {newState.GetType().Name}, Depth={stateStack.Count}");
    }

    // 状态弹出 - Resume
    public void PopState()
    {
        if (stateStack.Count == 0) return;

        // The popped state is exited before the one below is re-entered and listeners are
        // notified.
        IPlayerState popped = stateStack.Pop();
        popped.Exit(this);

        if (stateStack.Count > 0)
        {
            IPlayerState resumed = stateStack.Peek();
            resumed.Enter(this);
            NotifyStateChanged();
            Debug.Log($"[Player] State Pop: {popped.GetType().Name}, Resume={resumed.GetType().Name}, Depth={stateStack.Count}");
        }
        else
        {
            // A pop never leaves the stack empty. Idle is pushed back, which also raises
            // StateChanged.
            Debug.LogWarning("[Player] State stack empty, force push Idle");
            PushState(stateIdle);
        }
    }

    // 状态切换 - 原子操作
    public void SwitchState(IPlayerState newState)
    {
        if (newState == null) return;
        // Replaces the top rather than stacking, so depth stays the same. The replaced state is
        // exited and will not be resumed.
        if (stateStack.Count > 0) stateStack.Pop().Exit(this);

        stateStack.Push(newState);
        newState.Enter(this);
        NotifyStateChanged();

        Debug.Log($"[Player] State Switch To: {newState.GetType().Name}, Depth={stateStack.Count}");
    }

    #endregion

    #region [ 玩法动作逻辑 ]

    /// <summary>
    /// Tutorial permission is checked before anything else. A denied click does nothing.
    /// </summary>
    public void TryPickUpPieceFromBasket(Collider2D collider)
    {
        if (TutorialMgr.Instance != null && TutorialMgr.Instance.IsTutorialActive && !TutorialMgr.Instance.CheckPermission(TutorialEventType.ClickBasket))
        {
            return;
        }

        if (collider == null)
            return;

        PieceBasket basket = collider.GetComponent<PieceBasket>();
        // The basket must belong to the side currently to move (GameMgr.pieceColor), not
        // necessarily this player's own colour.
        if (basket == null || basket.pieceColor != GameMgr.Instance.pieceColor)
            return;

        // Peeks the next stock piece for ActingColor. A null result is handled by
        // CreateAndHoldPiece without a state change.
        PieceData stockPiece = GameMgr.Instance.PeekNextStockPiece(ActingColor);
        CreateAndHoldPiece(stockPiece);
    }

    /// <summary>
    /// Shared by stock pickup and four-chain revive. Holding is pushed on top of whatever is
    /// active, so cancelling returns to Idle or to the pending four-chain choice.
    /// </summary>
    void CreateAndHoldPiece(PieceData piece, bool useMagicSummonSound = false)
    {
        if (piece == null)
        {
            Debug.LogWarning("[Player] 自动取子时没有可用棋子，交由权威超时兜底。");
            return;
        }

        // The sound plays before generation, so it is heard even if GeneratePieceGameObject then
        // fails.
        Music.Play(useMagicSummonSound ? GameSfxId.SummonMagic : GameSfxId.SummonCard, 1f);
        chessObj = GameMgr.Instance.GeneratePieceGameObject(piece);
        if (chessObj == null)
        {
            Debug.LogError("[Player] 生成手持棋子失败，取消本次自动落子。");
            return;
        }

        chessObj.transform.localScale = Vector3.one * LevelConfig.CurrentPieceScale;

        // The ghost starts at the origin with no destination list. UpdatePlaceHolderVisual moves
        // it to the cursor.
        if (canChoosePrefab != null)
        {
            canChooseObj = CreateTransientMarker(canChoosePrefab, Vector3.zero, PlayerMarkerKind.Move, null, 8);
            canChooseObj.transform.localScale = Vector3.one * LevelConfig.CurrentPieceScale;
        }

        PushState(stateHolding);
    }

    /// <summary>
    /// Only valid while holding. The generated object is destroyed and the state below is resumed.
    /// </summary>
    public void CancelHoldingPiece()
    {
        if (!(GetCurrentState() is StateHolding) || chessObj == null)
            return;

        Destroy(chessObj);
        chessObj = null;
        PopState();
    }

    /// <summary>
    /// Leaves the holding state untouched on tutorial denial or an occupied cell, so the player can
    /// try another cell.
    /// </summary>
    public void PlacePiece()
    {
        if (!(GetCurrentState() is StateHolding) || chessObj == null)
            return;

        // 1. 获取鼠标在世界空间中的位置
        Vector3 mousePos = Camera.main.ScreenToWorldPoint(Input.mousePosition);

        // 2. 获取鼠标对应的板面格点坐标
        Vector3 pos = GameMgr.Instance.GetClampedWorldPos(mousePos);
        // Column comes from x and row from y. For example, with origin x = -3.5, grid size 1 and
        // clamped x = 0.5, col = round(4.0) = 4.
        int col = Mathf.RoundToInt((pos.x - GameMgr.Instance.BoardOriginPos.x) / GameMgr.Instance.GridSize);
        int row = Mathf.RoundToInt((pos.y - GameMgr.Instance.BoardOriginPos.y) / GameMgr.Instance.GridSize);

        if (TutorialMgr.Instance != null && TutorialMgr.Instance.IsTutorialActive && !TutorialMgr.Instance.CheckPermission(TutorialEventType.PlacePiece, new UnityEngine.Vector2Int(row, col)))
        {
            return;
        }

        // 3. 目标位置已有棋子时拒绝落子
        int targetVal = GameMgr.Instance.GetBoardAt(row, col);
        // Any positive board value counts as occupied.
        if (targetVal > 0)
        {
            return; // 拦截，不允许覆盖
        }

        // 4. 执行实际的落子逻辑
        ExecutePlacePiece(row, col);
    }


    /// <summary>
    /// Commits the held piece to GameMgr. On failure it discards the piece and leaves holding. On
    /// success it animates, broadcasts, resolves combos, unwinds the stack and decides whether the
    /// turn ends.
    /// </summary>
    void ExecutePlacePiece(int row, int col)
    {
        if (chessObj == null)
            return;

        Vector3 worldPos = GameMgr.Instance.GetWorldPos(row, col);
        // The piece is positioned before GameMgr.PlacePiece sees it.
        chessObj.transform.position = worldPos;

        // A rejected placement destroys the generated piece and returns to the previous state
        // without clearing canAct, so the turn continues.
        if (!GameMgr.Instance.PlacePiece(row, col, ActingColor, chessObj, true))
        {
            Destroy(chessObj);
            chessObj = null;

            if (GetCurrentState() is StateHolding)
                PopState();
            return;
        }

        BasePiece currentPiece = chessObj.GetComponent<BasePiece>();
        ChessPieceAnimator.PlayJump(chessObj);
        if (GameMgr.Instance.CurrentMode == GameMgr.GameMode.Network && NetworkMatchCoordinator.Instance != null && currentPiece != null && currentPiece.pieceData != null)
            NetworkMatchCoordinator.Instance.BroadcastPiecePlaceAnimation(row, col, currentPiece.pieceData.id, currentPiece.pieceColor);
        // The false argument marks this as a placement. TryMovePieceOnClick passes true for a
        // move.
        var resultList = GameMgr.Instance.CheckAndProcessCombos(
            row, col, currentPiece, false
        );

        // Cleared before popping holding, so the committed piece is no longer treated as held.
        chessObj = null;



        // When this placement was a four-chain revive, popping holding reveals the four-chain
        // state beneath it. That state is popped too, because the revive used up the choice.
        if (GetCurrentState() is StateHolding)
            PopState();


        //  检查状态栈顶是否是四连选择状态，如果是则弹出它
        if (GetCurrentState() is StateFourChainChoice)
        {
            // Removes the four-chain state that the revive consumed.
            PopState();
        }

        bool hasFourChain = false;
        // Each FourChainTrigger pushes another four-chain entry. Two triggers need two resolutions
        // before the stack returns to Idle.
        foreach (var resultCombo in resultList)
        {
            if (resultCombo == GameMgr.ComboResult.FourChainTrigger)
            {
                hasFourChain = true;
                PushState(stateFourChain);
            }
        }
        // Clearing canAct is what lets CheckTurnEnd finish the turn. With a pending four-chain
        // choice it stays true.
        if (!hasFourChain)
        {
            GameMgr.Instance.canAct = false;
        }

        SyncNetworkStateIfMine(hasFourChain ? "place_piece_four_chain" : "place_piece_done");
    }

    public void TryChooseMoveObj(Collider2D collider)
    {
        if (collider == null)
            return;

        BasePiece piece = collider.GetComponent<BasePiece>();
        // Only pieces of the side to move can be selected.
        if (piece == null || piece.pieceColor != GameMgr.Instance.pieceColor)
            return;

        // 选择棋子（拿起来）音效：比放下清脆一些
        Music.Play(GameSfxId.UiClick, 0.9f);

        // 教程权限校验
        if (TutorialMgr.Instance != null && TutorialMgr.Instance.IsTutorialActive && !TutorialMgr.Instance.CheckPermission(TutorialEventType.SelectPiece, new UnityEngine.Vector2Int(piece.row, piece.col)))
        {
            return;
        }

        // Any previous selection's markers are cleared before new ones are shown.
        chessObj = collider.gameObject;
        ChessPieceAnimator.PlayClick(chessObj);
        BroadcastCurrentPieceClickAnimation();
        ClearAllMarkers();

        List<Vector2Int> movablePositions;
        List<Vector2Int> capturablePositions;
        // If the core cannot supply targets, the selection is abandoned before markers are drawn
        // or Moving is pushed.
        if (!GameMgr.Instance.TryGetCoreMoveTargets(piece.row, piece.col, piece.pieceColor, out movablePositions, out capturablePositions))
        {
            Debug.LogError("[CoreRules] 无法从规则核心取得合法移动，已取消本次选子。请检查 CoreGameSession 初始化与棋盘投影一致性。");
            chessObj = null;
            return;
        }

        // The x component is the row and y is the column, matching GetWorldPos(row, col).
        foreach (Vector2Int pos in movablePositions)
        {
            Vector3 markerPos = GameMgr.Instance.GetWorldPos(pos.x, pos.y);
            CreateTransientMarker(canChoosePrefab, markerPos, PlayerMarkerKind.Move, canChooseMarkers, 8);
        }

        if (capturablePositions != null)
        {
            foreach (Vector2Int pos in capturablePositions)
            {
                Vector3 eatPos = GameMgr.Instance.GetWorldPos(pos.x, pos.y);
                CreateTransientMarker(canEatPrefab, eatPos, PlayerMarkerKind.Capture, canEatMarkers, 7);
            }
        }

        // Moving is pushed only after the markers exist, so TryMovePieceOnClick has targets to
        // raycast against.
        PushState(stateMoving);
    }

    public void TryMovePieceOnClick()
    {
        // Nothing selected, so any stray Moving state is dropped.
        if (chessObj == null)
        {
            if (GetCurrentState() is StateMoving) PopState();
            return;
        }

        // Hits only layers 8 and 7, where move and capture markers are created, so a click must
        // land on a shown target.
        int mask = (1 << 8) | (1 << 7);
        Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
        RaycastHit2D hit = Physics2D.Raycast(ray.origin, ray.direction, Mathf.Infinity, mask);

        if (hit.collider == null)
        {
            // In tutorials a missed click keeps the selection instead of cancelling it.
            if (GameMgr.Instance.CurrentMode == GameMgr.GameMode.Tutorial && TutorialMgr.Instance != null)
                return;
            ClearAllMarkers();
            ChessPieceAnimator.PlayCancelClick(chessObj);
            BroadcastCurrentPieceCancelAnimation();
            chessObj = null;
            if (GetCurrentState() is StateMoving) PopState();
            return;
        }

        // The target cell comes from the hit marker's position, not from the mouse position.
        Vector3 pos = GameMgr.Instance.GetClampedWorldPos(hit.collider.transform.position);
        int col = Mathf.RoundToInt((pos.x - GameMgr.Instance.BoardOriginPos.x) / GameMgr.Instance.GridSize);
        int row = Mathf.RoundToInt((pos.y - GameMgr.Instance.BoardOriginPos.y) / GameMgr.Instance.GridSize);

        if (TutorialMgr.Instance != null && TutorialMgr.Instance.IsTutorialActive && !TutorialMgr.Instance.CheckPermission(TutorialEventType.ConfirmMove, new UnityEngine.Vector2Int(row, col)))
        {
            return;
        }

        // Row, column, id and colour are read before the move, because the move may change the
        // piece's cell. An id of 0 suppresses the move broadcast.
        BasePiece originalPiece = chessObj.GetComponent<BasePiece>();
        int originalRow = originalPiece.row;
        int originalCol = originalPiece.col;
        int movedPieceId = originalPiece.pieceData != null ? originalPiece.pieceData.id : 0;
        PieceColor movedPieceColor = originalPiece.pieceColor;

        // Both PrepareCoreMove and MovePiece must succeed. Either failure cancels the selection
        // identically, and canAct stays true.
        if (!GameMgr.Instance.PrepareCoreMove(originalRow, originalCol, row, col))
        {
            ClearAllMarkers();
            ChessPieceAnimator.PlayCancelClick(chessObj);
            BroadcastCurrentPieceCancelAnimation();
            chessObj = null;
            if (GetCurrentState() is StateMoving) PopState();
            return;
        }

        if (!GameMgr.Instance.MovePiece(originalRow, originalCol, row, col))
        {
            ClearAllMarkers();
            ChessPieceAnimator.PlayCancelClick(chessObj);
            BroadcastCurrentPieceCancelAnimation();
            chessObj = null;
            if (GetCurrentState() is StateMoving) PopState();
            return;
        }

        // The piece snaps to the target cell only after the move has been accepted.
        chessObj.transform.position = pos;
        ChessPieceAnimator.PlayJump(chessObj);
        if (GameMgr.Instance.CurrentMode == GameMgr.GameMode.Network && NetworkMatchCoordinator.Instance != null && movedPieceId > 0)
            NetworkMatchCoordinator.Instance.BroadcastPieceMoveAnimation(originalRow, originalCol, row, col, movedPieceId, movedPieceColor);

        ClearAllMarkers();

        // true marks this as a move. FourChainTrigger results are handled the same way as after a
        // placement.
        var resultList = GameMgr.Instance.CheckAndProcessCombos(
        row, col, chessObj.GetComponent<BasePiece>(), true
        );

        if (GetCurrentState() is StateMoving) PopState();
        bool hasFourChain = false;
        foreach (var resultCombo in resultList)
        {
            if (resultCombo == GameMgr.ComboResult.FourChainTrigger)
            {
                hasFourChain = true;
                PushState(stateFourChain);
            }
        }
        if (!hasFourChain)
        {
            GameMgr.Instance.canAct = false;
        }

        SyncNetworkStateIfMine(hasFourChain ? "move_piece_four_chain" : "move_piece_done");
    }

    // 处理四连选择状态下的点击
    public void HandleFourChainChoiceClick()
    {
        Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
        // Hits layers 3 and 7. The branches below treat layer 7 as an enemy cell and layer 3 as
        // the basket.
        int mask = (1 << 3) | (1 << 7);
        RaycastHit2D hit = Physics2D.Raycast(ray.origin, ray.direction, Mathf.Infinity, mask);

        if (hit.collider == null)
            return;

        GameObject clickedObj = hit.collider.gameObject;
        int layer = clickedObj.layer;

        // --- 点击敌方棋子 ---
        if (layer == 7)
        {
            // A hit on a layer-7 highlight marker works too, since highlights sit exactly on enemy
            // cells.
            Vector3 pos = GameMgr.Instance.GetClampedWorldPos(clickedObj.transform.position);
            int col = Mathf.RoundToInt((pos.x - GameMgr.Instance.BoardOriginPos.x) / GameMgr.Instance.GridSize);
            int row = Mathf.RoundToInt((pos.y - GameMgr.Instance.BoardOriginPos.y) / GameMgr.Instance.GridSize);

            if (TutorialMgr.Instance != null && TutorialMgr.Instance.IsTutorialActive && !TutorialMgr.Instance.CheckPermission(TutorialEventType.CapturePiece, new UnityEngine.Vector2Int(row, col)))
            {
                return;
            }

            BasePiece targetPiece = GameMgr.Instance.GetPieceAt(row, col);
            // The target must be a non-spirit piece of the opposing side. Other hits are ignored
            // and the choice stays pending.
            if (targetPiece != null && targetPiece.pieceColor != ActingColor && !targetPiece.isSpirit)
            {
                // If the core rejects the capture, nothing changes and the choice remains open.
                if (!GameMgr.Instance.ApplyCoreFourChainCapture(row, col, ActingColor))
                    return;

                if (GetCurrentState() is StateFourChainChoice)
                    PopState();

                // canAct stays true when another four-chain entry remains or a held piece sits on
                // top. Otherwise the turn is allowed to end.
                if (!(GetCurrentState() is StateFourChainChoice) && !(GetCurrentState() is StateHolding))
                    GameMgr.Instance.canAct = false;
                SyncNetworkStateIfMine("four_chain_remove_enemy");
            }
        }
        // --- 点击棋篓 ---
        else if (layer == 3)
        {
            if (TutorialMgr.Instance != null && TutorialMgr.Instance.IsTutorialActive && !TutorialMgr.Instance.CheckPermission(TutorialEventType.ClickBasket))
            {
                return;
            }

            // With a revive piece available, holding is pushed above the four-chain state.
            // ExecutePlacePiece later pops both.
            PieceData revivePiece = GameMgr.Instance.PeekRevivePiece(ActingColor);
            if (revivePiece != null)
            {
                CreateAndHoldPiece(revivePiece, true);
                SyncNetworkStateIfMine("four_chain_revive_pick");
            }
            else
            {
                // With nothing to revive, the choice is spent without effect.
                if (GetCurrentState() is StateFourChainChoice)
                    PopState();

                if (!(GetCurrentState() is StateFourChainChoice))
                    GameMgr.Instance.canAct = false; // 阻断后续交互

                SyncNetworkStateIfMine("four_chain_no_piece");
            }
        }
    }
    // 四连选择阶段：高亮所有敌方棋子
    public void HighlightAllEnemyPiecesForFourChain()
    {
        // 清除之前的高亮
        ClearEnemyPieceHighlightMarkers();

        // An acting side of Black maps to the Chess.Red cell value, and any other side maps to
        // Chess.White.
        int enemyVal = ActingColor == PieceColor.Black ? (int)Chess.Red : (int)Chess.White;
            
        // Scans every cell. Only cells with the enemy value that hold a non-spirit piece get a
        // highlight.
        for (int r = 0; r < GameMgr.SIZE; r++)
        {
            for (int c = 0; c < GameMgr.SIZE; c++)
            {
                if (GameMgr.Instance.GetBoardAt(r, c) == enemyVal)
                {
                    BasePiece p = GameMgr.Instance.GetPieceAt(r, c);
                    if (p != null && !p.isSpirit) 
                    {
                        // 复用 canEatImg 资源作为四连阶段的敌方高亮
                        Vector3 highlightPos = GameMgr.Instance.GetWorldPos(r, c);
                        CreateTransientMarker(canEatPrefab, highlightPos, PlayerMarkerKind.EnemyHighlight, enemyPieceHighlightMarkers, 7);
                    }
                }
            }
        }
    }

    // 更新虚影（移动跟随）
    public void UpdatePlaceHolderVisual(Vector3 mousePos)
    {
        // Does nothing unless a ghost exists, that is, unless a piece is being held.
        if (canChooseObj == null)
            return;

        // 1. 水平和垂直双向吸附
        Vector3 pos = GameMgr.Instance.GetClampedWorldPos(mousePos);
        canChooseObj.transform.position = pos;

        // 2. 精确计算并显示遮罩
        int col = Mathf.RoundToInt((pos.x - GameMgr.Instance.BoardOriginPos.x) / GameMgr.Instance.GridSize);
        int row = Mathf.RoundToInt((pos.y - GameMgr.Instance.BoardOriginPos.y) / GameMgr.Instance.GridSize);

        int targetValue = GameMgr.Instance.GetBoardAt(row, col);
        // The ghost's sprite is visible only over cells whose board value is exactly 0. The ghost
        // still follows the cursor while hidden.
        bool canPlace = (targetValue == 0);

        SpriteRenderer sr = canChooseObj.GetComponent<SpriteRenderer>();
        if (sr != null)
        {
            sr.enabled = canPlace;
        }
    }

    /// <summary>
    /// The placement ghost is not affected. ReleasePlaceHolderMarker handles it.
    /// </summary>
    public void ClearAllMarkers()
    {
        ClearMoveMarkers();
        ClearEatMarkers();
        ClearEnemyPieceHighlightMarkers();
    }
    public void ClearMoveMarkers()
    {
        ReleaseTransientMarkers(canChooseMarkers);
    }
    public void ClearEatMarkers()
    {
        ReleaseTransientMarkers(canEatMarkers);
    }

    public void ClearEnemyPieceHighlightMarkers()
    {
        ReleaseTransientMarkers(enemyPieceHighlightMarkers);
    }
    public void ReleasePlaceHolderMarker()
    {
        if (canChooseObj == null)
            return;

        // Released through the same path as list markers, so pooled ghosts go back to the pool.
        ReleaseTransientMarker(canChooseObj);
        canChooseObj = null;
    }

    /// <summary>
    /// Fills the marker lists with synthetic counts. Negative counts are treated as 0, and existing
    /// markers are cleared first.
    /// </summary>
    public void PerformancePopulateMarkers(int moveCount, int captureCount, int enemyHighlightCount, bool enhanceFourChainMarkers)
    {
        ClearAllMarkers();
        PopulatePerformanceMarkers(canChoosePrefab, PlayerMarkerKind.Move, Mathf.Max(0, moveCount), canChooseMarkers, 8, false);
        PopulatePerformanceMarkers(canEatPrefab, PlayerMarkerKind.Capture, Mathf.Max(0, captureCount), canEatMarkers, 7, enhanceFourChainMarkers);
        PopulatePerformanceMarkers(canEatPrefab, PlayerMarkerKind.EnemyHighlight, Mathf.Max(0, enemyHighlightCount), enemyPieceHighlightMarkers, 7, enhanceFourChainMarkers);
    }

    void PopulatePerformanceMarkers(GameObject prefab, PlayerMarkerKind kind, int count, List<GameObject> destination, int layer, bool enhanceFourChain)
    {
        if (prefab == null)
            return;

        for (int index = 0; index < count; index++)
        {
            // Markers are laid out row by row. With size 9, index 20 lands at row 2, column 2.
            // Max(1, SIZE) guards the division.
            int row = index / Mathf.Max(1, GameMgr.SIZE);
            int column = index % Mathf.Max(1, GameMgr.SIZE);
            GameObject marker = CreateTransientMarker(
                prefab,
                GameMgr.Instance.GetWorldPos(Mathf.Min(row, GameMgr.SIZE - 1), column),
                kind,
                destination,
                layer);

            // Only applied when requested, and only to the capture and highlight batches.
            if (enhanceFourChain)
                ComboHintController.Instance.ApplyFourChainMarkerVisual(marker);
        }
    }

    /// <summary>
    /// Takes a marker from the pool, scales it to the current piece scale, records it in an
    /// optional list and raises MarkerActivated.
    /// </summary>
    GameObject CreateTransientMarker(
        GameObject prefab,
        Vector3 position,
        PlayerMarkerKind kind,
        List<GameObject> destination,
        int layer)
    {
        // A missing prefab yields null. Callers that keep the result, such as CreateAndHoldPiece,
        // check the prefab first.
        if (prefab == null)
            return null;

        // Markers requested before Start has built the pool throw instead of returning null.
        if (markerPool == null)
            throw new InvalidOperationException("Player marker pool is not initialized.");

        GameObject marker = markerPool.Acquire(
            kind,
            position,
            Vector3.one * LevelConfig.CurrentPieceScale,
            layer).gameObject;
        // A null destination (the ghost) leaves ownership to the caller's field.
        destination?.Add(marker);
        MarkerActivated?.Invoke(this, marker, kind);
        return marker;
    }

    /// <summary>
    /// Null entries are skipped, but the list is always cleared, even if some entries were already
    /// gone.
    /// </summary>
    void ReleaseTransientMarkers(List<GameObject> markers)
    {
        for (int index = 0; index < markers.Count; index++)
        {
            GameObject marker = markers[index];
            if (marker == null)
                continue;

            ReleaseTransientMarker(marker);
        }

        markers.Clear();
    }

    void ReleaseTransientMarker(GameObject marker)
    {
        if (marker == null)
            return;

        // Pooled markers raise MarkerReleased and return to the pool. Any non-pooled object is
        // counted as a destroy and destroyed.
        PooledPlayerMarker pooledMarker = marker.GetComponent<PooledPlayerMarker>();
        if (pooledMarker != null)
        {
            MarkerReleased?.Invoke(this, marker, pooledMarker.Kind);
            pooledMarker.Release();
            return;
        }

        MarkerLifecycleMetrics.RecordDestroy();
        Destroy(marker);
    }
    public void BroadcastCurrentPieceCancelAnimation()
    {
        BroadcastCurrentPieceAnimation(chessObj, true);
    }

    void BroadcastCurrentPieceClickAnimation()
    {
        BroadcastCurrentPieceAnimation(chessObj, false);
    }

    /// <summary>
    /// Sends click or cancel animations only in network mode, and only for a piece with data, using
    /// its current cell.
    /// </summary>
    void BroadcastCurrentPieceAnimation(GameObject pieceObj, bool cancelClick)
    {
        if (GameMgr.Instance.CurrentMode != GameMgr.GameMode.Network)
            return;

        if (NetworkMatchCoordinator.Instance == null || pieceObj == null)
            return;

        BasePiece piece = pieceObj.GetComponent<BasePiece>();
        if (piece == null || piece.pieceData == null)
            return;

        if (cancelClick)
            NetworkMatchCoordinator.Instance.BroadcastPieceCancelClickAnimation(piece.row, piece.col, piece.pieceData.id, piece.pieceColor);
        else
            NetworkMatchCoordinator.Instance.BroadcastPieceClickAnimation(piece.row, piece.col, piece.pieceData.id, piece.pieceColor);
    }

    /// <summary>
    /// Only the locally owned instance in network mode asks the coordinator to sync. The reason
    /// string labels which action caused it.
    /// </summary>
    void SyncNetworkStateIfMine(string reason)
    {
        if (GameMgr.Instance.CurrentMode != GameMgr.GameMode.Network)
            return;
        if (!PhotonSessionPolicy.IsViewCreatedByLocalPlayer(pv))
            return;
        if (NetworkMatchCoordinator.Instance == null)
            return;

        NetworkMatchCoordinator.Instance.SyncNow(reason);
    }

    /// <summary>
    /// Ends the turn only when the stack is back to a single Idle, or empty, and an action has
    /// cleared canAct. Otherwise it returns, even every frame.
    /// </summary>
    void CheckTurnEnd()
    {
        if (GameMgr.Instance.CurrentMode == GameMgr.GameMode.Network
            && !PhotonSessionPolicy.IsViewCreatedByLocalPlayer(pv))
            return;
        if (GameMgr.Instance.CurrentMode == GameMgr.GameMode.Network
            && NetworkMatchCoordinator.Instance != null
            && NetworkMatchCoordinator.Instance.IsLocalInputFrozen)
            return;

        // An empty stack also counts as clean; the check below then pushes Idle so the next turn starts
        // from a known state.
        bool isStateClean = (stateStack.Count == 0) ||
                            (stateStack.Count == 1 && stateStack.Peek() is StateIdle);

        // While canAct is true the player is still mid-turn. A pending four-chain or holding state
        // also blocks the turn end.
        if (!isStateClean || GameMgr.Instance.canAct) return;
        if (stateStack.Count == 0) PushState(stateIdle);

        // Set back to true before switching, so the next frame does not end the turn again.
        GameMgr.Instance.canAct = true;

        // 真实对局只允许权威核心宣布结束，表现层绝不本地生成胜负。
        if (GameMgr.Instance.TryFinishRealGameIfNeeded("game_over"))
        {
            // On a finished game the stack is unwound to Idle and the held reference and markers
            // are dropped. The turn is not switched.
            while (stateStack.Count > 0)
                stateStack.Pop().Exit(this);

            PushState(stateIdle);
            chessObj = null;
            ClearAllMarkers();
            return;
        }

        // Reached only when the game continues.
        GameMgr.Instance.SwitchTurn();
    }

    #endregion
}
