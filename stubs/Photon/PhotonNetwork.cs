// Stand-in for Photon.Pun.PhotonNetwork (PUN 2's static API), talking to the relay of
// stubs/PhotonServer: connect, matchmaking, rooms, properties, events, networked instantiation,
// the synced scene and the server clock. Everything that arrives is dispatched to the callback
// targets on the main thread, once a frame, by the hidden PhotonHandler.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using Photon.Wire;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        enum ClientState
        {
            Disconnected,
            Connecting,
            ConnectedToMaster,
            Joining,
            Joined,
            Leaving,
            ReturningToMaster,
            Disconnecting,
        }

        /// <summary>
        /// The ten-second silence limit is fixed. This stub's PhotonPeer has no DisconnectTimeout
        /// to change it, unlike Photon's peer, where that timeout is a setting.
        /// </summary>
        const double DisconnectTimeoutSeconds = 10;
        const string PortVariable = "CHESSMELEE_PHOTON_PORT";
        const string PortArgument = "-photonPort";

        static readonly LoadBalancingClient _client = new LoadBalancingClient();
        static readonly Photon.Realtime.Player _localPlayer = new Photon.Realtime.Player(-1, null);
        static readonly List<object> _targets = new List<object>();
        static readonly List<Action> _nextFrame = new List<Action>();
        static readonly Dictionary<int, PhotonView> _views = new Dictionary<int, PhotonView>();
        static readonly object _timeLock = new object();
        static ClientState _state;
        static Connection _conn;
        static Room _room;
        static string _lastRoomName;
        static bool _rejoinOnWelcome;
        static bool _joinFromReconnect;
        static bool _autoSync;
        static bool _queuePaused;
        static bool _sceneHooked;
        static int _lastViewSubId;
        static ServerSettings _settings;
        static PhotonHandler _handler;
        static double _timeOffset;
        static double _bestRoundTrip = double.MaxValue;

        public static string GameVersion { get; set; }

        public static AuthenticationValues AuthValues { get; set; }

        /// When on, the master's LoadLevel sets the room's scene and the other clients (and
        /// those joining later) load it.
        public static bool AutomaticallySyncScene
        {
            get { return _autoSync; }
            set
            {
                _autoSync = value;
                if (value)
                    LoadLevelIfSynced();
            }
        }

        public static ServerSettings PhotonServerSettings
        {
            get
            {
                if (_settings == null)
                    _settings = Resources.Load<ServerSettings>("PhotonServerSettings");
                return _settings;
            }
        }

        public static LoadBalancingClient NetworkingClient
        {
            get { return _client; }
        }

        public static bool IsConnected
        {
            get { return _state != ClientState.Disconnected; }
        }

        public static bool IsConnectedAndReady
        {
            get { return _state == ClientState.ConnectedToMaster || _state == ClientState.Joined; }
        }

        public static bool InRoom
        {
            get { return _state == ClientState.Joined && _room != null; }
        }

        public static Room CurrentRoom
        {
            get { return _room; }
        }

        public static Photon.Realtime.Player LocalPlayer
        {
            get { return _localPlayer; }
        }

        public static bool IsMasterClient
        {
            get { return _room != null && _room.masterClientId == _localPlayer.ActorNumber; }
        }

        public static Photon.Realtime.Player MasterClient
        {
            get
            {
                Photon.Realtime.Player master;
                return _room != null && _room.Players.TryGetValue(_room.masterClientId, out master) ? master : null;
            }
        }

        /// The room's players (inactive ones too) by actor number.
        public static Photon.Realtime.Player[] PlayerList
        {
            get
            {
                return _room == null
                    ? new Photon.Realtime.Player[0]
                    : _room.Players.Values.OrderBy(p => p.ActorNumber).ToArray();
            }
        }

        /// The relay's clock in seconds, the same for every client of the relay.
        public static double Time
        {
            get
            {
                lock (_timeLock)
                    return Connection.Now + _timeOffset;
            }
        }

        public static void AddCallbackTarget(object target)
        {
            if (target != null && !IsRegistered(target))
                _targets.Add(target);
        }

        public static void RemoveCallbackTarget(object target)
        {
            _targets.RemoveAll(t => ReferenceEquals(t, target));
        }

        public static bool ConnectUsingSettings()
        {
            if (_state != ClientState.Disconnected)
            {
                Debug.LogWarning("ConnectUsingSettings() failed. Can only connect while in state 'Disconnected'. Current state: " + _state);
                return false;
            }
            if (PhotonServerSettings == null || PhotonServerSettings.AppSettings == null)
            {
                Debug.LogError("PhotonServerSettings are missing (Resources/PhotonServerSettings).");
                return false;
            }
            _rejoinOnWelcome = false;
            StartConnection();
            return true;
        }

        /// After a lost connection: connects again and rejoins the last room as the same actor.
        public static bool ReconnectAndRejoin()
        {
            if (_state != ClientState.Disconnected || string.IsNullOrEmpty(_lastRoomName) || PhotonServerSettings == null)
                return false;
            _rejoinOnWelcome = true;
            StartConnection();
            return true;
        }

        public static void Disconnect()
        {
            if (_state == ClientState.Disconnected || _state == ClientState.Disconnecting)
                return;
            CloseConnection();
            _state = ClientState.Disconnecting;
            _nextFrame.Add(() =>
            {
                if (_state == ClientState.Disconnecting)
                    LinkLost(DisconnectCause.DisconnectByClientLogic);
            });
        }

        /// <summary>
        /// typedLobby and expectedUsers are never sent. In PUN they pick the lobby and reserve
        /// slots for the named users.
        /// </summary>
        public static bool JoinOrCreateRoom(string roomName, RoomOptions roomOptions, TypedLobby typedLobby, string[] expectedUsers = null)
        {
            if (!CanMatchmake("JoinOrCreateRoom"))
                return false;
            if (string.IsNullOrEmpty(roomName))
            {
                Debug.LogError("JoinOrCreateRoom failed. A roomname is required.");
                return false;
            }
            SendJoin(JoinMode.JoinOrCreate, roomName, roomOptions, null, 0);
            return true;
        }

        /// <summary>
        /// matchingType, typedLobby, sqlLobbyFilter and expectedUsers are ignored here, while PUN
        /// uses them to choose how and where to match.
        /// </summary>
        public static bool JoinRandomOrCreateRoom(Hashtable expectedCustomRoomProperties = null, int expectedMaxPlayers = 0,
            MatchmakingMode matchingType = MatchmakingMode.FillRoom, TypedLobby typedLobby = null, string sqlLobbyFilter = null,
            string roomName = null, RoomOptions roomOptions = null, string[] expectedUsers = null)
        {
            if (!CanMatchmake("JoinRandomOrCreateRoom"))
                return false;
            SendJoin(JoinMode.JoinRandomOrCreate, roomName, roomOptions, expectedCustomRoomProperties, expectedMaxPlayers);
            return true;
        }

        /// Returns to a room as the inactive actor of this UserId.
        public static bool RejoinRoom(string roomName)
        {
            if (!CanMatchmake("RejoinRoom"))
                return false;
            if (string.IsNullOrEmpty(roomName))
            {
                Debug.LogError("RejoinRoom failed. A roomname is required.");
                return false;
            }
            SendJoin(JoinMode.Rejoin, roomName, null, null, 0);
            return true;
        }

        /// Leaves the room; with becomeInactive (and a PlayerTtl) the actor stays, inactive, and
        /// can rejoin.
        public static bool LeaveRoom(bool becomeInactive = true)
        {
            if (_state != ClientState.Joined || _room == null)
            {
                Debug.LogWarning("PhotonNetwork.LeaveRoom() is possible only in a room. State: " + _state);
                return false;
            }
            _conn.Send(new object[] { Msg.Leave, becomeInactive && _room.playerTtl != 0 });
            _state = ClientState.Leaving;
            return true;
        }

        /// <summary>
        /// sendOptions is ignored, and of RaiseEventOptions only Receivers and TargetActors are
        /// sent. Every event is therefore reliable and ordered, and none is cached for later
        /// joiners. PUN can send unreliably and honours CachingOption and InterestGroup.
        /// </summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom)
            {
                Debug.LogWarning("RaiseEvent(" + eventCode + ") failed. Your event is not being sent! Check if your are in a Room.");
                return false;
            }
            RaiseEventOptions options = raiseEventOptions ?? new RaiseEventOptions();
            _conn.Send(new object[] { Msg.RaiseEvent, eventCode, eventContent, (byte)options.Receivers, options.TargetActors });
            return true;
        }

        public static void SendAllOutgoingCommands()
        {
            if (_conn != null)
                _conn.Flush(Connection.Now);
        }

        /// Creates the Resources prefab here with a new PhotonView id (actor * 1000 + n) and on
        /// every other client; the room caches it for those who join or rejoin later.
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!InRoom)
            {
                Debug.LogError("Failed to Instantiate prefab: " + prefabName + ". Client should be in a room. Current state: " + _state);
                return null;
            }
            // The data argument is neither sent nor stored, so neither this client nor the others
            // ever see it. PUN hands it to the PhotonView as InstantiationData.
            int viewId = NextViewId();
            GameObject go = Spawn(prefabName, position, rotation, viewId, _localPlayer.ActorNumber);
            if (go == null)
                return null;
            float[] q = { rotation.x, rotation.y, rotation.z, rotation.w };
            object[] transform = { position.x, position.y, position.z, q[0], q[1], q[2], q[3] };
            _conn.Send(new object[] { Msg.Instantiate, prefabName, transform, viewId, group });
            return go;
        }

        /// Destroys the networked objects that the actor created, here and on the other clients,
        /// and drops them from the room's cache.
        public static void DestroyPlayerObjects(int targetPlayerId)
        {
            if (!InRoom)
                return;
            DestroyLocalObjects(targetPlayerId);
            _conn.Send(new object[] { Msg.DestroyPlayerObjects, targetPlayerId });
        }

        public static void DestroyAll(bool localOnly = false)
        {
            if (!localOnly)
            {
                if (!InRoom || !IsMasterClient)
                {
                    Debug.LogError("Couldn't call DestroyAll() as only the master client is allowed to call this.");
                    return;
                }
                _conn.Send(new object[] { Msg.DestroyAll });
            }
            DestroyLocalObjects(0);
        }

        /// Loads the scene; the incoming messages wait until it has loaded. The master of a room
        /// with AutomaticallySyncScene also sets it as the room's scene.
        public static void LoadLevel(string levelName)
        {
            if (_autoSync && InRoom && IsMasterClient)
            {
                _room.scene = levelName;
                _conn.Send(new object[] { Msg.SetScene, levelName });
            }
            LoadLevelLocal(levelName);
        }

        // ---- internal: called by Player, Room, the handler and the connection ----

        internal static bool SendSetProperties(int actorNumber, Hashtable properties, Hashtable expected)
        {
            _conn.Send(new object[] { Msg.SetProps, actorNumber, properties, expected });
            return true;
        }

        internal static void SendRoomFlags(Hashtable flags)
        {
            _conn.Send(new object[] { Msg.SetRoomFlags, flags });
        }

        internal static void MergeProperties(Hashtable target, Hashtable changes)
        {
            foreach (var pair in changes)
            {
                if (pair.Value == null)
                    target.Remove(pair.Key);
                else
                    target[pair.Key] = pair.Value;
            }
        }

        internal static void SampleServerTime(double sentAt, double serverTime, double receivedAt)
        {
            double roundTrip = receivedAt - sentAt;
            lock (_timeLock)
            {
                if (roundTrip <= _bestRoundTrip)
                {
                    _bestRoundTrip = roundTrip;
                    _timeOffset = serverTime + roundTrip / 2 - receivedAt;
                }
            }
        }

        /// Once a frame: sends what is due, dispatches what arrived, and notices a timeout.
        internal static void Service()
        {
            if (_nextFrame.Count > 0)
            {
                Action[] actions = _nextFrame.ToArray();
                _nextFrame.Clear();
                foreach (Action action in actions)
                    action();
            }
            Connection conn = _conn;
            if (conn == null)
                return;
            double now = Connection.Now;
            conn.Flush(now);
            Connection.Incoming item;
            while (!_queuePaused && conn == _conn && conn.TryDequeue(now, out item))
            {
                if (item.Cause != null)
                {
                    LinkLost((DisconnectCause)Enum.Parse(typeof(DisconnectCause), item.Cause));
                    return;
                }
                Handle(item.Message);
            }
            if (conn == _conn && _state != ClientState.Disconnected && conn.Silence > DisconnectTimeoutSeconds)
                LinkLost(DisconnectCause.ClientTimeout);
        }

        internal static void CloseOnQuit()
        {
            CloseConnection();
            _state = ClientState.Disconnected;
            _room = null;
        }

        // ---- private ----

        static void StartConnection()
        {
            EnsureHandler();
            AppSettings app = PhotonServerSettings.AppSettings;
            string host = string.IsNullOrEmpty(app.Server) ? "127.0.0.1" : app.Server;
            string userId = AuthValues != null && !string.IsNullOrEmpty(AuthValues.UserId) ? AuthValues.UserId : null;
            lock (_timeLock)
                _bestRoundTrip = double.MaxValue;
            _conn = new Connection(_client, host, ResolvePort(app.Port),
                new object[] { Msg.Hello, app.AppIdRealtime, GameVersion, userId });
            _state = ClientState.Connecting;
            _conn.Start();
        }

        static int ResolvePort(int configured)
        {
            int port;
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == PortArgument && int.TryParse(args[i + 1], out port) && port > 0)
                    return port;
            }
            if (int.TryParse(Environment.GetEnvironmentVariable(PortVariable), out port) && port > 0)
                return port;
            return configured;
        }

        static void EnsureHandler()
        {
            if (!_sceneHooked)
            {
                _sceneHooked = true;
                SceneManager.sceneLoaded += (scene, mode) => _queuePaused = false;
            }
            if (_handler != null)
                return;
            var go = new GameObject("PhotonMono");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _handler = go.AddComponent<PhotonHandler>();
        }

        static void CloseConnection()
        {
            if (_conn != null)
            {
                _conn.Close();
                _conn = null;
            }
        }

        static void LinkLost(DisconnectCause cause)
        {
            CloseConnection();
            _state = ClientState.Disconnected;
            _room = null;
            _localPlayer.ActorNumber = -1;
            _rejoinOnWelcome = false;
            _joinFromReconnect = false;
            Dispatch<MonoBehaviourPunCallbacks>(t => t.OnDisconnected(cause));
        }

        static bool CanMatchmake(string operation)
        {
            if (_state == ClientState.ConnectedToMaster && _conn != null)
                return true;
            Debug.LogWarning(operation + " failed. Client is not connected to the master server and ready. State: " + _state);
            return false;
        }

        static void SendJoin(byte mode, string roomName, RoomOptions options, Hashtable filter, int expectedMaxPlayers)
        {
            Hashtable encoded = null;
            if (options != null)
            {
                encoded = new Hashtable
                {
                    ["MaxPlayers"] = options.MaxPlayers,
                    ["IsOpen"] = options.IsOpen,
                    ["IsVisible"] = options.IsVisible,
                    ["PlayerTtl"] = options.PlayerTtl,
                    ["EmptyRoomTtl"] = options.EmptyRoomTtl,
                    ["PublishUserId"] = options.PublishUserId,
                    ["Props"] = options.CustomRoomProperties ?? new Hashtable(),
                    ["LobbyProps"] = options.CustomRoomPropertiesForLobby ?? new string[0],
                };
            }
            _conn.Send(new object[] { Msg.Join, mode, roomName, encoded, filter, expectedMaxPlayers, _localPlayer.CustomProperties });
            _state = ClientState.Joining;
        }

        static void Handle(object[] m)
        {
            switch ((byte)m[0])
            {
                case Msg.Welcome:
                    OnWelcome((string)m[1]);
                    break;
                case Msg.Joined:
                    OnJoined(m);
                    break;
                case Msg.JoinFailed:
                    OnJoinFailed((byte)m[1], (short)m[2], (string)m[3]);
                    break;
                case Msg.Left:
                    OnLeft();
                    break;
                case Msg.Kicked:
                    LinkLost((DisconnectCause)Enum.Parse(typeof(DisconnectCause), (string)m[1]));
                    break;
                case Msg.OpFailed:
                    Debug.LogWarning("[Photon] " + m[1]);
                    break;
                default:
                    if (_room != null)
                        HandleInRoom(m);
                    break;
            }
        }

        static void HandleInRoom(object[] m)
        {
            Photon.Realtime.Player player;
            switch ((byte)m[0])
            {
                case Msg.ActorJoined:
                {
                    var info = (object[])m[1];
                    int actorNumber = (int)info[0];
                    if (!_room.Players.TryGetValue(actorNumber, out player))
                    {
                        player = new Photon.Realtime.Player(actorNumber, (string)info[1]) { room = _room };
                        _room.Players[actorNumber] = player;
                    }
                    player.IsInactive = false;
                    player.CustomProperties = (Hashtable)info[3];
                    Dispatch<MonoBehaviourPunCallbacks>(t => t.OnPlayerEnteredRoom(player));
                    break;
                }
                case Msg.ActorLeft:
                {
                    int actorNumber = (int)m[1];
                    int newMaster = (int)m[3];
                    if (!_room.Players.TryGetValue(actorNumber, out player))
                        break;
                    if ((bool)m[2])
                    {
                        player.IsInactive = true;
                    }
                    else
                    {
                        _room.Players.Remove(actorNumber);
                        DestroyLocalObjects(actorNumber);
                    }
                    if (newMaster != 0)
                    {
                        _room.masterClientId = newMaster;
                        Photon.Realtime.Player master = MasterClient;
                        Dispatch<MonoBehaviourPunCallbacks>(t => t.OnMasterClientSwitched(master));
                    }
                    Dispatch<MonoBehaviourPunCallbacks>(t => t.OnPlayerLeftRoom(player));
                    break;
                }
                case Msg.MasterSwitched:
                {
                    _room.masterClientId = (int)m[1];
                    Photon.Realtime.Player master = MasterClient;
                    Dispatch<MonoBehaviourPunCallbacks>(t => t.OnMasterClientSwitched(master));
                    break;
                }
                case Msg.Props:
                {
                    int actorNumber = (int)m[1];
                    var changed = (Hashtable)m[2];
                    if (actorNumber == 0)
                    {
                        MergeProperties(_room.customProperties, changed);
                        Dispatch<MonoBehaviourPunCallbacks>(t => t.OnRoomPropertiesUpdate(changed));
                    }
                    else if (_room.Players.TryGetValue(actorNumber, out player))
                    {
                        MergeProperties(player.CustomProperties, changed);
                        Dispatch<MonoBehaviourPunCallbacks>(t => t.OnPlayerPropertiesUpdate(player, changed));
                    }
                    break;
                }
                case Msg.RoomFlags:
                    ApplyRoomState(_room, (Hashtable)m[1]);
                    break;
                case Msg.Event:
                {
                    var photonEvent = new EventData { Code = (byte)m[1], CustomData = m[2], Sender = (int)m[3] };
                    Dispatch<IOnEventCallback>(t => t.OnEvent(photonEvent));
                    break;
                }
                case Msg.Instantiated:
                {
                    int creator = (int)m[1];
                    int viewId = (int)m[4];
                    if (creator == _localPlayer.ActorNumber)
                        _lastViewSubId = Math.Max(_lastViewSubId, viewId % 1000);
                    PhotonView existing;
                    if (_views.TryGetValue(viewId, out existing) && existing != null)
                        break;
                    var t = (object[])m[3];
                    Spawn((string)m[2], new Vector3((float)t[0], (float)t[1], (float)t[2]),
                        new Quaternion((float)t[3], (float)t[4], (float)t[5], (float)t[6]), viewId, creator);
                    break;
                }
                case Msg.PlayerObjectsDestroyed:
                    DestroyLocalObjects((int)m[1]);
                    break;
                case Msg.AllDestroyed:
                    DestroyLocalObjects(0);
                    break;
                case Msg.Scene:
                    _room.scene = (string)m[1];
                    LoadLevelIfSynced();
                    break;
            }
        }

        static void OnWelcome(string userId)
        {
            _localPlayer.UserId = userId;
            if (AuthValues == null)
                AuthValues = new AuthenticationValues(userId);
            if (_rejoinOnWelcome)
            {
                _rejoinOnWelcome = false;
                _joinFromReconnect = true;
                SendJoin(JoinMode.Rejoin, _lastRoomName, null, null, 0);
                return;
            }
            _state = ClientState.ConnectedToMaster;
            Dispatch<MonoBehaviourPunCallbacks>(t => t.OnConnectedToMaster());
        }

        static void OnJoined(object[] m)
        {
            var room = new Room { name = (string)m[1] };
            ApplyRoomState(room, (Hashtable)m[2]);
            int localActor = (int)m[4];
            room.masterClientId = (int)m[5];
            _lastViewSubId = (int)m[6];
            foreach (object o in (object[])m[3])
            {
                var info = (object[])o;
                int actorNumber = (int)info[0];
                Photon.Realtime.Player player;
                if (actorNumber == localActor)
                {
                    player = _localPlayer;
                    player.ActorNumber = actorNumber;
                    player.CustomProperties.Clear();
                    MergeProperties(player.CustomProperties, (Hashtable)info[3]);
                }
                else
                {
                    player = new Photon.Realtime.Player(actorNumber, (string)info[1]) { CustomProperties = (Hashtable)info[3] };
                }
                player.IsInactive = (bool)info[2];
                player.room = room;
                room.Players[actorNumber] = player;
            }
            _room = room;
            _state = ClientState.Joined;
            _lastRoomName = room.name;
            _joinFromReconnect = false;
            LoadLevelIfSynced();
            Dispatch<MonoBehaviourPunCallbacks>(t => t.OnJoinedRoom());
        }

        static void OnJoinFailed(byte kind, short code, string message)
        {
            bool fromReconnect = _joinFromReconnect;
            _joinFromReconnect = false;
            _state = fromReconnect ? ClientState.ReturningToMaster : ClientState.ConnectedToMaster;
            if (kind == FailKind.Create)
                Dispatch<MonoBehaviourPunCallbacks>(t => t.OnCreateRoomFailed(code, message));
            else if (kind == FailKind.JoinRandom)
                Dispatch<MonoBehaviourPunCallbacks>(t => t.OnJoinRandomFailed(code, message));
            else
                Dispatch<MonoBehaviourPunCallbacks>(t => t.OnJoinRoomFailed(code, message));
            if (fromReconnect)
                _nextFrame.Add(ArriveAtMaster);
        }

        static void OnLeft()
        {
            DestroyLocalObjects(0);
            _room = null;
            _lastRoomName = null;
            _localPlayer.ActorNumber = -1;
            _state = ClientState.ReturningToMaster;
            Dispatch<MonoBehaviourPunCallbacks>(t => t.OnLeftRoom());
            _nextFrame.Add(ArriveAtMaster);
        }

        static void ArriveAtMaster()
        {
            if (_state != ClientState.ReturningToMaster)
                return;
            _state = ClientState.ConnectedToMaster;
            Dispatch<MonoBehaviourPunCallbacks>(t => t.OnConnectedToMaster());
        }

        static void ApplyRoomState(Room room, Hashtable state)
        {
            if (state["MaxPlayers"] is int maxPlayers) room.maxPlayers = maxPlayers;
            if (state["IsOpen"] is bool isOpen) room.isOpen = isOpen;
            if (state["IsVisible"] is bool isVisible) room.isVisible = isVisible;
            if (state["PlayerTtl"] is int playerTtl) room.playerTtl = playerTtl;
            if (state["EmptyRoomTtl"] is int emptyRoomTtl) room.emptyRoomTtl = emptyRoomTtl;
            if (state["PublishUserId"] is bool publishUserId) room.publishUserId = publishUserId;
            if (state["Props"] is Hashtable props) MergeProperties(room.customProperties, props);
            if (state["LobbyProps"] is string[] lobby) room.lobbyProperties = lobby;
            if (state.ContainsKey("Scene")) room.scene = (string)state["Scene"];
        }

        static void LoadLevelIfSynced()
        {
            if (!_autoSync || _room == null || string.IsNullOrEmpty(_room.scene))
                return;
            if (_room.scene != SceneManager.GetActiveScene().name)
                LoadLevelLocal(_room.scene);
        }

        static void LoadLevelLocal(string levelName)
        {
            EnsureHandler();
            _queuePaused = true;
            // SceneManager.LoadScene switches scenes by the next frame. PUN's LoadLevel instead
            // starts an asynchronous load that runs over several frames.
            SceneManager.LoadScene(levelName);
        }

        static int NextViewId()
        {
            while (true)
            {
                _lastViewSubId = _lastViewSubId % 999 + 1;
                int viewId = _localPlayer.ActorNumber * 1000 + _lastViewSubId;
                PhotonView existing;
                if (!_views.TryGetValue(viewId, out existing) || existing == null)
                    return viewId;
            }
        }

        static GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation, int viewId, int creator)
        {
            // The prefab is loaded from Resources directly, and OnPhotonInstantiate is never
            // called on the copy. PUN goes through PhotonNetwork.PrefabPool and calls that
            // callback on IPunInstantiateMagicCallback components.
            GameObject prefab = Resources.Load<GameObject>(prefabName);
            if (prefab == null || prefab.GetComponent<PhotonView>() == null)
            {
                Debug.LogError("PhotonNetwork.Instantiate: no prefab with a PhotonView at Resources/" + prefabName + ".");
                return null;
            }
            // The copy wakes only once its view id is set, so Awake already sees it.
            bool wasActive = prefab.activeSelf;
            if (wasActive)
                prefab.SetActive(false);
            GameObject go = UnityEngine.Object.Instantiate(prefab);
            if (wasActive)
                prefab.SetActive(true);
            go.transform.position = position;
            go.transform.rotation = rotation;
            PhotonView view = go.GetComponent<PhotonView>();
            view.ViewID = viewId;
            view.CreatorActorNr = creator;
            _views[viewId] = view;
            if (wasActive)
                go.SetActive(true);
            return go;
        }

        /// Destroys the networked objects of one creator, or all (0), on this client only.
        static void DestroyLocalObjects(int creator)
        {
            foreach (KeyValuePair<int, PhotonView> pair in _views.ToArray())
            {
                PhotonView view = pair.Value;
                if (view == null)
                {
                    _views.Remove(pair.Key);
                }
                else if (creator == 0 || view.CreatorActorNr == creator)
                {
                    _views.Remove(pair.Key);
                    UnityEngine.Object.Destroy(view.gameObject);
                }
            }
        }

        static bool IsRegistered(object target)
        {
            foreach (object t in _targets)
            {
                if (ReferenceEquals(t, target))
                    return true;
            }
            return false;
        }

        /// Calls every registered target of type T in registration order; one that was removed
        /// meanwhile is skipped.
        static void Dispatch<T>(Action<T> call) where T : class
        {
            foreach (object target in _targets.ToArray())
            {
                T typed = target as T;
                if (typed == null || !IsRegistered(target))
                    continue;
                if (target is UnityEngine.Object unityObject && unityObject == null)
                    continue;
                try
                {
                    call(typed);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
