/// ============================================================
/// NetworkLobbyMgr - Photon 对战匹配管理器
/// 处理：连接大厅 -> 快速匹配房间 -> 双方进入后等待场景同步
/// ============================================================

using System.Collections;
using System.Collections.Generic;
using ChessMelee.Core;
using ChessMelee.NetworkTesting;
using ChessMelee.RuntimeRules;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// 对战匹配管理器（单例）
/// 负责处理 Photon 的匹配流程，不处理回合同步细节
/// </summary>
public sealed class NetworkLobbyMgr : MonoBehaviourPunCallbacks, IOnEventCallback
{
    /// <summary>
    /// Singleton reference. Awake or EnsureInstance sets it, and OnDestroy clears it only while it
    /// still points at this component, so a destroyed duplicate cannot null out the live manager.
    /// </summary>
    public static NetworkLobbyMgr Instance { get; private set; }

    /// <summary>
    /// Custom Photon event code raised to every client, sender included, when a match succeeds.
    /// OnEvent reacts to it only by hiding the choose and level panels.
    /// </summary>
    private const byte EvEnterMatch = 101;
    /// <summary>
    /// Custom event code for a rematch start. Its payload is the object array built in
    /// BroadcastRematchStart, which HandleRematchStartEvent validates element by element.
    /// </summary>
    private const byte EvRematchStart = 102;
    /// <summary>
    /// Player custom property key that holds the rematch epoch a player voted for. The setters
    /// clamp the value to zero or above, and zero means no vote.
    /// </summary>
    private const string KRematchVoteEpoch = "rematch_vote_epoch";
    /// <summary>
    /// Player custom property key that holds the rematch epoch for which a player finished
    /// reloading and initializing the game scene.
    /// </summary>
    private const string KRematchLoadedEpoch = "rematch_loaded_epoch";
    /// <summary>
    /// Base room name for the matchmaking pool, used whenever a caller passes a blank room name.
    /// </summary>
    private const string DefaultRoomName = "Room1";
    /// <summary>
    /// Scene loaded for a match when a caller passes a blank scene name.
    /// </summary>
    private const string DefaultGameScene = "GameScene";

    /// <summary>
    /// Local rematch progress. It normally moves Idle, then WaitingVotes (RequestRematchConfirm),
    /// then PublishingRoomState (master only, after all votes), then ReloadingScene
    /// (BeginLocalRematchReload), then WaitingPlayersLoaded, and back to Idle through
    /// CompleteRematchLocally or ResetRematchState.
    /// </summary>
    private enum RematchLocalPhase
    {
        Idle,
        WaitingVotes,
        PublishingRoomState,
        ReloadingScene,
        WaitingPlayersLoaded,
    }


    /// <summary>
    /// State reported to listeners together with a message. Only FinishCancel reports Cancelled,
    /// and the failure paths report Error.
    /// </summary>
    public enum MatchState
    {
        Idle,
        Connecting,
        JoiningRoom,
        WaitingOpponent,
        WaitingConfirm,
        WaitingLoad,
        MatchSuccess,
        Cancelled,
        Error

    }

    /// <summary>
    /// Raised by EmitState with the state and a player-facing message. The same pair is also
    /// written to the log.
    /// </summary>
    public event System.Action<MatchState, string> OnStateChanged;

    /// <summary>
    /// True from the start of matchmaking or a rematch request until success, failure or cancel.
    /// Most PUN callbacks below ignore room events while it is false.
    /// </summary>
    private bool _isMatching;
    /// <summary>
    /// Set by CancelMatchmaking. The leave and disconnect callbacks then end in FinishCancel
    /// instead of joining again.
    /// </summary>
    private bool _cancelRequested;
    /// <summary>
    /// True while a game scene load started by this manager is in flight. It stops
    /// MatchSuccessAndLoadGame from running twice and keeps IsMatching true.
    /// </summary>
    private bool _isLoadingGameScene;
    private RematchLocalPhase _rematchPhase = RematchLocalPhase.Idle;
    /// <summary>
    /// Epoch currently being voted for, loaded or completed; zero means no rematch is targeted.
    /// </summary>
    private int _targetRematchEpoch;
    /// <summary>
    /// Highest epoch for which a local reload has begun. Events, fallbacks and master broadcasts
    /// for that epoch or older are ignored.
    /// </summary>
    private int _lastHandledRematchEpoch;
    private Coroutine _rematchReloadRoutine;
    private Coroutine _rematchStartFallbackRoutine;
    /// <summary>
    /// Readiness flags for the reloaded round. All three must be set, with a matching core match
    /// id, before the loaded epoch is published.
    /// </summary>
    private bool _rematchSceneLoaded;
    private bool _rematchCoreInitialized;
    private bool _rematchLocalPlayerInitialized;
    /// <summary>
    /// Match id of the rematch being set up. The master generates it in TryStartRematchIfReady, and
    /// other clients take it from the room or the start event.
    /// </summary>
    private string _pendingRematchMatchId = string.Empty;
    /// <summary>
    /// Match id reported by NotifyRematchCoreInitialized; it is compared against
    /// _pendingRematchMatchId before the loaded epoch is published.
    /// </summary>
    private string _rematchInitializedCoreMatchId = string.Empty;

    /// <summary>
    /// Set by ShutdownNetworkSessionForLocalPlay. The connect, leave and disconnect callbacks then
    /// finish through CompleteNetworkShutdown.
    /// </summary>
    private bool _shutdownRequested;
    /// <summary>
    /// Set once an application quit has been intercepted. The leave and master callbacks then route
    /// to CompleteApplicationQuit.
    /// </summary>
    private bool _applicationQuitRequested;
    /// <summary>
    /// Once true, HandleApplicationWantsToQuit lets the next quit request through, so the
    /// Application.Quit calls below are not intercepted again.
    /// </summary>
    private bool _allowApplicationQuit;
    /// <summary>
    /// Makes IssueApplicationQuitLeave idempotent after a leave or a handshake has started.
    /// </summary>
    private bool _applicationQuitLeaveIssued;
    // The exit code that a quit delayed by the room leave finishes with; a harness sets it before Application.Quit.
    public static int ApplicationQuitExitCode;
    /// <summary>
    /// A persisted resume ticket was loaded, and the rejoin into that room has not yet succeeded or
    /// been abandoned.
    /// </summary>
    private bool _resumeTicketPending;
    /// <summary>
    /// The game scene is being loaded locally only so that RejoinRoom can be issued from it.
    /// </summary>
    private bool _resumePreloadPending;
    /// <summary>
    /// True after a successful rejoin, until CompleteResumeSession or ClearResumeAttempt runs.
    /// </summary>
    private bool _resumeSessionActive;
    /// <summary>
    /// Room and match identity from the ticket, used while the rejoin is pending. The _active pair
    /// below keeps the identity after the rejoin succeeds.
    /// </summary>
    private string _resumeRoomName = string.Empty;
    private string _resumeMatchId = string.Empty;
    private string _activeResumeRoomName = string.Empty;
    private string _activeResumeMatchId = string.Empty;
    /// <summary>
    /// Actor number of the last player seen publishing application_suspended as true, and when that
    /// happened in unscaled time. The quit handshake uses both to tell whether the opponent closed
    /// during the handshake window.
    /// </summary>
    private int _lastApplicationSuspendSignalActor = -1;
    private float _lastApplicationSuspendSignalAt = -1f;


    /// <summary>
    /// Number of join retries so far. StartMatchmaking and OnJoinedRoom reset it, and
    /// ShouldRetryMatchJoin and the create/random failure handlers compare it with
    /// MaxMatchJoinRetries.
    /// </summary>
    private int _joinRetryCount;
    /// <summary>
    /// Coroutine handles kept so that each flow can be stopped or replaced without running twice.
    /// </summary>
    private Coroutine _joinRetryRoutine;
    private Coroutine _applicationQuitFallbackRoutine;
    private Coroutine _applicationQuitHandshakeRoutine;
    private Coroutine _resumeSceneLoadRoutine;
    private Coroutine _recoveryAbortRoutine;
    /// <summary>
    /// The count starts at 0 and retries are allowed while it is below this value, so at most four
    /// retries run through the guarded paths.
    /// </summary>
    private const int MaxMatchJoinRetries = 4;
    /// <summary>
    /// How long, in realtime seconds, a seat-preserving quit waits for evidence that the opponent
    /// is also closing before it leaves.
    /// </summary>
    private const float ApplicationQuitHandshakeSeconds = 0.6f;



    // 匹配参数
    private string _roomName = DefaultRoomName;
    private string _gameSceneName = DefaultGameScene;
    private byte _maxPlayers = 2;
    /// <summary>
    /// Non-empty only through StartExactRoomTestMatchmaking. It makes JoinOrCreateRoom join that
    /// exact room instead of the random pool.
    /// </summary>
    private string _exactTestRoomName = string.Empty;

    /// <summary>
    /// Also true while the game scene is still loading after a match, so callers treat that period
    /// as busy.
    /// </summary>
    public bool IsMatching => _isMatching || _isLoadingGameScene;
    public bool CanRequestRematch => HasOpponentInRoom;
    /// <summary>
    /// WaitingVotes is excluded: the barrier starts only once the master has committed the rematch
    /// to room state.
    /// </summary>
    public bool IsRematchBarrierActive => _rematchPhase == RematchLocalPhase.PublishingRoomState ||
                                          _rematchPhase == RematchLocalPhase.ReloadingScene ||
                                          _rematchPhase == RematchLocalPhase.WaitingPlayersLoaded;

    /// <summary>
    /// Relies on PhotonSessionPolicy's active-player count rather than the raw player list.
    /// </summary>
    public bool HasOpponentInRoom =>
        PhotonNetwork.InRoom &&
        PhotonSessionPolicy.GetActivePlayerCount(PhotonNetwork.CurrentRoom) >= 2;

    public bool IsResumeJoinInProgress => _resumeTicketPending || _resumePreloadPending;

    /// <summary>
    /// Creates a persistent manager on first use. AddComponent runs Awake at once, which sets
    /// Instance, marks the object DontDestroyOnLoad and subscribes the quit hook, so the assignment
    /// after it only repeats that result.
    /// </summary>
    public static NetworkLobbyMgr EnsureInstance()
    {
        if (Instance != null)
            return Instance;

        // 统一保证大厅管理器存在，避免菜单按钮依赖固定初始化顺序。
        GameObject go = new GameObject("NetworkLobbyMgr");
        Instance = go.AddComponent<NetworkLobbyMgr>();
        return Instance;
    }

    #region MonoBehaviour生命周期

