/*
 * Connects to Photon, matchmakes into a two-player waiting room within a named pool, and makes
 * sure the local client has a locally created networked Player initialized with a piece color.
 * Start picks the entry path, which is already in a room, connected, or not connected, and
 * OnConnectedToMaster and OnJoinedRoom lead into JoinOrCreateFixedRoom and HandleJoinedRoomState.
 * After a retryable disconnect or a resumed room, a coroutine waits for the cached Player instead
 * of spawning one. Otherwise EnsureLocalNetworkPlayer reuses or instantiates one.
 * _localPlayerBootstrapRoutine lets only one bootstrap coroutine run at a time, and GameMgr.canAct
 * is enabled only when at least two active players are present.
 */
using System.Collections;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using ChessMelee.Core;

public class NetWorkMgr : MonoBehaviourPunCallbacks
{
    /// <summary>
    /// Unscaled-time budget shared by RestoreLocalNetworkPlayer and WaitForLocalPlayerSeats; for
    /// example, a wait started at t=10.0 gives up at t=13.0.
    /// </summary>
    const float RestoredPlayerDeadlineSeconds = 3f;

    [Header("Photon 预制体（Resources/Object/Player）")]
    public GameObject playerObj;

    [Header("Photon Instantiate 路径（相对 Resources）")]
    public string playerPrefabPath = "Object/Player";

    [Header("直接进入 GameScene 时使用的匹配池名称")]
    public string roomName = "Room1";

    /// <summary>
    /// Handle of the single running bootstrap coroutine (restore or seat wait), or null when none
    /// runs; starts are guarded on null, and every exit path of both coroutines and OnDisconnected
    /// set it back to null.
    /// </summary>
    Coroutine _localPlayerBootstrapRoutine;
    /// <summary>
    /// ViewID of the Player that Init last ran on, with 0 meaning none, so repeated calls for the
    /// same view skip Init.
    /// </summary>
    int _initializedLocalPlayerViewId;
    /// <summary>
    /// Set by OnDisconnected for retryable causes and consumed once by the next
    /// HandleJoinedRoomState, which then restores instead of spawning.
    /// </summary>
    bool _restoreCachedPlayersOnNextJoin;

    void Start()
    {
        PhotonSessionPolicy.EnsureStableUserId();
        // Photon only matches clients with the same GameVersion, so builds with different
        // application versions do not meet.
        PhotonNetwork.GameVersion = Application.version;

        ServerSettings settings = PhotonNetwork.PhotonServerSettings;
        // Missing settings or AppId stop Start before any connect or join is attempted.
        if (settings == null || settings.AppSettings == null)
        {
            Debug.LogError("PhotonServerSettings 未找到。请打开 Window/Photon Unity Networking/Highlight Server Settings 检查配置。");
            return;
        }

        if (string.IsNullOrWhiteSpace(settings.AppSettings.AppIdRealtime))
        {
            Debug.LogError("Photon AppIdRealtime 为空。请在 PhotonServerSettings 中填写有效 AppId。");
            return;
        }

        if (NetworkLobbyMgr.Instance != null)
        {
            NetworkLobbyMgr.Instance.ResetLocalRematchReady();
            // While a resume join is pending, Start neither connects nor matchmakes; OnJoinedRoom
            // runs the join handling once the room is entered.
            if (!PhotonNetwork.InRoom && NetworkLobbyMgr.Instance.IsResumeJoinInProgress)
            {
                Debug.Log("[Reconnect] GameScene 已就绪，等待 RejoinRoom 后恢复缓存 Player。");
                return;
            }
        }

        PhotonNetwork.AutomaticallySyncScene = true;

        // If the scene loads while already in a room, the join is handled directly; if connected
        // to the master, matchmaking starts; otherwise connecting continues in
        // OnConnectedToMaster.
        if (PhotonNetwork.InRoom)
        {
            Debug.Log($"[Network] 已在房间中，跳过 Join/Create: {PhotonNetwork.CurrentRoom?.Name}");
            HandleJoinedRoomState();
        }
        else if (PhotonNetwork.IsConnectedAndReady)
        {
            JoinOrCreateFixedRoom();
        }
        else
        {
            PhotonNetwork.ConnectUsingSettings();
        }
    }

