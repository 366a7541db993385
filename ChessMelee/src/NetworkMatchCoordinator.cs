/*
 * Synchronises one two-player Photon match in which the Master owns the rule core and the other
 * client mirrors it. Guests send action intents; the Master checks identity, seat, duplicate id
 * and state hash, applies the action and broadcasts a commit with before and after revision and
 * hash, which guests replay only onto the exact starting state or else replace with a full,
 * hash-checked snapshot. A recovery state machine driven by Photon callbacks and coroutines
 * handles reconnect backoff, snapshot retries and terminal failures, while LateUpdate runs the
 * Master's turn clock, commit timeouts and disconnect-grace forfeits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ChessMelee.Core;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public sealed class NetworkMatchCoordinator : MonoBehaviourPunCallbacks, IOnEventCallback
{
    /// <summary>
    /// Event codes 41 to 49 each have one branch in CoordinatePhotonEvent; EvConcede is only logged
    /// there and never acted on.
    /// </summary>
    private const byte EvSnapshot = 41;
    private const byte EvSnapshotRequest = 42;
    private const byte EvConcede = 43;
    private const byte EvPieceDeath = 44;
    private const byte EvComboToast = 45;
    private const byte EvPieceAnimation = 46;
    private const byte EvCoreAction = 47;
    private const byte EvCoreCommit = 48;
    private const byte EvCoreRejected = 49;
    /// <summary>
    /// Seconds a remote piece animation may wait in the queue for its target piece before
    /// CleanupExpiredPendingPieceAnimations drops it.
    /// </summary>
    private const float PendingPieceAnimationLifetime = 5f;
    /// <summary>
    /// Seconds of unscaled time a guest waits for a commit or rejection after queuing an intent;
    /// ProcessActionCommitTimeout then starts a resync.
    /// </summary>
    private const float ActionCommitTimeoutSeconds = 4f;

    /// <summary>
    /// Snapshot requests sent by one RequestAuthoritativeSnapshotWithRetry run before recovery
    /// fails as ServerFailure.
    /// </summary>
    private const int MaxSnapshotRequestAttempts = 4;

    /// <summary>
    /// Keys of the hashtables sent as event payloads. One key can appear in several message kinds,
    /// for example KRevision in snapshots, requests and rejections, so renaming a key changes every
    /// message that uses it, and a peer with the old name then fails the required-field reads.
    /// </summary>
    private const string KRevision = "rev";
    private const string KSender = "sender";
    private const string KBlackStock = "bStock";
    private const string KWhiteStock = "wStock";
    private const string KBlackDead = "bDead";
    private const string KWhiteDead = "wDead";
    private const string KSpecialRemain = "remain";
    private const string KReason = "reason";
    private const string KPieceColor = "pieceColor";
    private const string KTurn = "turn";
    private const string KTime = "time";
    private const string KTurnAnchor = "turnAnchor";
    private const string KTurnDeadline = "turnDeadline";
    private const string KDeadlineTurn = "deadlineTurn";
    private const string KGraceActor = "graceActor";
    private const string KGraceAutoDone = "graceAutoDone";
    private const string KGraceForfeitTurn = "graceForfeitTurn";
    private const string KAuthorityEpoch = "authorityEpoch";
    private const string KBlackNum = "blackNum";
    private const string KWhiteNum = "whiteNum";
    private const string KComboSeq = "comboSeq";
    private const string KComboType = "comboType";
    private const string KComboActor = "comboActor";
    private const string KComboSender = "comboSender";

    /// <summary>
    /// Core snapshot and action keys. TryReadCoreSnapshot requires every snapshot key, while
    /// DecodeCoreAction reads action keys leniently and relies on out-of-range defaults.
    /// </summary>
    private const string KCoreSchema = "coreSchema";
    private const string KCoreMatch = "coreMatch";
    private const string KCorePieces = "corePieces";
    private const string KCoreRandom = "coreRandom";
    private const string KCoreNextPiece = "coreNext";
    private const string KCorePhase = "corePhase";
    private const string KCorePending = "corePending";
    private const string KCoreOutcome = "coreOutcome";
    private const string KCoreWinner = "coreWinner";
    private const string KCoreEndReason = "coreEnd";
    private const string KCoreHash = "coreHash";
    private const string KActionType = "actionType";
    private const string KActionId = "actionId";
    private const string KActionActor = "actionActor";
    private const string KActionExpectedRevision = "actionRev";
    private const string KActionPieceDefinition = "actionDef";
    private const string KActionPieceSource = "actionSource";
    private const string KActionPieceInstance = "actionInstance";
    private const string KActionFromRow = "actionFromR";
    private const string KActionFromColumn = "actionFromC";
    private const string KActionToRow = "actionToR";
    private const string KActionToColumn = "actionToC";
    private const string KMessageMatch = "matchId";
    private const string KSeatVersion = "seatVersion";
    private const string KBlackActor = "blackActor";
    private const string KWhiteActor = "whiteActor";
    private const string KBlackUser = "blackUser";
    private const string KWhiteUser = "whiteUser";
    private const string KActionExpectedHash = "actionHash";
    private const string KCommitAction = "commitAction";
    private const string KCommitBeforeRevision = "beforeRev";
    private const string KCommitBeforeHash = "beforeHash";
    private const string KCommitAfterRevision = "afterRev";
    private const string KCommitAfterHash = "afterHash";
    private const string KRejectCode = "rejectCode";
    private const string KRejectMessage = "rejectMessage";

    private const string KAnimationData = "animation";
    /// <summary>
    /// Room custom property keys. Unlike event keys, these persist on the room and are read by
    /// other clients and by a new Master after a handover.
    /// </summary>
    private const string KRoomMatchId = "core_match_id";
    private const string KRoomTurnAnchor = "clock_anchor";
    private const string KRoomTurnDeadline = "clock_deadline";
    private const string KRoomDeadlineTurn = "clock_turn";
    private const string KRoomAuthorityEpoch = "clock_epoch";
    private const string KProtocolVersion = "protocol";
    /// <summary>
    /// Written into every payload and compared for exact equality by every receiver, and against
    /// the room's protocol in ClassifyJoinedRoom; any mismatch drops or rejects the message, so
    /// both clients must carry the same number.
    /// </summary>
    private const int ProtocolVersion = 6;

    /// <summary>
    /// True only inside ApplyIncomingSnapshotNow; while set, OnCoreTransitionApplied and the
    /// outgoing animation and combo broadcasts stay silent.
    /// </summary>
    private bool _isApplyingSnapshot;
    /// <summary>
    /// Newest snapshot deferred until death animations finish, with its revision below;
    /// _pendingSnapshotRoutine is the single coroutine that later applies it.
    /// </summary>
    private ExitGames.Client.Photon.Hashtable _pendingSnapshot;
    private Coroutine _pendingSnapshotRoutine;
    /// <summary>
    /// Newest snapshot received while in RestoringPlayer; NotifyLocalPlayerRestored takes it and
    /// applies it once the player object exists.
    /// </summary>
    private ExitGames.Client.Photon.Hashtable _bufferedRecoverySnapshot;
    private Coroutine _snapshotRequestRoutine;
    /// <summary>
    /// _localComboSequence numbers combos this Master broadcasts, _lastAppliedComboSequence is the
    /// highest remote sequence already shown, and the four-chain fields keep the pending
    /// four-choice combo so it can be re-sent inside snapshots.
    /// </summary>
    private int _localComboSequence;
    private int _lastAppliedComboSequence;
    private ComboHintType _lastLocalComboType;
    private PieceColor _lastLocalComboActorColor;
    private int _pendingFourChainComboSequence;
    private PieceColor _pendingFourChainComboActorColor;
    private bool _enemyFourChainMaskActive;
    private int _enemyFourChainMaskSequence;
    private int _localPieceAnimationSequence;

    /// <summary>
    /// Revision of the last authoritative state this client accepted. At -1 any snapshot revision
    /// of 0 or more is accepted next; snapshot request loops and ApplyIncomingSnapshot both compare
    /// against it.
    /// </summary>
    private long _lastAppliedRevision = -1;
    /// <summary>
    /// Delays indexed by attempt number, shared by reconnect backoff and snapshot request retries;
    /// its length of 4 also caps reconnect attempts.
    /// </summary>
    private static readonly float[] ReconnectBackoffSeconds = { 1f, 2f, 4f, 8f };
    private long _pendingSnapshotRevision = -1;
    private long _bufferedRecoverySnapshotRevision = -1;
    private int _lastLocalComboSenderActor = -1;
    private int _pendingFourChainComboSenderActor = -1;
    /// <summary>
    /// Remote piece animations whose target piece was not on the board yet; each expires
    /// PendingPieceAnimationLifetime seconds after arrival.
    /// </summary>
    private readonly List<PendingPieceAnimation> _pendingPieceAnimations = new List<PendingPieceAnimation>();
    /// <summary>
    /// Team of the disconnected player; only meaningful while _inactiveActorNumber is positive.
    /// </summary>
    private ChessMelee.Core.Team _inactiveTeam = ChessMelee.Core.Team.Black;
    private bool _graceAutoTurnCompleted;
    private bool _disconnectForfeitPending;
    /// <summary>
    /// The clock source is ChessMelee.Timing.PhotonNetworkClock; anchor and deadline values from it
    /// are what the Master sends in commits, snapshots and room properties.
    /// </summary>
    private readonly ChessMelee.Core.TurnDeadlineClock _turnClock =
        new ChessMelee.Core.TurnDeadlineClock(new ChessMelee.Timing.PhotonNetworkClock());
    /// <summary>
    /// Last remaining-seconds value written to GameMgr.timeLimit; -1 forces the next
    /// UpdateAuthoritativeClock to repaint.
    /// </summary>
    private int _lastRenderedTime = -1;
    /// <summary>
    /// Disconnect grace state: -1 here means no player is in grace, and -1 in _graceForfeitTurn
    /// means no forfeit boundary has been set yet.
    /// </summary>
    private int _inactiveActorNumber = -1;
    private int _graceForfeitTurn = -1;
    /// <summary>
    /// Starts at 1 and rises by one each time this client becomes Master; ReadAuthorityMetadata
    /// refuses metadata with a lower epoch.
    /// </summary>
    private int _authorityEpoch = 1;
    private readonly NetworkRecoveryStateMachine _recoveryStateMachine =
        new NetworkRecoveryStateMachine();
    /// <summary>
    /// Set only while a full ConnectUsingSettings is pending, so OnConnectedToMaster knows it must
    /// issue the rejoin.
    /// </summary>
    private bool _rejoinAfterMasterConnection;
    /// <summary>
    /// Index of the next backoff step; CompleteConnectionRecovery and a new match reset it to 0.
    /// </summary>
    private int _reconnectAttempt;
    /// <summary>
    /// Room name remembered for RejoinRoom; OnDisconnected starts no recovery while it is blank.
    /// </summary>
    private string _cachedRoomName = string.Empty;
    private DisconnectCause _lastDisconnectCause = DisconnectCause.None;
    private Coroutine _reconnectRoutine;
    private bool _isApplyingRemoteCoreAction;
    /// <summary>
    /// _isAwaitingAuthoritativeResult blocks new intents and input until a commit, rejection or
    /// snapshot clears it; _hasAuthoritativeSnapshot says whether the local core came from the
    /// Master or is the Master's own.
    /// </summary>
    private bool _isAwaitingAuthoritativeResult;
    private bool _hasAuthoritativeSnapshot;
    /// <summary>
    /// Unscaled-time deadline for the intent in flight, or -1 when no timeout is armed.
    /// </summary>
    private float _actionCommitDeadline = -1f;
    /// <summary>
    /// Match id the next snapshot must carry; a value starting with pending- means the room has not
    /// published the real id yet, and an empty value accepts any match.
    /// </summary>
    private string _expectedMatchId = string.Empty;
    /// <summary>
    /// Cached frozen seats filled by CaptureFrozenSeats or by a validated snapshot; -1 and empty
    /// mean not known.
    /// </summary>
    private int _blackActorNumber = -1;
    private int _whiteActorNumber = -1;
    private string _blackUserId = string.Empty;
    private string _whiteUserId = string.Empty;
    private int _seatVersion = -1;
    /// <summary>
    /// First frozen seat set accepted; CaptureFrozenSeats ends recovery as incompatible when the
    /// room later shows a different set.
    /// </summary>
    private readonly MatchSeatRegistry _seatRegistry = new MatchSeatRegistry();
    /// <summary>
    /// Counters read by the test harness through the Diagnostic properties.
    /// </summary>
    private int _diagnosticSnapshotReceivedCount;
    private int _diagnosticSnapshotIgnoredCount;
    private int _diagnosticStaleMatchEventCount;
    /// <summary>
    /// Maps action id to fingerprint and commit, so the Master can answer a repeated intent with
    /// the original commit instead of applying it twice.
    /// </summary>
    private readonly Dictionary<string, ProcessedAction> _processedActions =
        new Dictionary<string, ProcessedAction>();
    /// <summary>
    /// Static so it outlives a coordinator being destroyed and recreated;
    /// CreateMatchIdForNetworkInitialization uses it to notice a second initialization with the
    /// same room id.
    /// </summary>
    private static string _lastMasterInitializedMatchId = string.Empty;

    /// <summary>
    /// Fingerprint identifies the exact move; Commit is the hashtable originally broadcast, re-sent
    /// unchanged to a sender that repeats the intent.
    /// </summary>
    private sealed class ProcessedAction
    {
        public string Fingerprint;
        public ExitGames.Client.Photon.Hashtable Commit;
    }

    /// <summary>
    /// Set in Awake and cleared in OnDisable; a second coordinator destroys its own GameObject.
    /// </summary>
    public static NetworkMatchCoordinator Instance { get; private set; }

    /// <summary>
    /// Static so the harness can read the last terminal state after the coordinator is gone; reset
    /// to Ready in Awake and for each new match.
    /// </summary>
    public static NetworkRecoveryState DiagnosticLastTerminalRecoveryState { get; private set; }
    public bool IsApplyingSnapshot => _isApplyingSnapshot;
    public bool IsAwaitingAuthoritativeResult => _isAwaitingAuthoritativeResult;
    public bool IsRecoveringConnection => NetworkRecoveryStatePolicy.IsRecoveryInProgress(
        _recoveryState);
    public bool IsAwaitingRecoverySnapshot =>
        _recoveryState == NetworkRecoveryState.AwaitingSnapshot;
    public bool HasAuthoritativeSnapshot => _hasAuthoritativeSnapshot;
    public NetworkRecoveryState DiagnosticRecoveryState => _recoveryState;
    public int DiagnosticSeatVersion => _seatVersion;
    public long DiagnosticStateVersion => _lastAppliedRevision;
    public int DiagnosticInactiveActorNumber => _inactiveActorNumber;
    public int DiagnosticSnapshotReceivedCount => _diagnosticSnapshotReceivedCount;
    public int DiagnosticSnapshotIgnoredCount => _diagnosticSnapshotIgnoredCount;
    public int DiagnosticStaleMatchEventCount => _diagnosticStaleMatchEventCount;
    public string DiagnosticDisconnectCause => _lastDisconnectCause.ToString();

    /// <summary>
    /// Input stays frozen until recovery is Ready, no snapshot is being applied, no intent is in
    /// flight, an authoritative snapshot is held and no rematch barrier is up.
    /// </summary>
    public bool IsLocalInputFrozen =>
        _recoveryState != NetworkRecoveryState.Ready ||
        _isApplyingSnapshot ||
        _isAwaitingAuthoritativeResult ||
        !_hasAuthoritativeSnapshot ||
        (NetworkLobbyMgr.Instance != null &&
            NetworkLobbyMgr.Instance.IsRematchBarrierActive);

    /// <summary>
    /// Needs two players as counted by PhotonSessionPolicy.GetActivePlayerCount, not just a joined
    /// room.
    /// </summary>
    public bool IsRoomReady => PhotonNetwork.InRoom &&
        PhotonSessionPolicy.GetActivePlayerCount(PhotonNetwork.CurrentRoom) >= 2;

    /// <summary>
    /// Recomputes GameMgr.canAct from every gate at once through NetworkInputGate.CanAct. Paths
    /// that open input call this rather than setting canAct true, while paths that only close input
    /// write false directly.
    /// </summary>
    public void RefreshLocalInputAvailability()
    {
        // The finished flag is read only when the core exists, because State is touched only
        // behind coreReady.
        bool coreReady = ChessMelee.RuntimeRules.CoreGameSession.Instance.IsInitialized;
        bool finished = coreReady &&
            ChessMelee.RuntimeRules.CoreGameSession.Instance.State.Result.IsFinished;
        bool rematchTransition = NetworkLobbyMgr.Instance != null &&
            NetworkLobbyMgr.Instance.IsRematchBarrierActive;
        // canAct is written from the gate's verdict alone, so a new condition has to become one of
        // these arguments to take effect here.
        GameMgr.Instance.canAct = NetworkInputGate.CanAct(
            GameMgr.Instance.CurrentMode == GameMgr.GameMode.Network,
            PhotonNetwork.InRoom,
            coreReady,
            finished,
            _recoveryState,
            _isApplyingSnapshot,
            _isAwaitingAuthoritativeResult,
            _hasAuthoritativeSnapshot,
            rematchTransition);
    }

    /// <summary>
    /// Called once the cached network Player object has been rebuilt after a rejoin. From
    /// RestoringPlayer it checks the view id, moves to AwaitingSnapshot, then applies a buffered
    /// snapshot, completes at once for a Master with a core, or starts snapshot requests.
    /// </summary>
    public void NotifyLocalPlayerRestored(int photonViewId)
    {
        if (_recoveryState != NetworkRecoveryState.RestoringPlayer)
        {
            Debug.LogWarning(
                $"[NetworkRecovery] 忽略非 RestoringPlayer 阶段的 Player 恢复通知，state={_recoveryState}, viewId={photonViewId}。");
            return;
        }

        // The restored player's view id must be positive and equal the local network player's view
        // id. Any other value ends recovery as incompatible.
        if (!PhotonSessionPolicy.TryGetLocalNetworkPlayerViewId(out int expectedViewId) ||
            photonViewId <= 0 || photonViewId != expectedViewId)
        {
            FailRecoveryTerminal(
                NetworkRecoveryState.IncompatibleSession,
                $"恢复 Player ViewID 不匹配，expected={expectedViewId}, actual={photonViewId}");
            return;
        }

        // The move to AwaitingSnapshot comes before the buffered snapshot is applied, because
        // ApplyIncomingSnapshot buffers again while still in RestoringPlayer and only completes
        // recovery from AwaitingSnapshot.
        TransitionRecoveryState(
            NetworkRecoveryState.AwaitingSnapshot,
            "cached_player_restored");
        // Only a Master with an initialized core counts as its own authority. Clients reset to
        // revision -1 so the next snapshot is accepted.
        _hasAuthoritativeSnapshot =
            PhotonNetwork.IsMasterClient &&
            ChessMelee.RuntimeRules.CoreGameSession.Instance.IsInitialized;
        _lastAppliedRevision = _hasAuthoritativeSnapshot
            ? ChessMelee.RuntimeRules.CoreGameSession.Instance.State.Revision
            : -1L;
        SetRecoveryUi(true, "玩家身份已恢复，正在校验权威快照...");
        // A snapshot buffered while the player was restoring is applied first, and it completes
        // recovery itself.
        if (_bufferedRecoverySnapshot != null)
        {
            ExitGames.Client.Photon.Hashtable buffered =
                _bufferedRecoverySnapshot;
            _bufferedRecoverySnapshot = null;
            _bufferedRecoverySnapshotRevision = -1L;
            ApplyIncomingSnapshot(buffered);
            return;
        }
        if (_hasAuthoritativeSnapshot)
            CompleteConnectionRecovery("restored_authority_player");
        else
            StartSnapshotRequestRetry();
    }

    /// <summary>
    /// Stops snapshot requests and clears authority before failing, so no late request or snapshot
    /// can reopen input; a null reason becomes local_player_restore_failed.
    /// </summary>
    public void NotifyLocalPlayerRecoveryFailed(
        string reason,
        bool incompatibleSession = false)
    {
        if (_snapshotRequestRoutine != null)
        {
            StopCoroutine(_snapshotRequestRoutine);
            _snapshotRequestRoutine = null;
        }
        _hasAuthoritativeSnapshot = false;
        _isAwaitingAuthoritativeResult = false;
        _actionCommitDeadline = -1f;
        GameMgr.Instance.canAct = false;
        FailRecoveryTerminal(
            incompatibleSession
                ? NetworkRecoveryState.IncompatibleSession
                : NetworkRecoveryState.ServerFailure,
            reason ?? "local_player_restore_failed");
    }

    /// <summary>
    /// Lets other components end recovery; FailRecoveryTerminal turns any non-terminal state passed
    /// here into ServerFailure.
    /// </summary>
    public void NotifyRecoveryTerminal(
        NetworkRecoveryState terminalState,
        string reason)
    {
        FailRecoveryTerminal(terminalState, reason);
    }

    /// <summary>
    /// Read-only view of the state machine; every change goes through TransitionRecoveryState so it
    /// is checked and logged.
    /// </summary>
    private NetworkRecoveryState _recoveryState => _recoveryStateMachine.State;

    /// <summary>
    /// Keeps the first coordinator as Instance and keeps it across scene loads; a later duplicate
    /// destroys its own GameObject.
    /// </summary>
    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        // Reset here because the static value can still hold a terminal state from an earlier
        // coordinator.
        DiagnosticLastTerminalRecoveryState = NetworkRecoveryState.Ready;
        DontDestroyOnLoad(gameObject);
    }

    /// <summary>
    /// Chooses the match id for a new core session. Outside a room a local pending id is returned;
    /// a guest adopts the room's id; the Master reuses the room's id once, otherwise makes a new
    /// one and publishes it as the room property core_match_id.
    /// </summary>
    public static string CreateMatchIdForNetworkInitialization()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
            return ChessMelee.Core.MatchRandomSeedPolicy.CreateNew(
                "network-pending").MatchId;

        // The match id from the room is trusted only if it is a non-blank string of at most 128
        // characters, the same limit used for snapshot ids.
        if (PhotonNetwork.CurrentRoom.CustomProperties != null &&
            PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(
                    KRoomMatchId, out object value) &&
            value is string existing &&
            !string.IsNullOrWhiteSpace(existing) &&
            existing.Length <= 128)
        {
            if (!PhotonNetwork.IsMasterClient)
                return existing;
            // The Master reuses the room id once. A second initialization with the same id makes a
            // new one, which the room then publishes, so a rematch never repeats a match id.
            if (!string.Equals(
                    existing,
                    _lastMasterInitializedMatchId,
                    StringComparison.Ordinal))
            {
                _lastMasterInitializedMatchId = existing;
                return existing;
            }
        }
        // Non-Masters without a room id get a local placeholder id that includes their actor
        // number. The authoritative id comes later from the snapshot.
        if (!PhotonNetwork.IsMasterClient)
        {
            return ChessMelee.Core.MatchRandomSeedPolicy.CreateNew(
                "network-pending-" + PhotonNetwork.LocalPlayer.ActorNumber).MatchId;
        }
        // Only the Master reaches this point, with either no usable room id or one it already
        // used, so a fresh id is generated and written to the room before it is returned.
        string matchId = ChessMelee.Core.MatchRandomSeedPolicy.CreateNew(
            "network").MatchId;
        // Other clients see this through OnRoomPropertiesUpdate, where
        // CoordinateRoomPropertiesUpdate adopts it as the expected id while they hold no
        // authority.
        PhotonNetwork.CurrentRoom.SetCustomProperties(
            new ExitGames.Client.Photon.Hashtable { [KRoomMatchId] = matchId });
        _lastMasterInitializedMatchId = matchId;
        return matchId;
    }

    /// <summary>
    /// Called after the core session is initialized for a network match. It resets per-match
    /// authority and dedup state, captures seats and room identity, starts the Master's turn clock
    /// or the guest's wait for a snapshot, then tells the lobby and refreshes input.
    /// </summary>
    public void RegisterInitializedMatch(ChessMelee.Core.GameState state)
    {
        if (state == null)
            throw new ArgumentNullException(nameof(state));
        bool rematchTransition = NetworkLobbyMgr.Instance != null &&
            NetworkLobbyMgr.Instance.IsRematchBarrierActive;
        // Clients start at revision -1 and wait for the Master's snapshot. The Master's own state
        // is authoritative at once.
        _lastAppliedRevision = PhotonNetwork.IsMasterClient ? state.Revision : -1L;
        _hasAuthoritativeSnapshot = PhotonNetwork.IsMasterClient;
        _expectedMatchId = state.MatchId;
        // Commits from an earlier match must not answer intents in this one, so the dedup table
        // starts empty.
        _processedActions.Clear();
        // Guests stay awaiting until the first snapshot, which keeps IsLocalInputFrozen true for
        // them.
        _isAwaitingAuthoritativeResult = !PhotonNetwork.IsMasterClient;
        _actionCommitDeadline = -1f;
        CaptureFrozenSeats();
        CacheCurrentRoomIdentity();
        // Only the Master owns a deadline; guests receive theirs inside commit and snapshot
        // metadata.
        if (PhotonNetwork.IsMasterClient)
            ResetDeadlineForTurn(state.TurnNumber);
        if (!PhotonNetwork.IsMasterClient)
        {
            CaptureExpectedMatchId();
            // In RestoringPlayer the request is left to NotifyLocalPlayerRestored, which moves to
            // AwaitingSnapshot itself.
            if (_recoveryState != NetworkRecoveryState.RestoringPlayer)
            {
                TransitionRecoveryState(
                    NetworkRecoveryState.AwaitingSnapshot,
                    "non_master_core_initialized");
                // During a rematch barrier no request is sent. The rematch flow provides the
                // snapshot.
                if (PhotonNetwork.InRoom && !rematchTransition)
                    StartSnapshotRequestRetry();
            }
        }
        else if (_recoveryState == NetworkRecoveryState.AwaitingSnapshot)
        {
            // A Master that was waiting for a snapshot when its core came up is its own authority,
            // so recovery completes here.
            CompleteConnectionRecovery("master_core_initialized");
        }

        if (rematchTransition)
            SetRecoveryUi(false, string.Empty);

        if (NetworkLobbyMgr.Instance != null)
            NetworkLobbyMgr.Instance.NotifyRematchCoreInitialized(state.MatchId);

        RefreshLocalInputAvailability();
    }

    /// <summary>
    /// Registers for Photon callbacks and core transitions, then rebuilds recovery state when the
    /// coordinator is enabled inside a room that is already joined or has a core already
    /// initialized.
    /// </summary>
    public override void OnEnable()
    {
        base.OnEnable();
        PhotonNetwork.AddCallbackTarget(this);
        // Paired with the removal in OnDisable; without it the Master's local transitions would
        // never be sent as commits.
        ChessMelee.RuntimeRules.CoreGameSession.Instance.TransitionApplied +=
            OnCoreTransitionApplied;
        CaptureFrozenSeats();
        CacheCurrentRoomIdentity();
        bool resumeRoom = NetworkLobbyMgr.Instance != null &&
            NetworkLobbyMgr.Instance.IsRestoringResumedRoom(
                PhotonNetwork.CurrentRoom);
        if (resumeRoom)
        {
            // Resuming a persisted room steps through NetworkLost and RejoiningRoom so the state
            // machine reaches RestoringPlayer only through legal transitions.
            if (_recoveryState == NetworkRecoveryState.Ready)
                TransitionRecoveryState(
                    NetworkRecoveryState.NetworkLost,
                    "persisted_resume_detected");
            if (_recoveryState == NetworkRecoveryState.NetworkLost)
                TransitionRecoveryState(
                    NetworkRecoveryState.RejoiningRoom,
                    "persisted_room_already_joined");
            TransitionRecoveryState(
                NetworkRecoveryState.RestoringPlayer,
                "awaiting_cached_player");
            GameMgr.Instance.canAct = false;
            SetRecoveryUi(true, "已重连，正在恢复缓存玩家...");
        }
        // An existing core supplies the expected match id; the Master keeps its revision as
        // authority, while a guest in a room drops authority, waits and requests a snapshot unless
        // it is still restoring its player.
        if (ChessMelee.RuntimeRules.CoreGameSession.Instance.IsInitialized)
        {
            _expectedMatchId = ChessMelee.RuntimeRules.CoreGameSession.Instance.State.MatchId;
            if (PhotonNetwork.IsMasterClient)
            {
                _hasAuthoritativeSnapshot = true;
                _lastAppliedRevision = ChessMelee.RuntimeRules.CoreGameSession.Instance.State.Revision;
            }
            else if (PhotonNetwork.InRoom)
            {
                _hasAuthoritativeSnapshot = false;
                _isAwaitingAuthoritativeResult = true;
                CaptureExpectedMatchId();
                if (_recoveryState != NetworkRecoveryState.RestoringPlayer)
                {
                    TransitionRecoveryState(
                        NetworkRecoveryState.AwaitingSnapshot,
                        "non_master_enabled");
                    StartSnapshotRequestRetry();
                }
            }
        }
    }

    /// <summary>
    /// Stops the reconnect and snapshot request coroutines so neither keeps running on a disabled
    /// coordinator, and releases Instance only if it is this object.
    /// </summary>
    public override void OnDisable()
    {
        base.OnDisable();
        PhotonNetwork.RemoveCallbackTarget(this);
        ChessMelee.RuntimeRules.CoreGameSession.Instance.TransitionApplied -=
            OnCoreTransitionApplied;
        if (_snapshotRequestRoutine != null)
        {
            StopCoroutine(_snapshotRequestRoutine);
            _snapshotRequestRoutine = null;
        }
        if (_reconnectRoutine != null)
        {
            StopCoroutine(_reconnectRoutine);
            _reconnectRoutine = null;
        }
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// Runs once per frame after Update: the clock and Master timeout first, then the guest's
    /// commit timeout, then any forfeit flagged by transitions earlier in the frame.
    /// </summary>
    private void LateUpdate()
    {
        UpdateAuthoritativeClock();
        ProcessActionCommitTimeout();
        ProcessPendingDisconnectForfeit();
    }

    /// <summary>
    /// Handler for the core session's TransitionApplied event. On the Master it turns a local
    /// accepted transition into a commit; on a guest any local transition is treated as divergence.
    /// </summary>
    private void OnCoreTransitionApplied(ChessMelee.Core.RuleTransition transition)
    {
        // Remote commits and snapshots also raise TransitionApplied. Those are ignored here so
        // nothing is echoed back.
        if (_isApplyingRemoteCoreAction || _isApplyingSnapshot)
            return;
        // Rejected transitions and transitions without an action are never sent; guests only ever
        // replay accepted commits.
        if (transition == null || transition.Result == null ||
            !transition.Result.Accepted || transition.Action == null)
            return;
        if (GameMgr.Instance.CurrentMode != GameMgr.GameMode.Network ||
            !PhotonNetwork.InRoom)
            return;

        if (PhotonNetwork.IsMasterClient)
        {
            RefreshDeadlineAfterTransition(transition);
            // A finished match ends disconnect grace, so no forfeit follows the result.
            if (transition.State != null && transition.State.Result.IsFinished)
            {
                PhotonMatchRoomPolicy.MarkFinished(PhotonNetwork.CurrentRoom);
                ClearDisconnectGrace("match_finished");
            }
            // Same order as the remote-intent path in CoordinatePhotonEvent: build, attach clock
            // and grace metadata, record for dedup, send, then evaluate grace. Guests need the
            // metadata because ApplyCoreCommit resyncs on a commit without it.
            ExitGames.Client.Photon.Hashtable commit =
                BuildCoreCommit(transition);
            AttachAuthorityMetadata(commit);
            RememberProcessedAction(transition.Action, commit);
            SendCommitToOthers(commit);
            EvaluateDisconnectGraceAfterTransition(transition);
        }
        else
        {
            // A non-Master client must never change core state ahead of the Master. Doing so is
            // treated as divergence, and a snapshot is requested.
            Debug.LogError(
                "[CoreNetwork] 非 Master 在收到权威确认前提交了本地 Core Transition；已停止上报并请求纠错快照。");
            BeginResync("local_transition_before_commit");
        }
    }

    /// <summary>
    /// Classifies the joined room. A resume must match the expected room, match id, protocol and
    /// seats, then walks the state machine to RestoringPlayer and waits for the Player object; a
    /// fresh guest waits for a snapshot, and a fresh Master does nothing more here.
    /// </summary>
    public override void OnJoinedRoom()
    {
        base.OnJoinedRoom();
        // Room readiness is re-evaluated first so input reflects the player count before any
        // recovery decision.
        UpdateRoomReadyFlag();
        CaptureFrozenSeats();
        CacheCurrentRoomIdentity();
        // && binds tighter than ||, so the lobby check forms the first alternative and either
        // recovery state alone also counts as a resume.
        bool resumeRequested =
            NetworkLobbyMgr.Instance != null &&
            NetworkLobbyMgr.Instance.IsRestoringResumedRoom(
                PhotonNetwork.CurrentRoom) ||
            _recoveryState == NetworkRecoveryState.RejoiningRoom ||
            _recoveryState == NetworkRecoveryState.NetworkLost;
        NetworkRoomJoinClassification membership =
            ClassifyJoinedRoom(resumeRequested);
        // Protocol, finished and invalid-session outcomes all end as IncompatibleSession, each
        // with its own reason, and no rejoin is tried.
        if (membership == NetworkRoomJoinClassification.IncompatibleProtocol)
        {
            FailRecoveryTerminal(
                NetworkRecoveryState.IncompatibleSession,
                "旧协议房间无法恢复");
            return;
        }
        if (membership == NetworkRoomJoinClassification.FinishedMatch)
        {
            FailRecoveryTerminal(
                NetworkRecoveryState.IncompatibleSession,
                "目标房间已终局");
            return;
        }
        if (membership == NetworkRoomJoinClassification.InvalidSession)
        {
            FailRecoveryTerminal(
                NetworkRecoveryState.IncompatibleSession,
                "房间、对局或冻结座位身份不匹配");
            return;
        }
        if (membership == NetworkRoomJoinClassification.ResumeMatch)
        {
            if (_recoveryState == NetworkRecoveryState.Ready)
                TransitionRecoveryState(
                    NetworkRecoveryState.NetworkLost,
                    "resume_room_joined");
            if (_recoveryState == NetworkRecoveryState.NetworkLost)
                TransitionRecoveryState(
                    NetworkRecoveryState.RejoiningRoom,
                    "room_join_callback");
            TransitionRecoveryState(
                NetworkRecoveryState.RestoringPlayer,
                "room_identity_validated");
            // A validated resume clears authority and revision, so only a snapshot after the
            // player is restored can reopen input.
            _hasAuthoritativeSnapshot = false;
            _isAwaitingAuthoritativeResult = false;
            GameMgr.Instance.canAct = false;
            _lastAppliedRevision = -1L;
            SetRecoveryUi(true, "房间身份有效，正在恢复缓存玩家...");
            return;
        }
        // A fresh Master needs no snapshot, since its own core is the authority.
        if (!PhotonNetwork.IsMasterClient)
        {
            // 全新对战只信任再次完成验证握手后的快照。
            _lastAppliedRevision = -1L;
            TransitionRecoveryState(
                NetworkRecoveryState.AwaitingSnapshot,
                "fresh_non_master_join");
            StartSnapshotRequestRetry();
        }
    }

    /// <summary>
    /// Only the Master reacts: it recaptures seats, ends grace for a returning actor and sends that
    /// actor a snapshot to rebuild from.
    /// </summary>
    public override void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
    {
        base.OnPlayerEnteredRoom(newPlayer);
        UpdateRoomReadyFlag();

        if (PhotonNetwork.IsMasterClient)
        {
            CaptureFrozenSeats();
            // If the grace actor returns as an active player, the grace period is cancelled before
            // the snapshot goes out.
            if (newPlayer != null &&
                newPlayer.ActorNumber == _inactiveActorNumber &&
                !newPlayer.IsInactive)
            {
                ClearDisconnectGrace("opponent_rejoined");
            }
            // Targeted sends skip the IsFullSnapshotReasonAllowed filter that SyncNow applies, so
            // these reasons need not pass it.
            if (newPlayer != null)
                SendSnapshotToTargets(
                    new[] { newPlayer.ActorNumber },
                    "reconnect_player_joined");
            else
                SendSnapshotToOthers("player_joined");
        }
    }

    /// <summary>
    /// May start disconnect grace on the Master; on a guest HandlePlayerDeparture returns at once.
    /// </summary>
    public override void OnPlayerLeftRoom(Photon.Realtime.Player otherPlayer)
    {
        base.OnPlayerLeftRoom(otherPlayer);
        UpdateRoomReadyFlag();

        HandlePlayerDeparture(otherPlayer);
    }

    /// <summary>
    /// Recomputes authority after a Master handover. The new Master restores or starts the turn
    /// clock, raises the epoch, publishes the deadline, picks up an inactive player and sends a
    /// snapshot; a guest drops authority and asks for one. Nothing happens once recovery is
    /// terminal.
    /// </summary>
    public override void OnMasterClientSwitched(Photon.Realtime.Player newMasterClient)
    {
        base.OnMasterClientSwitched(newMasterClient);
        CaptureFrozenSeats();
        if (NetworkRecoveryStatePolicy.IsTerminal(_recoveryState))
            return;

        if (PhotonNetwork.LocalPlayer != null &&
            newMasterClient != null &&
            PhotonNetwork.LocalPlayer.ActorNumber == newMasterClient.ActorNumber)
        {
            // The clock is settled before the epoch rises, because TryRestoreDeadlineFromRoom
            // refuses a room epoch below the local one; raising first would reject the previous
            // Master's deadline, which carries the old epoch.
            EnsureDeadlineForCurrentTurn();
            // Each new Master raises the epoch, so clients and room properties refuse clock
            // metadata from the previous Master.
            _authorityEpoch = Math.Max(1, _authorityEpoch + 1);
            _hasAuthoritativeSnapshot = true;
            PublishDeadlineToRoom();
            // Looks for a player already marked inactive so grace continues under the new Master.
            CaptureInactivePlayerFromRoom();
            SendSnapshotToOthers("master_switched");
            if (_recoveryState == NetworkRecoveryState.AwaitingSnapshot)
                CompleteConnectionRecovery("became_master");
        }
        else if (!PhotonNetwork.IsMasterClient)
        {
            // The client that did not become Master drops authority and waits for the new Master's
            // state.
            _hasAuthoritativeSnapshot = false;
            _isAwaitingAuthoritativeResult = true;
            _actionCommitDeadline = -1f;
            // After a Master switch the client drops authority and revision -1 lets the new
            // Master's snapshot through, even if its revision is lower.
            _lastAppliedRevision = -1L;
            GameMgr.Instance.canAct = false;
            if (_recoveryState != NetworkRecoveryState.RestoringPlayer)
            {
                TransitionRecoveryState(
                    NetworkRecoveryState.AwaitingSnapshot,
                    "master_switched");
                StartSnapshotRequestRetry();
            }
        }
    }

    /// <summary>
    /// IOnEventCallback entry point, registered through AddCallbackTarget in OnEnable.
    /// </summary>
    public void OnEvent(EventData photonEvent)
    {
        CoordinatePhotonEvent(photonEvent);
    }

    public override void OnRoomPropertiesUpdate(
        ExitGames.Client.Photon.Hashtable propertiesThatChanged)
    {
        base.OnRoomPropertiesUpdate(propertiesThatChanged);
        CoordinateRoomPropertiesUpdate(propertiesThatChanged);
    }

    /// <summary>
    /// Turns a transport disconnect into recovery. Ignored outside network mode, after game over,
    /// without a cached room, or once terminal; ApplicationQuit and non-retryable causes end
    /// recovery, while retryable ones destroy local networked objects and schedule a backoff
    /// reconnect.
    /// </summary>
    public override void OnDisconnected(DisconnectCause cause)
    {
        base.OnDisconnected(cause);
        // Stored before any early return so the diagnostic always reports the latest cause.
        _lastDisconnectCause = cause;
        if (GameMgr.Instance.CurrentMode != GameMgr.GameMode.Network ||
            GameMgr.Instance.isGameOver ||
            string.IsNullOrWhiteSpace(_cachedRoomName))
        {
            return;
        }

        if (NetworkRecoveryStatePolicy.IsTerminal(_recoveryState))
            return;
        // A quit ends as ExplicitQuit, which FailRecoveryTerminal exempts from the return to the
        // menu.
        if (cause == DisconnectCause.ApplicationQuit)
        {
            FailRecoveryTerminal(
                NetworkRecoveryState.ExplicitQuit,
                "application_quit");
            return;
        }

        GameMgr.Instance.canAct = false;
        _hasAuthoritativeSnapshot = false;
        // NetworkLost is entered before the retryable check, so even a non-retryable cause passes
        // through it on the way to a terminal state.
        TransitionRecoveryState(
            NetworkRecoveryState.NetworkLost,
            $"transport_disconnected_{GetDisconnectCategory(cause)}");
        if (!IsRetryableDisconnectCause(cause))
        {
            // A disconnect by client logic counts as a deliberate quit; every other non-retryable
            // cause counts as a server failure.
            NetworkRecoveryState terminal =
                cause == DisconnectCause.DisconnectByClientLogic
                    ? NetworkRecoveryState.ExplicitQuit
                    : NetworkRecoveryState.ServerFailure;
            FailRecoveryTerminal(
                terminal,
                $"不可重试的 Photon 断线：{GetDisconnectCategory(cause)}");
            return;
        }
        // Local networked objects are destroyed before a retryable reconnect, and cached room
        // events rebuild the player on rejoin.
        PhotonNetwork.DestroyAll(true);
        Debug.Log("[Reconnect] 已清理本地网络实例，等待缓存事件重建 Player。");
        // Clamps a negative count to zero; a positive count from an earlier failed cycle is kept,
        // so backoff continues where it stopped.
        if (_reconnectAttempt <= 0)
            _reconnectAttempt = 0;
        ScheduleNextReconnectAttempt();
    }

    /// <summary>
    /// Second half of the full-connect fallback in ReconnectAfterDelay. It acts only while
    /// RejoiningRoom with the rejoin flag set, and clears the flag before trying so the rejoin is
    /// issued once.
    /// </summary>
    public override void OnConnectedToMaster()
    {
        base.OnConnectedToMaster();
        if (_recoveryState != NetworkRecoveryState.RejoiningRoom ||
            !_rejoinAfterMasterConnection)
            return;
        _rejoinAfterMasterConnection = false;
        // False means the rejoin was not queued; dropping back to NetworkLost lets
        // ScheduleNextReconnectAttempt accept the next step.
        if (!PhotonNetwork.RejoinRoom(_cachedRoomName))
        {
            Debug.LogWarning("[Reconnect] RejoinRoom 未启动，等待下一次退避重试。");
            TransitionRecoveryState(
                NetworkRecoveryState.NetworkLost,
                "rejoin_not_started");
            ScheduleNextReconnectAttempt();
        }
    }

    /// <summary>
    /// A failed rejoin goes back to NetworkLost and schedules the next backoff step; joins outside
    /// recovery are ignored.
    /// </summary>
    public override void OnJoinRoomFailed(short returnCode, string message)
    {
        base.OnJoinRoomFailed(returnCode, message);
        if (_recoveryState != NetworkRecoveryState.RejoiningRoom)
            return;

        Debug.LogWarning(
            $"[Reconnect] 重返房间失败 code={returnCode}, message={message}");
        TransitionRecoveryState(
            NetworkRecoveryState.NetworkLost,
            $"join_room_failed_{returnCode}");
        ScheduleNextReconnectAttempt();
    }

    /// <summary>
    /// Public request for a full snapshot broadcast, honoured only on the Master with a live core,
    /// outside a snapshot apply, and for whitelisted reasons.
    /// </summary>
    public void SyncNow(string reason)
    {
        if (!CanSync())
            return;

        if (_isApplyingSnapshot)
            return;
        if (!PhotonNetwork.IsMasterClient)
            return;
        // Full snapshots go out only for reasons naming join, reconnect, correction,
        // master_switched, rematch or manual. Routine moves travel as commits.
        if (!IsFullSnapshotReasonAllowed(reason))
            return;

        SendSnapshotToOthers(reason);
    }

    /// <summary>
    /// Harness entry for injecting an action. A guest uses the normal intent path; the Master
    /// applies directly and publishes, which reaches OnCoreTransitionApplied and broadcasts the
    /// commit.
    /// </summary>
    internal bool TrySubmitNetworkTestAction(
        ChessMelee.Core.GameAction action,
        out string error)
    {
        error = string.Empty;
        if (!ChessMelee.NetworkTesting.PhotonDualClientTestRuntime.IsEnabled)
        {
            error = "Network test actions require the command-line harness.";
            return false;
        }
        if (action == null || !ChessMelee.RuntimeRules.CoreGameSession.Instance.IsInitialized)
        {
            error = "Core state or action is unavailable.";
            return false;
        }
        if (!PhotonNetwork.IsMasterClient)
        {
            bool queued = SubmitActionIntent(action);
            if (!queued)
                error = "The action intent was not queued.";
            return queued;
        }

        // The Master overwrites the expected revision with its own so the action is judged against
        // the live state.
        action.ExpectedRevision =
            ChessMelee.RuntimeRules.CoreGameSession.Instance.State.Revision;
        ChessMelee.Core.RuleTransition transition =
            ChessMelee.RuntimeRules.CoreGameSession.Instance.ApplyDeferred(action);
        if (transition.Result == null || !transition.Result.Accepted)
        {
            error = transition.Result == null
                ? "The authority returned no result."
                : $"{transition.Result.RejectionCode}: {transition.Result.Message}";
            return false;
        }

        GameMgr.Instance.ApplyAuthoritativeTransition(transition);
        // Publish raises TransitionApplied while _isApplyingRemoteCoreAction is false, so
        // OnCoreTransitionApplied builds and sends the commit.
        ChessMelee.RuntimeRules.CoreGameSession.Instance.Publish(transition);
        return true;
    }

    /// <summary>
    /// Harness-only: sends 1 to 8 snapshots to one actor, optionally with a replaced match id. Each
    /// is built from the same state, so all carry the same revision and the receiver's ordering
    /// check drops every copy after one is applied.
    /// </summary>
    internal bool SendNetworkTestSnapshots(
        int targetActor,
        int count,
        string matchIdOverride,
        out string error)
    {
        error = string.Empty;
        if (!ChessMelee.NetworkTesting.PhotonDualClientTestRuntime.IsEnabled)
        {
            error = "Network test snapshots require the command-line harness.";
            return false;
        }
        if (!PhotonNetwork.IsMasterClient ||
            !ChessMelee.RuntimeRules.CoreGameSession.Instance.IsInitialized ||
            targetActor <= 0 || count < 1 || count > 8)
        {
            error = "Snapshot injection requires an initialized Master, a target actor, and count 1..8.";
            return false;
        }
        if (!TryPrepareFrozenSeatsForSnapshot("network_test_injection"))
        {
            error = "Frozen seats are not ready for snapshot injection.";
            return false;
        }
        // Every snapshot is attempted even after one fails to queue; the result reports whether
        // all were queued.
        bool allQueued = true;
        for (int index = 0; index < count; index++)
        {
            ExitGames.Client.Photon.Hashtable snapshot =
                BuildSnapshot("network_test_injection");
            // Only KCoreMatch is replaced; the hash and every other field still describe the real
            // state.
            if (!string.IsNullOrWhiteSpace(matchIdOverride))
                snapshot[KCoreMatch] = matchIdOverride.Trim();
            bool queued = PhotonNetwork.RaiseEvent(
                EvSnapshot, snapshot,
                new RaiseEventOptions { TargetActors = new[] { targetActor } },
                ExitGames.Client.Photon.SendOptions.SendReliable);
            allQueued &= queued;
        }
        // Flushes the queued events now instead of waiting for Photon's next send cycle.
        PhotonNetwork.SendAllOutgoingCommands();
        if (!allQueued)
            error = "At least one injected snapshot was not queued.";
        return allQueued;
    }

    /// <summary>
    /// Harness-only: edits a clone of the Master state so the current team owes one four-chain
    /// choice, validates it, projects it onto the legacy scene and broadcasts it as a snapshot.
    /// </summary>
    internal bool PrepareNetworkTestFourChainState(out string error)
    {
        error = string.Empty;
        if (!ChessMelee.NetworkTesting.PhotonDualClientTestRuntime.IsEnabled)
        {
            error = "Four-chain injection requires the command-line harness.";
            return false;
        }
        if (!PhotonNetwork.IsMasterClient ||
            !ChessMelee.RuntimeRules.CoreGameSession.Instance.IsInitialized)
        {
            error = "Four-chain injection requires the initialized Master.";
            return false;
        }

        ChessMelee.Core.GameState state =
            ChessMelee.RuntimeRules.CoreGameSession.Instance.State.Clone();
        // Picks the lowest-id special definition of the current team. int.MaxValue marks that none
        // was found.
        int definitionId = int.MaxValue;
        foreach (ChessMelee.Core.PieceDefinition definition in
                 state.Configuration.PieceDefinitions.Values)
        {
            if (definition != null && !definition.IsBasic &&
                definition.Team == state.CurrentTeam &&
                definition.Id < definitionId)
            {
                definitionId = definition.Id;
            }
        }
        if (definitionId == int.MaxValue)
        {
            error = "No special definition is available for the current team.";
            return false;
        }

        // Adding to the graveyard raises the issued count by one, so a copy is taken from
        // remaining supply when any is left; snapshot readers check issued plus remaining against
        // MaxCount.
        state.GetPlayer(state.CurrentTeam).Graveyard.Add(definitionId);
        if (state.SpecialSupplyRemaining.TryGetValue(definitionId, out int remaining) &&
            remaining > 0)
        {
            state.SpecialSupplyRemaining[definitionId] = remaining - 1;
        }
        // One pending choice together with the matching phase is the four-chain state the
        // validator then checks.
        state.PendingFourChainChoices = 1;
        state.Phase = ChessMelee.Core.MatchPhase.AwaitingFourChainChoice;
        // The revision is raised, and the changed state must pass the invariant validator before
        // it replaces the live state and is sent out.
        state.Revision++;
        var validationErrors =
            ChessMelee.Core.GameStateInvariantValidator.Validate(state);
        if (validationErrors.Count > 0)
        {
            error = string.Join(" | ", validationErrors);
            return false;
        }

        ChessMelee.RuntimeRules.LegacyGameStateProjection.ApplyToLegacy(
            state, GameMgr.Instance);
        // The edited revision is recorded as applied and authoritative and the deadline restarts
        // before the snapshot goes out.
        _lastAppliedRevision = state.Revision;
        _hasAuthoritativeSnapshot = true;
        _isAwaitingAuthoritativeResult = false;
        _actionCommitDeadline = -1f;
        ResetDeadlineForTurn(state.TurnNumber);
        // The reason contains both manual and four_chain, so it passes the full-snapshot filter
        // and also carries the pending four-choice combo when one is recorded.
        SendSnapshotToOthers("manual_four_chain_network_test");
        RefreshLocalInputAvailability();
        return true;
    }

    /// <summary>
    /// Case-insensitive substring match: reasons such as snapshot_request or player_joined pass,
    /// while place_piece_done does not.
    /// </summary>
    private static bool IsFullSnapshotReasonAllowed(string reason)
    {
        if (string.IsNullOrWhiteSpace(reason))
        {
            return false;
        }

        return reason.IndexOf("join", StringComparison.OrdinalIgnoreCase) >= 0 ||
               reason.IndexOf("reconnect", StringComparison.OrdinalIgnoreCase) >= 0 ||
               reason.IndexOf("correction", StringComparison.OrdinalIgnoreCase) >= 0 ||
               reason.IndexOf("master_switched", StringComparison.OrdinalIgnoreCase) >= 0 ||
               reason.IndexOf("rematch", StringComparison.OrdinalIgnoreCase) >= 0 ||
               reason.IndexOf("manual", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Resets per-match state for a rematch, then adopts the given id over the room id that the
    /// reset captured; a blank id leaves the expected id empty, which accepts a snapshot of any
    /// match.
    /// </summary>
    public void PrepareForRematchTransition(string matchId)
    {
        ResetTransientStateForNewMatch();
        _expectedMatchId = string.IsNullOrWhiteSpace(matchId) ? string.Empty : matchId;
        _hasAuthoritativeSnapshot = false;
        _isAwaitingAuthoritativeResult = true;
        _actionCommitDeadline = -1f;
        GameMgr.Instance.canAct = false;
        SetRecoveryUi(false, string.Empty);
        RefreshLocalInputAvailability();
    }

    /// <summary>
    /// Stops both recovery coroutines and clears the rejoin flag and intent wait; the recovery
    /// state itself is left unchanged.
    /// </summary>
    public void PrepareForRecoveryAbort()
    {
        if (_snapshotRequestRoutine != null)
        {
            StopCoroutine(_snapshotRequestRoutine);
            _snapshotRequestRoutine = null;
        }

        if (_reconnectRoutine != null)
        {
            StopCoroutine(_reconnectRoutine);
            _reconnectRoutine = null;
        }
        _rejoinAfterMasterConnection = false;
        _isAwaitingAuthoritativeResult = false;
        _actionCommitDeadline = -1f;
        SetRecoveryUi(false, string.Empty);
    }

    /// <summary>
    /// Returns every per-match field to its start value: coroutines stopped, revision -1, queues
    /// and dedup emptied, clock and grace cleared, epoch back to 1, recovery machine reset. The
    /// Master then starts the deadline for the current turn.
    /// </summary>
    public void ResetTransientStateForNewMatch()
    {
        if (_pendingSnapshotRoutine != null)
        {
            StopCoroutine(_pendingSnapshotRoutine);
            _pendingSnapshotRoutine = null;
        }

        if (_snapshotRequestRoutine != null)
        {
            StopCoroutine(_snapshotRequestRoutine);
            _snapshotRequestRoutine = null;
        }

        _lastAppliedRevision = -1L;
        // The Master is its own authority for the new match. Clients wait for a snapshot before
        // they can act.
        _hasAuthoritativeSnapshot = PhotonNetwork.IsMasterClient;
        CaptureExpectedMatchId();
        _processedActions.Clear();
        _isAwaitingAuthoritativeResult = !PhotonNetwork.IsMasterClient;
        _actionCommitDeadline = -1f;
        _pendingSnapshot = null;
        _pendingSnapshotRevision = -1L;
        _bufferedRecoverySnapshot = null;
        _bufferedRecoverySnapshotRevision = -1L;
        _pendingPieceAnimations.Clear();
        _pendingFourChainComboSequence = 0;
        _pendingFourChainComboSenderActor = -1;
        _enemyFourChainMaskActive = false;
        _enemyFourChainMaskSequence = 0;
        _isApplyingSnapshot = false;
        _turnClock.Clear();
        _lastRenderedTime = -1;
        _inactiveActorNumber = -1;
        _graceAutoTurnCompleted = false;
        _graceForfeitTurn = -1;
        _disconnectForfeitPending = false;
        // Because ReadAuthorityMetadata refuses only epochs below the local one, restarting at 1
        // lets the new match's first metadata through.
        _authorityEpoch = 1;
        // The machine is reset without a logged transition, and the terminal diagnostic goes back
        // to Ready with it.
        _recoveryStateMachine.ResetForNewMatch();
        DiagnosticLastTerminalRecoveryState = NetworkRecoveryState.Ready;
        _reconnectAttempt = 0;
        CacheCurrentRoomIdentity();
        if (PhotonNetwork.IsMasterClient &&
            ChessMelee.RuntimeRules.CoreGameSession.Instance.IsInitialized)
        {
            ResetDeadlineForTurn(
                ChessMelee.RuntimeRules.CoreGameSession.Instance.State.TurnNumber);
        }
        ComboHintController.ExitEnemyFourChainMaskIfExists();
    }

    /// <summary>
    /// Concedes for the local player's frozen-seat team. The Master applies the ConcedeAction and
    /// publishes it as a commit; a guest sends it as an intent. Without a core it requests a
    /// snapshot instead.
    /// </summary>
    public void BroadcastConcede(PieceColor loserColor)
    {
        if (!ChessMelee.RuntimeRules.CoreGameSession.Instance.IsInitialized)
        {
            Debug.LogWarning("[CoreNetwork] 规则核心未初始化，拒绝发送投降并请求权威快照。");
            // The concede is dropped rather than queued; the player has to concede again once a
            // snapshot has arrived.
            StartSnapshotRequestRetry();
            return;
        }
        int localActor = PhotonNetwork.LocalPlayer != null
            ? PhotonNetwork.LocalPlayer.ActorNumber
            : -1;
        if (!TryResolveTeamForActor(localActor, out ChessMelee.Core.Team loserTeam))
        {
            Debug.LogWarning("[CoreNetwork] 本地玩家不属于本局冻结座位，拒绝投降。");
            return;
        }
        var action = new ChessMelee.Core.ConcedeAction(loserTeam)
        {
            ExpectedRevision =
                ChessMelee.RuntimeRules.CoreGameSession.Instance.State.Revision
        };

        // The Master's concede reaches guests as an ordinary commit through
        // OnCoreTransitionApplied.
        if (PhotonNetwork.IsMasterClient)
        {
            ChessMelee.Core.RuleTransition transition =
                ChessMelee.RuntimeRules.CoreGameSession.Instance.ApplyDeferred(action);
            if (!transition.Result.Accepted)
            {
                Debug.LogWarning(
                    $"[CoreNetwork] 投降操作被拒绝：{transition.Result.RejectionCode} - {transition.Result.Message}");
                return;
            }
            GameMgr.Instance.ApplyAuthoritativeTransition(transition);
            ChessMelee.RuntimeRules.CoreGameSession.Instance.Publish(transition);
        }
        else
        {
            SubmitActionIntent(action);
        }
    }

    /// <summary>
    /// Guest-only path to the Master. It needs a synced room, no intent in flight, an authoritative
    /// snapshot and a matching seat team; it stamps the expected revision, encodes the action with
    /// the local state hash and seat version, and arms the commit timeout only after Photon queued
    /// the event.
    /// </summary>
    public bool SubmitActionIntent(ChessMelee.Core.GameAction action)
    {
        // The Master never sends intents to itself; its actions are applied directly.
        if (action == null || !CanSync() || PhotonNetwork.IsMasterClient)
            return false;
        // Only one intent can be in flight. A second submission is dropped until a commit or
        // rejection clears the wait.
        if (_isAwaitingAuthoritativeResult)
            return false;
        // Without authority the local state may differ from the Master's and the intent would fail
        // the hash check, so input closes and a snapshot is requested instead.
        if (!_hasAuthoritativeSnapshot)
        {
            GameMgr.Instance.canAct = false;
            StartSnapshotRequestRetry();
            return false;
        }

        ChessMelee.Core.GameState state =
            ChessMelee.RuntimeRules.CoreGameSession.Instance.State;
        int actor = PhotonNetwork.LocalPlayer != null
            ? PhotonNetwork.LocalPlayer.ActorNumber
            : -1;
        // The action's team must equal the sender's frozen seat; the Master repeats this check and
        // rejects with code 3.
        if (!TryResolveTeamForActor(actor, out ChessMelee.Core.Team localTeam) ||
            localTeam != action.Actor)
        {
            Debug.LogWarning("[CoreNetwork] 本地操作阵营与冻结座位不一致，拒绝发送。");
            return false;
        }
        // Stamped before encoding so both the payload and the fingerprint the Master builds
        // include it.
        action.ExpectedRevision = state.Revision;
        ExitGames.Client.Photon.Hashtable payload = EncodeCoreAction(action);
        // Null means the action type has no wire encoding.
        if (payload == null)
            return false;
        // The Master compares this with its own seat version and rejects with code 2 on a
        // mismatch.
        payload[KSeatVersion] = _seatVersion;
        bool queued =
            PhotonNetwork.RaiseEvent(
                EvCoreAction,
                payload,
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
                ExitGames.Client.Photon.SendOptions.SendReliable);
        // The wait starts only if the event actually entered Photon's send queue. Otherwise input
        // stays open and the method returns false.
        _isAwaitingAuthoritativeResult = ChessMelee.Core.NetworkActionWaitPolicy
            .ShouldAwaitCommit(_hasAuthoritativeSnapshot, false, queued);
        if (!queued)
        {
            Debug.LogWarning("[CoreNetwork] 操作意图未进入 Photon 发送队列，保持当前输入状态。");
            RefreshLocalInputAvailability();
            return false;
        }

        // Unscaled time keeps the 4-second commit wait running while the game is paused or
        // time-scaled.
        _actionCommitDeadline = Time.unscaledTime + ActionCommitTimeoutSeconds;
        // Input closes until a commit, a rejection or the timeout settles the intent.
        GameMgr.Instance.canAct = false;
        return true;
    }

    /// <summary>
    /// Master-only relay of a death effect; the payload is row, column, piece id and colour as an
    /// int array.
    /// </summary>
    public void BroadcastPieceDeath(int row, int col, int pieceId, PieceColor color)
    {
        if (!CanSync())
        {
            return;
        }

        if (!PhotonNetwork.IsMasterClient)
        {
            return;
        }

        ExitGames.Client.Photon.Hashtable data = new ExitGames.Client.Photon.Hashtable
        {
            [KProtocolVersion] = ProtocolVersion,
            [KMessageMatch] = ChessMelee.RuntimeRules.CoreGameSession.Instance.State.MatchId,
            [KAnimationData] = new int[] { row, col, pieceId, (int)color }
        };
        PhotonNetwork.RaiseEvent(EvPieceDeath, data,
            new RaiseEventOptions { Receivers = ReceiverGroup.Others },
            ExitGames.Client.Photon.SendOptions.SendReliable);
    }

    /// <summary>
    /// Place, click and cancel-click animations pass the same cell as from and to.
    /// </summary>
    public void BroadcastPiecePlaceAnimation(int row, int col, int pieceId, PieceColor color)
    {
        BroadcastPieceAnimation(PieceAnimationKind.Place, row, col, row, col, pieceId, color);
    }

    public void BroadcastPieceMoveAnimation(
        int fromRow,
        int fromCol,
        int toRow,
        int toCol,
        int pieceId,
        PieceColor color)
    {
        BroadcastPieceAnimation(
            PieceAnimationKind.Move,
            fromRow,
            fromCol,
            toRow,
            toCol,
            pieceId,
            color);
    }

    public void BroadcastPieceClickAnimation(int row, int col, int pieceId, PieceColor color)
    {
        BroadcastPieceAnimation(PieceAnimationKind.Click, row, col, row, col, pieceId, color);
    }

    public void BroadcastPieceCancelClickAnimation(int row, int col, int pieceId, PieceColor color)
    {
        BroadcastPieceAnimation(PieceAnimationKind.CancelClick, row, col, row, col, pieceId, color);
    }

    /// <summary>
    /// Master-only. Numbers each combo, remembers the last four-choice combo for re-sending in
    /// snapshots, and sends to all receivers including itself; PlayIncomingComboToast drops the
    /// sender's own echo.
    /// </summary>
    public void BroadcastComboToast(ComboHintType type, PieceColor actorColor)
    {
        if (!CanSync())
        {
            return;
        }

        if (!PhotonNetwork.IsMasterClient)
        {
            return;
        }

        // Skipped during a snapshot apply, since the snapshot carries its own combo fields.
        if (_isApplyingSnapshot)
        {
            return;
        }

        int local = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1;
        // Pre-increment makes the first sequence 1, keeping 0 as the no-sequence value.
        int comboSequence = ++_localComboSequence;
        _lastLocalComboType = type;
        _lastLocalComboActorColor = actorColor;
        _lastLocalComboSenderActor = local;
        // Only four-choice combos are remembered, because ShouldAttachFourChainComboToSnapshot
        // re-sends just that type.
        if (type == ComboHintType.FourChoice)
        {
            _pendingFourChainComboSequence = comboSequence;
            _pendingFourChainComboActorColor = actorColor;
            _pendingFourChainComboSenderActor = local;
        }
        Debug.Log($"[NetworkCombo] Broadcast combo={type}, actorColor={actorColor}, sender={local}, seq={comboSequence}");
        ExitGames.Client.Photon.Hashtable data = new ExitGames.Client.Photon.Hashtable
        {
            [KProtocolVersion] = ProtocolVersion,
            [KMessageMatch] = ChessMelee.RuntimeRules.CoreGameSession.Instance.State.MatchId,
            [KAnimationData] = new int[] { (int)type, (int)actorColor, local, comboSequence }
        };
        // ReceiverGroup.All includes the Master itself; that copy is filtered as a local echo on
        // receipt.
        PhotonNetwork.RaiseEvent(
            EvComboToast,
            data,
            new RaiseEventOptions { Receivers = ReceiverGroup.All },
            ExitGames.Client.Photon.SendOptions.SendReliable);
    }

    /// <summary>
    /// Dispatches by event code, with each branch checking its own sender and protocol: intents
    /// only on the Master, commits, rejections, deaths and combos only from the Master, snapshots
    /// only from the current Master, and animations only from the seat that owns the piece colour.
    /// </summary>
    private void CoordinatePhotonEvent(EventData photonEvent)
    {
        if (photonEvent == null)
        {
            return;
        }

        // Intent checks run in a fixed order with reject codes: 1 protocol or malformed, 6
        // master-only action, 2 match or seat version, 3 team, 5 reused id, 4 state hash, and 100
        // plus the rule engine's code after the apply.
        if (photonEvent.Code == EvCoreAction)
        {
            if (!PhotonNetwork.IsMasterClient ||
                !ChessMelee.RuntimeRules.CoreGameSession.Instance.IsInitialized)
            {
                return;
            }

            // A payload that is not a hashtable reads as protocol -1 and is rejected as
            // unsupported.
            ExitGames.Client.Photon.Hashtable data = photonEvent.CustomData as ExitGames.Client.Photon.Hashtable;
            // Every payload, including these intents, carries a protocol version. A mismatch is
            // rejected before any decoding.
            if (ReadInt(data, KProtocolVersion, -1) != ProtocolVersion)
            {
                // No action id is known before decoding, so this rejection carries an empty id.
                SendActionRejected(photonEvent.Sender, null, 1,
                    "unsupported_protocol");
                return;
            }
            ChessMelee.Core.GameAction action = DecodeCoreAction(data);
            if (action == null)
            {
                SendActionRejected(photonEvent.Sender, null, 1,
                    "malformed_action");
                return;
            }
            // Disconnect forfeits are raised only by the Master's own grace logic. A client that
            // sends one is rejected with code 6.
            if (action is ChessMelee.Core.DisconnectForfeitAction)
            {
                SendActionRejected(photonEvent.Sender, action.ActionId, 6,
                    "master_only_action");
                return;
            }

            ChessMelee.Core.GameState current =
                ChessMelee.RuntimeRules.CoreGameSession.Instance.State;
            // Uses the payload's top-level matchId, which EncodeCoreAction fills from the sender's
            // own core state.
            if (!string.Equals(
                    ReadString(data, KMessageMatch, string.Empty),
                    current.MatchId,
                    StringComparison.Ordinal))
            {
                SendActionRejected(photonEvent.Sender, action.ActionId, 2,
                    "match_mismatch");
                return;
            }

            // A seat version that differs from the frozen seats means the sender's seat view is
            // out of date, so the action is refused before any team check.
            if (ReadInt(data, KSeatVersion, -1) != _seatVersion)
            {
                SendActionRejected(photonEvent.Sender, action.ActionId, 2,
                    "seat_version_mismatch");
                return;
            }

            // The team is resolved from the frozen seats and the sender's room user id, so an
            // actor cannot act for the other side.
            if (!TryResolveTeamForActor(photonEvent.Sender, out ChessMelee.Core.Team senderTeam) ||
                senderTeam != action.Actor)
            {
                SendActionRejected(photonEvent.Sender, action.ActionId, 3,
                    "sender_team_mismatch");
                return;
            }

            // The fingerprint covers the action type, id, actor, expected revision and the
            // type-specific fields, so two intents with one id compare equal only if they are the
            // same move.
            string fingerprint = BuildActionFingerprint(action);
            // A repeat with the same fingerprint gets the stored commit, sent only to its sender,
            // so a guest whose commit was lost can still stop waiting.
            if (_processedActions.TryGetValue(action.ActionId, out ProcessedAction processed))
            {
                if (string.Equals(
                        processed.Fingerprint,
                        fingerprint,
                        StringComparison.Ordinal))
                {
                    SendCommitToTargets(
                        processed.Commit,
                        new[] { photonEvent.Sender });
                    return;
                }
                SendActionRejected(photonEvent.Sender, action.ActionId, 5,
                    "action_id_reused");
                return;
            }

            // The Master hashes its live state and requires the sender's hash of its own state to
            // match. On a mismatch the sender gets a rejection plus a corrective snapshot, not
            // just the rejection.
            ulong expectedHash = ChessMelee.Core.GameStateHasher.Compute(current);
            if (!TryReadRequiredUlong(
                    data,
                    KActionExpectedHash,
                    out ulong actionHash) ||
                actionHash != expectedHash)
            {
                SendActionRejected(photonEvent.Sender, action.ActionId, 4,
                    "state_hash_mismatch");
                SendSnapshotToTargets(
                    new[] { photonEvent.Sender },
                    "core_action_hash_mismatch");
                return;
            }

            // This flag makes OnCoreTransitionApplied skip the Publish below, so the commit is
            // built and sent once here instead of also going through the local-transition path.
            _isApplyingRemoteCoreAction = true;
            try
            {
                ChessMelee.Core.RuleTransition transition =
                    ChessMelee.RuntimeRules.CoreGameSession.Instance.ApplyDeferred(action);
                if (transition.Result.Accepted)
                {
                    GameMgr.Instance.ApplyAuthoritativeTransition(transition);
                    RefreshDeadlineAfterTransition(transition);
                    ChessMelee.RuntimeRules.CoreGameSession.Instance.Publish(transition);
                    ExitGames.Client.Photon.Hashtable commit =
                        BuildCoreCommit(transition);
                    AttachAuthorityMetadata(commit);
                    // Recorded only after acceptance, so a rejected intent can be resent with the
                    // same id.
                    RememberProcessedAction(action, commit);
                    SendCommitToOthers(commit);
                    EvaluateDisconnectGraceAfterTransition(transition);
                }
                else
                {
                    Debug.LogWarning(
                        $"[CoreNetwork] 拒绝 actor={photonEvent.Sender} 的操作：{transition.Result.RejectionCode} - {transition.Result.Message}");
                    // Offsetting by 100 keeps rule engine codes apart from the transport codes 1
                    // to 6 above.
                    SendActionRejected(
                        photonEvent.Sender,
                        action.ActionId,
                        100 + (int)transition.Result.RejectionCode,
                        transition.Result.RejectionCode.ToString());
                }
            }
            finally
            {
                _isApplyingRemoteCoreAction = false;
            }
        }
        else if (photonEvent.Code == EvCoreCommit)
        {
            // Commits are dropped on the Master and on a guest without a core; ApplyCoreCommit
            // handles a missing authority itself.
            if (PhotonNetwork.IsMasterClient ||
                !ChessMelee.RuntimeRules.CoreGameSession.Instance.IsInitialized)
            {
                return;
            }
            if (!IsEventFromMaster(photonEvent, "操作确认")) return;
            ApplyCoreCommit(photonEvent.CustomData as ExitGames.Client.Photon.Hashtable);
        }
        else if (photonEvent.Code == EvCoreRejected)
        {
            if (PhotonNetwork.IsMasterClient)
            {
                return;
            }
            if (!IsEventFromMaster(photonEvent, "操作拒绝")) return;

            ExitGames.Client.Photon.Hashtable data =
                photonEvent.CustomData as ExitGames.Client.Photon.Hashtable;
            // A rejection for another match, or one arriving before authority, is dropped without
            // reopening input.
            if (data == null || ReadInt(data, KProtocolVersion, -1) != ProtocolVersion)
            {
                return;
            }
            string messageMatch = ReadString(data, KMessageMatch, string.Empty);
            if (!_hasAuthoritativeSnapshot || !IsCurrentMatch(messageMatch))
            {
                return;
            }

            Debug.LogWarning(
                $"[CoreNetwork] Master 拒绝操作 action={ReadString(data, KActionId, string.Empty)}, code={ReadInt(data, KRejectCode, -1)}, reason={ReadString(data, KRejectMessage, string.Empty)}");
            // A rejection reopens input only if the local revision and hash still match the
            // Master's state at rejection time. Otherwise local state has drifted and a snapshot
            // is requested.
            if (!TryReadRequiredUlong(data, KCoreHash, out ulong rejectHash) ||
                ReadLong(data, KRevision, -1) !=
                    ChessMelee.RuntimeRules.CoreGameSession.Instance.State.Revision ||
                rejectHash !=
                    ChessMelee.Core.GameStateHasher.Compute(
                        ChessMelee.RuntimeRules.CoreGameSession.Instance.State))
            {
                BeginResync("action_rejected_state_mismatch");
                return;
            }
            // Local revision and hash still equal the Master's, so only the wait is lifted and
            // input reopens.
            _isAwaitingAuthoritativeResult = false;
            _actionCommitDeadline = -1f;
            RefreshLocalInputAvailability();
        }
        else if (photonEvent.Code == EvSnapshotRequest)
        {
            // The Master answers only requests with matching protocol, seat version and match id,
            // and only from an actor seated in this match.
            if (!PhotonNetwork.IsMasterClient)
            {
                return;
            }
            // A sender of 0 or less is not a player actor, so there is nobody to answer.
            int requester = photonEvent.Sender;
            if (requester <= 0)
            {
                return;
            }
            ExitGames.Client.Photon.Hashtable requestData =
                photonEvent.CustomData as ExitGames.Client.Photon.Hashtable;
            if (requestData == null ||
                ReadInt(requestData, KProtocolVersion, -1) != ProtocolVersion ||
                ReadInt(requestData, KSeatVersion, -1) != _seatVersion ||
                !string.Equals(
                    ReadString(requestData, KMessageMatch, string.Empty),
                    ChessMelee.RuntimeRules.CoreGameSession.Instance.State.MatchId,
                    StringComparison.Ordinal))
            {
                Debug.LogWarning($"[CoreNetwork] 拒绝身份或对局版本不匹配的快照请求，sender={requester}。");
                return;
            }
            // An actor without a frozen seat gets no reply.
            if (!TryResolveTeamForActor(requester, out _))
                return;
            SendSnapshotToTargets(new[] { requester }, "snapshot_request");
        }
        else if (photonEvent.Code == EvSnapshot)
        {
            // Counted before any check, so every drop below also increments the ignored counter.
            _diagnosticSnapshotReceivedCount++;
            // Only the current Master may send snapshots. Anything else is counted as ignored for
            // diagnostics.
            if (PhotonNetwork.MasterClient == null || photonEvent.Sender != PhotonNetwork.MasterClient.ActorNumber)
            {
                _diagnosticSnapshotIgnoredCount++;
                Debug.LogWarning($"[CoreNetwork] 忽略非 Master 快照，sender={photonEvent.Sender}");
                return;
            }

            ExitGames.Client.Photon.Hashtable data = photonEvent.CustomData as ExitGames.Client.Photon.Hashtable;
            if (data == null)
            {
                _diagnosticSnapshotIgnoredCount++;
                return;
            }

            if (ReadInt(data, KProtocolVersion, -1) != ProtocolVersion)
            {
                _diagnosticSnapshotIgnoredCount++;
                Debug.LogWarning("[CoreNetwork] 忽略协议版本不兼容的快照。");
                return;
            }

            // The sender field inside the payload must equal Photon's sender actor. A relayed or
            // mislabelled snapshot is dropped.
            int payloadSender = ReadInt(data, KSender, -1);
            if (payloadSender != photonEvent.Sender)
            {
                _diagnosticSnapshotIgnoredCount++;
                Debug.LogWarning($"[CoreNetwork] 忽略 payload sender 与 Photon sender 不一致的快照，payload={payloadSender}, photon={photonEvent.Sender}。");
                return;
            }

            // An empty id fails the expected-id comparison below once an expected id is set.
            string incomingMatchId = ReadString(data, KCoreMatch, string.Empty);
            // While the expected id still starts with "pending-", the room's match id is read
            // again. Snapshots wait until the room publishes the real id.
            if (_expectedMatchId.StartsWith("pending-", StringComparison.Ordinal))
            {
                CaptureExpectedMatchId();
                if (_expectedMatchId.StartsWith("pending-", StringComparison.Ordinal))
                {
                    _diagnosticSnapshotIgnoredCount++;
                    Debug.LogWarning("[CoreNetwork] 房间的新局 matchId 尚未就绪，暂不接收快照。");
                    return;
                }
            }
            // With an expected match id set, snapshots for any other match are counted as stale
            // and dropped, even before authority has been gained.
            if (!string.IsNullOrWhiteSpace(_expectedMatchId) &&
                !string.Equals(incomingMatchId, _expectedMatchId, StringComparison.Ordinal))
            {
                _diagnosticSnapshotIgnoredCount++;
                _diagnosticStaleMatchEventCount++;
                Debug.LogWarning(
                    $"[CoreNetwork] 忽略非当前房间对局快照 match={incomingMatchId}, expected={_expectedMatchId}");
                return;
            }

            // With authority, the snapshot must also match the live core's match id; before
            // authority only the expected id above applies.
            if (_hasAuthoritativeSnapshot && !IsCurrentMatch(incomingMatchId))
            {
                _diagnosticSnapshotIgnoredCount++;
                _diagnosticStaleMatchEventCount++;
                Debug.LogWarning($"[CoreNetwork] 忽略其他对局快照 match={incomingMatchId}");
                return;
            }

            ApplyIncomingSnapshot(data);
        }
        else if (photonEvent.Code == EvPieceDeath)
        {
            // Death effects only play for the current match; the payload holds row, column, piece
            // id and colour.
            if (!IsEventFromMaster(photonEvent, "棋子死亡")) return;
            ExitGames.Client.Photon.Hashtable data = photonEvent.CustomData as ExitGames.Client.Photon.Hashtable;
            if (data == null ||
                ReadInt(data, KProtocolVersion, -1) != ProtocolVersion ||
                !IsCurrentMatch(ReadString(data, KMessageMatch, string.Empty)))
                return;
            int[] payload = ReadIntArrayPayload(data[KAnimationData]);
            if (payload.Length < 4 ||
                !ChessMelee.RuntimeRules.FactionMapping.TryParsePieceColor(
                    payload[3], out PieceColor color))
                return;
            GameMgr.Instance.PlayNetworkPieceDeath(
                payload[0], payload[1], payload[2], color);
        }
        else if (photonEvent.Code == EvComboToast)
        {
            if (!IsEventFromMaster(photonEvent, "连击提示")) return;
            ExitGames.Client.Photon.Hashtable data = photonEvent.CustomData as ExitGames.Client.Photon.Hashtable;
            if (data == null ||
                ReadInt(data, KProtocolVersion, -1) != ProtocolVersion ||
                !IsCurrentMatch(ReadString(data, KMessageMatch, string.Empty)))
                return;
            int[] payload = ReadIntArrayPayload(data[KAnimationData]);
            // A combo needs at least its type and actor colour.
            if (payload.Length < 2)
                return;
            int typeValue = payload[0];
            int actorValue = payload[1];
            // Combo payloads may have 2 to 4 elements. A missing sender falls back to Photon's
            // sender, and a missing sequence becomes 0, which skips the duplicate check.
            int senderActorValue = payload.Length >= 3 ? payload[2] : photonEvent.Sender;
            int comboSequenceValue = payload.Length >= 4 ? payload[3] : 0;
            if (!Enum.IsDefined(typeof(ComboHintType), typeValue) ||
                !ChessMelee.RuntimeRules.FactionMapping.TryParsePieceColor(
                    actorValue, out PieceColor actorColor))
                return;
            PlayIncomingComboToast(
                (ComboHintType)typeValue,
                actorColor,
                senderActorValue,
                comboSequenceValue,
                "event");
        }
        else if (photonEvent.Code == EvPieceAnimation)
        {
            // Any client sends piece animations, not only the Master, so the checks below bind
            // each one to its Photon sender and to the seat that owns the piece colour.
            ExitGames.Client.Photon.Hashtable data = photonEvent.CustomData as ExitGames.Client.Photon.Hashtable;
            if (data == null ||
                ReadInt(data, KProtocolVersion, -1) != ProtocolVersion ||
                !IsCurrentMatch(ReadString(data, KMessageMatch, string.Empty)))
                return;
            int[] payload = ReadIntArrayPayload(data[KAnimationData]);
            // Fewer than seven elements cannot hold kind, from, to, piece id and colour.
            if (payload.Length < 7)
                return;
            // Older 7-element animation payloads carry no sender, so Photon's sender is used.
            // Newer payloads must name the same actor as Photon.
            int senderActorValue = payload.Length >= 8 ? payload[7] : photonEvent.Sender;

            if (senderActorValue != photonEvent.Sender)
                return;
            // An actor's own animation is never replayed back to it.
            if (PhotonNetwork.LocalPlayer != null &&
                senderActorValue == PhotonNetwork.LocalPlayer.ActorNumber)
                return;

            int animationKindValue = payload[0];
            int actorColorValue = payload[6];
            if (!Enum.IsDefined(typeof(PieceAnimationKind), animationKindValue) ||
                !ChessMelee.RuntimeRules.FactionMapping.TryParsePieceColor(
                    actorColorValue, out PieceColor actorColor))
            {
                return;
            }
            // An animation is kept only if the sender's frozen seat owns the piece colour it
            // animates.
            if (!TryResolveTeamForActor(photonEvent.Sender, out ChessMelee.Core.Team animationTeam) ||
                animationTeam != ChessMelee.RuntimeRules.LegacyGameStateProjection
                    .ToCoreTeam(actorColor))
            {
                return;
            }

            // The ninth element, when present, is the sender's sequence used to replace a queued
            // duplicate; ExpireAt uses unscaled time so a pause does not stretch the wait.
            PendingPieceAnimation animation = new PendingPieceAnimation
            {
                Kind = (PieceAnimationKind)animationKindValue,
                FromRow = payload[1],
                FromCol = payload[2],
                ToRow = payload[3],
                ToCol = payload[4],
                PieceId = payload[5],
                Color = actorColor,
                SenderActor = senderActorValue,
                Sequence = payload.Length >= 9 ? payload[8] : 0,
                ExpireAt = Time.unscaledTime + PendingPieceAnimationLifetime
            };
            QueueOrPlayPieceAnimation(animation);
        }
        else if (photonEvent.Code == EvConcede)
        {
            // Deprecated concede packet. Concession is now applied only through
            // EvCoreAction/EvCoreCommit; accepting this event would bypass Core.
            Debug.LogWarning("[CoreNetwork] 忽略已废弃的投降事件；投降必须通过 ActionIntent/ActionCommit。");
        }
    }

    /// <summary>
    /// Compares Photon's reported sender with the current Master's actor number, so a former
    /// Master's late events fail after a handover.
    /// </summary>
    private static bool IsEventFromMaster(EventData photonEvent, string label)
    {
        if (PhotonNetwork.MasterClient != null && photonEvent != null && photonEvent.Sender == PhotonNetwork.MasterClient.ActorNumber)
        {
            return true;
        }

        Debug.LogWarning($"[CoreNetwork] 忽略非 Master 的{label}事件，sender={photonEvent?.Sender}");
        return false;
    }

    /// <summary>
    /// Rebuilds a GameState from a snapshot hashtable. Every field is required, typed exactly and
    /// range-checked; pieces, stock, graveyard and supply must balance against MaxCount; the
    /// rebuilt state's hash must equal the sent hash. Any exception becomes false with a log and a
    /// null result.
    /// </summary>
    private bool TryReadCoreSnapshot(
        ExitGames.Client.Photon.Hashtable data,
        out ChessMelee.Core.GameState restored)
    {
        restored = null;
        try
        {
            if (data == null)
                throw new InvalidOperationException("Snapshot payload is null.");

            int schemaVersion = ReadRequiredInt(data, KCoreSchema);
            // Only schema 1 is understood.
            if (schemaVersion != 1)
            {
                throw new InvalidOperationException(
                    $"Unsupported Core schema {schemaVersion}.");
            }

            // The configuration is not sent: it is rebuilt locally from the seed derived from the
            // match id and from local level and piece data.
            string matchId = ReadRequiredString(data, KCoreMatch, 128);
            ulong matchSeed = ChessMelee.Core.MatchRandomSeedPolicy.FromMatchId(matchId);
            var configuration =
                ChessMelee.RuntimeRules.CorePieceDefinitionMapper.CreateConfiguration(
                    GameMgr.SIZE,
                    LevelConfig.CurrentPieceCount,
                    matchSeed,
                    DataMgr.Instance.pieceDataList);

            // All scalar fields are read before any range check, so a missing field is reported
            // before an invalid one.
            long revision = ReadRequiredLong(data, KRevision);
            int turn = ReadRequiredInt(data, KTurn);
            int color = ReadRequiredInt(data, KPieceColor);
            int phase = ReadRequiredInt(data, KCorePhase);
            int pending = ReadRequiredInt(data, KCorePending);
            int nextPieceInstanceId = ReadRequiredInt(data, KCoreNextPiece);
            long random = ReadRequiredLong(data, KCoreRandom);
            int outcome = ReadRequiredInt(data, KCoreOutcome);
            int winner = ReadRequiredInt(data, KCoreWinner);
            int reason = ReadRequiredInt(data, KCoreEndReason);
            int blackNum = ReadRequiredInt(data, KBlackNum);
            int whiteNum = ReadRequiredInt(data, KWhiteNum);
            int time = ReadRequiredInt(data, KTime);

            // Team values go through FactionMapping so only defined teams pass; the winner must
            // parse too, even when the match is not finished.
            if (!ChessMelee.RuntimeRules.FactionMapping.TryParseTeam(color, out ChessMelee.Core.Team currentTeam))
                throw new InvalidOperationException($"Current team value is invalid: {color}.");
            if (!ChessMelee.RuntimeRules.FactionMapping.TryParseTeam(winner, out ChessMelee.Core.Team winningTeam))
                throw new InvalidOperationException($"Winner team value is invalid: {winner}.");
            if (!Enum.IsDefined(typeof(ChessMelee.Core.MatchPhase), phase))
                throw new InvalidOperationException($"Match phase value is invalid: {phase}.");
            if (!Enum.IsDefined(typeof(ChessMelee.Core.MatchOutcome), outcome))
                throw new InvalidOperationException($"Match outcome value is invalid: {outcome}.");
            if (!Enum.IsDefined(typeof(ChessMelee.Core.MatchEndReason), reason))
                throw new InvalidOperationException($"Match end reason value is invalid: {reason}.");
            // The random state must be nonzero, turns start at 1 and instance ids at 1. Zero or
            // negative values here mean a corrupt snapshot.
            if (revision < 0 || turn < 1 || pending < 0 || nextPieceInstanceId < 1 || random == 0)
                throw new InvalidOperationException("Snapshot revision, turn, pending count, next instance or random state is invalid.");
            if (time < 0)
                throw new InvalidOperationException("Snapshot time cannot be negative.");
            // Remaining basic pieces per team must lie in 0 up to the configured initial amount.
            // Board plus remaining is checked again once the pieces are counted.
            if (blackNum < 0 || blackNum > configuration.InitialBasicPiecesPerTeam ||
                whiteNum < 0 || whiteNum > configuration.InitialBasicPiecesPerTeam)
                throw new InvalidOperationException("Snapshot basic piece count is outside the configured range.");

            // Each piece row has 6 ints: instance id, definition id, team, row, column and spirit
            // flag. There are at most SIZE*SIZE rows, one per cell.
            var pieceRows = ReadRequiredIntRows(
                data,
                KCorePieces,
                6,
                GameMgr.SIZE * GameMgr.SIZE);
            // Ids, occupied cells and per-definition counts are filled in one pass so duplicates
            // and conservation can be checked without a second loop.
            var pieces = new List<ChessMelee.Core.PieceSnapshot>(pieceRows.Count);
            var ids = new HashSet<int>();
            var occupiedCells = new HashSet<ChessMelee.Core.CellPosition>();
            var boardDefinitionCounts = new Dictionary<int, int>();
            int boardBlack = 0, boardWhite = 0, maximumInstanceId = 0;
            foreach (int[] row in pieceRows)
            {
                // Instance ids must be positive and unique. Every piece must sit inside the board
                // on its own cell.
                if (row[0] <= 0 || !ids.Add(row[0]))
                    throw new InvalidOperationException("Piece instance id is invalid or duplicated.");
                if (!ChessMelee.RuntimeRules.FactionMapping.TryParseTeam(
                        row[2], out ChessMelee.Core.Team team))
                {
                    throw new InvalidOperationException($"Piece team value is invalid: {row[2]}.");
                }
                if (row[3] < 0 || row[3] >= GameMgr.SIZE || row[4] < 0 || row[4] >= GameMgr.SIZE)
                    throw new InvalidOperationException("Piece coordinate is out of bounds.");
                if (row[5] != 0 && row[5] != 1)
                    throw new InvalidOperationException("Piece spirit flag must be 0 or 1.");
                var cell = new ChessMelee.Core.CellPosition(row[3], row[4]);
                if (!occupiedCells.Add(cell))
                    throw new InvalidOperationException($"Multiple pieces occupy {cell}.");
                // Looked up in the locally rebuilt configuration, so an id this client does not
                // know fails even if the Master knows it.
                var definition = configuration.GetPieceDefinition(row[1]);
                if (definition == null)
                    throw new InvalidOperationException($"Unknown piece definition {row[1]}.");
                if (definition.Team != team)
                    throw new InvalidOperationException("Piece definition and team do not match.");
                // Basic pieces are counted per team against the basic supply. Special pieces are
                // counted per definition for the conservation check below.
                if (definition.IsBasic && team == ChessMelee.Core.Team.Black) boardBlack++;
                else if (definition.IsBasic) boardWhite++;
                else IncrementDefinitionCount(boardDefinitionCounts, definition.Id);
                // The highest id feeds the next-instance check after the loop.
                maximumInstanceId = Math.Max(maximumInstanceId, row[0]);
                pieces.Add(new ChessMelee.Core.PieceSnapshot
                {
                    InstanceId = row[0],
                    DefinitionId = row[1],
                    Team = team,
                    Row = row[3],
                    Column = row[4],
                    IsSpirit = row[5] == 1
                });
            }
            // The next instance id must be above every existing id, so a newly created piece can
            // never reuse a live id.
            if (nextPieceInstanceId <= maximumInstanceId)
                throw new InvalidOperationException("Next piece instance id must be greater than all existing ids.");

            // Stock and graveyard lists are capped at the total MaxCount over all special
            // definitions, counting negative MaxCount as 0, so an oversized payload is rejected
            // before parsing.
            int maximumSpecialEntries = GetMaximumSpecialEntryCount(configuration);
            int[] blackStock = ReadRequiredIntList(data, KBlackStock, maximumSpecialEntries);
            int[] whiteStock = ReadRequiredIntList(data, KWhiteStock, maximumSpecialEntries);
            int[] blackGraveyard = ReadRequiredIntList(data, KBlackDead, maximumSpecialEntries);
            int[] whiteGraveyard = ReadRequiredIntList(data, KWhiteDead, maximumSpecialEntries);
            ValidateDefinitionIds(configuration, ChessMelee.Core.Team.Black, blackStock, "black stock");
            ValidateDefinitionIds(configuration, ChessMelee.Core.Team.White, whiteStock, "white stock");
            ValidateDefinitionIds(configuration, ChessMelee.Core.Team.Black, blackGraveyard, "black graveyard");
            ValidateDefinitionIds(configuration, ChessMelee.Core.Team.White, whiteGraveyard, "white graveyard");
            // Stock and graveyard entries count as issued pieces together with the board, so every
            // special copy is accounted for wherever it is.
            AddDefinitionCounts(boardDefinitionCounts, blackStock);
            AddDefinitionCounts(boardDefinitionCounts, whiteStock);
            AddDefinitionCounts(boardDefinitionCounts, blackGraveyard);
            AddDefinitionCounts(boardDefinitionCounts, whiteGraveyard);
            // Example: with 20 initial basic pieces per team, 5 black pieces on the board allow at
            // most 15 remaining black pieces.
            if (blackNum + boardBlack > configuration.InitialBasicPiecesPerTeam ||
                whiteNum + boardWhite > configuration.InitialBasicPiecesPerTeam)
            {
                throw new InvalidOperationException("Basic piece board count plus remaining supply exceeds its initial amount.");
            }

            // At most one supply row per definition; basic definitions count toward that cap but
            // are refused inside the loop.
            var supplyRows = ReadRequiredIntRows(
                data,
                KSpecialRemain,
                2,
                configuration.PieceDefinitions.Count);
            var supply = new List<ChessMelee.Core.SupplySnapshot>(supplyRows.Count);
            var supplyIds = new HashSet<int>();
            var supplyRemaining = new Dictionary<int, int>();
            foreach (int[] row in supplyRows)
            {
                int definitionId = row[0], remaining = row[1];
                var definition = configuration.GetPieceDefinition(definitionId);
                // Basic definitions have no supply row, so a row for one is refused like a
                // duplicate.
                if (definition == null || definition.IsBasic || !supplyIds.Add(definitionId))
                    throw new InvalidOperationException($"Special supply definition is invalid or duplicated: {definitionId}.");
                // Remaining can be neither negative nor above MaxCount when MaxCount is
                // non-negative.
                if (remaining < 0 || (definition.MaxCount >= 0 && remaining > definition.MaxCount))
                    throw new InvalidOperationException($"Special supply count is invalid for definition {definitionId}.");
                supplyRemaining[definitionId] = remaining;
                supply.Add(new ChessMelee.Core.SupplySnapshot
                {
                    DefinitionId = definitionId,
                    Remaining = remaining
                });
            }
            // Every special definition needs a supply row. Board, stock and graveyard plus
            // remaining supply must equal MaxCount exactly. For example, MaxCount 3 with 1 on the
            // board, 1 in stock and 0 in the graveyard requires 1 remaining.
            foreach (var definition in configuration.PieceDefinitions.Values)
            {
                if (!definition.IsBasic && !supplyIds.Contains(definition.Id))
                    throw new InvalidOperationException($"Special supply is missing definition {definition.Id}.");
                if (!definition.IsBasic)
                {
                    boardDefinitionCounts.TryGetValue(definition.Id, out int onBoard);
                    // A definition with negative MaxCount cannot satisfy this equality, since the
                    // counts here are never negative.
                    if (onBoard + supplyRemaining[definition.Id] != definition.MaxCount)
                        throw new InvalidOperationException($"Issued plus remaining count is inconsistent for definition {definition.Id}.");
                }
            }

            // The typed snapshot mirrors the wire fields; the random state travels as a long and
            // is turned back into ulong bit for bit.
            var snapshot = new ChessMelee.Core.GameStateSnapshot
            {
                SchemaVersion = schemaVersion,
                MatchId = matchId,
                Revision = revision,
                TurnNumber = turn,
                CurrentTeam = currentTeam,
                Phase = (ChessMelee.Core.MatchPhase)phase,
                PendingFourChainChoices = pending,
                NextPieceInstanceId = nextPieceInstanceId,
                RandomState = unchecked((ulong)random),
                Outcome = (ChessMelee.Core.MatchOutcome)outcome,
                Winner = winningTeam,
                EndReason = (ChessMelee.Core.MatchEndReason)reason,
                Black = new ChessMelee.Core.PlayerSnapshot
                {
                    RemainingBasicPieces = blackNum,
                    SpecialStock = blackStock,
                    Graveyard = blackGraveyard
                },
                White = new ChessMelee.Core.PlayerSnapshot
                {
                    RemainingBasicPieces = whiteNum,
                    SpecialStock = whiteStock,
                    Graveyard = whiteGraveyard
                },
                Pieces = pieces.ToArray(),
                SpecialSupply = supply.ToArray()
            };

            // ToState rebuilds the full state from the validated snapshot; the hash comparison
            // below is the last gate.
            restored = snapshot.ToState(configuration);
            // The hash is required and checked after rebuilding, so a payload that passes every
            // field check but differs from the Master's state is still refused.
            if (!data.ContainsKey(KCoreHash))
                throw new InvalidOperationException("Authoritative snapshot does not contain a state hash.");
            // Hashes are sent as signed longs and turned back into ulong without a bit change.
            ulong expectedHash = unchecked((ulong)ReadRequiredLong(data, KCoreHash));
            ulong actualHash =
                ChessMelee.Core.GameStateHasher.Compute(restored);
            if (actualHash != expectedHash)
            {
                throw new InvalidOperationException(
                    $"Authoritative snapshot hash mismatch. Expected {expectedHash}, got {actualHash}."
                );
            }
            return true;
        }
        catch (Exception exception)
        {
            restored = null;
            Debug.LogError("[CoreNetwork] 无法恢复权威 Core 快照：" + exception);
            return false;
        }
    }

    /// <summary>
    /// Reads the snapshot's five seat fields and, in a room, requires them to equal the room's
    /// frozen seats before copying them into the cache. Any mismatch throws, which
    /// ApplyIncomingSnapshotNow catches as a rejected snapshot.
    /// </summary>
    private void ValidateSnapshotSeats(ExitGames.Client.Photon.Hashtable snapshot)
    {
        int blackActor = ReadRequiredInt(snapshot, KBlackActor);
        int whiteActor = ReadRequiredInt(snapshot, KWhiteActor);
        // User ids are limited to 128 characters, like match ids.
        string blackUser = ReadRequiredString(snapshot, KBlackUser, 128);
        string whiteUser = ReadRequiredString(snapshot, KWhiteUser, 128);
        int seatVersion = ReadRequiredInt(snapshot, KSeatVersion);
        var incoming = new FrozenSeatAssignment(
            blackActor, whiteActor, blackUser, whiteUser, seatVersion);
        // Validity is checked before any comparison, so incomplete seats are refused even outside
        // a room.
        if (!incoming.IsValid)
            throw new InvalidOperationException("Snapshot contains invalid frozen seats.");

        // Outside a room there are no room seats to compare, so the snapshot's seats are used
        // directly.
        if (!PhotonNetwork.InRoom)
        {
            _blackActorNumber = incoming.BlackActor;
            _whiteActorNumber = incoming.WhiteActor;
            _blackUserId = incoming.BlackUserId;
            _whiteUserId = incoming.WhiteUserId;
            _seatVersion = incoming.Version;
            return;
        }

        if (!PhotonMatchRoomPolicy.TryGetFrozenSeats(
                PhotonNetwork.CurrentRoom,
                out var room))
        {
            throw new InvalidOperationException("Room is missing frozen seat properties.");
        }
        // In a room, the snapshot's frozen seats must match the room properties field for field
        // before they replace the cached seats.
        if (incoming.BlackActor != room.BlackActor ||
            incoming.WhiteActor != room.WhiteActor ||
            incoming.Version != room.Version ||
            !string.Equals(incoming.BlackUserId, room.BlackUserId, StringComparison.Ordinal) ||
            !string.Equals(incoming.WhiteUserId, room.WhiteUserId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "Snapshot frozen seats do not match the room.");
        }
        _blackActorNumber = incoming.BlackActor;
        _whiteActorNumber = incoming.WhiteActor;
        _blackUserId = incoming.BlackUserId;
        _whiteUserId = incoming.WhiteUserId;
        _seatVersion = incoming.Version;
    }

    /// <summary>
    /// Reacts to room property changes: seat keys trigger a seat recapture, a playing room
    /// refreshes the saved resume ticket and a finished one clears it, and a new room match id is
    /// picked up while no authority is held.
    /// </summary>
    private void CoordinateRoomPropertiesUpdate(
        ExitGames.Client.Photon.Hashtable propertiesThatChanged)
    {
        // Only these three seat keys trigger a recapture; other property changes leave seats
        // alone.
        if (propertiesThatChanged != null &&
            (propertiesThatChanged.ContainsKey("seat_version") ||
             propertiesThatChanged.ContainsKey("seat_black_actor") ||
             propertiesThatChanged.ContainsKey("seat_white_actor")))
        {
            CaptureFrozenSeats();
        }

        if (PhotonMatchRoomPolicy.IsPlayingRoom(PhotonNetwork.CurrentRoom))
        {
            // Refreshed on every property change while playing, so the saved ticket follows the
            // room during the match.
            NetworkResumeTicket.TrySaveCurrentRoom();
        }
        else if (
            propertiesThatChanged != null &&
            propertiesThatChanged.ContainsKey("match_state") &&
            Equals(propertiesThatChanged["match_state"], "finished"))
        {
            // Equals compares the boxed value with the string finished, so a non-string value
            // never clears the ticket.
            NetworkResumeTicket.Clear();
        }

        // The room's match id is read only while this client has no authoritative snapshot yet.
        // After that the snapshot's own id rules.
        if (_hasAuthoritativeSnapshot ||
            propertiesThatChanged == null ||
            !propertiesThatChanged.ContainsKey(KRoomMatchId))
        {
            return;
        }
        CaptureExpectedMatchId();
    }

    /// <summary>
    /// Strict reader for snapshots and metadata: a missing field or an inexact value throws.
    /// </summary>
    private static int ReadRequiredInt(
        ExitGames.Client.Photon.Hashtable data,
        string key)
    {
        if (data == null || !data.ContainsKey(key))
            throw new InvalidOperationException(
                $"Snapshot is missing required field '{key}'.");
        // Exact conversion means a long outside Int32 throws instead of being clamped.
        if (!TryConvertExactInt(data[key], out int value))
            throw new InvalidOperationException(
                $"Snapshot field '{key}' is not a valid Int32.");
        return value;
    }

    /// <summary>
    /// Accepts a long as is and narrower integers through TryConvertExactInt; floats, doubles and
    /// strings throw.
    /// </summary>
    private static long ReadRequiredLong(
        ExitGames.Client.Photon.Hashtable data,
        string key)
    {
        if (data == null || !data.ContainsKey(key))
            throw new InvalidOperationException(
                $"Snapshot is missing required field '{key}'.");
        object raw = data[key];
        if (raw is long value)
            return value;
        if (TryConvertExactInt(raw, out int intValue))
            return intValue;
        throw new InvalidOperationException(
            $"Snapshot field '{key}' is not a valid Int64.");
    }

    /// <summary>
    /// Clock anchors and deadlines are doubles but may arrive as float or integer; all four forms
    /// widen to double, and anything else throws.
    /// </summary>
    private static double ReadRequiredDouble(
        ExitGames.Client.Photon.Hashtable data,
        string key)
    {
        if (data == null || !data.ContainsKey(key))
            throw new InvalidOperationException(
                $"Snapshot is missing required field '{key}'.");
        object raw = data[key];
        if (raw is double value)
            return value;
        if (raw is float single)
            return single;
        if (raw is long int64)
            return int64;
        if (TryConvertExactInt(raw, out int int32))
            return int32;
        throw new InvalidOperationException(
            $"Snapshot field '{key}' is not a valid number.");
    }

    /// <summary>
    /// A null value fails the string test and throws, so an empty string is the only way to send no
    /// text.
    /// </summary>
    private static string ReadRequiredString(
        ExitGames.Client.Photon.Hashtable data,
        string key,
        int maxLength)
    {
        if (data == null || !data.ContainsKey(key) || !(data[key] is string value))
            throw new InvalidOperationException(
                $"Snapshot field '{key}' must be a string.");
        if (value.Length > maxLength)
            throw new InvalidOperationException(
                $"Snapshot field '{key}' is too long.");
        return value;
    }

    /// <summary>
    /// The length cap is checked before any element is converted. Example: with special MaxCounts 2
    /// and 3, a stock list of 6 entries is refused.
    /// </summary>
    private static int[] ReadRequiredIntList(
        ExitGames.Client.Photon.Hashtable data,
        string key,
        int maxCount)
    {
        if (data == null || !data.ContainsKey(key) || !(data[key] is object[] raw))
            throw new InvalidOperationException(
                $"Snapshot field '{key}' must be an array.");
        if (raw.Length > maxCount)
            throw new InvalidOperationException(
                $"Snapshot field '{key}' exceeds its maximum count.");
        int[] values = new int[raw.Length];
        for (int index = 0; index < raw.Length; index++)
        {
            if (!TryConvertExactInt(raw[index], out values[index]))
                throw new InvalidOperationException(
                    $"Snapshot field '{key}' contains a non-integer value.");
        }
        return values;
    }

    /// <summary>
    /// Rows may arrive as int[] or object[]; each must have exactly width cells, and the count is
    /// capped before any row is parsed.
    /// </summary>
    private static List<int[]> ReadRequiredIntRows(
        ExitGames.Client.Photon.Hashtable data,
        string key,
        int width,
        int maxCount)
    {
        if (data == null || !data.ContainsKey(key) || !(data[key] is object[] rows))
            throw new InvalidOperationException(
                $"Snapshot field '{key}' must be an array.");
        if (rows.Length > maxCount)
            throw new InvalidOperationException(
                $"Snapshot field '{key}' exceeds its maximum count.");
        var parsed = new List<int[]>(rows.Length);
        for (int rowIndex = 0; rowIndex < rows.Length; rowIndex++)
        {
            // int[] rows are cloned so later changes to the payload cannot alter the parsed rows;
            // object[] rows are converted cell by cell.
            if (rows[rowIndex] is int[] typed)
            {
                if (typed.Length != width)
                    throw new InvalidOperationException(
                        $"Snapshot field '{key}' contains a malformed row.");
                parsed.Add((int[])typed.Clone());
                continue;
            }
            if (!(rows[rowIndex] is object[] row) || row.Length != width)
                throw new InvalidOperationException(
                    $"Snapshot field '{key}' contains a malformed row.");
            int[] values = new int[width];
            for (int column = 0; column < width; column++)
            {
                if (!TryConvertExactInt(row[column], out values[column]))
                    throw new InvalidOperationException(
                        $"Snapshot field '{key}' contains a non-integer cell.");
            }
            parsed.Add(values);
        }
        return parsed;
    }

    /// <summary>
    /// Only integer types that convert without loss are accepted. A long outside the Int32 range
    /// fails instead of being clamped, unlike ReadInt.
    /// </summary>
    private static bool TryConvertExactInt(object raw, out int value)
    {
        if (raw is int intValue)
        {
            value = intValue;
            return true;
        }
        if (raw is byte byteValue)
        {
            value = byteValue;
            return true;
        }
        if (raw is short shortValue)
        {
            value = shortValue;
            return true;
        }
        if (raw is long longValue &&
            longValue >= int.MinValue &&
            longValue <= int.MaxValue)
        {
            value = (int)longValue;
            return true;
        }
        value = 0;
        return false;
    }

    /// <summary>
    /// Gives the cap for each stock and graveyard list. Example: special MaxCounts 2, 3 and -1 give
    /// 2 + 3 + 0 = 5.
    /// </summary>
    private static int GetMaximumSpecialEntryCount(
        ChessMelee.Core.GameConfiguration configuration)
    {
        long count = 0L;
        foreach (var definition in configuration.PieceDefinitions.Values)
        {
            if (!definition.IsBasic)
                count += Math.Max(0, definition.MaxCount);
        }
        // The sum is done in long and capped at int.MaxValue so that large MaxCount values cannot
        // overflow.
        return (int)Math.Min(int.MaxValue, count);
    }

    /// <summary>
    /// Each id must name a special definition of the given team, so a black stock cannot hold a
    /// white or a basic piece.
    /// </summary>
    private static void ValidateDefinitionIds(
        ChessMelee.Core.GameConfiguration configuration,
        ChessMelee.Core.Team expectedTeam,
        int[] definitionIds,
        string label)
    {
        for (int index = 0; index < definitionIds.Length; index++)
        {
            var definition = configuration.GetPieceDefinition(definitionIds[index]);
            if (definition == null || definition.IsBasic ||
                definition.Team != expectedTeam)
            {
                throw new InvalidOperationException(
                    $"{label} contains invalid definition {definitionIds[index]}.");
            }
        }
    }

    private static void AddDefinitionCounts(
        Dictionary<int, int> counts,
        int[] definitionIds)
    {
        for (int index = 0; index < definitionIds.Length; index++)
            IncrementDefinitionCount(counts, definitionIds[index]);
    }

    /// <summary>
    /// TryGetValue leaves existing at 0 for a new key, so the first call stores 1.
    /// </summary>
    private static void IncrementDefinitionCount(
        Dictionary<int, int> counts,
        int definitionId)
    {
        counts.TryGetValue(definitionId, out int existing);
        counts[definitionId] = existing + 1;
    }

    /// <summary>
    /// Builds the guest's snapshot request: protocol, match id and seat version, which the Master
    /// compares with its own, plus the local revision (-1 without a core) and state hash.
    /// </summary>
    private ExitGames.Client.Photon.Hashtable BuildSnapshotRequest()
    {
        ChessMelee.Core.GameState state =
            ChessMelee.RuntimeRules.CoreGameSession.Instance.IsInitialized
                ? ChessMelee.RuntimeRules.CoreGameSession.Instance.State
                : null;
        // The match id sent with the request comes from the room and the local state through
        // SnapshotRequestIdentityPolicy. The Master refuses requests whose id differs from its
        // own.
        string identityMatch =
            ChessMelee.Core.SnapshotRequestIdentityPolicy.SelectMatchId(
                PhotonMatchRoomPolicy.GetMatchId(PhotonNetwork.CurrentRoom),
                state != null ? state.MatchId : string.Empty);
        // The Master ignores this request unless protocol, matchId and seatVersion equal its own.
        return new ExitGames.Client.Photon.Hashtable
        {
            [KProtocolVersion] = ProtocolVersion,
            [KMessageMatch] = identityMatch,
            [KSeatVersion] = _seatVersion,
            [KRevision] = state != null ? state.Revision : -1L,
            [KCoreHash] = unchecked((long)ChessMelee.Core.GameStateHasher.Compute(state))
        };
    }

    /// <summary>
    /// False without a core or for a blank id; otherwise an ordinal match against the live core's
    /// id.
    /// </summary>
    private bool IsCurrentMatch(string matchId)
    {
        return ChessMelee.RuntimeRules.CoreGameSession.Instance.IsInitialized &&
               !string.IsNullOrWhiteSpace(matchId) &&
               string.Equals(
                   ChessMelee.RuntimeRules.CoreGameSession.Instance.State.MatchId,
                   matchId,
                   StringComparison.Ordinal);
    }

    /// <summary>
    /// Turns the throwing reader into a bool, so a missing or non-integer hash leads to a resync
    /// instead of an exception.
    /// </summary>
    private static bool TryReadRequiredUlong(
        ExitGames.Client.Photon.Hashtable data,
        string key,
        out ulong value)
    {
        value = 0;
        try
        {
            // The unchecked cast keeps the full 64-bit hash, including values at or above 2^63.
            value = unchecked((ulong)ReadRequiredLong(data, key));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds the commit for an accepted transition: the encoded action with its match id and
    /// pre-action hash, plus before and after revision and hash. The before revision is the after
    /// revision minus one, the single-step rule ApplyCoreCommit enforces.
    /// </summary>
    private static ExitGames.Client.Photon.Hashtable BuildCoreCommit(
        ChessMelee.Core.RuleTransition transition)
    {
        if (transition == null || transition.Action == null ||
            transition.State == null || transition.Result == null ||
            !transition.Result.Accepted)
        {
            throw new InvalidOperationException(
                "Cannot build a commit from a rejected transition.");
        }

        // The encoder stamps the live session's match id and hash; both are replaced with the
        // transition's own values so the embedded action describes the state it was applied to.
        ExitGames.Client.Photon.Hashtable action = EncodeCoreAction(transition.Action);
        action[KMessageMatch] = transition.State.MatchId;
        action[KActionExpectedHash] =
            unchecked((long)transition.PreviousStateHash);
        return new ExitGames.Client.Photon.Hashtable
        {
            [KProtocolVersion] = ProtocolVersion,
            [KMessageMatch] = transition.State.MatchId,
            [KActionId] = transition.Action.ActionId,
            [KCommitAction] = action,
            [KCommitBeforeRevision] = transition.State.Revision - 1L,
            [KCommitBeforeHash] =
                unchecked((long)transition.PreviousStateHash),
            [KCommitAfterRevision] = transition.State.Revision,
            [KCommitAfterHash] = unchecked((long)transition.StateHash)
        };
    }

    /// <summary>
    /// Master-only broadcast to every other actor; a null commit is skipped.
    /// </summary>
    private void SendCommitToOthers(ExitGames.Client.Photon.Hashtable commit)
    {
        if (!PhotonNetwork.IsMasterClient || commit == null)
            return;
        PhotonNetwork.RaiseEvent(EvCoreCommit, commit,
            new RaiseEventOptions {Receivers = ReceiverGroup.Others},
            ExitGames.Client.Photon.SendOptions.SendReliable);
    }

    private void SendCommitToTargets(
        ExitGames.Client.Photon.Hashtable commit,
        int[] targetActors)
    {
        if (!PhotonNetwork.IsMasterClient || commit == null ||
            targetActors == null || targetActors.Length == 0)
            return;
        PhotonNetwork.RaiseEvent(EvCoreCommit, commit,
            new RaiseEventOptions {TargetActors = targetActors},
            ExitGames.Client.Photon.SendOptions.SendReliable);
    }

    private void RememberProcessedAction(
        ChessMelee.Core.GameAction action,
        ExitGames.Client.Photon.Hashtable commit)
    {
        // An action without an id cannot be deduplicated, so it is not stored.
        if (action == null || string.IsNullOrWhiteSpace(action.ActionId) ||
            commit == null)
            return;
        // Dedup memory is bounded by clearing everything at 256 entries, so an id older than that
        // can no longer be recognised as a duplicate.
        if (_processedActions.Count >= 256)
            _processedActions.Clear();
        _processedActions[action.ActionId] = new ProcessedAction
        {
            Fingerprint = BuildActionFingerprint(action),
            Commit = commit
        };
    }

    /// <summary>
    /// Sends the code together with the Master's current revision and hash, which the guest
    /// compares with its own to choose between reopening input and resyncing.
    /// </summary>
    private void SendActionRejected(
        int targetActor,
        string actionId,
        int code,
        string message)
    {
        // Nothing is sent without a positive target, or without a core to take revision and hash
        // from.
        if (!PhotonNetwork.IsMasterClient || targetActor <= 0 ||
            !ChessMelee.RuntimeRules.CoreGameSession.Instance.IsInitialized)
            return;
        ChessMelee.Core.GameState state =
            ChessMelee.RuntimeRules.CoreGameSession.Instance.State;
        var data = new ExitGames.Client.Photon.Hashtable
        {
            [KProtocolVersion] = ProtocolVersion,
            [KMessageMatch] = state.MatchId,
            [KActionId] = actionId ?? string.Empty,
            [KRejectCode] = code,
            [KRejectMessage] = message ?? string.Empty,
            [KRevision] = state.Revision,
            [KCoreHash] =
                unchecked(
                    (long)ChessMelee.Core.GameStateHasher.Compute(state))
        };
        PhotonNetwork.RaiseEvent(EvCoreRejected, data,
            new RaiseEventOptions { TargetActors = new[] { targetActor } },
            ExitGames.Client.Photon.SendOptions.SendReliable);
    }

    /// <summary>
    /// Guest-side replay of a Master commit. Checks run in order: protocol, authority, match, clock
    /// metadata, hashes, then either a no-op for a state already reached or a strict precondition
    /// check, a preview on the rule engine and the live apply. Every failure ends in BeginResync,
    /// so a commit either applies exactly or leads to a snapshot.
    /// </summary>
    private void ApplyCoreCommit(ExitGames.Client.Photon.Hashtable commit)
    {
        if (commit == null) return;
        // A wrong protocol forces a resync, while a commit for another match below is only
        // ignored.
        if (ReadInt(commit, KProtocolVersion, -1) != ProtocolVersion)
        {
            BeginResync("commit_protocol_mismatch");
            return;
        }
        // Without authority there is no known base to replay onto, so a snapshot is requested and
        // the commit itself is dropped.
        if (!_hasAuthoritativeSnapshot)
        {
            StartSnapshotRequestRetry();
            return;
        }
        string messageMatch = ReadString(commit, KMessageMatch, string.Empty);
        if (!IsCurrentMatch(messageMatch))
        {
            Debug.LogWarning(
                $"[CoreNetwork] 忽略其他对局的操作确认 match={messageMatch}");
            return;
        }
        try
        {
            // -1 skips the turn check because the metadata describes the turn after the action,
            // which this client has not reached yet.
            ReadAndApplyAuthorityMetadata(commit, -1);
        }
        catch (Exception exception)
        {
            Debug.LogWarning(
                "[CoreNetwork] 操作确认缺少有效权威时钟元数据：" +
                exception.Message);
            BeginResync("commit_authority_metadata_invalid");
            return;
        }

        ChessMelee.Core.GameState current =
            ChessMelee.RuntimeRules.CoreGameSession.Instance.State;
        // Missing revisions read as -1, which fails the checks below and resyncs.
        long beforeRevision = ReadLong(commit, KCommitBeforeRevision, -1);
        long afterRevision = ReadLong(commit, KCommitAfterRevision, -1);
        if (!TryReadRequiredUlong(commit, KCommitBeforeHash, out ulong beforeHash) ||
            !TryReadRequiredUlong(commit, KCommitAfterHash, out ulong afterHash))
        {
            BeginResync("commit_hash_missing");
            return;
        }
        ulong localHash = ChessMelee.Core.GameStateHasher.Compute(current);

        // The local state already equals the commit's result, for example after a snapshot got
        // ahead of this commit. Only the wait is cleared; nothing is applied again.
        if (afterRevision == current.Revision && afterHash == localHash)
        {
            _isAwaitingAuthoritativeResult = false;
            _actionCommitDeadline = -1f;
            RefreshLocalInputAvailability();
            return;
        }
        // A commit can be replayed only onto the exact state it started from, and it must advance
        // the revision by exactly one. Any other gap falls back to a full snapshot.
        if (beforeRevision != current.Revision ||
            beforeHash != localHash ||
            afterRevision != beforeRevision + 1)
        {
            BeginResync("commit_precondition_mismatch");
            return;
        }

        var action = DecodeCoreAction(
            commit[KCommitAction] as ExitGames.Client.Photon.Hashtable);
        // The embedded action must have been validated against the same before-revision. Without
        // this check the rule engine could accept it against a different expectation.
        if (action == null || action.ExpectedRevision != beforeRevision)
        {
            BeginResync("commit_action_invalid");
            return;
        }

        // Preflight against a clone first. Only an accepted result with the
        // exact authoritative hash is allowed to replace the live state.
        ChessMelee.Core.RuleTransition preview =
            new ChessMelee.Core.RuleEngine().Apply(current, action);
        // Revision, before hash and after hash must all equal the commit's; an accepted preview
        // with any other outcome still resyncs.
        if (preview.Result == null || !preview.Result.Accepted ||
            preview.State == null ||
            preview.State.Revision != afterRevision ||
            preview.PreviousStateHash != beforeHash ||
            preview.StateHash != afterHash)
        {
            BeginResync("commit_determinism_mismatch");
            return;
        }

        // Suppresses OnCoreTransitionApplied, which would otherwise treat the replay as a local
        // divergence and resync.
        _isApplyingRemoteCoreAction = true;
        try
        {
            ChessMelee.Core.RuleTransition applied =
                ChessMelee.RuntimeRules.CoreGameSession.Instance.ApplyDeferred(action);
            // The live apply is checked against the authoritative hash once more, in case it
            // behaves differently from the preview.
            if (applied.Result == null || !applied.Result.Accepted ||
                applied.StateHash != afterHash)
            {
                BeginResync("commit_apply_mismatch");
                return;
            }
            GameMgr.Instance.ApplyAuthoritativeTransition(applied);
            ChessMelee.RuntimeRules.CoreGameSession.Instance.Publish(applied);
            // Recorded only after a successful apply; snapshot request loops watch this value to
            // stop retrying.
            _lastAppliedRevision = afterRevision;
            _isAwaitingAuthoritativeResult = false;
            _actionCommitDeadline = -1f;
            // A finished match clears the resume ticket so no later session tries to rejoin it.
            if (applied.State.Result.IsFinished)
                NetworkResumeTicket.Clear();
            RefreshLocalInputAvailability();
        }
        finally
        {
            _isApplyingRemoteCoreAction = false;
        }
    }

    /// <summary>
    /// Resync drops authority and resets the last applied revision to -1, so any later snapshot of
    /// this match is accepted whatever its revision.
    /// </summary>
    private void BeginResync(string reason)
    {
        Debug.LogWarning($"[CoreNetwork] 权威提交校验失败，进入快照纠错：{reason}");
        GameMgr.Instance.canAct = false;
        // The awaiting flag also blocks SubmitActionIntent until a snapshot arrives.
        _isAwaitingAuthoritativeResult = true;
        _actionCommitDeadline = -1f;
        _lastAppliedRevision = -1L;
        _hasAuthoritativeSnapshot = false;
        // AwaitingSnapshot keeps IsLocalInputFrozen true until an applied snapshot completes
        // recovery.
        TransitionRecoveryState(NetworkRecoveryState.AwaitingSnapshot, reason);
        StartSnapshotRequestRetry();
    }

    private void ProcessActionCommitTimeout()
    {
        // The timeout runs only while a queued intent is outstanding on top of a valid snapshot. A
        // deadline of -1 turns it off.
        if (!_isAwaitingAuthoritativeResult ||
            !_hasAuthoritativeSnapshot ||
            _actionCommitDeadline < 0f ||
            Time.unscaledTime < _actionCommitDeadline)
            return;
        // Disarmed before resyncing, so the timeout fires once per intent.
        _actionCommitDeadline = -1f;
        BeginResync("action_commit_timeout");
    }

    /// <summary>
    /// Joins type name, id, actor, expected revision and the type-specific fields with |. Example:
    /// a move of piece 7 from (1,2) to (3,2) ends in |7|1|2|3|2 after the common prefix.
    /// </summary>
    private static string BuildActionFingerprint(
        ChessMelee.Core.GameAction action)
    {
        if (action == null)
            return string.Empty;
        string prefix =
            action.GetType().FullName + "|" + action.ActionId + "|" +
            ((int)action.Actor).ToString() + "|" +
            action.ExpectedRevision.ToString();
        if (action is ChessMelee.Core.PlacePieceAction place)
        {
            return prefix + "|" +
                place.PieceDefinitionId.ToString() + "|" +
                ((int)place.Source).ToString() + "|" +
                place.Target.Row.ToString() + "|" +
                place.Target.Column.ToString();
        }
        if (action is ChessMelee.Core.MovePieceAction move)
        {
            return prefix + "|" +
                move.PieceInstanceId.ToString() + "|" +
                move.From.Row.ToString() + "|" +
                move.From.Column.ToString() + "|" +
                move.To.Row.ToString() + "|" +
                move.To.Column.ToString();
        }
        if (action is ChessMelee.Core.FourChainCaptureAction capture)
            return prefix + "|" + capture.TargetPieceInstanceId.ToString();
        if (action is ChessMelee.Core.FourChainReviveAction revive)
        {
            return prefix + "|" +
                revive.Target.Row.ToString() + "|" +
                revive.Target.Column.ToString();
        }
        return prefix;
    }

    /// <summary>
    /// Encodes an action for the wire: common fields plus the sender's current match id and state
    /// hash, then a type number and its specific fields. An action type without a case returns
    /// null, which callers treat as not sent.
    /// </summary>
    private static ExitGames.Client.Photon.Hashtable EncodeCoreAction(
        ChessMelee.Core.GameAction action)
    {
        ChessMelee.Core.GameState expectedState =
            ChessMelee.RuntimeRules.CoreGameSession.Instance.IsInitialized
                ? ChessMelee.RuntimeRules.CoreGameSession.Instance.State
                : null;
        // matchId and actionHash describe the sender's current state; the Master compares
        // actionHash with the hash of its own live state.
        var data = new ExitGames.Client.Photon.Hashtable
        {
            [KProtocolVersion] = ProtocolVersion,
            [KActionId] = action.ActionId ?? string.Empty,
            [KActionActor] = (int)action.Actor,
            [KActionExpectedRevision] = action.ExpectedRevision,
            [KMessageMatch] =
                expectedState != null ? expectedState.MatchId : string.Empty,
            [KActionExpectedHash] =
                unchecked(
                    (long)ChessMelee.Core.GameStateHasher.Compute(expectedState))
        };
        // The action type numbers 1–7 must stay in step with the decoder's switch cases below.
        switch (action)
        {
            case ChessMelee.Core.PlacePieceAction place:
                data[KActionType] = 1;
                data[KActionPieceDefinition] = place.PieceDefinitionId;
                data[KActionPieceSource] = (int)place.Source;
                data[KActionToRow] = place.Target.Row;
                data[KActionToColumn] = place.Target.Column;
                break;
            case ChessMelee.Core.MovePieceAction move:
                data[KActionType] = 2;
                data[KActionPieceInstance] = move.PieceInstanceId;
                data[KActionFromRow] = move.From.Row;
                data[KActionFromColumn] = move.From.Column;
                data[KActionToRow] = move.To.Row;
                data[KActionToColumn] = move.To.Column;
                break;
            case ChessMelee.Core.FourChainCaptureAction capture:
                data[KActionType] = 3;
                data[KActionPieceInstance] = capture.TargetPieceInstanceId;
                break;
            case ChessMelee.Core.FourChainReviveAction revive:
                data[KActionType] = 4;
                data[KActionToRow] = revive.Target.Row;
                data[KActionToColumn] = revive.Target.Column;
                break;
            case ChessMelee.Core.ConcedeAction _:
                data[KActionType] = 5;
                break;
            case ChessMelee.Core.TurnTimeoutAction _:
                data[KActionType] = 6;
                break;
            case ChessMelee.Core.DisconnectForfeitAction _:
                data[KActionType] = 7;
                break;
            default:
                return null;
        }
        return data;
    }

    /// <summary>
    /// Inverse of EncodeCoreAction using the lenient readers; returns null for an unknown type, an
    /// undefined piece source, an invalid actor team, a missing or oversized id, or a negative
    /// revision.
    /// </summary>
    private static ChessMelee.Core.GameAction DecodeCoreAction(
        ExitGames.Client.Photon.Hashtable data)
    {
        if (data == null)
            return null;
        // Missing fields fall back to out-of-range defaults such as -1 cells and id 0, so the rule
        // engine rejects them instead of the decoder.
        int kind = ReadInt(data, KActionType, 0);
        if (!ChessMelee.RuntimeRules.FactionMapping.TryParseTeam(
                ReadInt(data, KActionActor, -1),
                out ChessMelee.Core.Team actor))
        {
            return null;
        }
        ChessMelee.Core.GameAction action;
        switch (kind)
        {
            case 1:
                int sourceValue = ReadInt(data, KActionPieceSource, -1);
                if (!Enum.IsDefined(
                        typeof(ChessMelee.Core.PieceSource),
                        sourceValue))
                {
                    return null;
                }
                action = new ChessMelee.Core.PlacePieceAction(
                    actor,
                    ReadInt(data, KActionPieceDefinition, 0),
                    (ChessMelee.Core.PieceSource)sourceValue,
                    new ChessMelee.Core.CellPosition(
                        ReadInt(data, KActionToRow, -1),
                        ReadInt(data, KActionToColumn, -1)));
                break;
            case 2:
                action = new ChessMelee.Core.MovePieceAction(
                    actor,
                    ReadInt(data, KActionPieceInstance, 0),
                    new ChessMelee.Core.CellPosition(
                        ReadInt(data, KActionFromRow, -1),
                        ReadInt(data, KActionFromColumn, -1)),
                    new ChessMelee.Core.CellPosition(
                        ReadInt(data, KActionToRow, -1),
                        ReadInt(data, KActionToColumn, -1)));
                break;
            case 3:
                action = new ChessMelee.Core.FourChainCaptureAction(
                    actor, ReadInt(data, KActionPieceInstance, 0));
                break;
            case 4:
                action = new ChessMelee.Core.FourChainReviveAction(
                    actor,
                    new ChessMelee.Core.CellPosition(
                        ReadInt(data, KActionToRow, -1),
                        ReadInt(data, KActionToColumn, -1)));
                break;
            case 5:
                action = new ChessMelee.Core.ConcedeAction(actor);
                break;
            case 6:
                action = new ChessMelee.Core.TurnTimeoutAction(actor);
                break;
            case 7:
                action = new ChessMelee.Core.DisconnectForfeitAction(actor);
                break;
            default:
                return null;
        }
        string actionId = ReadString(data, KActionId, string.Empty);
        long expectedRevision = ReadLong(data, KActionExpectedRevision, -1);
        // Every action needs a non-blank id of at most 128 characters and a revision of 0 or more,
        // because dedup and preconditions depend on both.
        if (string.IsNullOrWhiteSpace(actionId) || actionId.Length > 128 ||
            expectedRevision < 0)
        {
            return null;
        }
        // Id and revision are set after construction, replacing whatever the constructors
        // assigned.
        action.ActionId = actionId;
        action.ExpectedRevision = expectedRevision;
        return action;
    }

    /// <summary>
    /// Seats come from the room's frozen properties if it has them. A room in playing or loading
    /// state without them is terminal, because seats must never be inferred from the current Master
    /// mid-match.
    /// </summary>
    private void CaptureFrozenSeats()
    {
        // Needs a room and a known Master; otherwise the cached seats stay as they are.
        if (!PhotonNetwork.InRoom ||
            PhotonNetwork.CurrentRoom == null ||
            PhotonNetwork.MasterClient == null)
        {
            return;
        }

        if (PhotonMatchRoomPolicy.TryGetFrozenSeats(
                PhotonNetwork.CurrentRoom,
                out var seats))
        {
            // The registry refuses a frozen-seat set that differs from the one already frozen for
            // this match, and that ends recovery as incompatible.
            if (!_seatRegistry.TryFreeze(seats, out _))
            {
                FailRecoveryTerminal(
                    NetworkRecoveryState.IncompatibleSession,
                    "冻结座位在对局中发生变化");
                return;
            }
            // Copied only after the registry accepted the set, so the cache never holds a set that
            // differs from the first frozen one.
            _blackActorNumber = seats.BlackActor;
            _whiteActorNumber = seats.WhiteActor;
            _blackUserId = seats.BlackUserId;
            _whiteUserId = seats.WhiteUserId;
            _seatVersion = seats.Version;
        }
        else
        {
            string roomState = PhotonMatchRoomPolicy.GetState(
                PhotonNetwork.CurrentRoom);
            if (string.Equals(roomState, "playing",
                    StringComparison.Ordinal) ||
                string.Equals(roomState, "loading",
                    StringComparison.Ordinal))
            {
                Debug.LogError(
                    "[NetworkSeats] 对局房间缺少不可变座位属性，拒绝按当前 Master 重新推断阵营。");
                if (!NetworkRecoveryStatePolicy.IsTerminal(_recoveryState))
                    FailRecoveryTerminal(
                        NetworkRecoveryState.IncompatibleSession,
                        "正式对局房间缺少冻结座位");
                return;
            }
            // Fallback for rooms before seats are frozen: the Master plays black and the first
            // other actor plays white. Already set actors are kept.
            if (_blackActorNumber <= 0)
            {
                _blackActorNumber = PhotonNetwork.MasterClient.ActorNumber;
            }
            if (_whiteActorNumber <= 0)
            {
                foreach (KeyValuePair<int, Photon.Realtime.Player> pair in PhotonNetwork.CurrentRoom.Players)
                {
                    if (pair.Key != _blackActorNumber)
                    {
                        _whiteActorNumber = pair.Key;
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// With valid frozen seats, the actor must be in the room and both its actor number and user id
    /// must match a seat. Otherwise only the actor number is compared.
    /// </summary>
    private bool TryResolveTeamForActor(int actorNumber, out ChessMelee.Core.Team team)
    {
        var seats = new FrozenSeatAssignment(_blackActorNumber, _whiteActorNumber,
            _blackUserId, _whiteUserId, _seatVersion);
        if (seats.IsValid && PhotonNetwork.CurrentRoom != null)
        {
            Photon.Realtime.Player player;
            // An actor number missing from the room's player list resolves to no team.
            if (!PhotonNetwork.CurrentRoom.Players.TryGetValue(actorNumber, out player) ||
                player == null)
            {
                team = ChessMelee.Core.Team.Black;
                return false;
            }
            return FrozenSeatPolicy.TryResolveTeam(seats,
                actorNumber, player.UserId, out team);
        }
        return TryResolveTeamFromSeats(actorNumber, _blackActorNumber, _whiteActorNumber, out team);
    }

    /// <summary>
    /// Like TryResolveTeamForActor, but the user id comes from the caller instead of the room's
    /// player list, so a departing Player object can still be resolved.
    /// </summary>
    private bool TryResolveTeamForIdentity(
        int actorNumber,
        string userId,
        out ChessMelee.Core.Team team)
    {
        var seats = new FrozenSeatAssignment(
            _blackActorNumber,
            _whiteActorNumber,
            _blackUserId,
            _whiteUserId,
            _seatVersion);
        if (!seats.IsValid)
            return TryResolveTeamFromSeats(
                actorNumber,
                _blackActorNumber,
                _whiteActorNumber,
                out team);
        return FrozenSeatPolicy.TryResolveTeam(
            seats,
            actorNumber,
            userId,
            out team);
    }

    /// <summary>
    /// Adopts the room's match id when it is a non-blank string of at most 128 characters;
    /// otherwise the previous expected id stays.
    /// </summary>
    private void CaptureExpectedMatchId()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null ||
            PhotonNetwork.CurrentRoom.CustomProperties == null)
            return;
        if (!PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(
                KRoomMatchId, out object value))
            return;
        if (value is string id && !string.IsNullOrWhiteSpace(id) &&
            id.Length <= 128)
            _expectedMatchId = id;
    }

    /// <summary>
    /// Actor numbers of 0 or less never match, so unset seats of -1 cannot resolve; the Black value
    /// on failure carries no meaning.
    /// </summary>
    private static bool TryResolveTeamFromSeats(
        int actorNumber,
        int blackActorNumber,
        int whiteActorNumber,
        out ChessMelee.Core.Team team)
    {
        if (actorNumber > 0 && actorNumber == blackActorNumber)
        {
            team = ChessMelee.Core.Team.Black;
            return true;
        }

        if (actorNumber > 0 && actorNumber == whiteActorNumber)
        {
            team = ChessMelee.Core.Team.White;
            return true;
        }

        team = ChessMelee.Core.Team.Black;
        return false;
    }

    /// <summary>
    /// Adds the clock deadline, grace fields and authority epoch to an outgoing commit; guests
    /// require every one of them.
    /// </summary>
    private void AttachAuthorityMetadata(ExitGames.Client.Photon.Hashtable data)
    {
        if (data == null)
            return;
        EnsureDeadlineForCurrentTurn();
        // These are the values EnsureDeadlineForCurrentTurn just settled for the current turn.
        data[KTurnAnchor] = _turnClock.Anchor;
        data[KTurnDeadline] = _turnClock.Deadline;
        data[KDeadlineTurn] = _turnClock.TurnNumber;
        data[KGraceActor] = _inactiveActorNumber;
        data[KGraceAutoDone] = _graceAutoTurnCompleted;
        data[KGraceForfeitTurn] = _graceForfeitTurn;
        data[KAuthorityEpoch] = _authorityEpoch;
    }

    /// <summary>
    /// Everything is read and validated before anything is applied, so one bad field leaves the
    /// clock and grace state untouched.
    /// </summary>
    private void ReadAndApplyAuthorityMetadata(
        ExitGames.Client.Photon.Hashtable data,
        int expectedTurn)
    {
        ApplyAuthorityMetadata(ReadAuthorityMetadata(data, expectedTurn));
    }

    /// <summary>
    /// Throws on any missing, mistyped or out-of-range field. Example: anchor 100.0, deadline
    /// 130.0, turn 5, grace -1, forfeit turn -1 and epoch 2 pass when the local epoch is 1 or 2 and
    /// expectedTurn is -1 or 5.
    /// </summary>
    private AuthorityMetadata ReadAuthorityMetadata(
        ExitGames.Client.Photon.Hashtable data,
        int expectedTurn)
    {
        double anchor = ReadRequiredDouble(data, KTurnAnchor);
        double deadline = ReadRequiredDouble(data, KTurnDeadline);
        int dataTurn = ReadRequiredInt(data, KDeadlineTurn);
        int grace = ReadRequiredInt(data, KGraceActor);
        int graceForfeitTurn = ReadRequiredInt(data, KGraceForfeitTurn);
        int epoch = ReadRequiredInt(data, KAuthorityEpoch);
        // The flag must be a boxed bool; 0 or 1 integers are refused.
        if (!data.ContainsKey(KGraceAutoDone) || !(data[KGraceAutoDone] is bool))
            throw new InvalidOperationException(
                "Authority metadata is missing a valid grace flag.");
        bool graceDone = (bool)data[KGraceAutoDone];
        // The deadline cannot come before the anchor, and turns start at 1. With expectedTurn at 0
        // or above, the turn must match exactly; -1 skips that check.
        if (anchor < 0d || deadline < anchor || dataTurn < 1 ||
            (expectedTurn >= 0 && dataTurn != expectedTurn))
        {
            throw new InvalidOperationException(
                "Authority deadline does not match the authoritative turn.");
        }
        // The authority epoch never goes backwards, so metadata from an earlier Master is refused
        // after a handover.
        if (grace < -1 || graceForfeitTurn < -1 || epoch < 1 ||
            epoch < _authorityEpoch)
        {
            throw new InvalidOperationException(
                "Authority metadata is stale or malformed.");
        }
        return new AuthorityMetadata(anchor, deadline, dataTurn, grace,
            graceDone, graceForfeitTurn, epoch);
    }

    /// <summary>
    /// Overwrites the local clock and grace state with the Master's values; the epoch is taken as
    /// is because ReadAuthorityMetadata already refused lower ones.
    /// </summary>
    private void ApplyAuthorityMetadata(AuthorityMetadata metadata)
    {
        // ReadAuthorityMetadata already guaranteed that the deadline is at or after an anchor of 0
        // or more.
        _turnClock.Restore(metadata.Turn, metadata.Anchor, metadata.Deadline);
        _authorityEpoch = metadata.Epoch;
        _inactiveActorNumber = metadata.GraceActor;
        _graceAutoTurnCompleted = metadata.GraceAutoDone;
        _graceForfeitTurn = metadata.GraceForfeitTurn;
        // The inactive team is updated only when the grace actor maps to a seat. With -1 the last
        // team value is kept.
        if (_inactiveActorNumber > 0 &&
            TryResolveTeamFromSeats(
                _inactiveActorNumber, _blackActorNumber,
                _whiteActorNumber, out var graceTeam))
        {
            _inactiveTeam = graceTeam;
        }
    }

    private void EnsureDeadlineForCurrentTurn()
    {
        if (!ChessMelee.RuntimeRules.CoreGameSession.Instance.IsInitialized)
            return;
        int currentTurn =
            ChessMelee.RuntimeRules.CoreGameSession.Instance.State.TurnNumber;
        // A deadline already set for this turn is kept. A new Master first tries the
        // room-published deadline, so the clock is not reset on takeover.
        if (_turnClock.IsForTurn(currentTurn))
            return;
        if (PhotonNetwork.IsMasterClient && TryRestoreDeadlineFromRoom(currentTurn))
            return;
        // Otherwise a fresh deadline starts now, which on the Master is also published to the
        // room.
        ResetDeadlineForTurn(currentTurn);
    }

    private void ResetDeadlineForTurn(int turnNumber)
    {
        // Both the limit and the turn are clamped to at least 1, so a zero time limit still gives
        // a one-second turn.
        int limit = Mathf.Max(1, LevelConfig.CurrentTimeLimitPerTurn);
        _turnClock.StartTurn(Mathf.Max(1, turnNumber), limit);
        // Forces the next clock update to repaint the remaining time.
        _lastRenderedTime = -1;
        PublishDeadlineToRoom();
    }

    /// <summary>
    /// A new deadline starts only when the transition reached a turn the clock does not cover;
    /// actions within the same turn keep the running deadline.
    /// </summary>
    private void RefreshDeadlineAfterTransition(ChessMelee.Core.RuleTransition transition)
    {
        if (transition == null || transition.State == null)
            return;
        if (!_turnClock.IsForTurn(transition.State.TurnNumber))
            ResetDeadlineForTurn(transition.State.TurnNumber);
    }

    /// <summary>
    /// Before any deadline exists, the UI's own time limit is shown, never below 0.
    /// </summary>
    private int GetAuthoritativeRemainingSeconds()
    {
        if (!_turnClock.IsInitialized)
            return Mathf.Max(0, GameMgr.Instance.timeLimit);
        return _turnClock.RemainingSeconds;
    }

    /// <summary>
    /// Per-frame clock driver in network play: it ensures a deadline, handles a manual end of turn,
    /// repaints the time when it changes and, on the Master, runs the turn timeout once per expired
    /// turn.
    /// </summary>
    private void UpdateAuthoritativeClock()
    {
        if (GameMgr.Instance.CurrentMode != GameMgr.GameMode.Network ||
            !ChessMelee.RuntimeRules.CoreGameSession.Instance.IsInitialized ||
            GameMgr.Instance.isGameOver)
        {
            return;
        }

        EnsureDeadlineForCurrentTurn();
        // GamePanel's end-turn button writes timeLimit = 0 over a shown time: the Master spends
        // its running deadline; a guest sends the timeout as its action intent.
        if (GameMgr.Instance.timeLimit == 0 && _lastRenderedTime > 0)
        {
            // The Master sets the deadline equal to the anchor, leaving no time on the current
            // turn so the timeout claim below can take it; a guest cannot end the turn itself and
            // instead asks the Master with a timeout intent for the current team.
            if (PhotonNetwork.IsMasterClient)
                _turnClock.Restore(_turnClock.TurnNumber, _turnClock.Anchor, _turnClock.Anchor);
            else
                SubmitActionIntent(new ChessMelee.Core.TurnTimeoutAction(
                    ChessMelee.RuntimeRules.CoreGameSession.Instance.State.CurrentTeam));
        }
        int remaining = GetAuthoritativeRemainingSeconds();
        // The second condition also repaints when something else rewrote timeLimit, such as the
        // end-turn button.
        if (remaining != _lastRenderedTime || GameMgr.Instance.timeLimit != remaining)
        {
            _lastRenderedTime = remaining;
            GameMgr.Instance.timeLimit = remaining;
            GamePanel gamePanel = UIMgr.Instance.GetPanel<GamePanel>();
            if (gamePanel != null)
                gamePanel.RefreshTime(remaining);
        }

        int turn =
            ChessMelee.RuntimeRules.CoreGameSession.Instance.State.TurnNumber;
        // TryClaimTimeout returns true once per expired turn, so the timeout runs once and not
        // every frame.
        if (PhotonNetwork.IsMasterClient && _turnClock.TryClaimTimeout(turn))
        {
            ExecuteAuthorityTimeout();
        }
    }

    /// <summary>
    /// Mirrors the clock into room properties so a Master that takes over can continue the same
    /// deadline through TryRestoreDeadlineFromRoom.
    /// </summary>
    private void PublishDeadlineToRoom()
    {
        if (!PhotonNetwork.IsMasterClient ||
            PhotonNetwork.CurrentRoom == null || !_turnClock.IsInitialized)
            return;
        PhotonNetwork.CurrentRoom.SetCustomProperties(
            new ExitGames.Client.Photon.Hashtable
            {
                [KRoomTurnAnchor] = _turnClock.Anchor,
                [KRoomTurnDeadline] = _turnClock.Deadline,
                [KRoomDeadlineTurn] = _turnClock.TurnNumber,
                [KRoomAuthorityEpoch] = _authorityEpoch
            });
    }

    /// <summary>
    /// All four room keys must be present and parse; a malformed value is logged and the caller
    /// starts a fresh deadline instead.
    /// </summary>
    private bool TryRestoreDeadlineFromRoom(int expectedTurn)
    {
        if (PhotonNetwork.CurrentRoom == null)
            return false;
        var properties = PhotonNetwork.CurrentRoom.CustomProperties;
        if (properties == null ||
            !properties.ContainsKey(KRoomTurnAnchor) ||
            !properties.ContainsKey(KRoomTurnDeadline) ||
            !properties.ContainsKey(KRoomDeadlineTurn) ||
            !properties.ContainsKey(KRoomAuthorityEpoch))
        {
            return false;
        }
        try
        {
            int turn = ReadRequiredInt(properties, KRoomDeadlineTurn);
            int epoch = ReadRequiredInt(properties, KRoomAuthorityEpoch);
            // A room deadline is used only for the same turn and an epoch no older than the known
            // one.
            if (turn != expectedTurn || epoch < _authorityEpoch)
                return false;
            _turnClock.Restore(turn,
                ReadRequiredDouble(properties, KRoomTurnAnchor),
                ReadRequiredDouble(properties, KRoomTurnDeadline));
            // The check above already required epoch to be at least the local one, so this always
            // ends equal to the room's epoch.
            _authorityEpoch = Math.Max(_authorityEpoch, epoch);
            _lastRenderedTime = -1;
            return true;
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[TurnClock] Ignoring malformed room deadline metadata: " +
                exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Applies TurnTimeoutAction for the current team repeatedly until the turn number changes, the
    /// match ends or an action is rejected; each accepted action is published and so reaches guests
    /// as a commit.
    /// </summary>
    private void ExecuteAuthorityTimeout()
    {
        ChessMelee.Core.GameState before =
            ChessMelee.RuntimeRules.CoreGameSession.Instance.State;
        if (before == null || before.Result.IsFinished)
            return;
        int turn = before.TurnNumber;
        // Timeout actions repeat until the turn changes or the match ends. The bound is twice the
        // number of cells, and at least 4; on an 8x8 board that is 128.
        int recoveryLimit = Mathf.Max(4, before.BoardSize * before.BoardSize * 2);
        while (recoveryLimit-- > 0)
        {
            ChessMelee.Core.GameState current =
                ChessMelee.RuntimeRules.CoreGameSession.Instance.State;
            if (current == null || current.Result.IsFinished || current.TurnNumber != turn)
                return;
            var timeout = new ChessMelee.Core.TurnTimeoutAction(current.CurrentTeam)
            {
                ExpectedRevision = current.Revision
            };
            // A rejected timeout ends the loop without the safety-bound error below.
            if (!ApplyMasterAction(timeout))
                return;
        }
        Debug.LogError("[TurnClock] Authoritative timeout recovery exceeded its safety bound.");
    }

    /// <summary>
    /// Master-side apply-and-publish used for timeouts and forfeits; Publish reaches
    /// OnCoreTransitionApplied, which builds and sends the commit.
    /// </summary>
    private bool ApplyMasterAction(ChessMelee.Core.GameAction action)
    {
        if (!PhotonNetwork.IsMasterClient || action == null ||
            !ChessMelee.RuntimeRules.CoreGameSession.Instance.IsInitialized)
            return false;
        // Master actions always take the current revision, overwriting whatever the caller set.
        action.ExpectedRevision =
            ChessMelee.RuntimeRules.CoreGameSession.Instance.State.Revision;
        ChessMelee.Core.RuleTransition transition =
            ChessMelee.RuntimeRules.CoreGameSession.Instance.ApplyDeferred(action);
        if (transition.Result == null || !transition.Result.Accepted)
        {
            Debug.LogWarning(
                $"[CoreNetwork] Master 自动操作被拒绝：{transition.Result?.RejectionCode} - {transition.Result?.Message}");
            return false;
        }
        GameMgr.Instance.ApplyAuthoritativeTransition(transition);
        ChessMelee.RuntimeRules.CoreGameSession.Instance.Publish(transition);
        return true;
    }

    /// <summary>
    /// With a player in grace, asks DisconnectGracePolicy whether this transition finished the
    /// grace turn or reached the forfeit boundary; a forfeit is only flagged here.
    /// </summary>
    private void EvaluateDisconnectGraceAfterTransition(
        ChessMelee.Core.RuleTransition transition)
    {
        // Nothing to evaluate while no inactive actor is recorded.
        if (_inactiveActorNumber <= 0 ||
            transition == null || transition.Action == null || transition.State == null)
            return;

        var evaluation = ChessMelee.Core.DisconnectGracePolicy
            .EvaluateAfterTransition(
                transition.State.Result.IsFinished,
                _inactiveTeam,
                transition.Action.Actor,
                transition.State.CurrentTeam,
                transition.State.TurnNumber,
                _graceAutoTurnCompleted,
                _graceForfeitTurn);
        // The policy's updated progress is stored even when it returns no decision.
        _graceAutoTurnCompleted = evaluation.GraceTurnCompleted;
        _graceForfeitTurn = evaluation.ForfeitTurn;
        if (evaluation.Decision ==
            ChessMelee.Core.DisconnectGraceDecision.GraceTurnCompleted)
        {
            Debug.Log(
                $"[Reconnect] 断线方自动回合完成；对手回合结束边界={_graceForfeitTurn}。");
        }
        else if (evaluation.Decision ==
                 ChessMelee.Core.DisconnectGraceDecision.Forfeit)
        {
            _disconnectForfeitPending = true;
        }
    }

    /// <summary>
    /// The forfeit is applied from LateUpdate, not inside the transition handler. If the inactive
    /// player is active again first, the grace is cancelled instead.
    /// </summary>
    private void ProcessPendingDisconnectForfeit()
    {
        // Only the Master applies the forfeit, and never after the match has ended.
        if (!_disconnectForfeitPending ||
            !PhotonNetwork.IsMasterClient ||
            !ChessMelee.RuntimeRules.CoreGameSession.Instance.IsInitialized ||
            ChessMelee.RuntimeRules.CoreGameSession.Instance.State.Result.IsFinished)
        {
            return;
        }

        if (_inactiveActorNumber > 0 &&
            PhotonNetwork.CurrentRoom != null &&
            PhotonNetwork.CurrentRoom.Players.TryGetValue(_inactiveActorNumber, out Photon.Realtime.Player player) &&
            player != null &&
            !player.IsInactive)
        {
            ClearDisconnectGrace("player_active_before_forfeit");
            return;
        }

        // The pending flag stays set if the forfeit is rejected, so it is tried again next frame.
        if (ApplyMasterAction(new ChessMelee.Core.DisconnectForfeitAction(_inactiveTeam)))
        {
            // GraceExpired is entered only once the forfeit was accepted.
            _disconnectForfeitPending = false;
            TransitionRecoveryState(
                NetworkRecoveryState.GraceExpired,
                "disconnect_grace_expired");
        }
    }

    /// <summary>
    /// Scans the room for a player already flagged inactive and treats it as a departure.
    /// </summary>
    private void CaptureInactivePlayerFromRoom()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
        {
            return;
        }

        // Only the first inactive player found starts a grace period.
        foreach (KeyValuePair<int, Photon.Realtime.Player> pair in PhotonNetwork.CurrentRoom.Players)
        {
            if (pair.Value != null && pair.Value.IsInactive)
            {
                HandlePlayerDeparture(pair.Value);
                break;
            }
        }
    }

    /// <summary>
    /// Remembers the room name for rejoin and saves a resume ticket whenever the room has a name.
    /// </summary>
    private void CacheCurrentRoomIdentity()
    {
        if (PhotonNetwork.CurrentRoom != null &&
            !string.IsNullOrWhiteSpace(PhotonNetwork.CurrentRoom.Name))
        {
            _cachedRoomName = PhotonNetwork.CurrentRoom.Name;
            NetworkResumeTicket.TrySaveCurrentRoom();
        }
    }

    /// <summary>
    /// Non-resume joins are always FreshJoin. For a resume, the expected room and match id come
    /// from the lobby's resume identity when it has one, else from the cache;
    /// NetworkRecoveryRoomPolicy then compares them with the joined room's protocol, state, name,
    /// match id and seats.
    /// </summary>
    private NetworkRoomJoinClassification ClassifyJoinedRoom(bool resumeRequested)
    {
        if (!resumeRequested)
            return NetworkRoomJoinClassification.FreshJoin;
        string roomName = _cachedRoomName;
        string expectedMatchId = _expectedMatchId;
        if (NetworkLobbyMgr.Instance != null &&
            NetworkLobbyMgr.Instance.TryGetExpectedResumeIdentity(
                out string resumeRoomName,
                out string resumeMatchId))
        {
            roomName = resumeRoomName;
            expectedMatchId = resumeMatchId;
        }
        // A blank expected id falls back to the live core's id.
        if (string.IsNullOrWhiteSpace(expectedMatchId) &&
            ChessMelee.RuntimeRules.CoreGameSession.Instance.IsInitialized)
        {
            expectedMatchId =
                ChessMelee.RuntimeRules.CoreGameSession.Instance.State.MatchId;
        }

        Room room = PhotonNetwork.CurrentRoom;
        string roomState = PhotonMatchRoomPolicy.GetState(room);
        // Only playing or loading rooms can be resumed; a finished room is reported separately.
        bool hasRequiredState =
            string.Equals(roomState, "playing", StringComparison.Ordinal) ||
            string.Equals(roomState, "loading", StringComparison.Ordinal);
        bool finished = string.Equals(
            roomState, "finished", StringComparison.Ordinal);
        bool hasSeats = PhotonMatchRoomPolicy.TryGetFrozenSeats(
                room, out FrozenSeatAssignment joinRoomSeats) &&
            joinRoomSeats.IsValid;
        return NetworkRecoveryRoomPolicy.Classify(
            true,
            PhotonMatchRoomPolicy.GetProtocolVersion(room) == ProtocolVersion,
            finished,
            hasRequiredState,
            roomName,
            expectedMatchId,
            room != null ? room.Name : string.Empty,
            PhotonMatchRoomPolicy.GetMatchId(room),
            hasSeats);
    }

    /// <summary>
    /// The one place recovery state changes; every transition is logged, and terminal ones are
    /// recorded for diagnostics.
    /// </summary>
    private void TransitionRecoveryState(
        NetworkRecoveryState next,
        string reason)
    {
        NetworkRecoveryState previous;
        // An illegal transition out of a non-terminal state is forced to ServerFailure. An
        // illegal one from a terminal state is ignored, so a terminal state is never left.
        if (!_recoveryStateMachine.TryTransition(next, out previous))
        {
            Debug.LogError(
                $"[NetworkRecovery] illegal_transition previous={previous} next={next} reason={reason ?? string.Empty}");
            if (NetworkRecoveryStatePolicy.IsTerminal(previous))
                return;
            next = NetworkRecoveryState.ServerFailure;
            if (!_recoveryStateMachine.TryTransition(next, out _))
                return;
        }

        // Recorded in the static diagnostic, which outlives this component.
        if (NetworkRecoveryStatePolicy.IsTerminal(next))
            DiagnosticLastTerminalRecoveryState = next;
        LogRecoveryState(reason, previous);
    }

    /// <summary>
    /// Logs a FormatRecovery line with the current identity; a caller passes previousOverride to
    /// show the state before a transition, otherwise previous and current are equal.
    /// </summary>
    private void LogRecoveryState(string reason, NetworkRecoveryState? previousOverride = null)
    {
        Photon.Realtime.Player local = PhotonNetwork.LocalPlayer;
        int localActor = local != null ? local.ActorNumber : -1;
        string localUserId = local != null ? local.UserId ?? string.Empty : string.Empty;
        int masterActor = PhotonNetwork.MasterClient != null
            ? PhotonNetwork.MasterClient.ActorNumber
            : -1;
        int viewId = PhotonSessionPolicy.TryGetLocalNetworkPlayerViewId(out int localViewId)
            ? localViewId
            : -1;
        string matchId = ChessMelee.RuntimeRules.CoreGameSession.Instance.IsInitialized
            ? ChessMelee.RuntimeRules.CoreGameSession.Instance.State.MatchId
            : _expectedMatchId;
        // 0 stands for no core rather than a computed hash.
        ulong stateHash = ChessMelee.RuntimeRules.CoreGameSession.Instance.IsInitialized
            ? ChessMelee.Core.GameStateHasher.Compute(
                ChessMelee.RuntimeRules.CoreGameSession.Instance.State)
            : 0UL;

        Debug.Log(NetworkDiagnostics.FormatRecovery(new NetworkRecoveryDiagnostic(
            previousOverride ?? _recoveryState,
            _recoveryState,
            _cachedRoomName,
            matchId,
            localActor,
            localUserId,
            masterActor,
            viewId,
            _seatVersion,
            _lastAppliedRevision,
            stateHash,
            _reconnectAttempt,
            reason)));
    }

    private void ScheduleNextReconnectAttempt()
    {
        // Only one reconnect coroutine runs at a time. Each failed try uses the next backoff step
        // (1, 2, 4 then 8 seconds); after 4 tries recovery fails.
        if ((_recoveryState != NetworkRecoveryState.NetworkLost &&
             _recoveryState != NetworkRecoveryState.RejoiningRoom) ||
            _reconnectRoutine != null)
            return;

        // Example: once steps 0 to 3 have been spent, _reconnectAttempt is 4 and the next call
        // fails recovery as ServerFailure.
        if (_reconnectAttempt >= ReconnectBackoffSeconds.Length)
        {
            FailRecoveryTerminal(
                NetworkRecoveryState.ServerFailure,
                $"重连失败 {_reconnectAttempt}/{ReconnectBackoffSeconds.Length}，lastCause={_lastDisconnectCause}");
            return;
        }

        // Goes back to NetworkLost first, because the wait loop in ReconnectAfterDelay only runs
        // while NetworkLost.
        if (_recoveryState == NetworkRecoveryState.RejoiningRoom)
            TransitionRecoveryState(
                NetworkRecoveryState.NetworkLost,
                "reconnect_backoff");

        // The attempt index is passed by value, so the delay is fixed when the coroutine starts.
        _reconnectRoutine = StartCoroutine(ReconnectAfterDelay(_reconnectAttempt));
    }

    /// <summary>
    /// Waits the backoff delay while still NetworkLost, then spends one attempt: RejoinRoom when
    /// connected and ready, otherwise ReconnectAndRejoin, and as a last resort a full connect
    /// finished by OnConnectedToMaster. Any failure to start returns to NetworkLost and schedules
    /// the next step.
    /// </summary>
    private IEnumerator ReconnectAfterDelay(int attemptIndex)
    {
        // Example: attemptIndex 2 waits 4 seconds; ScheduleNextReconnectAttempt never passes an
        // index past the array.
        float delay = ReconnectBackoffSeconds[attemptIndex];
        float end = Time.unscaledTime + delay;
        while (Time.unscaledTime < end &&
               _recoveryState == NetworkRecoveryState.NetworkLost)
        {
            float remaining = Mathf.Max(0f, end - Time.unscaledTime);
            SetRecoveryUi(true, $"重连中 {_reconnectAttempt + 1}/{ReconnectBackoffSeconds.Length}，{remaining:0.0}s 后重试");
            yield return null;
        }

        // Cleared before the checks so ScheduleNextReconnectAttempt can start a new routine from
        // inside this one.
        _reconnectRoutine = null;
        // The wait ends early if the state leaves NetworkLost, and no try is spent if the room
        // was rejoined meanwhile.
        if (_recoveryState != NetworkRecoveryState.NetworkLost ||
            PhotonNetwork.InRoom)
        {
            yield break;
        }

        // The counter rises only when an attempt is really made.
        _reconnectAttempt = attemptIndex + 1;
        TransitionRecoveryState(
            NetworkRecoveryState.RejoiningRoom,
            $"reconnect_attempt_{_reconnectAttempt}");
        SetRecoveryUi(true, $"正在重连 {_reconnectAttempt}/{ReconnectBackoffSeconds.Length}...");

        // A client still connected to the server only needs RejoinRoom.
        if (PhotonNetwork.IsConnectedAndReady)
        {
            if (!PhotonNetwork.RejoinRoom(_cachedRoomName))
            {
                TransitionRecoveryState(
                    NetworkRecoveryState.NetworkLost,
                    "rejoin_room_queue_failed");
                ScheduleNextReconnectAttempt();
            }
        }
        else
        {
            // If ReconnectAndRejoin cannot start, a full connect runs instead, and
            // OnConnectedToMaster issues the rejoin using the flag set here.
            if (!PhotonNetwork.ReconnectAndRejoin())
            {
                // 当前连接可能正处于关闭过渡态；转到主服才允许使用完整连接序列重新驱动。
                _rejoinAfterMasterConnection = true;
                if (!PhotonNetwork.ConnectUsingSettings())
                {
                    // The flag is cleared so a later, unrelated master connection does not issue a
                    // rejoin.
                    _rejoinAfterMasterConnection = false;
                    TransitionRecoveryState(
                        NetworkRecoveryState.NetworkLost,
                        "connect_queue_failed");
                    ScheduleNextReconnectAttempt();
                }
            }
        }
    }

    /// <summary>
    /// Ends recovery successfully: stops both retry coroutines, resets the attempt count and intent
    /// wait, drops any buffered snapshot, moves to Ready and lets the lobby finish its resume
    /// session.
    /// </summary>
    private void CompleteConnectionRecovery(string reason)
    {
        if (_reconnectRoutine != null)
        {
            StopCoroutine(_reconnectRoutine);
            _reconnectRoutine = null;
        }

        if (_snapshotRequestRoutine != null)
        {
            StopCoroutine(_snapshotRequestRoutine);
            _snapshotRequestRoutine = null;
        }
        _rejoinAfterMasterConnection = false;
        // Reset so a later disconnect starts backoff again at the 1-second step.
        _reconnectAttempt = 0;
        _isAwaitingAuthoritativeResult = false;
        _actionCommitDeadline = -1f;
        // Any snapshot still buffered for RestoringPlayer is dropped along with the end of
        // recovery.
        _bufferedRecoverySnapshot = null;
        _bufferedRecoverySnapshotRevision = -1L;
        TransitionRecoveryState(NetworkRecoveryState.Ready, reason);
        if (NetworkLobbyMgr.Instance != null)
            NetworkLobbyMgr.Instance.CompleteResumeSession();
        // During a snapshot apply, ApplyIncomingSnapshotNow refreshes input itself in its finally
        // block.
        if (!_isApplyingSnapshot)
            RefreshLocalInputAvailability();
        SetRecoveryUi(false, string.Empty);
        Debug.Log("[Reconnect] 已重返原房间并完成权威快照校验。");
    }

    /// <summary>
    /// Transport, timeout and server-side causes are retried; every other cause, including client
    /// logic and authentication failures, is not.
    /// </summary>
    internal static bool IsRetryableDisconnectCause(DisconnectCause cause)
    {
        switch (cause)
        {
            case DisconnectCause.ExceptionOnConnect:
            case DisconnectCause.DnsExceptionOnConnect:
            case DisconnectCause.Exception:
            case DisconnectCause.SendException:
            case DisconnectCause.ReceiveException:
            case DisconnectCause.ServerTimeout:
            case DisconnectCause.ClientTimeout:
            case DisconnectCause.DisconnectByServerLogic:
            case DisconnectCause.DisconnectByServerReasonUnknown:
            case DisconnectCause.AuthenticationTicketExpired:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Groups causes into a short category used in state-machine reasons and log messages.
    /// </summary>
    private static string GetDisconnectCategory(DisconnectCause cause)
    {
        switch (cause)
        {
            case DisconnectCause.DisconnectByClientLogic:
            case DisconnectCause.ApplicationQuit:
                return "主动退出";
            case DisconnectCause.InvalidAuthentication:
            case DisconnectCause.CustomAuthenticationFailed:
            case DisconnectCause.MaxCcuReached:
            case DisconnectCause.InvalidRegion:
            case DisconnectCause.OperationNotAllowedInCurrentState:
                return "认证或服务配置异常";
            case DisconnectCause.DisconnectByOperationLimit:
            case DisconnectCause.DisconnectByDisconnectMessage:
                return "服务器限制或异常";
            default:
                return "网络异常";
        }
    }

    /// <summary>
    /// Does nothing when no GamePanel is open.
    /// </summary>
    private static void SetRecoveryUi(bool visible, string message)
    {
        GamePanel gamePanel = UIMgr.Instance.GetPanel<GamePanel>();
        if (gamePanel != null)
            gamePanel.SetReconnectStatus(visible, message);
    }

    private void StartSnapshotRequestRetry()
    {
        // Terminal recovery states never restart snapshot requests. RestoringPlayer only records
        // the intent, because requests wait until the player object is restored.
        if (NetworkRecoveryStatePolicy.IsTerminal(_recoveryState))
            return;
        // Any other non-terminal state is first moved to AwaitingSnapshot; an illegal move there
        // becomes ServerFailure through TransitionRecoveryState.
        if (_recoveryState != NetworkRecoveryState.RestoringPlayer &&
            _recoveryState != NetworkRecoveryState.AwaitingSnapshot)
        {
            TransitionRecoveryState(
                NetworkRecoveryState.AwaitingSnapshot,
                "snapshot_retry_started");
        }
        if (_recoveryState == NetworkRecoveryState.RestoringPlayer)
        {
            // 运行时 Player 尚未恢复时不能向权威端请求纯状态快照。
            return;
        }
        if (_snapshotRequestRoutine != null)
        {
            // A running request loop is replaced, so its revision baseline restarts from the
            // current value.
            StopCoroutine(_snapshotRequestRoutine);
        }

        _snapshotRequestRoutine = StartCoroutine(RequestAuthoritativeSnapshotWithRetry());
    }

    private IEnumerator RequestAuthoritativeSnapshotWithRetry()
    {
        // Waits one frame so state changes made in the same frame as the call are in place before
        // the baseline revision is read.
        yield return null;

        // Success means any snapshot raising _lastAppliedRevision above this baseline. A resync
        // sets the baseline to -1, so any valid snapshot counts.
        long revisionBeforeRequest = _lastAppliedRevision;
        int attempt = 0;

        // Loops while this client is a guest in the room, no newer revision has been applied and
        // fewer than four requests were sent; becoming Master or leaving the room ends it quietly.
        while (PhotonNetwork.InRoom &&
               !PhotonNetwork.IsMasterClient &&
               _lastAppliedRevision <= revisionBeforeRequest &&
               attempt < MaxSnapshotRequestAttempts)
        {
            attempt++;
            bool queued = PhotonNetwork.RaiseEvent(
                EvSnapshotRequest,
                BuildSnapshotRequest(),
                new RaiseEventOptions {Receivers = ReceiverGroup.MasterClient},
                ExitGames.Client.Photon.SendOptions.SendReliable);
            // Each request is logged whether or not it was queued, and a failed queue still counts
            // as an attempt.
            LogRecoveryState(queued
                ? "snapshot_request_queued"
                : "snapshot_request_queue_failed");

            // Each request waits 0.75 s for a reply, then backs off 1, 2 and 4 seconds. After 4
            // unanswered requests, recovery fails.
            float responseDeadline = Time.unscaledTime + 0.75f;
            // 0.75 seconds of unscaled time per request, cut short as soon as a newer revision is
            // applied or the room is left.
            while (Time.unscaledTime < responseDeadline &&
                   PhotonNetwork.InRoom &&
                   _lastAppliedRevision <= revisionBeforeRequest)
            {
                yield return null;
            }

            if (!PhotonNetwork.InRoom ||
                PhotonNetwork.IsMasterClient ||
                _lastAppliedRevision > revisionBeforeRequest)
            {
                break;
            }

            // Example: requests 1 to 4 each wait 0.75 s, then 1, 2, 4 and 8 s; after the fourth
            // wait the loop exits and recovery fails, about 18 seconds after the first request.
            int delayIndex = Mathf.Min(
                attempt - 1, ReconnectBackoffSeconds.Length - 1);
            float delay = ReconnectBackoffSeconds[delayIndex];
            float retryAt = Time.unscaledTime + delay;
            while (Time.unscaledTime < retryAt &&
                   PhotonNetwork.InRoom &&
                   !PhotonNetwork.IsMasterClient &&
                   _lastAppliedRevision <= revisionBeforeRequest)
            {
                SetRecoveryUi(true, $"等待权威快照，第 {attempt} 次请求未确认，{Mathf.Max(0f, retryAt - Time.unscaledTime):0.0}s 后重试");
                yield return null;
            }
        }

        // Cleared before the failure check so StartSnapshotRequestRetry can begin a new loop
        // later.
        _snapshotRequestRoutine = null;
        // Failure applies only while still a guest in the room; leaving the room or becoming
        // Master ends the loop with no terminal state.
        if (PhotonNetwork.InRoom &&
            !PhotonNetwork.IsMasterClient &&
            _lastAppliedRevision <= revisionBeforeRequest)
        {
            FailRecoveryTerminal(
                NetworkRecoveryState.ServerFailure,
                $"连续 {MaxSnapshotRequestAttempts} 次未收到 Master 权威快照");
        }
    }
    /// <summary>
    /// Ends recovery in a terminal state, clears every pending wait and buffered snapshot, closes
    /// input and, except for ExplicitQuit, asks the lobby to abort back to the menu.
    /// </summary>
    private void FailRecoveryTerminal(
        NetworkRecoveryState terminalState,
        string reason)
    {
        // Passing a non-terminal state here still ends in ServerFailure, so this method always
        // leaves recovery terminal.
        if (!NetworkRecoveryStatePolicy.IsTerminal(terminalState))
            terminalState = NetworkRecoveryState.ServerFailure;
        TransitionRecoveryState(terminalState, reason);
        _rejoinAfterMasterConnection = false;
        _isAwaitingAuthoritativeResult = false;
        _actionCommitDeadline = -1f;
        _bufferedRecoverySnapshot = null;
        _bufferedRecoverySnapshotRevision = -1L;
        GameMgr.Instance.canAct = false;
        SetRecoveryUi(false, string.Empty);
        Debug.LogError($"[Reconnect] {reason}");
        // ExplicitQuit is used for deliberate quits and client-side disconnects, and it does not
        // return to the menu.
        if (terminalState != NetworkRecoveryState.ExplicitQuit &&
            NetworkLobbyMgr.Instance != null)
        {
            NetworkLobbyMgr.Instance.AbortBrokenRecoveryAndReturnToMenu(reason);
        }
    }

    /// <summary>
    /// Shared precondition for broadcasts: network mode, inside a room, and an initialized core.
    /// </summary>
    private bool CanSync()
    {
        return GameMgr.Instance.CurrentMode == GameMgr.GameMode.Network &&
               PhotonNetwork.InRoom &&
               PhotonNetwork.CurrentRoom != null &&
               ChessMelee.RuntimeRules.CoreGameSession.Instance.IsInitialized;
    }

    /// <summary>
    /// Re-evaluates input after membership changes: closed while waiting for a second player before
    /// the core exists, closed for a guest without authority, otherwise recomputed from all gates.
    /// </summary>
    private void UpdateRoomReadyFlag()
    {
        if (GameMgr.Instance.CurrentMode != GameMgr.GameMode.Network)
        {
            return;
        }

        if (!ChessMelee.RuntimeRules.CoreGameSession.Instance.IsInitialized && !IsRoomReady)
        {
            GameMgr.Instance.canAct = false;
            Debug.Log("[Network] 房间等待第二位玩家进入...");
        }
        else if (!PhotonNetwork.IsMasterClient && !_hasAuthoritativeSnapshot)
        {
            GameMgr.Instance.canAct = false;
            Debug.Log("[Network] 等待 Master 权威快照后开放操作。");
        }
        else
        {
            RefreshLocalInputAvailability();
            Debug.Log(IsRoomReady
                ? "[Network] 房间已就绪，按权威状态开放操作。"
                : "[Network] 对手暂时离线，按断线宽限规则继续当前对局。");
        }
    }

    /// <summary>
    /// Master-only broadcast of a full snapshot; skipped without a core or without valid frozen
    /// seats.
    /// </summary>
    private void SendSnapshotToOthers(string reason)
    {
        if (!PhotonNetwork.IsMasterClient)
        {
            Debug.LogWarning($"[CoreNetwork] 非 Master 禁止发送权威快照：{reason}");
            return;
        }
        if (!ChessMelee.RuntimeRules.CoreGameSession.Instance.IsInitialized)
        {
            Debug.LogWarning($"[CoreNetwork] 规则核心未初始化，跳过权威快照：{reason}");
            return;
        }
        if (!TryPrepareFrozenSeatsForSnapshot(reason))
            return;

        PhotonNetwork.RaiseEvent(
            EvSnapshot,
            BuildSnapshot(reason),
            new RaiseEventOptions { Receivers = ReceiverGroup.Others },
            ExitGames.Client.Photon.SendOptions.SendReliable);
    }

    /// <summary>
    /// Same as SendSnapshotToOthers but addressed to the given actors only.
    /// </summary>
    private void SendSnapshotToTargets(int[] targetActors, string reason)
    {
        if (!PhotonNetwork.IsMasterClient)
        {
            Debug.LogWarning($"[CoreNetwork] 非 Master 禁止发送定向权威快照：{reason}");
            return;
        }
        if (!ChessMelee.RuntimeRules.CoreGameSession.Instance.IsInitialized)
        {
            Debug.LogWarning($"[CoreNetwork] 规则核心未初始化，跳过定向权威快照：{reason}");
            return;
        }
        if (!TryPrepareFrozenSeatsForSnapshot(reason))
            return;

        PhotonNetwork.RaiseEvent(
            EvSnapshot,
            BuildSnapshot(reason),
            new RaiseEventOptions { TargetActors = targetActors },
            ExitGames.Client.Photon.SendOptions.SendReliable);
    }

    /// <summary>
    /// Throws without a core; every caller checks IsInitialized first.
    /// </summary>
    private ExitGames.Client.Photon.Hashtable BuildSnapshot(string reason)
    {
        if (!ChessMelee.RuntimeRules.CoreGameSession.Instance.IsInitialized)
            throw new InvalidOperationException(
                "Cannot build a network snapshot without an initialized rule core.");
        return BuildCoreSnapshot(reason);
    }

    /// <summary>
    /// Snapshots are skipped, not sent, until all frozen seat fields are valid. Clients reject
    /// snapshots whose seats differ from the room.
    /// </summary>
    private bool TryPrepareFrozenSeatsForSnapshot(string reason)
    {
        // Seats are recaptured from the room first, so a freshly frozen room becomes usable
        // without waiting for a property update.
        CaptureFrozenSeats();
        var seats = new FrozenSeatAssignment(
            _blackActorNumber, _whiteActorNumber,
            _blackUserId, _whiteUserId, _seatVersion);
        if (seats.IsValid)
            return true;

        Debug.LogWarning(
            $"[CoreNetwork] 冻结座位属性尚未完整同步，跳过本次权威快照：{reason}");
        return false;
    }

    /// <summary>
    /// Serializes the live state into the keys TryReadCoreSnapshot parses: piece rows of six ints,
    /// supply rows of two, object lists for stock and graveyard, clock and grace metadata, seats,
    /// sender and the state hash as a long.
    /// </summary>
    private ExitGames.Client.Photon.Hashtable BuildCoreSnapshot(string reason)
    {
        // Settled first so the snapshot's metadata names the current turn, which the reader
        // requires.
        EnsureDeadlineForCurrentTurn();
        CaptureFrozenSeats();
        var seats = new FrozenSeatAssignment(
            _blackActorNumber, _whiteActorNumber,
            _blackUserId, _whiteUserId, _seatVersion);
        if (!seats.IsValid)
        {
            if (PhotonNetwork.InRoom)
                throw new InvalidOperationException(
                    "Cannot build a snapshot without valid frozen seats.");
            // Placeholder seats are used only outside a room, so offline snapshots still pass seat
            // validity.
            seats = new FrozenSeatAssignment(1, 2,
                "offline-black", "offline-white", 1);
        }

        ChessMelee.Core.GameState state =
            ChessMelee.RuntimeRules.CoreGameSession.Instance.State;
        ChessMelee.Core.GameStateSnapshot typedSnapshot =
            ChessMelee.Core.GameStateSnapshot.FromState(state);
        // Rows are int arrays, which ReadRequiredIntRows accepts directly.
        var pieceArray = new List<object>();
        for (int index = 0; index < typedSnapshot.Pieces.Length; index++)
        {
            var piece = typedSnapshot.Pieces[index];
            pieceArray.Add(new[]
            {
                piece.InstanceId,
                piece.DefinitionId,
                (int)piece.Team,
                piece.Row,
                piece.Column,
                piece.IsSpirit ? 1 : 0
            });
        }
        // Each supply row is a definition id and its remaining count.
        var supplyArray = new List<object>();
        for (int index = 0; index < typedSnapshot.SpecialSupply.Length; index++)
        {
            var supply = typedSnapshot.SpecialSupply[index];
            supplyArray.Add(new[] { supply.DefinitionId, supply.Remaining });
        }
        var snapshot = new ExitGames.Client.Photon.Hashtable
        {
            [KProtocolVersion] = ProtocolVersion,
            [KRevision] = typedSnapshot.Revision,
            [KSeatVersion] = seats.Version,
            [KBlackActor] = seats.BlackActor,
            [KWhiteActor] = seats.WhiteActor,
            [KBlackUser] = seats.BlackUserId,
            [KWhiteUser] = seats.WhiteUserId,
            [KSender] =
                PhotonNetwork.LocalPlayer != null
                    ? PhotonNetwork.LocalPlayer.ActorNumber
                    : -1,
            [KReason] = reason ?? string.Empty,
            [KBlackStock] = ToObjectArray(
                new List<int>(state.Black.SpecialStock)),
            [KWhiteStock] = ToObjectArray(
                new List<int>(state.White.SpecialStock)),
            [KBlackDead] = ToObjectArray(
                new List<int>(state.Black.Graveyard)),
            [KWhiteDead] = ToObjectArray(
                new List<int>(state.White.Graveyard)),
            [KSpecialRemain] = supplyArray.ToArray(),
            [KPieceColor] = (int)state.CurrentTeam,
            [KTurn] = state.TurnNumber,
            [KTime] = GetAuthoritativeRemainingSeconds(),
            [KTurnAnchor] = _turnClock.Anchor,
            [KTurnDeadline] = _turnClock.Deadline,
            [KDeadlineTurn] = _turnClock.TurnNumber,
            [KGraceActor] = _inactiveActorNumber,
            [KGraceAutoDone] = _graceAutoTurnCompleted,
            [KGraceForfeitTurn] = _graceForfeitTurn,
            [KAuthorityEpoch] = _authorityEpoch,
            [KBlackNum] = state.Black.RemainingBasicPieces,
            [KWhiteNum] = state.White.RemainingBasicPieces,
            [KCoreSchema] = typedSnapshot.SchemaVersion,
            [KCoreMatch] = typedSnapshot.MatchId ?? string.Empty,
            [KCorePieces] = pieceArray.ToArray(),
            [KCoreRandom] = unchecked((long)typedSnapshot.RandomState),
            [KCoreNextPiece] = typedSnapshot.NextPieceInstanceId,
            [KCorePhase] = (int)typedSnapshot.Phase,
            [KCorePending] = typedSnapshot.PendingFourChainChoices,
            [KCoreOutcome] = (int)typedSnapshot.Outcome,
            [KCoreWinner] = (int)typedSnapshot.Winner,
            [KCoreEndReason] = (int)typedSnapshot.EndReason,
            [KCoreHash] =
                unchecked(
                    (long)ChessMelee.Core.GameStateHasher.Compute(state))
        };

        // The four-chain combo is attached only to snapshots whose reason mentions four_chain, so
        // a client rejoining mid-choice sees the prompt again.
        if (ShouldAttachFourChainComboToSnapshot(reason))
        {
            snapshot[KComboSeq] = _pendingFourChainComboSequence;
            snapshot[KComboType] = (int)ComboHintType.FourChoice;
            snapshot[KComboActor] = (int)_pendingFourChainComboActorColor;
            snapshot[KComboSender] = _pendingFourChainComboSenderActor;
        }

        return snapshot;
    }

    /// <summary>
    /// Entry point for a snapshot whose sender was already checked: resets ordering for the first
    /// snapshot of a match, drops old revisions, buffers during RestoringPlayer, defers behind
    /// death animations outside recovery, and otherwise applies now.
    /// </summary>
    private void ApplyIncomingSnapshot(ExitGames.Client.Photon.Hashtable snapshot)
    {
        string incomingMatchId = ReadString(snapshot, KCoreMatch, string.Empty);
        // Refused before any revision bookkeeping changes.
        if (string.IsNullOrWhiteSpace(incomingMatchId))
        {
            Debug.LogError("[CoreNetwork] 拒绝缺少 matchId 的快照。");
            return;
        }

        // 第一个当前对局的权威快照才允许重置本地 revision，避免断线重连时旧快照覆盖新状态。
        if (!_hasAuthoritativeSnapshot || !IsCurrentMatch(incomingMatchId))
        {
            // With the revision baseline at -1, anything queued under the old baseline is
            // discarded so it cannot be applied later.
            _lastAppliedRevision = -1L;
            _pendingSnapshot = null;
            _pendingSnapshotRevision = -1L;
            _processedActions.Clear();
        }

        long incomingRevision;
        try
        {
            // Read strictly here although TryReadCoreSnapshot reads it again, because ordering and
            // buffering depend on it first.
            incomingRevision = ReadRequiredLong(snapshot, KRevision);
            if (incomingRevision < 0)
            {
                throw new InvalidOperationException(
                    "Snapshot revision cannot be negative.");
            }
        }
        catch (Exception exception)
        {
            Debug.LogError(
                $"[CoreNetwork] 拒绝无法读取 revision 的快照：{exception.Message}");
            return;
        }
        // A snapshot at or below the applied revision is dropped, so a reordered or repeated
        // snapshot can never roll state back.
        if (incomingRevision <= _lastAppliedRevision)
        {
            _diagnosticSnapshotIgnoredCount++;
            return;
        }

        // While the player object is being restored, only the newest snapshot is kept.
        // NotifyLocalPlayerRestored applies it later.
        if (_recoveryState == NetworkRecoveryState.RestoringPlayer)
        {
            // An equal revision replaces the buffered one, so the later arrival wins a tie.
            if (incomingRevision >= _bufferedRecoverySnapshotRevision)
            {
                _bufferedRecoverySnapshot = snapshot;
                _bufferedRecoverySnapshotRevision = incomingRevision;
            }
            LogRecoveryState("snapshot_buffered_until_player_restored");
            return;
        }

        // During authority negotiation the snapshot is applied at once, and local death animations
        // are cancelled instead of waited on.
        bool recoveryAuthorityPresentationPreempt =
            _recoveryState == NetworkRecoveryState.AwaitingSnapshot;

        // Outside recovery the snapshot waits until death animations finish, so pieces are not
        // replaced under a running effect.
        if (PieceDeathEffectController.HasActiveAnimations &&
            !recoveryAuthorityPresentationPreempt)
        {
            QueueSnapshotUntilDeathsFinish(snapshot, incomingRevision);
            return;
        }

        if (recoveryAuthorityPresentationPreempt)
        {
            // 已通过重连握手的权威 Master 快照优先于本地离屏死亡动画。
            ClearStaleRecoveryPresentationBeforeSnapshot();
        }

        ApplyIncomingSnapshotNow(snapshot, incomingRevision);
    }

    private void QueueSnapshotUntilDeathsFinish(
        ExitGames.Client.Photon.Hashtable snapshot,
        long revision)
    {
        // Only the newest queued snapshot is kept. One coroutine applies it after the death
        // animations, re-entering the full revision checks.
        if (revision >= _pendingSnapshotRevision)
        {
            _pendingSnapshot = snapshot;
            _pendingSnapshotRevision = revision;
        }

        if (_pendingSnapshotRoutine == null)
        {
            // Only one waiting coroutine exists; later snapshots just replace _pendingSnapshot.
            _pendingSnapshotRoutine = StartCoroutine(ApplyPendingSnapshotAfterDeaths());
        }
    }

    /// <summary>
    /// Polls once per frame until no death animation runs, then feeds the newest queued snapshot
    /// back through ApplyIncomingSnapshot, so it is checked again against anything applied
    /// meanwhile.
    /// </summary>
    private IEnumerator ApplyPendingSnapshotAfterDeaths()
    {
        while (PieceDeathEffectController.HasActiveAnimations)
        {
            yield return null;
        }

        ExitGames.Client.Photon.Hashtable snapshot = _pendingSnapshot;
        _pendingSnapshot = null;
        _pendingSnapshotRevision = -1L;
        _pendingSnapshotRoutine = null;

        if (snapshot != null)
        {
            ApplyIncomingSnapshot(snapshot);
        }
    }

    /// <summary>
    /// Applies a snapshot in a fixed order: seats, core decode and hash, clock metadata, legacy
    /// projection, core replace, result screens, combo and animations, then bookkeeping and
    /// recovery completion. An exception drops authority and, on a guest, restarts snapshot
    /// requests.
    /// </summary>
    private void ApplyIncomingSnapshotNow(
        ExitGames.Client.Photon.Hashtable snapshot,
        long revision)
    {
        _isApplyingSnapshot = true;
        bool snapshotApplied = false;

        try
        {
            // Seats are validated before the core state, so a snapshot with wrong seats never
            // replaces state.
            ValidateSnapshotSeats(snapshot);
            if (!TryReadCoreSnapshot(snapshot, out ChessMelee.Core.GameState restoredCore))
                return;

            // Required and non-negative, but the time shown comes from the restored deadline
            // rather than this value.
            int time = ReadRequiredInt(snapshot, KTime);
            if (time < 0)
                throw new InvalidOperationException("Snapshot time cannot be negative.");
            // The clock metadata must name the snapshot's own turn. It is applied before the
            // legacy projection so the projected time limit uses the authoritative deadline.
            AuthorityMetadata authority =
                ReadAuthorityMetadata(snapshot, restoredCore.TurnNumber);
            ApplyAuthorityMetadata(authority);
            // Remaining seconds come from the restored clock, so the legacy projection shows the
            // Master's time.
            int authoritativeRemaining = GetAuthoritativeRemainingSeconds();
            ChessMelee.RuntimeRules.LegacyGameStateProjection
                .ApplyToLegacyWithTimeLimit(
                    restoredCore,
                    GameMgr.Instance,
                    authoritativeRemaining);
            // The core state is replaced only after validation, hash, seats and metadata all pass.
            // Any exception before this leaves the live state unchanged.
            ChessMelee.RuntimeRules.CoreGameSession.Instance.ReplaceState(restoredCore, true);
            // Result screens are shown from the snapshot, so a client arriving after the end still
            // sees the outcome.
            if (restoredCore.Result.Outcome == ChessMelee.Core.MatchOutcome.Draw)
            {
                GameMgr.Instance.ShowGameOverDraw();
            }
            else if (restoredCore.Result.Outcome == ChessMelee.Core.MatchOutcome.Win)
            {
                GameMgr.Instance.ShowGameOverPanel(
                    ChessMelee.RuntimeRules.LegacyGameStateProjection.ToLegacyColor(
                        restoredCore.Result.Winner));
            }
            if (restoredCore.Result.IsFinished)
            {
                NetworkResumeTicket.Clear();
                SetRecoveryUi(false, string.Empty);
            }

            // Combo and mask use the snapshot's optional fields; queued animations are retried now
            // that pieces have moved.
            TryPlayComboToastFromSnapshot(snapshot);
            UpdateEnemyFourChainMaskFromSnapshot(snapshot);
            TryPlayPendingPieceAnimations();

            // Revision and authority are recorded only after the full apply, so a failure partway
            // never marks the snapshot as applied.
            _lastAppliedRevision = revision;
            _hasAuthoritativeSnapshot = true;
            _isAwaitingAuthoritativeResult = false;
            _actionCommitDeadline = -1f;
            _expectedMatchId = restoredCore.MatchId;
            CaptureFrozenSeats();
            ReconcileAllPlayerInteractionState(restoredCore);
            // A snapshot that arrives while awaiting one completes recovery; in other states it
            // only refreshes input.
            if (_recoveryState == NetworkRecoveryState.AwaitingSnapshot)
                CompleteConnectionRecovery("snapshot_applied");
            else
                RefreshLocalInputAvailability();
            snapshotApplied = true;
            return;
        }
        catch (Exception exception)
        {
            // Counted as ignored for diagnostics.
            _diagnosticSnapshotIgnoredCount++;
            Debug.LogError("[CoreNetwork] 拒绝应用非法权威快照：" + exception);
            _hasAuthoritativeSnapshot = false;
            _isAwaitingAuthoritativeResult = true;
            _actionCommitDeadline = -1f;
            GameMgr.Instance.canAct = false;
            // A rejected snapshot on a client leads to negotiation and new requests. On the Master
            // it only drops input.
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
            {
                if (_recoveryState != NetworkRecoveryState.AwaitingSnapshot)
                    TransitionRecoveryState(
                        NetworkRecoveryState.AwaitingSnapshot,
                        "snapshot_apply_rejected");
                StartSnapshotRequestRetry();
            }
        }
        finally
        {
            // Cleared on every path, including the early return when the core snapshot fails to
            // decode.
            _isApplyingSnapshot = false;
            if (snapshotApplied)
                RefreshLocalInputAvailability();
        }
    }

    /// <summary>
    /// Drops every queued snapshot, animation, four-chain mask and death effect so presentation
    /// from before recovery does not play over the new state.
    /// </summary>
    private void ClearStaleRecoveryPresentationBeforeSnapshot()
    {
        if (_pendingSnapshotRoutine != null)
        {
            StopCoroutine(_pendingSnapshotRoutine);
            _pendingSnapshotRoutine = null;
        }
        _pendingSnapshot = null;
        _pendingSnapshotRevision = -1L;
        _pendingPieceAnimations.Clear();
        _pendingFourChainComboSequence = 0;
        _pendingFourChainComboSenderActor = -1;
        _enemyFourChainMaskActive = false;
        _enemyFourChainMaskSequence = 0;
        ComboHintController.ResetTransientEffectsIfExists();
        ComboHintController.ExitEnemyFourChainMaskIfExists();
        PieceDeathEffectController.CancelAllAnimationsIfExists();
    }

    /// <summary>
    /// Every active Player object adjusts its own interaction state to the restored core.
    /// </summary>
    private static void ReconcileAllPlayerInteractionState(
        ChessMelee.Core.GameState restoredCore)
    {
        // Inactive objects are excluded, so only live Players are reconciled.
        Player[] players = UnityEngine.Object.FindObjectsByType<Player>(
            FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        foreach (Player player in players)
        {
            if (player != null)
                player.ReconcileAuthoritativeInteractionState(restoredCore);
        }
    }

    /// <summary>
    /// Needs a combo already broadcast by this Master, a pending four-choice combo, and a reason
    /// containing four_chain.
    /// </summary>
    private bool ShouldAttachFourChainComboToSnapshot(string reason)
    {
        return _localComboSequence > 0 &&
               _pendingFourChainComboSequence > 0 &&
               !string.IsNullOrEmpty(reason) &&
               reason.IndexOf("four_chain", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Sends nine ints: kind, from row and column, to row and column, piece id, colour, sender
    /// actor and a per-sender sequence. Unlike deaths and combos, any client sends these.
    /// </summary>
    private void BroadcastPieceAnimation(
        PieceAnimationKind kind,
        int fromRow,
        int fromCol,
        int toRow,
        int toCol,
        int pieceId,
        PieceColor color)
    {
        if (!CanSync())
        {
            return;
        }

        if (_isApplyingSnapshot)
        {
            return;
        }

        int local = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1;
        // The per-sender sequence lets the receiver replace a still-queued animation with the same
        // number.
        int animationSequence = ++_localPieceAnimationSequence;
        ExitGames.Client.Photon.Hashtable data = new ExitGames.Client.Photon.Hashtable
        {
            [KProtocolVersion] = ProtocolVersion,
            [KMessageMatch] = ChessMelee.RuntimeRules.CoreGameSession.Instance.State.MatchId,
            [KAnimationData] = new int[]
            {
                (int)kind,
                fromRow,
                fromCol,
                toRow,
                toCol,
                pieceId,
                (int)color,
                local,
                animationSequence
            }
        };
        PhotonNetwork.RaiseEvent(
            EvPieceAnimation,
            data,
            new RaiseEventOptions { Receivers = ReceiverGroup.Others },
            ExitGames.Client.Photon.SendOptions.SendReliable);
    }

    /// <summary>
    /// Plays at once when the target piece is in place; otherwise prunes expired entries and queues
    /// it.
    /// </summary>
    private void QueueOrPlayPieceAnimation(PendingPieceAnimation animation)
    {
        if (TryPlayPieceAnimation(animation))
        {
            return;
        }

        CleanupExpiredPendingPieceAnimations();
        // A newer animation with the same sender and sequence replaces the queued one. Queued
        // animations expire 5 s after arrival.
        for (int i = _pendingPieceAnimations.Count - 1; i >= 0; i--)
        {
            PendingPieceAnimation pending = _pendingPieceAnimations[i];
            // Sender and sequence together identify an animation; the queued entry is overwritten
            // in place.
            if (pending.SenderActor == animation.SenderActor && pending.Sequence == animation.Sequence)
            {
                _pendingPieceAnimations[i] = animation;
                return;
            }
        }

        _pendingPieceAnimations.Add(animation);
    }

    /// <summary>
    /// Called after a snapshot, so animations waiting for a piece the snapshot just placed can
    /// play; backward iteration keeps RemoveAt indices valid.
    /// </summary>
    private void TryPlayPendingPieceAnimations()
    {
        CleanupExpiredPendingPieceAnimations();
        for (int i = _pendingPieceAnimations.Count - 1; i >= 0; i--)
        {
            if (TryPlayPieceAnimation(_pendingPieceAnimations[i]))
            {
                _pendingPieceAnimations.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Entries at or past ExpireAt are dropped; iterating backwards keeps the remaining indices
    /// valid.
    /// </summary>
    private void CleanupExpiredPendingPieceAnimations()
    {
        float now = Time.unscaledTime;
        for (int i = _pendingPieceAnimations.Count - 1; i >= 0; i--)
        {
            if (_pendingPieceAnimations[i].ExpireAt <= now)
            {
                _pendingPieceAnimations.RemoveAt(i);
            }
        }
    }

    private bool TryPlayPieceAnimation(PendingPieceAnimation animation)
    {
        // Animations find their piece by target cell, id and colour. If the piece is not there
        // yet, for example before the move is applied, the animation is queued.
        BasePiece target = GameMgr.Instance.GetPieceAt(animation.ToRow, animation.ToCol);
        if (!MatchesPieceAnimationTarget(target, animation.PieceId, animation.Color))
        {
            return false;
        }

        PlayPieceAnimation(target.gameObject, animation.Kind);
        Debug.Log($"[NetworkAnimation] Play {animation.Kind} animation at ({animation.ToRow},{animation.ToCol}), piece={animation.PieceId}, color={animation.Color}");
        return true;
    }

    /// <summary>
    /// Move, Place and any other value play the jump animation.
    /// </summary>
    private static void PlayPieceAnimation(GameObject pieceObject, PieceAnimationKind kind)
    {
        switch (kind)
        {
            case PieceAnimationKind.Click:
                ChessPieceAnimator.PlayClick(pieceObject);
                break;
            case PieceAnimationKind.CancelClick:
                ChessPieceAnimator.PlayCancelClick(pieceObject);
                break;
            case PieceAnimationKind.Move:
            case PieceAnimationKind.Place:
            default:
                ChessPieceAnimator.PlayJump(pieceObject);
                break;
        }
    }

    private static bool MatchesPieceAnimationTarget(BasePiece piece, int pieceId, PieceColor color)
    {
        if (piece == null || piece.pieceData == null)
        {
            return false;
        }

        // Matches the legacy piece data id and colour of the piece found at the target cell.
        return piece.pieceData.id == pieceId && piece.pieceColor == color;
    }

    /// <summary>
    /// Reads the optional combo fields BuildCoreSnapshot adds; a sequence of 0 or less means none
    /// was attached, and a missing combo sender falls back to the snapshot sender.
    /// </summary>
    private void TryPlayComboToastFromSnapshot(ExitGames.Client.Photon.Hashtable snapshot)
    {
        int comboSequence = ReadInt(snapshot, KComboSeq, 0);
        if (comboSequence <= 0)
        {
            return;
        }

        int typeValue = ReadInt(snapshot, KComboType, -1);
        int actorValue = ReadInt(snapshot, KComboActor, -1);
        int senderActor = ReadInt(snapshot, KComboSender, ReadInt(snapshot, KSender, -1));
        if (!Enum.IsDefined(typeof(ComboHintType), typeValue) ||
            !ChessMelee.RuntimeRules.FactionMapping.TryParsePieceColor(
                actorValue, out PieceColor actorColor))
        {
            return;
        }

        PlayIncomingComboToast(
            (ComboHintType)typeValue,
            actorColor,
            senderActor,
            comboSequence,
            "snapshot");
    }

    /// <summary>
    /// Shared by the combo event and the snapshot's combo fields, so the duplicate check below
    /// covers both.
    /// </summary>
    private void PlayIncomingComboToast(
        ComboHintType type,
        PieceColor actorColor,
        int senderActor,
        int comboSequence,
        string source)
    {
        // The sender's own echo of a combo is not shown again. For the four-choice combo it clears
        // any enemy four-chain mask.
        bool localEcho = PhotonNetwork.LocalPlayer != null && senderActor == PhotonNetwork.LocalPlayer.ActorNumber;
        Debug.Log($"[NetworkCombo] Receive combo={type}, actorColor={actorColor}, sender={senderActor}, seq={comboSequence}, source={source}, localEcho={localEcho}");
        if (localEcho)
        {
            if (type == ComboHintType.FourChoice)
            {
                _enemyFourChainMaskActive = false;
                _enemyFourChainMaskSequence = 0;
                ComboHintController.ExitEnemyFourChainMaskIfExists();
            }
            return;
        }
        // Sequences above 0 are shown once. A combo from both the event and a snapshot appears a
        // single time; sequence 0 always plays.
        if (comboSequence > 0 && comboSequence <= _lastAppliedComboSequence)
        {
            Debug.Log($"[NetworkCombo] Skip duplicate combo seq={comboSequence}, source={source}");
            return;
        }
        if (comboSequence > 0)
        {
            _lastAppliedComboSequence = comboSequence;
        }
        ComboHintController.Instance.ShowCombo(type, actorColor, true);
        if (type == ComboHintType.FourChoice)
        {
            _enemyFourChainMaskActive = true;
            _enemyFourChainMaskSequence = comboSequence;
        }
    }

    /// <summary>
    /// Ends an active enemy four-chain mask when the snapshot's reason is one of the closing
    /// reasons.
    /// </summary>
    private void UpdateEnemyFourChainMaskFromSnapshot(ExitGames.Client.Photon.Hashtable snapshot)
    {
        if (!_enemyFourChainMaskActive)
        {
            return;
        }
        string reason = ReadString(snapshot, KReason, string.Empty);
        if (!IsFourChainEndReason(reason))
        {
            return;
        }

        Debug.Log($"[NetworkCombo] End enemy four-chain mask, reason={reason}, seq={_enemyFourChainMaskSequence}");
        _enemyFourChainMaskActive = false;
        _enemyFourChainMaskSequence = 0;
        ComboHintController.Instance.ExitEnemyFourChainMask();
    }

    private static bool IsFourChainEndReason(string reason)
    {
        if (string.IsNullOrEmpty(reason))
        {
            return false;
        }
        // Exact, case-sensitive comparison, not the substring match IsFullSnapshotReasonAllowed
        // uses.
        return reason == "four_chain_remove_enemy" ||
               reason == "four_chain_no_piece" ||
               reason == "place_piece_done" ||
               reason == "move_piece_done" ||
               reason == "switch_turn" ||
               reason == "game_over";
    }

    /// <summary>
    /// Boxes ints into object[], the array form the snapshot reader requires for lists; empty input
    /// gives a shared empty array.
    /// </summary>
    private static object[] ToObjectArray(List<int> src)
    {
        if (src == null || src.Count == 0)
        {
            return Array.Empty<object>();
        }

        object[] arr = new object[src.Count];
        for (int i = 0; i < src.Count; i++)
        {
            arr[i] = src[i];
        }

        return arr;
    }

    /// <summary>
    /// Lenient reader: a missing key or unrecognized type gives the default, and strings are parsed
    /// with the current culture.
    /// </summary>
    private static int ReadInt(ExitGames.Client.Photon.Hashtable data, string key, int defaultValue)
    {
        if (data == null || !data.ContainsKey(key))
        {
            return defaultValue;
        }

        object value = data[key];
        if (value is int) return (int)value;
        if (value is byte) return (byte)value;
        if (value is short) return (short)value;
        if (value is long)
        {
            long l = (long)value;
            // Unlike the required readers, these lenient readers clamp out-of-range longs and
            // parse strings. They are used for optional or already gated fields.
            if (l > int.MaxValue) return int.MaxValue;
            if (l < int.MinValue) return int.MinValue;
            return (int)l;
        }
        if (value is string s && int.TryParse(s, out int sVal)) return sVal;
        return defaultValue;
    }

    /// <summary>
    /// Lenient: accepts any integer type or a numeric string; every integer type fits in long, so
    /// no clamping is needed.
    /// </summary>
    private static long ReadLong(ExitGames.Client.Photon.Hashtable data, string key, long defaultValue)
    {
        if (data == null || !data.ContainsKey(key))
        {
            return defaultValue;
        }

        object value = data[key];
        if (value is long) return (long)value;
        if (value is int) return (int)value;
        if (value is byte) return (byte)value;
        if (value is short) return (short)value;
        if (value is string s && long.TryParse(s, out long sVal)) return sVal;
        return defaultValue;
    }

    private static bool ReadBool(ExitGames.Client.Photon.Hashtable data, string key, bool defaultValue)
    {
        if (data == null || !data.ContainsKey(key))
        {
            return defaultValue;
        }

        object value = data[key];
        if (value is bool) return (bool)value;
        if (value is int) return (int)value != 0;
        if (value is byte) return (byte)value != 0;
        if (value is string s && bool.TryParse(s, out bool sVal)) return sVal;
        return defaultValue;
    }

    /// <summary>
    /// Non-string values are converted with ToString, so a number stored under the key still
    /// compares as text.
    /// </summary>
    private static string ReadString(ExitGames.Client.Photon.Hashtable data, string key, string defaultValue)
    {
        if (data == null || !data.ContainsKey(key))
        {
            return defaultValue;
        }

        object value = data[key];
        return value == null ? defaultValue : value.ToString();
    }

    private static List<int> ReadIntList(ExitGames.Client.Photon.Hashtable data, string key)
    {
        List<int> list = new List<int>();
        if (data == null || !data.ContainsKey(key))
        {
            return list;
        }

        object[] arr = data[key] as object[];
        if (arr != null)
        {
            foreach (object o in arr)
            {
                if (o is int i) list.Add(i);
                else if (o is byte b) list.Add(b);
                else if (o is short s) list.Add(s);
                else if (o is long l)
                {
                    if (l > int.MaxValue) list.Add(int.MaxValue);
                    else if (l < int.MinValue) list.Add(int.MinValue);
                    else list.Add((int)l);
                }
                else if (o is string str && int.TryParse(str, out int val)) list.Add(val);
            }
        }
        return list;
    }

    private static List<int[]> ReadIntArrayList(ExitGames.Client.Photon.Hashtable data, string key)
    {
        List<int[]> list = new List<int[]>();
        if (data == null || !data.ContainsKey(key))
        {
            return list;
        }

        object[] arr = data[key] as object[];
        if (arr != null)
        {
            foreach (object o in arr)
            {
                if (o is int[] row)
                {
                    list.Add(row);
                    continue;
                }

                if (o is object[] objectRow)
                {
                    int[] converted = new int[objectRow.Length];
                    for (int i = 0; i < objectRow.Length; i++)
                    {
                        object value = objectRow[i];
                        if (value is int intValue) converted[i] = intValue;
                        else if (value is byte byteValue) converted[i] = byteValue;
                        else if (value is short shortValue) converted[i] = shortValue;
                        else if (value is long longValue)
                        {
                            if (longValue > int.MaxValue) converted[i] = int.MaxValue;
                            else if (longValue < int.MinValue) converted[i] = int.MinValue;
                            else converted[i] = (int)longValue;
                        }
                        else if (value is string text && int.TryParse(text, out int parsed))
                        {
                            converted[i] = parsed;
                        }
                    }
                    list.Add(converted);
                }
            }
        }
        return list;
    }

    /// <summary>
    /// Accepts int[] as sent or object[] converted element by element with clamping; unconvertible
    /// elements become 0, and any other type gives an empty array that fails every length check.
    /// </summary>
    private static int[] ReadIntArrayPayload(object raw)
    {
        if (raw is int[] typed)
        {
            return typed;
        }

        if (raw is object[] objectArray)
        {
            int[] converted = new int[objectArray.Length];
            for (int i = 0; i < objectArray.Length; i++)
            {
                object value = objectArray[i];
                if (value is int intValue) converted[i] = intValue;
                else if (value is byte byteValue) converted[i] = byteValue;
                else if (value is short shortValue) converted[i] = shortValue;
                else if (value is long longValue)
                {
                    if (longValue > int.MaxValue) converted[i] = int.MaxValue;
                    else if (longValue < int.MinValue) converted[i] = int.MinValue;
                    else converted[i] = (int)longValue;
                }
                else if (value is string text && int.TryParse(text, out int parsed))
                {
                    converted[i] = parsed;
                }
            }
            return converted;
        }

        return Array.Empty<int>();
    }

    /// <summary>
    /// Master-only. When a seated player leaves mid-match and PlayerDeparturePolicy allows it,
    /// starts a one-turn grace for that player's team; a repeat for the same actor keeps its
    /// progress.
    /// </summary>
    private void HandlePlayerDeparture(Photon.Realtime.Player otherPlayer)
    {
        if (!PhotonNetwork.IsMasterClient ||
            otherPlayer == null ||
            GameMgr.Instance.CurrentMode != GameMgr.GameMode.Network ||
            GameMgr.Instance.isGameOver ||
            !ChessMelee.RuntimeRules.CoreGameSession.Instance.IsInitialized)
        {
            return;
        }

        // The user id comes from the departing Player object itself, so the team resolves from the
        // frozen seats without a room list lookup.
        if (!TryResolveTeamForIdentity(
                otherPlayer.ActorNumber,
                otherPlayer.UserId,
                out ChessMelee.Core.Team inactiveTeam))
        {
            return;
        }

        if (!ChessMelee.Core.PlayerDeparturePolicy.ShouldStartDisconnectGrace(
                ChessMelee.RuntimeRules.CoreGameSession.Instance.State.Result.IsFinished,
                false,
                otherPlayer.IsInactive))
        {
            return;
        }
        // A repeated departure event for the same actor keeps the grace progress, so the player
        // does not get a fresh grace turn.
        if (_inactiveActorNumber == otherPlayer.ActorNumber)
        {
            SetRecoveryUi(true, "对手连接中断，正在执行一回合宽限规则");
            Debug.LogWarning($"[Reconnect] actor={otherPlayer.ActorNumber} 离房状态更新，保留现有宽限进度，inactive={otherPlayer.IsInactive}。");
            return;
        }

        // A new grace resets progress and any pending forfeit from an earlier departure.
        _inactiveActorNumber = otherPlayer.ActorNumber;
        _inactiveTeam = inactiveTeam;
        _graceAutoTurnCompleted = false;
        _graceForfeitTurn = -1;
        _disconnectForfeitPending = false;
        SetRecoveryUi(true, "对手连接中断，宽限期内不会判胜");
        Debug.LogWarning($"[Reconnect] actor={otherPlayer.ActorNumber} 进入一回合断线宽限期，inactive={otherPlayer.IsInactive}。");
    }

    /// <summary>
    /// Cancels grace and any pending forfeit; with no grace active it only hides the recovery UI.
    /// </summary>
    private void ClearDisconnectGrace(string reason)
    {
        if (_inactiveActorNumber <= 0)
        {
            SetRecoveryUi(false, string.Empty);
            return;
        }

        Debug.Log($"[Reconnect] actor={_inactiveActorNumber} 已恢复，取消断线判负：{reason}");
        _inactiveActorNumber = -1;
        _graceAutoTurnCompleted = false;
        _graceForfeitTurn = -1;
        _disconnectForfeitPending = false;
        SetRecoveryUi(false, string.Empty);
    }

    private Player FindLocalOwnedPlayer()
    {
        Player[] players = FindObjectsByType<Player>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        foreach (Player player in players)
        {
            if (player == null)
            {
                continue;
            }

            PhotonView view = player.GetComponent<PhotonView>();
            if (PhotonSessionPolicy.IsViewCreatedByLocalPlayer(view))
            {
                return player;
            }
        }

        return null;
    }

    /// <summary>
    /// Validated copy of the clock and grace fields from a commit or snapshot, applied as one unit
    /// by ApplyAuthorityMetadata.
    /// </summary>
    private readonly struct AuthorityMetadata
    {
        public readonly double Anchor;
        public readonly double Deadline;
        public readonly int Turn;
        public readonly int GraceActor;
        public readonly bool GraceAutoDone;
        public readonly int GraceForfeitTurn;
        public readonly int Epoch;

        public AuthorityMetadata(
            double anchor,
            double deadline,
            int turn,
            int graceActor,
            bool graceAutoDone,
            int graceForfeitTurn,
            int epoch)
        {
            Anchor = anchor;
            Deadline = deadline;
            Turn = turn;
            GraceActor = graceActor;
            GraceAutoDone = graceAutoDone;
            GraceForfeitTurn = graceForfeitTurn;
            Epoch = epoch;
        }
    }

    /// <summary>
    /// A decoded remote animation waiting for its target piece; SenderActor and Sequence identify
    /// duplicates in the queue.
    /// </summary>
    private struct PendingPieceAnimation
    {
        public PieceAnimationKind Kind;
        public int FromRow;
        public int FromCol;
        public int ToRow;
        public int ToCol;
        public int PieceId;
        public PieceColor Color;
        public int SenderActor;
        public int Sequence;
        public float ExpireAt;
    }

    /// <summary>
    /// The numeric values travel as the first payload element and are checked with Enum.IsDefined
    /// on receipt, so renumbering them breaks exchange with peers that use the old values.
    /// </summary>
    private enum PieceAnimationKind
    {
        Place = 1,
        Move = 2,
        Click = 3,
        CancelClick = 4
    }
}