    /// <summary>
    /// A second copy destroys itself, so exactly one manager survives scene loads and keeps the
    /// Photon callbacks.
    /// </summary>
    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);
        PhotonSessionPolicy.EnsureStableUserId();
        // The handler can return false, which cancels the quit so the room leave can go out first.
        Application.wantsToQuit += HandleApplicationWantsToQuit;
    }

    /// <summary>
    /// 安全清理事件订阅，避免重复绑定
    /// </summary>
    private void OnDestroy()
    {
        Application.wantsToQuit -= HandleApplicationWantsToQuit;
        if (Instance == this)
            Instance = null;
    }

    /// <summary>
    /// Pairs the sceneLoaded subscription with OnDisable, so a disabled manager does not react to
    /// scene loads.
    /// </summary>
    public override void OnEnable()
    {
        base.OnEnable();
        SceneManager.sceneLoaded += OnSceneLoaded;
        PhotonNetwork.AddCallbackTarget(this);
    }

    public override void OnDisable()
    {
        base.OnDisable();
        SceneManager.sceneLoaded -= OnSceneLoaded;
        PhotonNetwork.RemoveCallbackTarget(this);
    }

    #endregion

    /// <summary>
    /// Receives every Photon event for this client. Only EvEnterMatch and EvRematchStart are acted
    /// on, and all other codes are dropped.
    /// </summary>
    public void OnEvent(EventData photonEvent)
    {
        if (photonEvent == null)
            return;

        if (photonEvent.Code == EvEnterMatch)
        {
            // 匹配成功时统一由大厅层关闭选角/选关面板，避免重复逻辑
            UIMgr.Instance.HideUI<ChoosePanel>(true);
            UIMgr.Instance.HideUI<LevelPanel>(true);
            return;
        }

        if (photonEvent.Code != EvRematchStart)
            return;

        HandleRematchStartEvent(photonEvent);
    }

    #region 外部API

    /// <summary>
    /// 开始匹配（由 ChoosePanel 的联网按钮调用）
    /// </summary>
    /// <param name="roomName">匹配房间名（留空用默认）</param>
    /// <param name="maxPlayers">最大人数（联网对战固定2，其它模式为单机）</param>
    /// <param name="gameSceneName">对战场景名</param>
    public void StartMatchmaking(string roomName, int maxPlayers, string gameSceneName)
    {
        // Passes an empty exact-room name, so JoinOrCreateRoom uses random matchmaking in the
        // pool.
        StartMatchmakingInternal(roomName, maxPlayers, gameSceneName, string.Empty);
    }

    /// <summary>
    /// Test-harness entry. It throws unless the harness runtime is enabled or the trimmed name is
    /// not 1 to 128 characters, and it clears any saved ticket so the run cannot resume an earlier
    /// room.
    /// </summary>
    internal void StartExactRoomTestMatchmaking(string roomName, int maxPlayers, string gameSceneName)
    {
        if (!PhotonDualClientTestRuntime.IsEnabled)
            throw new System.InvalidOperationException("Exact-room matchmaking is available only to the command-line Photon test harness.");
        if (string.IsNullOrWhiteSpace(roomName) || roomName.Trim().Length > 128)
            throw new System.ArgumentException("A test room name between 1 and 128 characters is required.", "roomName");

        string trimmed = roomName.Trim();
        NetworkResumeTicket.Clear();
        StartMatchmakingInternal(trimmed, maxPlayers, gameSceneName, trimmed);
    }

    /// <summary>
    /// Resets all matchmaking, rematch and resume state, then takes one of four branches: wait for
    /// a pending shutdown leave, reuse or leave the current room, join now, or connect first. The
    /// join itself then goes through OnConnectedToMaster or OnLeftRoom into JoinOrResumeRoom, and
    /// ends in OnJoinedRoom.
    /// </summary>
    private void StartMatchmakingInternal(string roomName, int maxPlayers, string gameSceneName, string exactTestRoomName)
    {
        // Read before _shutdownRequested is cleared. If a shutdown leave is still in flight,
        // OnLeftRoom will now see _isMatching instead of the shutdown flag and join a new room.
        bool shutdownPending = _shutdownRequested && PhotonNetwork.InRoom;
        _roomName = string.IsNullOrWhiteSpace(roomName) ? DefaultRoomName : roomName;
        _gameSceneName = string.IsNullOrWhiteSpace(gameSceneName) ? DefaultGameScene : gameSceneName;
        // For example 1 becomes 2 and 300 becomes 255, so the byte cast cannot wrap.
        _maxPlayers = (byte)Mathf.Clamp(maxPlayers, 2, 255);
        _exactTestRoomName = exactTestRoomName ?? string.Empty;
        _cancelRequested = false;

        _shutdownRequested = false;

        _isMatching = true;
        ResetRematchState();
        _joinRetryCount = 0;
        _resumeTicketPending = false;
        _resumePreloadPending = false;
        _resumeSessionActive = false;
        _resumeRoomName = string.Empty;
        _resumeMatchId = string.Empty;
        _activeResumeRoomName = string.Empty;
        _activeResumeMatchId = string.Empty;
        // A ticket is only considered when no room is held and no shutdown leave is pending.
        // TryLoad writes the saved identity straight into the resume fields.
        if (!shutdownPending &&
            !PhotonNetwork.InRoom &&
            NetworkResumeTicket.TryLoad(out _resumeRoomName, out _resumeMatchId))
        {
            _resumeTicketPending = true;
        }
        // With scene sync on, the master's LoadLevel also moves the other clients. The game
        // version comes from the build version, so Photon matches only clients with the same
        // version string.
        PhotonNetwork.AutomaticallySyncScene = true;
        PhotonNetwork.GameVersion = Application.version;

        // Nothing more happens here; OnLeftRoom will continue the matchmaking once the earlier
        // leave completes.
        if (shutdownPending)
        {
            EmitState(MatchState.Connecting, "正在完成上一局清理...");
            return;
        }

        if (PhotonNetwork.InRoom)
        {
            // Staying in a pool waiting room that still has free seats avoids a leave and rejoin
            // round trip.
            if (PhotonMatchRoomPolicy.IsWaitingRoomForPool(PhotonNetwork.CurrentRoom, _roomName) &&
                PhotonSessionPolicy.GetActivePlayerCount(PhotonNetwork.CurrentRoom) < _maxPlayers)
            {
                // A dedicated waiting room may contain only this now-alone player.
                // Keep the seat without leaving or disconnecting.
                SetLocalRematchVoteEpoch(0);
                // The vote is cleared first, so an old rematch vote cannot count in the next
                // round.
                PrepareCurrentRoomForMatchmakingIfAlone();
                HandleJoinedRoomState();
                return;
            }

            // Any other room is left for good. OnLeftRoom then sees _isMatching and joins again.
            EmitState(MatchState.Connecting, "正在离开旧房间...");
            if (!PhotonNetwork.LeaveRoom(false))
                FailMatchmaking("无法永久离开旧房间，请重试。");
            return;
        }

        // Already on the master server, so the join can start at once.
        if (PhotonNetwork.IsConnectedAndReady)
        {
            JoinOrResumeRoom();
            return;
        }

        // The connection is asynchronous; OnConnectedToMaster continues the flow.
        EmitState(MatchState.Connecting, "正在连接 Photon...");
        PhotonNetwork.ConnectUsingSettings();
    }

    /// <summary>
    /// 发起确认重开请求
    /// </summary>
    public void RequestRematchConfirm(string gameSceneName)
    {
        // Asks for a rematch in the current room. The phase is set to WaitingVotes before the
        // checks, so every failure branch below can return to Idle through ResetRematchState.
        _gameSceneName = string.IsNullOrWhiteSpace(gameSceneName) ? DefaultGameScene : gameSceneName;
        _cancelRequested = false;
        _isMatching = true;
        _isLoadingGameScene = false;
        _rematchPhase = RematchLocalPhase.WaitingVotes;

        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
        {
            _isMatching = false;
            ResetRematchState();
            EmitState(MatchState.Error, "未在房间中，无法确认重开。");
            return;
        }

        // With no active opponent there is no one to vote with, so the room is dropped and a new
        // match is sought.
        if (!HasOpponentInRoom)
        {
            StartWaitingForNewOpponentAfterRematchDrop("对手已离开，重新匹配中...");
            return;
        }

        try
        {
            // The next epoch is derived from the epoch stored in the room, so both clients vote
            // for the same number. Any exception from the policy ends the request with an Error
            // state.
            _targetRematchEpoch = RematchEpochPolicy.NextEpoch(PhotonMatchRoomPolicy.GetRematchEpoch(PhotonNetwork.CurrentRoom));
        }
        catch (System.Exception ex)
        {
            _isMatching = false;
            ResetRematchState();
            EmitState(MatchState.Error, "无法创建新的重开代数：" + ex.Message);
            return;
        }
        // Publishing the vote makes every client re-evaluate it in OnPlayerPropertiesUpdate. The
        // local call below covers the case where the master itself casts the last vote.
        SetLocalRematchVoteEpoch(_targetRematchEpoch);
        EmitRematchWaitingState();
        TryStartRematchIfReady();
    }

    /// <summary>
    /// Withdraws only the local vote; the phase and the target epoch stay as they are.
    /// </summary>
    public void ResetLocalRematchReady()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null)
            return;

        SetLocalRematchVoteEpoch(0);
    }

    /// <summary>
    /// 取消匹配
    /// </summary>
    public void CancelMatchmaking()
    {
        ClearResumeAttempt();
        PhotonSessionPolicy.SetLocalApplicationSuspended(false);


        _cancelRequested = true;

        _shutdownRequested = false;
        _isMatching = false;
        _isLoadingGameScene = false;
        ResetRematchState();

        if (PhotonNetwork.InRoom)
        {
            // If the leave cannot be queued, disconnecting still ends in OnDisconnected, which
            // calls FinishCancel.
            if (!PhotonNetwork.LeaveRoom(false))
                PhotonNetwork.Disconnect();
        }
        else if (PhotonNetwork.IsConnected)
        {
            PhotonNetwork.Disconnect();
        }
        else
        {
            FinishCancel();
        }
    }

    /// <summary>
    /// 本地玩家主动切到单机/断开返回主菜单时，真正离开旧 Photon 会话，避免房间残留。
    /// </summary>
    public void ShutdownNetworkSessionForLocalPlay()
    {
        // 主菜单、单机和联机房间切换都会走这里。清理弹幕属于局部表现状态，
        // 但必须使用不会创建或初始化缺失 UI 的安全入口。
        ComboHintController.ResetTransientEffectsIfExists();

        ClearResumeAttempt();
        PhotonSessionPolicy.SetLocalApplicationSuspended(false);


        _cancelRequested = false;

        _shutdownRequested = true;
        _isMatching = false;
        _isLoadingGameScene = false;
        ResetRematchState();

        // Reset local rematch vote before leaving so the other client does not
        // need to serialize our old custom properties onto the outbound leave path.
        if (PhotonNetwork.InRoom)
            SetLocalRematchVoteEpoch(0);

        // Turned off so that a master LoadLevel arriving during the leave cannot pull this client
        // into a game scene.
        PhotonNetwork.AutomaticallySyncScene = false;

        if (PhotonNetwork.InRoom)
        {
            if (PhotonNetwork.LeaveRoom(false))
                return;
        }

        // No leave is in flight, so the coordinator is destroyed and any remaining connection is
        // dropped now.
        CompleteNetworkShutdown();
    }


    #endregion

    #region PUN 回调

    /// <summary>
    /// Pending intents are checked in priority order: quit first, then shutdown, then cancel, then
    /// a reconnect owned by the coordinator, and finally ordinary matchmaking.
    /// </summary>
    public override void OnConnectedToMaster()
    {
        base.OnConnectedToMaster();
        if (_applicationQuitRequested)
        {
            CompleteApplicationQuit();
            return;
        }

        if (_shutdownRequested)
        {
            CompleteNetworkShutdown();
            return;
        }


        if (_cancelRequested)
        {
            PhotonNetwork.Disconnect();
            return;
        }

        if (NetworkMatchCoordinator.Instance != null &&
            NetworkMatchCoordinator.Instance.IsRecoveringConnection)
        {
            // 当前 restart-style 实现不会复用断线前场景。
            return;
        }

        if (_isMatching)
            JoinOrResumeRoom();
    }

    /// <summary>
    /// A room was entered. If the player has since asked to quit, shut down or cancel, the room is
    /// left at once. A pending ticket is then checked against the room's state, and only the
    /// expected room continues as a resume.
    /// </summary>
    public override void OnJoinedRoom()
    {
        base.OnJoinedRoom();
        _joinRetryCount = 0;
        if (_applicationQuitRequested || _shutdownRequested || _cancelRequested)
        {
            // Quitting uses the seat-aware leave with the opponent handshake, and the other
            // intents leave permanently.
            if (_applicationQuitRequested)
                IssueApplicationQuitLeave(allowHandshake: true);
            else
                PhotonNetwork.LeaveRoom(false);
            return;
        }

        if (_resumeTicketPending)
        {
            // Classifies the entered room using its protocol version, its state, the ticket
            // identity and its frozen seats.
            NetworkRoomJoinClassification resumeClassification = ClassifyExpectedResumeRoom(PhotonNetwork.CurrentRoom);
            string message;
            switch (resumeClassification)
            {
                case NetworkRoomJoinClassification.IncompatibleProtocol:
                    message = "持久化房间使用旧协议，无法恢复";
                    break;
                case NetworkRoomJoinClassification.FinishedMatch:
                    message = "持久化房间已经终局";
                    break;
                case NetworkRoomJoinClassification.ResumeMatch:
                {
                    // A second graceful suspend between ticket load and room entry can
                    // make the expected room two-API-suspended. Re-resume would create a
                    // one-seat lifecycle-only room, so retire it and use the normal path.
                    if (PhotonSessionPolicy.AreBothFrozenSeatsApplicationSuspended(
                        PhotonNetwork.CurrentRoom))
                    {
                        Debug.Log("[Reconnect] 两个冻结席位都已主动关闭客户端，废弃旧房间并进入新匹配。");
                        if (!PhotonMatchRoomPolicy.RetireFullySuspendedRoom(PhotonNetwork.CurrentRoom))
                            Debug.LogWarning("[Reconnect] 旧房间回收指令未进入 Photon 发送队列，将由零 TTL/服务器清理兜底。");
                        ClearResumeAttempt();
                        EmitState(MatchState.JoiningRoom, "双方均已退出，正在创建新对局...");
                        PhotonNetwork.SendAllOutgoingCommands();
                        if (!PhotonNetwork.LeaveRoom(false))
                            FailMatchmaking("无法关闭双方均已退出的旧房间，请重试。");
                        return;
                    }

                    // The rejoin succeeded, so the ticket identity becomes the active resume
                    // identity and the pending flags are cleared.
                    _resumeSessionActive = true;
                    _activeResumeRoomName = _resumeRoomName;
                    _activeResumeMatchId = _resumeMatchId;
                    _resumeTicketPending = false;
                    _resumePreloadPending = false;
                    // Only the preserved original room may return to automatic scene sync.
                    // A failed resume always goes through MasterClient cleanup or TTL capacity.
                    PhotonNetwork.AutomaticallySyncScene = true;
                    // The suspended flag is published as false, so the opponent sees this seat as
                    // back.
                    PhotonSessionPolicy.SetLocalApplicationSuspended(false);
                    // Saves the ticket again from the room now held.
                    NetworkResumeTicket.TrySaveCurrentRoom();
                    ResumeMatchAndLoadGame();
                    return;
                }
                default:
                    message = "持久化票据与房间、对局或冻结座位不一致";
                    break;
            }
            // Any other classification is terminal. The coordinator handles it when present, and
            // otherwise this manager leaves and returns to the menu.
            Debug.LogError("[Reconnect] " + message);
            NetworkMatchCoordinator resumeCoordinator = NetworkMatchCoordinator.Instance;
            if (resumeCoordinator != null)
            {
                resumeCoordinator.NotifyRecoveryTerminal(
                    NetworkRecoveryState.ServerFailure,
                    message);
            }
            else
            {
                AbortBrokenRecoveryAndReturnToMenu(message);
            }
            return;
        }

        // On an ordinary join, the suspended flag is cleared before the room state is evaluated.
        PhotonSessionPolicy.SetLocalApplicationSuspended(false);
        HandleJoinedRoomState();
    }

    /// <summary>
    /// Reacts only once the active count reaches two. The phase decides whether this continues
    /// rematch voting, rematch loading or a normal match start.
    /// </summary>
    public override void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
    {
        base.OnPlayerEnteredRoom(newPlayer);

        if (_cancelRequested || !_isMatching)
            return;

        if (PhotonSessionPolicy.GetActivePlayerCount(PhotonNetwork.CurrentRoom) >= 2)
        {
            if (_rematchPhase == RematchLocalPhase.WaitingVotes)
            {
                EmitRematchWaitingState();
                TryStartRematchIfReady();
                return;
            }

            if (_rematchPhase == RematchLocalPhase.WaitingPlayersLoaded)
            {
                EmitRematchLoadingState();
                TryCompleteRematchIfLoaded();
                return;
            }

            if (_rematchPhase == RematchLocalPhase.Idle)
            {
                // The player already in the room starts the match here, and the player who just
                // joined reaches the same method through HandleJoinedRoomState.
                MatchSuccessAndLoadGame();
            }
        }
    }

    /// <summary>
    /// During any rematch phase a departure abandons the whole room. Outside a rematch, the
    /// remaining player's pool room is reopened and they keep waiting.
    /// </summary>
    public override void OnPlayerLeftRoom(Photon.Realtime.Player otherPlayer)
    {
        base.OnPlayerLeftRoom(otherPlayer);

        if (_cancelRequested || !_isMatching)
            return;

        if (_rematchPhase != RematchLocalPhase.Idle)
        {
            StartWaitingForNewOpponentAfterRematchDrop("对手已离开，重新匹配中...");
            return;
        }

        PrepareCurrentRoomForMatchmakingIfAlone();
        EmitState(MatchState.WaitingOpponent, "对手离开，继续等待...");
    }

    /// <summary>
    /// Only acts on the client that just became master while matching. It takes over the old
    /// master's duties: it starts the rematch once the votes are in, or it re-broadcasts a rematch
    /// start that the room shows as loading.
    /// </summary>
    public override void OnMasterClientSwitched(Photon.Realtime.Player newMasterClient)
    {
        base.OnMasterClientSwitched(newMasterClient);
        if (!PhotonNetwork.IsMasterClient || !_isMatching || !PhotonNetwork.InRoom)
            return;

        if (PhotonSessionPolicy.GetActivePlayerCount(PhotonNetwork.CurrentRoom) < 2)
        {
            StartWaitingForNewOpponentAfterRematchDrop("对手已离开，重新匹配中...");
            return;
        }

        if (_rematchPhase == RematchLocalPhase.WaitingVotes)
        {
            TryStartRematchIfReady();
            return;
        }

        if (PhotonMatchRoomPolicy.IsLoadingRematch(PhotonNetwork.CurrentRoom))
        {
            int epoch = PhotonMatchRoomPolicy.GetRematchEpoch(PhotonNetwork.CurrentRoom);
            string matchId = PhotonMatchRoomPolicy.GetMatchId(PhotonNetwork.CurrentRoom);
            _targetRematchEpoch = epoch;
            _pendingRematchMatchId = matchId;
            // Example: the room shows epoch 3 and this client last handled 2, so it broadcasts
            // epoch 3. If it already handled 3, it only checks whether everyone has loaded.
            if (_lastHandledRematchEpoch < epoch)
            {
                BroadcastRematchStart(epoch, matchId);
                return;
            }

            if (_rematchPhase == RematchLocalPhase.WaitingPlayersLoaded)
                TryCompleteRematchIfLoaded();
        }
    }

    /// <summary>
    /// The first block records suspend signals for the quit handshake whatever the matching state.
    /// The rest re-evaluates rematch voting or loading when a player's vote or loaded epoch
    /// changes.
    /// </summary>
    public override void OnPlayerPropertiesUpdate(Photon.Realtime.Player targetPlayer, ExitGames.Client.Photon.Hashtable changedProps)
    {
        base.OnPlayerPropertiesUpdate(targetPlayer, changedProps);
        if (targetPlayer != null &&
            changedProps != null &&
            changedProps.TryGetValue("application_suspended", out object suspendedValue) &&
            suspendedValue is bool)
        {
            bool suspended = (bool)suspendedValue;
            if (suspended)
            {
                _lastApplicationSuspendSignalActor = targetPlayer.ActorNumber;
                _lastApplicationSuspendSignalAt = Time.unscaledTime;
            }
            else if (_lastApplicationSuspendSignalActor == targetPlayer.ActorNumber)
            {
                _lastApplicationSuspendSignalActor = -1;
                _lastApplicationSuspendSignalAt = -1f;
            }
        }
        if (!_isMatching || _rematchPhase == RematchLocalPhase.Idle || changedProps == null)
            return;

        if (changedProps.ContainsKey(KRematchVoteEpoch) && _rematchPhase == RematchLocalPhase.WaitingVotes)
        {
            EmitRematchWaitingState();
            TryStartRematchIfReady();
        }

        if (changedProps.ContainsKey(KRematchLoadedEpoch) && _rematchPhase == RematchLocalPhase.WaitingPlayersLoaded)
        {
            EmitRematchLoadingState();
            TryCompleteRematchIfLoaded();
        }
    }

    /// <summary>
    /// Room properties drive both resume tickets and the rematch barrier. A playing room refreshes
    /// the ticket and may complete the local rematch, a finished room clears the ticket, and a room
    /// loading a rematch prompts the broadcast or the fallback.
    /// </summary>
    public override void OnRoomPropertiesUpdate(ExitGames.Client.Photon.Hashtable propertiesThatChanged)
    {
        base.OnRoomPropertiesUpdate(propertiesThatChanged);
        if (PhotonNetwork.CurrentRoom == null || propertiesThatChanged == null)
            return;

        if (PhotonMatchRoomPolicy.IsPlayingRoom(PhotonNetwork.CurrentRoom))
        {
            NetworkResumeTicket.TrySaveCurrentRoom();
            if (_targetRematchEpoch > 0 &&
                PhotonMatchRoomPolicy.GetRematchEpoch(PhotonNetwork.CurrentRoom) == _targetRematchEpoch)
            {
                CompleteRematchLocally();
            }
        }
        else if (propertiesThatChanged.ContainsKey("match_state") &&
                 object.Equals(propertiesThatChanged["match_state"], "finished"))
        {
            NetworkResumeTicket.Clear();
        }

        if (PhotonMatchRoomPolicy.IsLoadingRematch(PhotonNetwork.CurrentRoom))
        {
            int epoch = PhotonMatchRoomPolicy.GetRematchEpoch(PhotonNetwork.CurrentRoom);
            string matchId = PhotonMatchRoomPolicy.GetMatchId(PhotonNetwork.CurrentRoom);
            // The master broadcasts only after its own TryBeginRematch write has come back with
            // the same epoch and match id, so clients that validate the event against room state
            // see them agree.
            if (PhotonNetwork.IsMasterClient &&
                _rematchPhase == RematchLocalPhase.PublishingRoomState &&
                epoch == _targetRematchEpoch &&
                string.Equals(matchId, _pendingRematchMatchId, System.StringComparison.Ordinal))
            {
                BroadcastRematchStart(epoch, matchId);
                return;
            }

            // Other clients arm a timed fallback in case the master's event never arrives.
            if (!PhotonNetwork.IsMasterClient && epoch > _lastHandledRematchEpoch)
                ScheduleRematchStartFallback(epoch, matchId);
        }
    }

    /// <summary>
    /// Same priority order as OnConnectedToMaster. While still matching, this is where leaves from
    /// StartMatchmaking, HandleJoinedRoomState and dropped rematches turn into a new join.
    /// </summary>
    public override void OnLeftRoom()
    {
        base.OnLeftRoom();
        if (_applicationQuitRequested)
        {
            CompleteApplicationQuit();
            return;
        }

        if (_shutdownRequested)
        {
            CompleteNetworkShutdown();
            return;
        }

        if (_cancelRequested)
        {
            if (PhotonNetwork.IsConnected)
                PhotonNetwork.Disconnect();
            else
                FinishCancel();
            return;
        }

        if (_isMatching)
        {
            if (PhotonNetwork.IsConnectedAndReady)
                JoinOrResumeRoom();
            else if (!PhotonNetwork.IsConnected)
                PhotonNetwork.ConnectUsingSettings();
        }
    }

    public override void OnDisconnected(DisconnectCause cause)
    {
        base.OnDisconnected(cause);

        // A quit is already underway; its fallback coroutine or leave callback finishes it.
        if (_applicationQuitRequested)
            return;

        if (_shutdownRequested)
        {
            CompleteNetworkShutdown();
            return;
        }

        if (_cancelRequested)
        {
            FinishCancel();
            return;
        }

        // While the coordinator is recovering or has frozen input, the disconnect belongs to that
        // flow and is not reported as a matchmaking error.
        if (NetworkMatchCoordinator.Instance != null &&
            (NetworkMatchCoordinator.Instance.IsRecoveringConnection ||
             NetworkMatchCoordinator.Instance.IsLocalInputFrozen))
        {
            // The connection stopped being ready, but the battle is still paused
            // and the coordinator owns the reconnect flow.
            return;
        }

        if (_isMatching)
        {
            _isMatching = false;
            _isLoadingGameScene = false;
            ResetRematchState();
            EmitState(MatchState.Error, $"连接中断: {cause}");
        }
    }

    public override void OnJoinRoomFailed(short returnCode, string message)
    {
        base.OnJoinRoomFailed(returnCode, message);

        // The ticket room could not be rejoined. The ticket is dropped and a retry is scheduled,
        // and because _resumeTicketPending is now false the retry runs ordinary matchmaking.
        if (_resumeTicketPending)
        {
            Debug.LogWarning($"[Reconnect] 重返原房间失败: code={returnCode}, message={message}；转入普通匹配。");
            ClearResumeAttempt();
            ScheduleMatchJoinRetry("原对局已不可恢复，正在重新匹配...");
            return;
        }
        // Only full, closed or missing-room join failures are retried, up to MaxMatchJoinRetries (4).
        if (ShouldRetryMatchJoin(returnCode))
        {
            ScheduleMatchJoinRetry($"房间状态已变化，正在重新匹配 ({_joinRetryCount + 1}/{MaxMatchJoinRetries})...");
            return;
        }

        FailMatchmaking($"加入房间失败: {message} ({returnCode})");
    }

    /// <summary>
    /// Creation conflicts retry while the count is below the limit. For example, at count 3 the
    /// message shows 4/4 and the count becomes 4, so the next failure reports an error.
    /// </summary>
    public override void OnCreateRoomFailed(short returnCode, string message)
    {
        base.OnCreateRoomFailed(returnCode, message);
        if (_isMatching && _joinRetryCount < MaxMatchJoinRetries)
            ScheduleMatchJoinRetry($"创建匹配房间冲突，正在重试 ({_joinRetryCount + 1}/{MaxMatchJoinRetries})...");
        else
            FailMatchmaking($"创建房间失败: {message} ({returnCode})");
    }

    public override void OnJoinRandomFailed(short returnCode, string message)
    {
        base.OnJoinRandomFailed(returnCode, message);
        if (_isMatching && _joinRetryCount < MaxMatchJoinRetries)
            ScheduleMatchJoinRetry($"匹配池暂不可用，正在重试 ({_joinRetryCount + 1}/{MaxMatchJoinRetries})...");
        else
            FailMatchmaking($"随机匹配失败: {message} ({returnCode})");
    }

    #endregion

    #region 私有流程

    // ----------------------------------------------------------
    // 房间逻辑
    // 优先加入等待中的房间（MatchState=waiting），否则自动创建
    // 双方进入同一房间 = 匹配成功
    // ----------------------------------------------------------

    private void JoinOrCreateRoom()
    {
        if (_cancelRequested) return;

        EmitState(MatchState.JoiningRoom, "正在加入房间...");


        // 联网版每次重新尝试前都清掉旧的断线标记，避免旧 actorNumber 干扰当前匹配流程。
        PhotonSessionPolicy.SetLocalApplicationSuspended(false);
        // A new room counts its epochs from the start, so the guard from the previous room would
        // otherwise reject its first rematch.
        _lastHandledRematchEpoch = 0;


        // 先搜索等待中的房间
        ExitGames.Client.Photon.Hashtable filter = PhotonMatchRoomPolicy.BuildWaitingFilter(_roomName);
        RoomOptions roomOptions = PhotonMatchRoomPolicy.BuildWaitingRoomOptions(_roomName, _maxPlayers);

        bool started;
        // The test path joins or creates the named room, so both harness clients always meet in
        // it.
        if (!string.IsNullOrWhiteSpace(_exactTestRoomName))
        {
            started = PhotonNetwork.JoinOrCreateRoom(
                _exactTestRoomName,
                roomOptions,
                TypedLobby.Default);
        }
        else
        {
            // Retry attempts intentionally use a fresh generated room name.
            started = PhotonNetwork.JoinRandomOrCreateRoom(
                filter, _maxPlayers, MatchmakingMode.FillRoom,
                TypedLobby.Default, null,
                PhotonMatchRoomPolicy.CreateUniqueRoomName(_roomName),
                roomOptions,
                null);
        }
        // The call returns false when Photon is not in a state that can send the operation.
        if (!started)
            FailMatchmaking("Photon 当前状态无法发起匹配，请重试。");
    }

    /// <summary>
    /// Evaluates a room just entered. A pool room with inactive seats is closed and left; with two
    /// active players the match or the rematch continues; a lone player waits, or abandons the room
    /// if a rematch was underway.
    /// </summary>
    private void HandleJoinedRoomState()
    {
        if (PhotonNetwork.CurrentRoom == null) return;

        if (PhotonMatchRoomPolicy.IsWaitingRoomForPool(PhotonNetwork.CurrentRoom, _roomName) &&
            PhotonSessionPolicy.HasInactivePlayers(PhotonNetwork.CurrentRoom))
        {
            // The room is hidden and closed before leaving, so no other player is matched into the
            // room with stale seats.
            PhotonNetwork.CurrentRoom.IsOpen = false;
            PhotonNetwork.CurrentRoom.IsVisible = false;
            EmitState(MatchState.JoiningRoom, "检测到失效等待席位，正在切换房间...");
            if (!PhotonNetwork.LeaveRoom(false))
                FailMatchmaking("无法退出含失效席位的等待房间，请重试。");
            return;
        }

        if (PhotonSessionPolicy.GetActivePlayerCount(PhotonNetwork.CurrentRoom) >= 2)
        {
            // 两人齐了，可以开始
            if (_rematchPhase == RematchLocalPhase.WaitingVotes)
            {
                EmitRematchWaitingState();
                TryStartRematchIfReady();
                return;
            }

            if (_rematchPhase == RematchLocalPhase.Idle)
            {
                MatchSuccessAndLoadGame();
                return;
            }
        }
        else
        {
            if (_rematchPhase != RematchLocalPhase.Idle)
            {
                StartWaitingForNewOpponentAfterRematchDrop("对手已离开，重新匹配中...");
                return;
            }

            PrepareCurrentRoomForMatchmakingIfAlone();
            EmitState(MatchState.WaitingOpponent, "匹配中，等待对手进入...");

        }
    }

    /// <summary>
    /// 匹配成功后广播进房协议事件并用PhotonNetwork.LoadLevel加载对局场景
    /// </summary>
    private void MatchSuccessAndLoadGame(string successMessage = "匹配成功，正在进入对局...")
    {
        if (_isLoadingGameScene) return;

        _isMatching = false;
        _isLoadingGameScene = true;
        ResetRematchState();
        // Only the master writes room state, so two clients cannot race on the same properties.
        if (PhotonNetwork.CurrentRoom != null && PhotonNetwork.IsMasterClient)
            PhotonMatchRoomPolicy.MarkPlaying(PhotonNetwork.CurrentRoom);
        EmitState(MatchState.MatchSuccess, successMessage);

        // 先广播匹配成功事件，让弹窗统一由大厅层处理
        if (PhotonNetwork.InRoom)
        {
            // Room state and Photon's authoritative level-load command must be separate.
            // A custom MATCH_STATE or LOAD_TOKEN can lag behind the scene command and
            // race with gameplay RPCs to clients that have not finished loading yet.
            PhotonNetwork.RaiseEvent(
                EvEnterMatch,
                null,
                new RaiseEventOptions { Receivers = ReceiverGroup.All },
                SendOptions.SendReliable);
        }

        // 仅房主加载对局场景
        if (PhotonNetwork.IsMasterClient)
            PhotonNetwork.LoadLevel(_gameSceneName);
    }

    /// <summary>
    /// 完成取消
    /// </summary>
    private void FinishCancel()
    {
        ClearResumeAttempt();
        _cancelRequested = false;
        _isMatching = false;
        _isLoadingGameScene = false;
        ResetRematchState();

        EmitState(MatchState.Cancelled, "已取消匹配");
    }

    /// <summary>
    /// Stops both rematch coroutines, so a stale reload or fallback cannot fire after a reset.
    /// _lastHandledRematchEpoch is kept on purpose, so old epochs of the room stay rejected;
    /// JoinOrCreateRoom clears it, because a new room counts its epochs from the start.
    /// </summary>
    private void ResetRematchState()
    {
        if (_rematchReloadRoutine != null)
        {
            StopCoroutine(_rematchReloadRoutine);
            _rematchReloadRoutine = null;
        }

        if (_rematchStartFallbackRoutine != null)
        {
            StopCoroutine(_rematchStartFallbackRoutine);
            _rematchStartFallbackRoutine = null;
        }

        _rematchPhase = RematchLocalPhase.Idle;
        _targetRematchEpoch = 0;
        _pendingRematchMatchId = string.Empty;
        _rematchSceneLoaded = false;
        _rematchCoreInitialized = false;
        _rematchLocalPlayerInitialized = false;
        _rematchInitializedCoreMatchId = string.Empty;
    }

    /// <summary>
    /// Ends a rematch attempt with an Error state and keeps gameplay input disabled, so the old
    /// round cannot be played on.
    /// </summary>
    private void FailRematch(string message)
    {
        _isMatching = false;
        _isLoadingGameScene = false;
        GameMgr.Instance.canAct = false;
        ResetRematchState();
        EmitState(MatchState.Error, string.IsNullOrWhiteSpace(message) ? "重开失败，请重新匹配。" : message);
    }

    /// <summary>
    /// Reacts only to the configured game scene. A resume preload continues the deferred rejoin; a
    /// rematch reload records that its scene part is done and may publish the loaded epoch.
    /// </summary>
    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (scene.name == _gameSceneName)
        {
            if (_resumePreloadPending)
            {
                _resumePreloadPending = false;
                _isLoadingGameScene = false;
                // This scene was loaded only to obtain a legal Photon rejoin context.
                // Complete the deferred join here rather than racing a post-return callback.
                if (_isMatching && _resumeTicketPending)
                    JoinOrResumeRoom();
                // The preload does not count as a match start, so the rematch handling below is
                // skipped.
                return;
            }

            _isLoadingGameScene = false;
            // A completed load also ends the resumed-scene check, so its handle is dropped.
            _resumeSceneLoadRoutine = null;
            if (_rematchPhase == RematchLocalPhase.ReloadingScene)
            {
                _rematchSceneLoaded = true;
                _rematchPhase = RematchLocalPhase.WaitingPlayersLoaded;
                EmitRematchLoadingState();
                // The loaded epoch is still published only after the core and local player
                // notifications also arrive.
                TryPublishLocalRematchLoaded();
            }
        }
    }

    private void SetLocalRematchVoteEpoch(int epoch)
    {
        SetLocalRematchEpochProperty(KRematchVoteEpoch, Mathf.Max(0, epoch));
    }

    private void SetLocalRematchLoadedEpoch(int epoch)
    {
        SetLocalRematchEpochProperty(KRematchLoadedEpoch, Mathf.Max(0, epoch));
    }

    /// <summary>
    /// Writes a single int property on the local player. It does nothing outside a room or when the
    /// value is unchanged, which avoids a network update and a round of callbacks on every client.
    /// </summary>
    private void SetLocalRematchEpochProperty(string key, int epoch)
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null)
            return;

        if (GetPlayerRematchEpoch(PhotonNetwork.LocalPlayer, key) == epoch)
            return;

        var props = new ExitGames.Client.Photon.Hashtable
        {
            [key] = epoch
        };
        PhotonNetwork.LocalPlayer.SetCustomProperties(props);
    }

    /// <summary>
    /// Reads a player's epoch property. A null player, a missing key or a non-int value gives 0,
    /// and negative values clamp to 0.
    /// </summary>
    private static int GetPlayerRematchEpoch(Photon.Realtime.Player player, string key)
    {
        return player != null &&
               player.CustomProperties != null &&
               player.CustomProperties.TryGetValue(key, out object value) &&
               value is int epoch
            ? Mathf.Max(0, epoch)
            : 0;
    }

    /// <summary>
    /// Reports vote progress. For example, with two active players and one valid vote for the
    /// target epoch, the message reads (1/2); the denominator is never below 2.
    /// </summary>
    private void EmitRematchWaitingState()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
        {
            EmitState(MatchState.WaitingConfirm, "等待玩家确认...");
            return;
        }

        int totalPlayers = PhotonSessionPolicy.GetActivePlayerCount(PhotonNetwork.CurrentRoom);
        int readyPlayers = 0;
        foreach (Photon.Realtime.Player player in PhotonNetwork.PlayerList)
        {
            if (RematchEpochPolicy.IsVoteForEpoch(
                    GetPlayerRematchEpoch(player, KRematchVoteEpoch),
                    _targetRematchEpoch,
                    player == null || player.IsInactive))
            {
                readyPlayers++;
            }
        }

        EmitState(MatchState.WaitingConfirm, $"等待玩家确认 ({readyPlayers}/{Mathf.Max(2, totalPlayers)})...");
    }

    /// <summary>
    /// Master-only gate. Once every active player's vote matches the target epoch, the master
    /// generates a match id, enters PublishingRoomState and writes the rematch into room state. The
    /// broadcast waits for that write to return in OnRoomPropertiesUpdate.
    /// </summary>
    private void TryStartRematchIfReady()
    {
        if (!_isMatching ||
            _rematchPhase != RematchLocalPhase.WaitingVotes ||
            _isLoadingGameScene ||
            _cancelRequested ||
            !PhotonNetwork.IsMasterClient)
        {
            return;
        }

        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
            return;

        if (PhotonSessionPolicy.GetActivePlayerCount(PhotonNetwork.CurrentRoom) < 2)
        {
            StartWaitingForNewOpponentAfterRematchDrop("对手已离开，重新匹配中...");
            return;
        }

        foreach (Photon.Realtime.Player player in PhotonNetwork.PlayerList)
        {
            // A disconnected seat is also Photon.IsInactive. It cannot cast a rematch
            // vote while waiting for its reconnect grace period; the app-level freeze
            // and barrier policies own that lifecycle.
            if (player != null && !player.IsInactive && !RematchEpochPolicy.IsVoteForEpoch(
                    GetPlayerRematchEpoch(player, KRematchVoteEpoch),
                    _targetRematchEpoch,
                    false))
            {
                return;
            }
        }

        _pendingRematchMatchId = ChessMelee.Core.MatchRandomSeedPolicy.CreateNew("network-rematch").MatchId;
        _rematchPhase = RematchLocalPhase.PublishingRoomState;
        // Input is disabled before the room write, so no move can land between the votes and the
        // reload.
        GameMgr.Instance.canAct = false;
        EmitState(MatchState.WaitingLoad, "双方已确认，正在创建新对局...");

        if (!PhotonMatchRoomPolicy.TryBeginRematch(PhotonNetwork.CurrentRoom, _targetRematchEpoch, _pendingRematchMatchId))
        {
            FailRematch("无法提交重开房间状态，请重试。");
        }
    }

    /// <summary>
    /// Master side of the rematch start. It destroys every player's networked objects, raises the
    /// start event to all clients, flushes the send queue, and begins its own reload. The copy of
    /// the event that returns to the master is rejected later, at the latest by the epoch guard in
    /// BeginLocalRematchReload.
    /// </summary>
    private void BroadcastRematchStart(int epoch, string matchId)
    {
        if (!PhotonNetwork.IsMasterClient ||
            !PhotonNetwork.InRoom ||
            epoch <= 0 ||
            string.IsNullOrWhiteSpace(matchId))
        {
            return;
        }

        // Clear stale gameplay-entity ownership before clients leave the scene.
        // Each client will register a fresh PlayerController after reloading.
        foreach (Photon.Realtime.Player photonPlayer in PhotonNetwork.PlayerList)
        {
            if (photonPlayer != null)
                PhotonNetwork.DestroyPlayerObjects(photonPlayer.ActorNumber);
        }
        PhotonSessionPolicy.ClearLocalNetworkPlayerViewId();

        // The element order must match the index checks in HandleRematchStartEvent: protocol,
        // epoch, match id, scene name.
        object[] payload =
        {
            PhotonMatchRoomPolicy.ProtocolVersion,
            epoch,
            matchId,
            _gameSceneName
        };

        bool raised = PhotonNetwork.RaiseEvent(
            EvRematchStart,
            payload,
            new RaiseEventOptions { Receivers = ReceiverGroup.All },
            SendOptions.SendReliable);

        // Do not reload the marker scene before its queued ownership-destroy
        // RPCs have been serialized. Otherwise the gameplay scene can observe a
        // previous round's PhotonView during NetworkPlayer.Awake.
        PhotonNetwork.SendAllOutgoingCommands();

        Debug.Log($"[Rematch] Master 广播重开 epoch={epoch}, match={matchId}, raised={raised}。");

        // The master reloads even when the event could not be raised; other clients then rely on
        // the room-state fallback. The source string is used only for the log.
        BeginLocalRematchReload(epoch, matchId, raised ? "master_broadcast" : "master_fallback");
    }

    /// <summary>
    /// Accepts a rematch start only when the payload has exactly four elements of the expected
    /// types, the same protocol version and the same scene name. The sender and epoch are then
    /// checked against room state by the policy.
    /// </summary>
    private void HandleRematchStartEvent(EventData photonEvent)
    {
        if (!(photonEvent.CustomData is object[] data) ||
            data.Length != 4 ||
            !(data[0] is int protocol) ||
            protocol != PhotonMatchRoomPolicy.ProtocolVersion ||
            !(data[1] is int epoch) ||
            !(data[2] is string matchId) ||
            !(data[3] is string gameSceneName) ||
            !string.Equals(gameSceneName, _gameSceneName, System.StringComparison.Ordinal))
        {
            Debug.LogWarning("[Rematch] 忽略格式或协议无效的重开事件。");
            return;
        }

        // Never trust an event claiming to come from the Master Client. The room
        // state must agree with both the sender and the monotonic rematch epoch.
        bool senderIsMasterClient = PhotonNetwork.MasterClient != null &&
                                    photonEvent.Sender == PhotonNetwork.MasterClient.ActorNumber;
        int roomEpoch = PhotonMatchRoomPolicy.GetRematchEpoch(PhotonNetwork.CurrentRoom);
        string roomMatchId = PhotonMatchRoomPolicy.GetMatchId(PhotonNetwork.CurrentRoom);
        if (!RematchEpochPolicy.ShouldAcceptStart(
                senderIsMasterClient,
                _lastHandledRematchEpoch,
                roomEpoch,
                roomMatchId,
                epoch,
                matchId))
        {
            Debug.LogWarning($"[Rematch] 忽略过期或身份不匹配的重开事件 epoch={epoch}, sender={photonEvent.Sender}。");
            return;
        }

        BeginLocalRematchReload(epoch, matchId, "event");
    }

    /// <summary>
    /// Arms at most one fallback at a time, and none for an epoch already handled.
    /// </summary>
    private void ScheduleRematchStartFallback(int epoch, string matchId)
    {
        if (_rematchStartFallbackRoutine != null || epoch <= _lastHandledRematchEpoch)
            return;

        _rematchStartFallbackRoutine = StartCoroutine(RematchStartFallback(epoch, matchId));
    }

    /// <summary>
    /// After 1.5 realtime seconds without a handled start, reloads straight from room state if the
    /// room still shows a loading rematch. BeginLocalRematchReload checks the epoch and match id
    /// against the room again.
    /// </summary>
    private IEnumerator RematchStartFallback(int epoch, string matchId)
    {
        yield return new WaitForSecondsRealtime(1.5f);
        _rematchStartFallbackRoutine = null;

        if (epoch <= _lastHandledRematchEpoch ||
            !PhotonNetwork.InRoom ||
            !PhotonMatchRoomPolicy.IsLoadingRematch(PhotonNetwork.CurrentRoom))
        {
            yield break;
        }

        BeginLocalRematchReload(epoch, matchId, "room_fallback");
    }

    /// <summary>
    /// The single entry point for a local rematch reload, used by the event, the fallback and the
    /// master. Setting _lastHandledRematchEpoch makes it run once per epoch; for example, with 2
    /// handled, epoch 3 is accepted and any later call for 3 returns.
    /// </summary>
    private void BeginLocalRematchReload(int epoch, string matchId, string source)
    {
        if (epoch <= _lastHandledRematchEpoch ||
            !PhotonNetwork.InRoom ||
            PhotonNetwork.CurrentRoom == null)
        {
            return;
        }

        int roomEpoch = PhotonMatchRoomPolicy.GetRematchEpoch(PhotonNetwork.CurrentRoom);
        string roomMatchId = PhotonMatchRoomPolicy.GetMatchId(PhotonNetwork.CurrentRoom);
        // The room must already show this epoch and match id, so an event or fallback that
        // disagrees with room state is ignored.
        if (roomEpoch != epoch ||
            !string.Equals(roomMatchId, matchId, System.StringComparison.Ordinal))
        {
            return;
        }

        // The event and the fallback are alternatives, so whichever starts the reload cancels the
        // other.
        if (_rematchStartFallbackRoutine != null)
        {
            StopCoroutine(_rematchStartFallbackRoutine);
            _rematchStartFallbackRoutine = null;
        }

        _lastHandledRematchEpoch = epoch;
        _targetRematchEpoch = epoch;
        _pendingRematchMatchId = matchId;
        _rematchSceneLoaded = false;
        _rematchCoreInitialized = false;
        _rematchLocalPlayerInitialized = false;
        _rematchInitializedCoreMatchId = string.Empty;
        _rematchPhase = RematchLocalPhase.ReloadingScene;
        // Both flags are set so the client counts as busy until the reloaded round is ready.
        _isMatching = true;
        _isLoadingGameScene = true;
        PhotonSessionPolicy.ClearLocalNetworkPlayerViewId();

        // Prevent an old round object or button from acting during the barrier.
        GameMgr.Instance.canAct = false;
        if (NetworkMatchCoordinator.Instance != null)
            NetworkMatchCoordinator.Instance.PrepareForRematchTransition(matchId);

        EmitState(MatchState.WaitingLoad, "双方已确认，正在同步新对局...");
        Debug.Log($"[Rematch] 本地开始重载 epoch={epoch}, match={matchId}, source={source}。");

        if (_rematchReloadRoutine != null)
            StopCoroutine(_rematchReloadRoutine);
        _rematchReloadRoutine = StartCoroutine(ReloadGameSceneForRematch(epoch, matchId));
    }

    /// <summary>
    /// Waits one frame, then checks that the room still shows this epoch and match id, and loads
    /// the game scene. Every client, not only the master, calls LoadLevel here.
    /// </summary>
    private IEnumerator ReloadGameSceneForRematch(int epoch, string matchId)
    {
        // Let deferred Photon object-destruction callbacks run before the old
        // networked player component and its scene are removed.
        yield return null;
        _rematchReloadRoutine = null;
        if (!PhotonNetwork.InRoom ||
            PhotonNetwork.CurrentRoom == null ||
            PhotonMatchRoomPolicy.GetRematchEpoch(PhotonNetwork.CurrentRoom) != epoch ||
            !string.Equals(PhotonMatchRoomPolicy.GetMatchId(PhotonNetwork.CurrentRoom), matchId, System.StringComparison.Ordinal))
        {
            FailRematch("重开房间状态已变化，请重新匹配。");
            yield break;
        }

        // Turned back on in case a shutdown or resume path had turned it off.
        PhotonNetwork.AutomaticallySyncScene = true;
        PhotonNetwork.LoadLevel(_gameSceneName);
    }

    /// <summary>
    /// Called once the core game session is initialized for a match. A call outside the reload
    /// phases, or for another match id, is ignored.
    /// </summary>
    public void NotifyRematchCoreInitialized(string matchId)
    {
        if (!IsRematchInitializationInProgress() ||
            !string.Equals(matchId, _pendingRematchMatchId, System.StringComparison.Ordinal))
        {
            return;
        }
        _rematchCoreInitialized = true;
        _rematchInitializedCoreMatchId = matchId;
        TryPublishLocalRematchLoaded();
    }

    /// <summary>
    /// Called once the local player object is initialized; outside the reload phases it is ignored.
    /// </summary>
    public void NotifyRematchLocalPlayerInitialized()
    {
        if (!IsRematchInitializationInProgress())
            return;
        _rematchLocalPlayerInitialized = true;
        TryPublishLocalRematchLoaded();
    }

    /// <summary>
    /// True only during ReloadingScene or WaitingPlayersLoaded with a positive target epoch while
    /// in a room.
    /// </summary>
    private bool IsRematchInitializationInProgress()
    {
        return (_rematchPhase == RematchLocalPhase.ReloadingScene ||
                _rematchPhase == RematchLocalPhase.WaitingPlayersLoaded) &&
               _targetRematchEpoch > 0 &&
               PhotonNetwork.InRoom;
    }

    /// <summary>
    /// Publishes the loaded epoch once the scene, the core session and the local player are all
    /// ready and the ids agree. Input stays disabled until the master opens the room as playing.
    /// </summary>
    private void TryPublishLocalRematchLoaded()
    {
        if (!IsRematchInitializationInProgress() ||
            !RematchEpochPolicy.IsLocalInitializationComplete(
                _rematchSceneLoaded,
                _rematchCoreInitialized,
                _rematchLocalPlayerInitialized,
                _rematchInitializedCoreMatchId,
                _pendingRematchMatchId))
        {
            return;
        }

        _rematchPhase = RematchLocalPhase.WaitingPlayersLoaded;
        _isLoadingGameScene = false;
        GameMgr.Instance.canAct = false;
        SetLocalRematchLoadedEpoch(_targetRematchEpoch);
        EmitRematchLoadingState();
        TryCompleteRematchIfLoaded();
        Debug.Log($"[Rematch] 本地场景就绪 epoch={_targetRematchEpoch}, match={_pendingRematchMatchId}。");
    }

    /// <summary>
    /// Reports load progress in the same form as the vote count, for example (1/2) while one active
    /// player has published the target loaded epoch.
    /// </summary>
    private void EmitRematchLoadingState()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || _targetRematchEpoch <= 0)
        {
            EmitState(MatchState.WaitingLoad, "正在同步新对局...");
            return;
        }

        int totalPlayers = PhotonSessionPolicy.GetActivePlayerCount(PhotonNetwork.CurrentRoom);
        int loadedPlayers = 0;
        foreach (Photon.Realtime.Player player in PhotonNetwork.PlayerList)
        {
            if (RematchEpochPolicy.IsLoadedForEpoch(
                    GetPlayerRematchEpoch(player, KRematchLoadedEpoch),
                    _targetRematchEpoch,
                    player == null || player.IsInactive))
            {
                loadedPlayers++;
            }
        }

        EmitState(MatchState.WaitingLoad, $"等待玩家加载 ({loadedPlayers}/{Mathf.Max(2, totalPlayers)})...");
    }

    /// <summary>
    /// Master-only gate. When every active player has published the target loaded epoch, it asks
    /// the coordinator to sync and writes the completed rematch into room state. Each client's
    /// OnRoomPropertiesUpdate then calls CompleteRematchLocally.
    /// </summary>
    private void TryCompleteRematchIfLoaded()
    {
        if (!PhotonNetwork.IsMasterClient ||
            !PhotonNetwork.InRoom ||
            _rematchPhase != RematchLocalPhase.WaitingPlayersLoaded ||
            _targetRematchEpoch <= 0 ||
            string.IsNullOrWhiteSpace(_pendingRematchMatchId))
        {
            return;
        }

        // With fewer than two players it waits, because the leave callbacks handle a departed
        // opponent.
        if (PhotonSessionPolicy.GetActivePlayerCount(PhotonNetwork.CurrentRoom) < 2)
            return;

        foreach (Photon.Realtime.Player player in PhotonNetwork.PlayerList)
        {
            // Disconnect-pending seats still carry an old loaded epoch. They become
            // inactive only after leaving or timing out, and the timeout path forces
            // the connection-loss policy instead of opening a rematch.
            if (player != null && !player.IsInactive && !RematchEpochPolicy.IsLoadedForEpoch(
                    GetPlayerRematchEpoch(player, KRematchLoadedEpoch),
                    _targetRematchEpoch,
                    false))
            {
                return;
            }
        }

        if (NetworkMatchCoordinator.Instance != null)
            NetworkMatchCoordinator.Instance.SyncNow("rematch_loaded");
        if (!PhotonMatchRoomPolicy.TryCompleteRematch(
            PhotonNetwork.CurrentRoom,
            _targetRematchEpoch,
            _pendingRematchMatchId))
        {
            FailRematch("无法开放新对局，请重新匹配。");
        }
    }

    /// <summary>
    /// Runs on each client once the room is playing at the target epoch with the pending match id.
    /// It returns the phase to Idle, clears the local vote and asks the coordinator to re-enable
    /// input.
    /// </summary>
    private void CompleteRematchLocally()
    {
        if (_targetRematchEpoch <= 0 ||
            !PhotonNetwork.InRoom ||
            PhotonMatchRoomPolicy.GetRematchEpoch(PhotonNetwork.CurrentRoom) != _targetRematchEpoch ||
            !string.Equals(
                PhotonMatchRoomPolicy.GetMatchId(PhotonNetwork.CurrentRoom),
                _pendingRematchMatchId,
                System.StringComparison.Ordinal))
        {
            return;
        }

        int completedEpoch = _targetRematchEpoch;
        _rematchPhase = RematchLocalPhase.Idle;
        _isMatching = false;
        _isLoadingGameScene = false;
        _targetRematchEpoch = 0;
        _pendingRematchMatchId = string.Empty;
        // Clearing the vote means the next rematch needs a fresh vote.
        SetLocalRematchVoteEpoch(0);
        EmitState(MatchState.MatchSuccess, "新对局同步完成");
        if (NetworkMatchCoordinator.Instance != null)
            NetworkMatchCoordinator.Instance.RefreshLocalInputAvailability();
        Debug.Log($"[Rematch] 新对局已开放 epoch={completedEpoch}。");
    }

    /// <summary>
    /// Abandons the current room after a rematch loses its opponent and returns to matchmaking.
    /// OnLeftRoom performs the new join because _isMatching is set.
    /// </summary>
    private void StartWaitingForNewOpponentAfterRematchDrop(string message)
    {
        _isMatching = true;
        _isLoadingGameScene = false;
        ResetRematchState();
        SetLocalRematchVoteEpoch(0);

        // 重开中离场说明刚刚关闭的是整个房间。零 TTL 写入在发出本次空闲主动离开前
        // 进入 Photon 队列，因此旧房间不会被保留票据重新恢复。
        PhotonSessionPolicy.SetLocalApplicationSuspended(false);

        EmitState(MatchState.Connecting,
            string.IsNullOrWhiteSpace(message) ? "对手已离开，正在进入新匹配..." : message);

        if (PhotonNetwork.InRoom)
        {
            if (!PhotonNetwork.LeaveRoom(false))
                FailMatchmaking("无法离开已结束的房间，请重试。");
            return;
        }

        // 离房回调可能出现在下一帧，在此直接重进可避免被该回调遗漏。
        JoinOrCreateRoom();
    }

    /// <summary>
    /// Reopens the lone player's pool waiting room with the configured capacity. It does nothing
    /// for other rooms or when two players are active.
    /// </summary>
    private void PrepareCurrentRoomForMatchmakingIfAlone()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
            return;

        if (!PhotonMatchRoomPolicy.IsWaitingRoomForPool(PhotonNetwork.CurrentRoom, _roomName) ||
            PhotonSessionPolicy.GetActivePlayerCount(PhotonNetwork.CurrentRoom) >= 2)
        {
            return;
        }

        // Do not disconnect from Photon: RoomName itself identifies the match pool.
        // Keeping one unsuspended seat here lets another ordinary two-seat room start
        // matchmaking, and fills this waiting room before opening an unbounded pool.
        PhotonNetwork.CurrentRoom.MaxPlayers = _maxPlayers;
        PhotonNetwork.CurrentRoom.IsOpen = true;
        PhotonNetwork.CurrentRoom.IsVisible = true;
    }

    /// <summary>
    /// Either joins the pool normally or resumes from the ticket. A resume first needs a ready
    /// connection, then the game scene loaded locally, and only then calls RejoinRoom; each missing
    /// step defers to its callback, which calls back here.
    /// </summary>
    private void JoinOrResumeRoom()
    {
        if (!_resumeTicketPending)
        {
            JoinOrCreateRoom();
            return;
        }

        if (!PhotonNetwork.IsConnectedAndReady)
        {
            EmitState(MatchState.Connecting, "正在连接 Photon 以恢复上一局...");
            if (!PhotonNetwork.IsConnected)
                PhotonNetwork.ConnectUsingSettings();
            return;
        }

        // RejoinRoom is valid only from a Unity scene with a registered NetworkedPrefab.
        // Load the normal game scene WITHOUT AutomaticallySyncScene, then rejoin in
        // OnSceneLoaded. This avoids Photon's automatic level switch to an actor that
        // has not completed its rejoin pairing yet, while using the prefab-rich context.
        if (!string.Equals(SceneManager.GetActiveScene().name, _gameSceneName, System.StringComparison.Ordinal))
        {
            // A preload is already running; OnSceneLoaded will call back here.
            if (_resumePreloadPending)
                return;
            _resumePreloadPending = true;
            _isLoadingGameScene = true;
            PhotonNetwork.AutomaticallySyncScene = false;
            EmitState(MatchState.JoiningRoom, "正在准备重连场景...");
            // This is a plain Unity load rather than PhotonNetwork.LoadLevel. Scene sync is off,
            // and OnSceneLoaded re-enters here with the game scene active, which leads to the
            // rejoin.
            SceneManager.LoadScene(_gameSceneName);
            return;
        }

        EmitState(MatchState.JoiningRoom, "正在重连原房间...");
        // If the rejoin cannot be issued, the ticket is dropped and the retry runs ordinary
        // matchmaking.
        if (!PhotonNetwork.RejoinRoom(_resumeRoomName))
        {
            ClearResumeAttempt();
            ScheduleMatchJoinRetry("无法发起原房间重连，正在重新匹配...");
        }
    }

    private bool IsExpectedResumeRoom(Room room)
    {
        return ClassifyExpectedResumeRoom(room) == NetworkRoomJoinClassification.ResumeMatch;
    }

    /// <summary>
    /// Maps the room to a join classification. Only the playing and loading states allow a resume,
    /// and the frozen seats must exist and report themselves valid.
    /// </summary>
    private NetworkRoomJoinClassification ClassifyExpectedResumeRoom(Room room)
    {
        string state = PhotonMatchRoomPolicy.GetState(room);
        bool finished = string.Equals(state, "finished", System.StringComparison.Ordinal);
        bool active = string.Equals(state, "playing", System.StringComparison.Ordinal) ||
                     string.Equals(state, "loading", System.StringComparison.Ordinal);
        bool hasFrozenSeats = PhotonMatchRoomPolicy.TryGetFrozenSeats(room, out FrozenSeatAssignment seats) &&
                             seats.IsValid;
        return NetworkRecoveryRoomPolicy.Classify(
            resumeRequested: true,
            protocolMatches: PhotonMatchRoomPolicy.GetProtocolVersion(room) == PhotonMatchRoomPolicy.ProtocolVersion,
            roomFinished: finished,
            roomAllowsResume: active,
            expectedRoomName: _resumeRoomName,
            expectedMatchId: _resumeMatchId,
            actualRoomName: room != null ? room.Name : string.Empty,
            actualMatchId: PhotonMatchRoomPolicy.GetMatchId(room),
            hasValidFrozenSeats: hasFrozenSeats);
    }

    /// <summary>
    /// Also deletes the persisted ticket, so a later start will not try this room again.
    /// </summary>
    private void ClearResumeAttempt()
    {
        _resumeTicketPending = false;
        _resumePreloadPending = false;
        _resumeSessionActive = false;
        _resumeRoomName = string.Empty;
        _resumeMatchId = string.Empty;
        _activeResumeRoomName = string.Empty;
        _activeResumeMatchId = string.Empty;
        NetworkResumeTicket.Clear();
    }

    /// <summary>
    /// Without a room, reports whether a rejoin is in progress. During a rejoin it compares only
    /// the room name. After a rejoin it requires an active session and both the name and the match
    /// id to match.
    /// </summary>
    public bool IsRestoringResumedRoom(Room room)
    {
        if (room == null)
            return IsResumeJoinInProgress;
        if (IsResumeJoinInProgress)
            return string.Equals(room.Name, _resumeRoomName, System.StringComparison.Ordinal);
        return _resumeSessionActive &&
               string.Equals(room.Name, _activeResumeRoomName, System.StringComparison.Ordinal) &&
               string.Equals(PhotonMatchRoomPolicy.GetMatchId(room), _activeResumeMatchId, System.StringComparison.Ordinal);
    }

    /// <summary>
    /// Gives the pending ticket identity first, then the active one, and reports false when either
    /// string is blank.
    /// </summary>
    public bool TryGetExpectedResumeIdentity(out string roomName, out string matchId)
    {
        if (_resumeTicketPending)
        {
            roomName = _resumeRoomName;
            matchId = _resumeMatchId;
            return !string.IsNullOrWhiteSpace(roomName) &&
                   !string.IsNullOrWhiteSpace(matchId);
        }
        if (_resumeSessionActive)
        {
            roomName = _activeResumeRoomName;
            matchId = _activeResumeMatchId;
            return !string.IsNullOrWhiteSpace(roomName) &&
                   !string.IsNullOrWhiteSpace(matchId);
        }
        roomName = string.Empty;
        matchId = string.Empty;
        return false;
    }

    /// <summary>
    /// Clears only the active resume identity; the persisted ticket is not touched.
    /// </summary>
    public void CompleteResumeSession()
    {
        _resumeSessionActive = false;
        _activeResumeRoomName = string.Empty;
        _activeResumeMatchId = string.Empty;
    }

    /// <summary>
    /// Starts the abort at most once; further calls return while it runs.
    /// </summary>
    public void AbortBrokenRecoveryAndReturnToMenu(string reason)
    {
        if (_recoveryAbortRoutine != null)
            return;
        _recoveryAbortRoutine = StartCoroutine(AbortBrokenRecoveryRoutine(reason));
    }

    /// <summary>
    /// Resets every flow, switches the game to LocalAI, leaves the room and waits up to 2 realtime
    /// seconds, disconnects, destroys the coordinator, hides the gameplay panels, loads BeginScene
    /// and then shows ChoosePanel.
    /// </summary>
    private IEnumerator AbortBrokenRecoveryRoutine(string reason)
    {
        Debug.LogError("[Reconnect] 终止不可恢复的会话：" + (reason ?? "unknown"));
        _isMatching = false;
        _isLoadingGameScene = false;
        _cancelRequested = false;
        _shutdownRequested = false;
        ResetRematchState();
        ClearResumeAttempt();
        PhotonSessionPolicy.SetLocalApplicationSuspended(false);

        NetworkMatchCoordinator coordinator = NetworkMatchCoordinator.Instance;
        if (coordinator != null)
            coordinator.PrepareForRecoveryAbort();
        if (GameMgr.Instance != null)
            GameMgr.Instance.CurrentMode = GameMgr.GameMode.LocalAI;

        if (PhotonNetwork.InRoom)
        {
            PhotonNetwork.LeaveRoom(false);
            PhotonNetwork.SendAllOutgoingCommands();
            float leaveDeadline = Time.unscaledTime + 2f;
            while (PhotonNetwork.InRoom && Time.unscaledTime < leaveDeadline)
                yield return null;
        }

        if (PhotonNetwork.IsConnected)
            PhotonNetwork.Disconnect();
        if (coordinator != null)
            Destroy(coordinator.gameObject);

        // LoadSceneAsync("BeginScene") returns Single mode. These sibling panels
        // belong to the gameplay UI system, not BeginScene, so hide this bounded set.
        UIMgr.Instance.HideUI<PPPanel>(true);
        UIMgr.Instance.HideUI<OverPanel>(true);
        UIMgr.Instance.HideUI<GamePanel>(true);
        UIMgr.Instance.HideUI<SetPanel>(true);
        // Cleared before the load; ChoosePanel is shown explicitly once the load finishes.
        Main.AutoShowBeginPanel = false;

        AsyncOperation load = SceneManager.LoadSceneAsync("BeginScene");
        if (load != null)
            yield return load;
        UIMgr.Instance.ShowUI<ChoosePanel>();
        _recoveryAbortRoutine = null;
    }

    /// <summary>
    /// The resumed client counts as still loading only when the game scene is not already active.
    /// The master then loads it through LoadLevel, and a non-master gets a bounded check that loads
    /// it locally if sync does not.
    /// </summary>
    private void ResumeMatchAndLoadGame()
    {
        _isMatching = false;
        // The room-preloaded scene already contains the gameplay UI/controller.
        // There is deliberately no fresh OnSceneLoaded during rejoin, so mark the
        // scene already loaded rather than leaving menu buttons disabled forever.
        _isLoadingGameScene = !string.Equals(
            SceneManager.GetActiveScene().name,
            _gameSceneName,
            System.StringComparison.Ordinal);
        ResetRematchState();
        EmitState(MatchState.MatchSuccess, "已重返原对局，正在接收权威快照...");

        if (PhotonNetwork.IsMasterClient &&
            !string.Equals(SceneManager.GetActiveScene().name, _gameSceneName, System.StringComparison.Ordinal))
        {
            // Master-only, consistent with non-master AutomaticallySyncScene=false.
            PhotonNetwork.LoadLevel(_gameSceneName);
        }
        else if (!PhotonNetwork.IsMasterClient && _resumeSceneLoadRoutine == null)
        {
            _resumeSceneLoadRoutine = StartCoroutine(EnsureResumedGameSceneLoaded());
        }
    }

    /// <summary>
    /// Waits up to 2 realtime seconds for the scene to arrive, then loads it locally if the client
    /// is still loading, still in the room and not yet in the game scene.
    /// </summary>
    private IEnumerator EnsureResumedGameSceneLoaded()
    {
        float deadline = Time.unscaledTime + 2f;
        while (_isLoadingGameScene && PhotonNetwork.InRoom &&
               !string.Equals(SceneManager.GetActiveScene().name, _gameSceneName, System.StringComparison.Ordinal) &&
               Time.unscaledTime < deadline)
        {
            yield return null;
        }
        _resumeSceneLoadRoutine = null;
        if (!_isLoadingGameScene || !PhotonNetwork.InRoom)
            yield break;
        if (!string.Equals(SceneManager.GetActiveScene().name, _gameSceneName, System.StringComparison.Ordinal))
            SceneManager.LoadScene(_gameSceneName);
    }

    /// <summary>
    /// Writes the finished state to the current room through the policy; outside a room it does
    /// nothing.
    /// </summary>
    public void MarkCurrentRoomFinished()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
            return;

        PhotonMatchRoomPolicy.MarkFinished(PhotonNetwork.CurrentRoom);
    }

    /// <summary>
    /// Retries only while matching, without a cancel or shutdown, and below the retry limit.
    /// </summary>
    private bool ShouldRetryMatchJoin(short returnCode)
    {
        if (!_isMatching || _cancelRequested || _shutdownRequested || _joinRetryCount >= MaxMatchJoinRetries)
            return false;

        // 32765 Game full, 32764 Game closed, 32758 Game does not exist.
        return returnCode == 32765 || returnCode == 32764 || returnCode == 32758;
    }

    /// <summary>
    /// The count is raised before the retry runs, and any retry already waiting is replaced, so
    /// only one join attempt is issued per frame.
    /// </summary>
    private void ScheduleMatchJoinRetry(string message)
    {
        _joinRetryCount++;
        EmitState(MatchState.JoiningRoom, message);
        if (_joinRetryRoutine != null)
            StopCoroutine(_joinRetryRoutine);
        _joinRetryRoutine = StartCoroutine(RetryMatchJoinNextFrame());
    }

    /// <summary>
    /// Runs one frame later and gives up if the player cancelled or shut down in the meantime. It
    /// joins when ready, and otherwise connects and lets OnConnectedToMaster join.
    /// </summary>
    private IEnumerator RetryMatchJoinNextFrame()
    {
        yield return null;
        _joinRetryRoutine = null;
        if (!_isMatching || _cancelRequested || _shutdownRequested)
            yield break;

        if (PhotonNetwork.IsConnectedAndReady)
            JoinOrCreateRoom();
        else if (!PhotonNetwork.IsConnected)
            PhotonNetwork.ConnectUsingSettings();
    }

    /// <summary>
    /// Ends matchmaking with an Error state and clears the rematch state; the room and the
    /// connection are left as they are.
    /// </summary>
    private void FailMatchmaking(string message)
    {
        _isMatching = false;
        _isLoadingGameScene = false;
        ResetRematchState();
        EmitState(MatchState.Error, message);
    }

    /// <summary>
    /// The flag is cleared first, so the OnDisconnected that follows falls through without running
    /// the shutdown again.
    /// </summary>
    private void CompleteNetworkShutdown()
    {
        _shutdownRequested = false;
        if (NetworkMatchCoordinator.Instance != null)
            Destroy(NetworkMatchCoordinator.Instance.gameObject);
        if (PhotonNetwork.IsConnected)
            PhotonNetwork.Disconnect();
    }

    /// <summary>
    /// Intercepts Unity's quit while in a room. The first request blocks the quit and starts a
    /// seat-aware leave with a 3-second fallback; later requests are refused until
    /// _allowApplicationQuit is set.
    /// </summary>
    private bool HandleApplicationWantsToQuit()
    {
        if (_allowApplicationQuit || !PhotonNetwork.InRoom)
            return true;

        if (_applicationQuitRequested)
            return false;

        _applicationQuitRequested = true;
        _isMatching = false;
        _isLoadingGameScene = false;
        ResetRematchState();
        PhotonNetwork.AutomaticallySyncScene = false;

        // If no leave could be started, the queue is flushed and the quit goes ahead at once.
        if (!IssueApplicationQuitLeave(allowHandshake: true))
        {
            PhotonNetwork.SendAllOutgoingCommands();
            _allowApplicationQuit = true;
            return true;
        }

        _applicationQuitFallbackRoutine = StartCoroutine(ForceApplicationQuitAfterLeaveTimeout());
        return false;
    }

    /// <summary>
    /// Bounds the whole quit to 3 realtime seconds. If no callback has allowed the quit by then, it
    /// stops the handshake, flushes the queue and quits with ApplicationQuitExitCode.
    /// </summary>
    private IEnumerator ForceApplicationQuitAfterLeaveTimeout()
    {
        float deadline = Time.unscaledTime + 3f;
        while (!_allowApplicationQuit && Time.unscaledTime < deadline)
            yield return null;

        _applicationQuitFallbackRoutine = null;
        if (!_allowApplicationQuit)
        {
            if (_applicationQuitHandshakeRoutine != null)
            {
                StopCoroutine(_applicationQuitHandshakeRoutine);
                _applicationQuitHandshakeRoutine = null;
            }
            PhotonNetwork.SendAllOutgoingCommands();
            _allowApplicationQuit = true;
            Application.Quit(ApplicationQuitExitCode);
        }
    }

    /// <summary>
    /// Decides how to leave when quitting. A PreserveSeat result marks the seat suspended, saves
    /// the ticket and either hands off to the handshake or checks the room for a suspended
    /// opponent. Any other result clears the suspension and the ticket and leaves permanently.
    /// </summary>
    private bool IssueApplicationQuitLeave(bool allowHandshake = false)
    {
        if (!PhotonNetwork.InRoom)
            return false;
        if (_applicationQuitLeaveIssued)
            return true;

        if (NetworkMatchCoordinator.Instance != null)
        {
            NetworkMatchCoordinator.Instance.NotifyRecoveryTerminal(
                NetworkRecoveryState.ExplicitQuit,
                "application_quit_requested");
        }

        // A round counts as finished if either the game manager or the core session says so.
        bool gameplayFinished =
            GameMgr.Instance.isGameOver ||
            (CoreGameSession.Instance.IsInitialized && CoreGameSession.Instance.State.Result.IsFinished);
        NetworkExitDisposition disposition = NetworkExitPolicy.ClassifyApplicationQuit(
            PhotonNetwork.InRoom,
            GameMgr.Instance.CurrentMode == GameMgr.GameMode.Network,
            gameplayFinished,
            PhotonMatchRoomPolicy.IsPlayingRoom(PhotonNetwork.CurrentRoom));
        // Only the PreserveSeat disposition keeps the seat. Any other outcome publishes "not
        // suspended" and clears the ticket.
        bool preserveSeat = disposition == NetworkExitDisposition.PreserveSeat;
        bool retireBothSuspended = false;
        if (preserveSeat)
        {
            if (!PhotonSessionPolicy.SetLocalApplicationSuspended(true))
                Debug.LogWarning("[Reconnect] 主动挂起标记未进入 Photon 发送队列，将依赖 TTL 兜底清理。");
            NetworkResumeTicket.TrySaveCurrentRoom();
            // Publish the explicit API suspension before closing the app session.
            PhotonNetwork.SendAllOutgoingCommands();

            if (allowHandshake)
            {
                _applicationQuitLeaveIssued = true;
                _applicationQuitHandshakeRoutine = StartCoroutine(LeaveRoomAfterApplicationQuitHandshake());
                return true;
            }

            // The synchronous fallback may not observe the opponent's additional
            // property update. Use only the authoritative room custom properties.
            retireBothSuspended = PhotonSessionPolicy.IsFrozenOpponentApplicationSuspended(
                PhotonNetwork.CurrentRoom,
                PhotonNetwork.LocalPlayer == null ? -1 : PhotonNetwork.LocalPlayer.ActorNumber);
            if (retireBothSuspended)
            {
                if (!PhotonMatchRoomPolicy.RetireFullySuspendedRoom(PhotonNetwork.CurrentRoom))
                    Debug.LogWarning("[Reconnect] 双方关闭时的房间回收指令未进入 Photon 发送队列，将由零 TTL/服务器清理兜底。");
                preserveSeat = false;
            }
        }
        else
        {
            PhotonSessionPolicy.SetLocalApplicationSuspended(false);
        }
        if (preserveSeat)
            NetworkResumeTicket.TrySaveCurrentRoom();
        else
            NetworkResumeTicket.Clear();
        // Passing true keeps the seat inactive for a later rejoin; passing false leaves for good.
        _applicationQuitLeaveIssued = PhotonNetwork.LeaveRoom(preserveSeat);
        PhotonNetwork.SendAllOutgoingCommands();
        Debug.Log(
            $"[Reconnect] 客户端关闭分类={disposition}, " +
            $"preserveSeat={preserveSeat}, retireBothSuspended={retireBothSuspended}");
        return _applicationQuitLeaveIssued;
    }

    /// <summary>
    /// Polls for up to 0.6 seconds. The room is retired only when the room snapshot shows the
    /// opponent suspended and a suspend signal from that opponent arrived after the handshake
    /// began; otherwise the seat is kept.
    /// </summary>
    private IEnumerator LeaveRoomAfterApplicationQuitHandshake()
    {
        float handshakeStartedAt = Time.unscaledTime;
        float deadline = handshakeStartedAt + ApplicationQuitHandshakeSeconds;
        bool retireBecauseBothSuspended = false;
        while (PhotonNetwork.InRoom && Time.unscaledTime < deadline)
        {
            // Positive evidence requires the opponent's lifecycle signal AND a
            // current-room snapshot that includes the opponent's suspend bit.
            int localActor = PhotonNetwork.LocalPlayer == null
                ? -1
                : PhotonNetwork.LocalPlayer.ActorNumber;
            if (PhotonSessionPolicy.TryGetFrozenOpponentApplicationState(
                    PhotonNetwork.CurrentRoom,
                    localActor,
                    out int opponentActor,
                    out bool localSuspended,
                    out bool opponentFlagPresent))
            {
                bool opponentSignalDuringHandshake =
                    opponentActor == _lastApplicationSuspendSignalActor &&
                    _lastApplicationSuspendSignalAt >= handshakeStartedAt;
                retireBecauseBothSuspended =
                    ApplicationSuspensionPolicy.ShouldRetireWhenLocalClientCloses(
                        localSuspended,
                        opponentFlagPresent,
                        opponentSignalDuringHandshake);
                if (retireBecauseBothSuspended)
                    break;
            }
            yield return null;
        }

        _applicationQuitHandshakeRoutine = null;
        // Already out of the room, so OnLeftRoom has taken over the quit.
        if (!PhotonNetwork.InRoom)
            yield break;

        bool preserveSeat = !retireBecauseBothSuspended;
        if (retireBecauseBothSuspended)
        {
            if (!PhotonMatchRoomPolicy.RetireFullySuspendedRoom(PhotonNetwork.CurrentRoom))
                Debug.LogWarning("[Reconnect] 同时关闭时的房间回收指令未进入 Photon 发送队列，将由零 TTL/服务器清理兜底。");
            NetworkResumeTicket.Clear();
        }
        bool started = PhotonNetwork.LeaveRoom(preserveSeat);
        PhotonNetwork.SendAllOutgoingCommands();
        Debug.Log(
            $"[Reconnect] 关闭握手完成，preserveSeat={preserveSeat}, " +
            $"retireBothSuspended={retireBecauseBothSuspended}");

        // When the leave starts, OnLeftRoom finishes the quit through CompleteApplicationQuit;
        // otherwise the quit happens here.
        if (!started)
        {
            _allowApplicationQuit = true;
            Application.Quit(ApplicationQuitExitCode);
        }
    }

    /// <summary>
    /// Final step of an intercepted quit. It stops both quit coroutines, disconnects, flushes the
    /// queue and quits with the harness exit code.
    /// </summary>
    private void CompleteApplicationQuit()
    {
        if (_applicationQuitHandshakeRoutine != null)
        {
            StopCoroutine(_applicationQuitHandshakeRoutine);
            _applicationQuitHandshakeRoutine = null;
        }
        if (_applicationQuitFallbackRoutine != null)
        {
            StopCoroutine(_applicationQuitFallbackRoutine);
            _applicationQuitFallbackRoutine = null;
        }
        if (PhotonNetwork.IsConnected)
            PhotonNetwork.Disconnect();
        PhotonNetwork.SendAllOutgoingCommands();
        _allowApplicationQuit = true;
        Application.Quit(ApplicationQuitExitCode);
    }

    /// <summary>
    /// Covers a quit that went ahead while still in a room. It uses the synchronous leave without
    /// the handshake, because no further frames follow.
    /// </summary>
    private void OnApplicationQuit()
    {
        if (!PhotonNetwork.InRoom)
            return;

        _applicationQuitRequested = true;
        IssueApplicationQuitLeave(allowHandshake: false);
        PhotonNetwork.SendAllOutgoingCommands();
    }

    /// <summary>
    /// Every state change goes through here, so listeners and the log always see the same state and
    /// message.
    /// </summary>
    private void EmitState(MatchState state, string message)
    {
        OnStateChanged?.Invoke(state, message);
        Debug.Log($"[Lobby] {state}: {message}");
    }

    #endregion
}