    public override void OnConnectedToMaster()
    {
        base.OnConnectedToMaster();
        Debug.Log("[Network] Connected to Master.");

        // While the coordinator is recovering the connection, no matchmaking starts here.
        if (NetworkMatchCoordinator.Instance != null && NetworkMatchCoordinator.Instance.IsRecoveringConnection)
        {
            return;
        }

        JoinOrCreateFixedRoom();
    }

    public override void OnJoinRoomFailed(short returnCode, string message)
    {
        base.OnJoinRoomFailed(returnCode, message);
        Debug.LogError($"[Network] JoinRoom 失败: code={returnCode}, message={message}");
    }

    public override void OnCreateRoomFailed(short returnCode, string message)
    {
        base.OnCreateRoomFailed(returnCode, message);
        Debug.LogError($"[Network] CreateRoom 失败: code={returnCode}, message={message}");
    }

    public override void OnDisconnected(DisconnectCause cause)
    {
        base.OnDisconnected(cause);

        // The pending bootstrap belongs to the lost room, so it is stopped, and the initialized
        // ViewID is cleared so the Player found after reconnecting gets Init again.
        if (_localPlayerBootstrapRoutine != null)
        {
            StopCoroutine(_localPlayerBootstrapRoutine);
            _localPlayerBootstrapRoutine = null;
        }
        _initializedLocalPlayerViewId = 0;
        _restoreCachedPlayersOnNextJoin = NetworkMatchCoordinator.IsRetryableDisconnectCause(cause);

        Debug.LogWarning($"[Network] 与 Photon 断开连接: {cause}");
    }

    public override void OnJoinedRoom()
    {
        base.OnJoinedRoom();
        HandleJoinedRoomState();
    }

    public override void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
    {
        base.OnPlayerEnteredRoom(newPlayer);
        Debug.Log($"[Network] Player Entered: actor={newPlayer.ActorNumber}, count={PhotonNetwork.CurrentRoom?.PlayerCount}");

        // The active count comes from PhotonSessionPolicy rather than PlayerCount; the coordinator
        // decides input when it exists, otherwise input is simply enabled.
        if (PhotonSessionPolicy.GetActivePlayerCount(PhotonNetwork.CurrentRoom) >= 2)
        {
            if (NetworkMatchCoordinator.Instance != null)
            {
                NetworkMatchCoordinator.Instance.RefreshLocalInputAvailability();
                NetworkMatchCoordinator.Instance.SyncNow("player_entered_room");
            }
            else
            {
                GameMgr.Instance.canAct = true;
            }
        }
    }

    public override void OnPlayerLeftRoom(Photon.Realtime.Player otherPlayer)
    {
        base.OnPlayerLeftRoom(otherPlayer);
        Debug.LogWarning($"[Network] Player Left: actor={otherPlayer.ActorNumber}, count={PhotonNetwork.CurrentRoom?.PlayerCount}");

        if (NetworkMatchCoordinator.Instance != null)
        {
            NetworkMatchCoordinator.Instance.RefreshLocalInputAvailability();
        }
        else
        {
            // Fallback without a coordinator: input is disabled once fewer than two active players
            // remain.
            if (PhotonSessionPolicy.GetActivePlayerCount(PhotonNetwork.CurrentRoom) < 2)
            {
                GameMgr.Instance.canAct = false;
            }
        }
    }

    void JoinOrCreateFixedRoom()
    {
        PhotonSessionPolicy.SetLocalApplicationSuspended(false);
        RoomOptions roomOptions = PhotonMatchRoomPolicy.BuildWaitingRoomOptions(roomName, 2);
        // Joins a waiting room in the pool that matches the filter and holds at most 2 players;
        // FillRoom prefers rooms already partly filled, and if none matches, a room is created
        // under a unique name with the waiting-room options.
        PhotonNetwork.JoinRandomOrCreateRoom(
            PhotonMatchRoomPolicy.BuildWaitingFilter(roomName),
            2,
            MatchmakingMode.FillRoom,
            TypedLobby.Default,
            null,
            PhotonMatchRoomPolicy.CreateUniqueRoomName(roomName),
            roomOptions);
    }

    void HandleJoinedRoomState()
    {
        Debug.Log($"[Network] Joined Room: {PhotonNetwork.CurrentRoom?.Name}, players={PhotonNetwork.CurrentRoom?.PlayerCount}");

        // The coordinator is created before the restore or spawn paths, which report their outcome
        // to it.
        EnsureCoordinatorExists();

        // && binds tighter than ||, so this reads as (the lobby is restoring this resumed room) or
        // (a retryable disconnect set the flag); the flag is cleared so a later ordinary join
        // spawns normally.
        if (NetworkLobbyMgr.Instance != null && NetworkLobbyMgr.Instance.IsRestoringResumedRoom(PhotonNetwork.CurrentRoom) ||
            _restoreCachedPlayersOnNextJoin)
        {
            _restoreCachedPlayersOnNextJoin = false;
            GameMgr.Instance.canAct = false;
            if (_localPlayerBootstrapRoutine == null)
            {
                _localPlayerBootstrapRoutine = StartCoroutine(RestoreLocalNetworkPlayer());
            }
        }
        else
        {
            EnsureLocalNetworkPlayer();
        }

        // Input needs at least two active players and no freeze from the coordinator; for example,
        // with one active player canAct becomes false.
        int activeCount = PhotonSessionPolicy.GetActivePlayerCount(PhotonNetwork.CurrentRoom);
        GameMgr.Instance.canAct = activeCount >= 2 &&
            (NetworkMatchCoordinator.Instance == null || !NetworkMatchCoordinator.Instance.IsLocalInputFrozen);

        // Only the master marks a full waiting room of this pool as playing; in a playing room
        // TryInitializeLocalNetworkPlayer refuses to pick a color without frozen seats.
        if (activeCount >= 2 &&
            PhotonNetwork.IsMasterClient &&
            PhotonMatchRoomPolicy.IsWaitingRoomForPool(PhotonNetwork.CurrentRoom, roomName))
        {
            PhotonMatchRoomPolicy.MarkPlaying(PhotonNetwork.CurrentRoom);
        }

        if (NetworkMatchCoordinator.Instance != null && activeCount >= 2)
        {
            NetworkMatchCoordinator.Instance.SyncNow("joined_room");
        }
    }

    void EnsureCoordinatorExists()
    {
        if (NetworkMatchCoordinator.Instance != null)
        {
            return;
        }

        GameObject coordinatorObj = new GameObject("NetworkMatchCoordinator");
        coordinatorObj.AddComponent<NetworkMatchCoordinator>();
    }

    void EnsureLocalNetworkPlayer()
    {
        // A locally created Player that already exists, as after a scene reload inside the room,
        // is reused so a second one is not instantiated.
        Player existingLocalPlayer = FindLocalOwnedPlayer();
        if (existingLocalPlayer != null)
        {
            // Seats that are not readable yet are waited for, as for a newly spawned player.
            if (!TryInitializeLocalNetworkPlayer(existingLocalPlayer) && _localPlayerBootstrapRoutine == null)
            {
                _localPlayerBootstrapRoutine = StartCoroutine(WaitForLocalPlayerSeats(existingLocalPlayer));
            }
            return;
        }

        string resolvedPlayerPrefabPath = ResolvePlayerPrefabPath();
        if (string.IsNullOrWhiteSpace(resolvedPlayerPrefabPath))
        {
            Debug.LogError("[Network] 未能解析 Photon 玩家预制体路径。");
            return;
        }

        // The prefab is loaded locally first only so a missing asset is reported with its full
        // Resources path before any network instantiate.
        GameObject prefab = Resources.Load<GameObject>(resolvedPlayerPrefabPath);
        if (prefab == null)
        {
            Debug.LogError($"[Network] Resources 中找不到玩家预制体: \"{resolvedPlayerPrefabPath}\"。请确认文件位于 Resources/{resolvedPlayerPrefabPath}.prefab");
            return;
        }

        // PhotonNetwork.Instantiate creates the object on every client in the room, owned by this
        // one, in interest group 0.
        GameObject playerInstance = PhotonNetwork.Instantiate(resolvedPlayerPrefabPath, Vector3.zero, Quaternion.identity, 0);
        if (playerInstance == null)
        {
            Debug.LogError($"[Network] PhotonNetwork.Instantiate 失败: {resolvedPlayerPrefabPath}");
            return;
        }

        Player player = playerInstance.GetComponent<Player>();
        if (player == null)
        {
            Debug.LogError("[Network] Photon Player 预制体上未挂载 Player 脚本。");
            return;
        }

        // If the seats cannot be read yet, initialization is retried each frame in
        // WaitForLocalPlayerSeats; the null check keeps a second coroutine from starting.
        if (!TryInitializeLocalNetworkPlayer(player) && _localPlayerBootstrapRoutine == null)
        {
            _localPlayerBootstrapRoutine = StartCoroutine(WaitForLocalPlayerSeats(player));
        }
    }

    /// <summary>
    /// Each frame counts the locally created Players and lets NetworkPlayerSpawnPolicy.Decide
    /// choose whether to use the restored one, spawn fresh, reject, fail, or keep waiting; it loops
    /// only while in a room.
    /// </summary>
    IEnumerator RestoreLocalNetworkPlayer()
    {
        // Photon 在加入后的 Instantiate RPC 和 Player.Awake 不是同一阶段暴露。需要连续观察
        // 多帧，禁止用「当前看不到 Player」推导为丢失，否则 RejoinRoom 期间会误创建 Player#2。
        yield return null;
        yield return null;

        // The ViewID persisted by RememberLocalNetworkPlayerViewId is what the restored Player
        // must match; without one, hasPersistedView is false.
        bool hasPersistedView = PhotonSessionPolicy.TryGetLocalNetworkPlayerViewId(out int expectedViewId);
        // Unscaled time keeps a zero timeScale from stretching the deadline.
        float deadline = Time.unscaledTime + RestoredPlayerDeadlineSeconds;
        while (PhotonNetwork.InRoom)
        {
            int localCount = CountLocalOwnedPlayers(out Player restoredPlayer);
            bool isDeadlineReached = Time.unscaledTime >= deadline;
            NetworkPlayerSpawnDecision decision = NetworkPlayerSpawnPolicy.Decide(
                true,
                localCount,
                hasPersistedView,
                isDeadlineReached);

            if (decision == NetworkPlayerSpawnDecision.UseRestoredPlayer)
            {
                // Fetched before validation for the success log and notification; validation fails
                // on a null view, so restoredView is non-null when it is used.
                PhotonView restoredView = restoredPlayer == null ? null : restoredPlayer.GetComponent<PhotonView>();
                if (!TryValidateRestoredLocalPlayer(
                    restoredPlayer,
                    expectedViewId,
                    out string validationError))
                {
                    // A mismatch before the deadline is retried next frame; only after the
                    // deadline is it reported as an incompatible session.
                    if (!isDeadlineReached)
                    {
                        yield return null;
                        continue;
                    }

                    FailLocalPlayerRecovery(validationError, true);
                    yield break;
                }

                // Seats may not be readable yet, so this retries until the deadline, and the
                // failure is not marked incompatible.
                if (!TryInitializeLocalNetworkPlayer(restoredPlayer))
                {
                    if (!isDeadlineReached)
                    {
                        yield return null;
                        continue;
                    }

                    FailLocalPlayerRecovery("房间未提供可校验的冻结座位", false);
                    yield break;
                }

                Debug.Log($"[Reconnect] 已恢复唯一 Local Player，view={restoredView?.ViewID ?? 0}。");
                _localPlayerBootstrapRoutine = null;
                if (NetworkMatchCoordinator.Instance != null)
                {
                    NetworkMatchCoordinator.Instance.NotifyLocalPlayerRestored(restoredView.ViewID);
                }
                yield break;
            }

            if (decision == NetworkPlayerSpawnDecision.SpawnFreshPlayer)
            {
                // The handle is cleared first because EnsureLocalNetworkPlayer may start
                // WaitForLocalPlayerSeats, which is only started while the handle is null.
                _localPlayerBootstrapRoutine = null;
                EnsureLocalNetworkPlayer();
                yield break;
            }

            if (decision == NetworkPlayerSpawnDecision.RejectDuplicatePlayers)
            {
                // Duplicates are reported as an incompatible session, with the count in the
                // reason.
                FailLocalPlayerRecovery($"检测到 {localCount} 个本地 Player，缓存会话已损坏", true);
                yield break;
            }

            if (decision == NetworkPlayerSpawnDecision.RecoveryFailed)
            {
                FailLocalPlayerRecovery($"未恢复缓存 Player，expectedView={expectedViewId}", false);
                yield break;
            }

            // Any other decision waits one more frame.
            yield return null;
        }

        // 仅在脱房后退出；RejoinRoom 成功事件到来前不会清理等待状态。
        _localPlayerBootstrapRoutine = null;
    }

    /// <summary>
    /// Clears the handle, turns input off, logs, and forwards the reason and incompatible flag to
    /// the coordinator when it exists.
    /// </summary>
    void FailLocalPlayerRecovery(string reason, bool incompatibleSession = false)
    {
        _localPlayerBootstrapRoutine = null;
        GameMgr.Instance.canAct = false;
        Debug.LogError($"[Reconnect] Player 恢复失败：{reason}");
        if (NetworkMatchCoordinator.Instance != null)
        {
            NetworkMatchCoordinator.Instance.NotifyLocalPlayerRecoveryFailed(reason, incompatibleSession);
        }
    }

    /// <summary>
    /// Leaving the loop without success, whether the player was destroyed, the room was left, or
    /// the deadline passed, reports the same timeout failure.
    /// </summary>
    IEnumerator WaitForLocalPlayerSeats(Player player)
    {
        float deadline = Time.unscaledTime + RestoredPlayerDeadlineSeconds;
        while (player != null && PhotonNetwork.InRoom && Time.unscaledTime < deadline)
        {
            if (TryInitializeLocalNetworkPlayer(player))
            {
                _localPlayerBootstrapRoutine = null;
                yield break;
            }

            yield return null;
        }

        FailLocalPlayerRecovery("等待冻结座位属性超时", false);
    }

    /// <summary>
    /// Returns true when Init ran now or already ran for this ViewID, and false for a null player
    /// or a playing room without resolvable seats for this client.
    /// </summary>
    bool TryInitializeLocalNetworkPlayer(Player player)
    {
        if (player == null)
        {
            return false;
        }

        PhotonView localView = player.GetComponent<PhotonView>();
        // The same view was already initialized, so Init is skipped, but the lobby is still
        // notified.
        if (localView != null && localView.ViewID > 0 && localView.ViewID == _initializedLocalPlayerViewId)
        {
            if (NetworkLobbyMgr.Instance != null)
            {
                NetworkLobbyMgr.Instance.NotifyRematchLocalPlayerInitialized();
            }
            return true;
        }

        if (localView != null)
        {
            // Persists the ViewID so a later restore can check the cached Player against it.
            PhotonSessionPolicy.RememberLocalNetworkPlayerViewId(localView.ViewID);
        }

        // Without frozen seats, the master client plays White. Frozen seats, when present and
        // matching this actor/UserId, override that: Team.White plays White and anything else Black.
        PieceColor playerColor = PhotonNetwork.IsMasterClient ? PieceColor.White : PieceColor.Black;
        if (PhotonMatchRoomPolicy.TryGetFrozenSeats(PhotonNetwork.CurrentRoom, out FrozenSeatAssignment seats) &&
            PhotonNetwork.LocalPlayer != null &&
            FrozenSeatPolicy.TryResolveTeam(
                seats,
                PhotonNetwork.LocalPlayer.ActorNumber,
                PhotonNetwork.LocalPlayer.UserId,
                out Team localTeam))
        {
            playerColor = localTeam == Team.White ? PieceColor.White : PieceColor.Black;
        }
        else if (PhotonMatchRoomPolicy.IsPlayingRoom(PhotonNetwork.CurrentRoom))
        {
            // In a playing room the color must come from frozen seats, so false is returned and
            // callers retry instead of guessing from master status.
            return false;
        }

        player.Init(playerColor);
        // A ViewID of 0 is not recorded, so a later call runs Init again.
        if (localView != null && localView.ViewID > 0)
        {
            _initializedLocalPlayerViewId = localView.ViewID;
        }
        if (NetworkLobbyMgr.Instance != null)
        {
            NetworkLobbyMgr.Instance.NotifyRematchLocalPlayerInitialized();
        }
        return true;
    }

    /// <summary>重连缓存 Player 必须同时通过 ViewID、Photon Owner 和冻结席位属性三项校验。</summary>
    static bool TryValidateRestoredLocalPlayer(
        Player player,
        int expectedViewId,
        out string error)
    {
        error = string.Empty;
        PhotonView view = player == null ? null : player.GetComponent<PhotonView>();
        Photon.Realtime.Player localPhotonPlayer = PhotonNetwork.LocalPlayer;
        // Identity is checked before seats; for example, expected 1001 and actual 2001 fail here,
        // as does an expected value of 0 when nothing was persisted.
        if (view == null ||
            expectedViewId <= 0 ||
            view.ViewID != expectedViewId ||
            !PhotonSessionPolicy.IsViewCreatedByLocalPlayer(view))
        {
            error = $"缓存 Player 身份或 ViewID 不一致，expected={expectedViewId}, actual={view?.ViewID ?? 0}";
            return false;
        }

        // Only whether a team resolves for this actor and UserId matters here; the team itself is
        // resolved again in TryInitializeLocalNetworkPlayer.
        if (localPhotonPlayer == null ||
            !PhotonMatchRoomPolicy.TryGetFrozenSeats(PhotonNetwork.CurrentRoom, out FrozenSeatAssignment seats) ||
            !FrozenSeatPolicy.TryResolveTeam(
                seats,
                localPhotonPlayer.ActorNumber,
                localPhotonPlayer.UserId,
                out _))
        {
            error = "缓存 Player 与冻结 ActorNumber/UserId/SeatVersion 不匹配";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Order: the trimmed inspector path, then playerObj's name under Object/, then its name at the
    /// Resources root, then the default.
    /// </summary>
    string ResolvePlayerPrefabPath()
    {
        if (!string.IsNullOrWhiteSpace(playerPrefabPath))
        {
            return playerPrefabPath.Trim();
        }

        if (playerObj != null)
        {
            string fromResources = "Object/" + playerObj.name;
            if (Resources.Load<GameObject>(fromResources) != null)
            {
                return fromResources;
            }

            if (Resources.Load<GameObject>(playerObj.name) != null)
            {
                return playerObj.name;
            }
        }

        return "Object/Player";
    }

    Player FindLocalOwnedPlayer()
    {
        // Inactive Players are excluded, and the search order is unspecified, so with several
        // local Players any one may be returned.
        Player[] players = FindObjectsByType<Player>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        for (int i = 0; i < players.Length; i++)
        {
            Player player = players[i];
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
    /// first receives the first match found, and a count above one means duplicate local Players.
    /// </summary>
    int CountLocalOwnedPlayers(out Player first)
    {
        first = null;
        int count = 0;
        Player[] players = FindObjectsByType<Player>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        for (int i = 0; i < players.Length; i++)
        {
            Player player = players[i];
            if (player == null)
            {
                continue;
            }

            PhotonView view = player.GetComponent<PhotonView>();
            if (PhotonSessionPolicy.IsViewCreatedByLocalPlayer(view))
            {
                if (first == null)
                {
                    first = player;
                }
                count++;
            }
        }

        return count;
    }
}
