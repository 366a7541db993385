// Stand-in for the Photon cloud (name, master and game servers in one): a relay on 127.0.0.1
// that keeps rooms and their actors, room and actor properties (with expected-value
// compare-and-set), matchmaking, the master client, the instantiate cache, the synced scene and
// the server clock, and passes events between the clients of a room in order.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Wire;

namespace PhotonServer
{
    internal sealed class Relay
    {
        const int ServerTimeoutMs = 15000;

        readonly object _gate = new object();
        readonly Stopwatch _clock = Stopwatch.StartNew();
        readonly Dictionary<string, Room> _rooms = new Dictionary<string, Room>();
        readonly List<Conn> _conns = new List<Conn>();
        long _roomSequence;

        sealed class Conn
        {
            public TcpClient Client;
            public NetworkStream Stream;
            public readonly BlockingCollection<byte[]> Outbox = new BlockingCollection<byte[]>();
            public string AppId = string.Empty;
            public string Version = string.Empty;
            public string UserId;
            public Room Room;
            public Actor Actor;
            public long LastReceiveMs;
            public bool Closed;
        }

        sealed class Actor
        {
            public int Number;
            public string UserId;
            public Hashtable Props = new Hashtable();
            public bool Inactive;
            public long InactiveSinceMs;
            public Conn Conn;
        }

        sealed class Cached
        {
            public int Creator;
            public int ViewId;
            public byte[] Frame;
        }

        sealed class Room
        {
            public string Key;
            public string Name;
            public long Sequence;
            public int MaxPlayers;
            public bool IsOpen = true;
            public bool IsVisible = true;
            public int PlayerTtl;
            public int EmptyRoomTtl;
            public bool PublishUserId;
            public Hashtable Props = new Hashtable();
            public string[] LobbyProps = new string[0];
            public string Scene;
            public int NextActor;
            public int Master;
            public long EmptySinceMs = -1;
            public readonly SortedDictionary<int, Actor> Actors = new SortedDictionary<int, Actor>();
            public readonly List<Cached> Cache = new List<Cached>();

            public IEnumerable<Actor> Active
            {
                get { return Actors.Values.Where(a => !a.Inactive && a.Conn != null); }
            }
        }

        long NowMs
        {
            get { return _clock.ElapsedMilliseconds; }
        }

        double NowSeconds
        {
            get { return _clock.Elapsed.TotalSeconds; }
        }

        public void Accept(TcpClient client)
        {
            client.NoDelay = true;
            var conn = new Conn { Client = client, Stream = client.GetStream() };
            lock (_gate)
            {
                conn.LastReceiveMs = NowMs;
                _conns.Add(conn);
            }
            new Thread(() => WriteLoop(conn)) { IsBackground = true, Name = "relay-write" }.Start();
            new Thread(() => ReadLoop(conn)) { IsBackground = true, Name = "relay-read" }.Start();
        }

        void WriteLoop(Conn conn)
        {
            try
            {
                foreach (byte[] frame in conn.Outbox.GetConsumingEnumerable())
                    conn.Stream.Write(frame, 0, frame.Length);
            }
            catch (Exception)
            {
            }
            try { conn.Client.Close(); } catch (Exception) { }
        }

        void ReadLoop(Conn conn)
        {
            try
            {
                while (true)
                {
                    object[] message = Frames.Read(conn.Stream);
                    if (message == null)
                        break;
                    lock (_gate)
                    {
                        if (conn.Closed)
                            break;
                        conn.LastReceiveMs = NowMs;
                        Handle(conn, message);
                    }
                }
            }
            catch (Exception e)
            {
                if (!(e is IOException) && !(e is ObjectDisposedException) && !(e is SocketException))
                    Console.Error.WriteLine("relay: " + e);
            }
            lock (_gate)
                Drop(conn);
        }

        /// Runs the timers: silent connections, inactive actors past PlayerTtl, empty rooms past
        /// EmptyRoomTtl.
        public void TickLoop()
        {
            while (true)
            {
                Thread.Sleep(100);
                lock (_gate)
                {
                    long now = NowMs;
                    foreach (Conn conn in _conns.ToArray())
                    {
                        if (now - conn.LastReceiveMs > ServerTimeoutMs)
                        {
                            Send(conn, Msg.Kicked, "ServerTimeout");
                            Drop(conn);
                        }
                    }
                    foreach (Room room in _rooms.Values.ToArray())
                    {
                        foreach (Actor actor in room.Actors.Values.ToArray())
                        {
                            if (actor.Inactive && room.PlayerTtl >= 0 && now - actor.InactiveSinceMs >= room.PlayerTtl)
                                RemoveActor(room, actor, false);
                        }
                        if (!room.Active.Any() && room.EmptySinceMs >= 0 && now - room.EmptySinceMs >= room.EmptyRoomTtl)
                        {
                            _rooms.Remove(room.Key);
                        }
                    }
                }
            }
        }

        void Handle(Conn conn, object[] m)
        {
            switch ((byte)m[0])
            {
                case Msg.Hello:
                    // Any AppId and version is accepted here, even empty ones, and they only serve
                    // to keep rooms apart in RoomKey. Photon's cloud rejects an AppId it does not
                    // know with an authentication error.
                    conn.AppId = (string)m[1] ?? string.Empty;
                    conn.Version = (string)m[2] ?? string.Empty;
                    conn.UserId = string.IsNullOrEmpty((string)m[3]) ? Guid.NewGuid().ToString() : (string)m[3];
                    Send(conn, Msg.Welcome, conn.UserId, NowSeconds);
                    break;
                case Msg.Ping:
                    Send(conn, Msg.Pong, m[1], NowSeconds);
                    break;
                case Msg.Join:
                    HandleJoin(conn, (byte)m[1], (string)m[2], (Hashtable)m[3], (Hashtable)m[4], (int)m[5], (Hashtable)m[6]);
                    break;
                case Msg.Leave:
                    if (conn.Room != null)
                    {
                        Room room = conn.Room;
                        Actor actor = conn.Actor;
                        conn.Room = null;
                        conn.Actor = null;
                        RemoveActor(room, actor, (bool)m[1] && room.PlayerTtl != 0);
                    }
                    Send(conn, Msg.Left);
                    break;
                case Msg.SetProps:
                    HandleSetProps(conn, (int)m[1], (Hashtable)m[2], (Hashtable)m[3]);
                    break;
                case Msg.SetRoomFlags:
                    if (conn.Room != null)
                    {
                        ApplyFlags(conn.Room, (Hashtable)m[1]);
                        Broadcast(conn.Room, conn.Actor, Msg.RoomFlags, m[1]);
                    }
                    break;
                case Msg.RaiseEvent:
                    HandleRaiseEvent(conn, (byte)m[1], m[2], (byte)m[3], (int[])m[4]);
                    break;
                case Msg.Instantiate:
                    if (conn.Room != null)
                    {
                        byte[] frame = Frames.Encode(new object[] { Msg.Instantiated, conn.Actor.Number, m[1], m[2], m[3], m[4] });
                        conn.Room.Cache.Add(new Cached { Creator = conn.Actor.Number, ViewId = (int)m[3], Frame = frame });
                        BroadcastFrame(conn.Room, conn.Actor, frame);
                    }
                    break;
                case Msg.DestroyPlayerObjects:
                    if (conn.Room != null)
                    {
                        int actorNr = (int)m[1];
                        conn.Room.Cache.RemoveAll(c => c.Creator == actorNr);
                        Broadcast(conn.Room, conn.Actor, Msg.PlayerObjectsDestroyed, actorNr);
                    }
                    break;
                case Msg.DestroyAll:
                    if (conn.Room != null)
                    {
                        conn.Room.Cache.Clear();
                        Broadcast(conn.Room, conn.Actor, Msg.AllDestroyed);
                    }
                    break;
                case Msg.SetScene:
                    if (conn.Room != null)
                    {
                        conn.Room.Scene = (string)m[1];
                        Broadcast(conn.Room, conn.Actor, Msg.Scene, m[1]);
                    }
                    break;
            }
        }

        void HandleJoin(Conn conn, byte mode, string name, Hashtable options, Hashtable filter, int expectedMaxPlayers, Hashtable actorProps)
        {
            byte kind = mode == JoinMode.JoinRandomOrCreate ? FailKind.JoinRandom : FailKind.Join;
            if (conn.Room != null)
            {
                Send(conn, Msg.JoinFailed, kind, (short)32750, "Join failed: this client is already joined to a room.");
                return;
            }

            Room room;
            _rooms.TryGetValue(RoomKey(conn, name), out room);
            switch (mode)
            {
                case JoinMode.JoinOrCreate:
                    if (room != null)
                        TryJoin(conn, room, actorProps, kind);
                    else
                        CreateAndJoin(conn, name, options, actorProps);
                    return;
                case JoinMode.Rejoin:
                    TryRejoin(conn, room, kind);
                    return;
                default:
                    Room match = FindRandom(conn, filter, expectedMaxPlayers);
                    if (match != null)
                    {
                        TryJoin(conn, match, actorProps, kind);
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(name))
                            name = Guid.NewGuid().ToString();
                        if (_rooms.ContainsKey(RoomKey(conn, name)))
                            Send(conn, Msg.JoinFailed, FailKind.Create, (short)32766, "A game with the specified id already exist.");
                        else
                            CreateAndJoin(conn, name, options, actorProps);
                    }
                    return;
            }
        }

        /// <summary>
        /// This relay only matches rooms on a join request and never sends lobby room lists.
        /// Photon's master server sends those lists to clients that are in a lobby.
        /// </summary>
        Room FindRandom(Conn conn, Hashtable filter, int expectedMaxPlayers)
        {
            string prefix = RoomKey(conn, string.Empty);
            return _rooms.Values
                .Where(r => r.Key.StartsWith(prefix, StringComparison.Ordinal) &&
                            r.IsOpen && r.IsVisible &&
                            (r.MaxPlayers <= 0 || r.Actors.Count < r.MaxPlayers) &&
                            (expectedMaxPlayers <= 0 || r.MaxPlayers == expectedMaxPlayers) &&
                            r.Actors.Values.All(a => a.UserId != conn.UserId) &&
                            MatchesFilter(r, filter))
                .OrderBy(r => r.Sequence)
                .FirstOrDefault();
        }

        static bool MatchesFilter(Room room, Hashtable filter)
        {
            if (filter == null)
                return true;
            foreach (var pair in filter)
            {
                // Only properties listed for the lobby take part in matchmaking.
                object value;
                if (!(pair.Key is string key) || Array.IndexOf(room.LobbyProps, key) < 0 ||
                    !room.Props.TryGetValue(key, out value) || !Frames.ValueEquals(value, pair.Value))
                    return false;
            }
            return true;
        }

        void CreateAndJoin(Conn conn, string name, Hashtable options, Hashtable actorProps)
        {
            var room = new Room
            {
                Key = RoomKey(conn, name),
                Name = name,
                Sequence = ++_roomSequence,
            };
            if (options != null)
            {
                ApplyFlags(room, options);
                if (options["PublishUserId"] is bool publish)
                    room.PublishUserId = publish;
                if (options["Props"] is Hashtable props)
                    room.Props = props;
                if (options["LobbyProps"] is string[] lobby)
                    room.LobbyProps = lobby;
            }
            _rooms[room.Key] = room;
            var actor = new Actor { Number = ++room.NextActor, UserId = conn.UserId, Props = actorProps ?? new Hashtable() };
            room.Actors[actor.Number] = actor;
            Enter(conn, room, actor);
        }

        void TryJoin(Conn conn, Room room, Hashtable actorProps, byte kind)
        {
            Actor same = room.Actors.Values.FirstOrDefault(a => a.UserId == conn.UserId);
            if (same != null && same.Inactive)
            {
                Send(conn, Msg.JoinFailed, kind, (short)32749, "Found inactive UserId in the room; use RejoinRoom.");
                return;
            }
            if (same != null)
            {
                Send(conn, Msg.JoinFailed, kind, (short)32746, "UserId is already active in the room.");
                return;
            }
            if (!room.IsOpen)
            {
                Send(conn, Msg.JoinFailed, kind, (short)32764, "Game closed");
                return;
            }
            if (room.MaxPlayers > 0 && room.Actors.Count >= room.MaxPlayers)
            {
                Send(conn, Msg.JoinFailed, kind, (short)32765, "Game full");
                return;
            }
            var actor = new Actor { Number = ++room.NextActor, UserId = conn.UserId, Props = actorProps ?? new Hashtable() };
            room.Actors[actor.Number] = actor;
            Enter(conn, room, actor);
        }

        void TryRejoin(Conn conn, Room room, byte kind)
        {
            if (room == null)
            {
                Send(conn, Msg.JoinFailed, kind, (short)32758, "Game does not exist");
                return;
            }
            Actor actor = room.Actors.Values.FirstOrDefault(a => a.UserId == conn.UserId);
            if (actor == null)
            {
                Send(conn, Msg.JoinFailed, kind, (short)32748, "No inactive actor of this UserId in the room.");
                return;
            }
            if (!actor.Inactive && actor.Conn != null)
            {
                // The user's old connection has not been seen closing yet: the rejoin replaces it.
                Send(actor.Conn, Msg.Kicked, "DisconnectByServerLogic");
                Drop(actor.Conn);
                if (!room.Actors.ContainsKey(actor.Number))
                {
                    Send(conn, Msg.JoinFailed, kind, (short)32748, "No inactive actor of this UserId in the room.");
                    return;
                }
            }
            Enter(conn, room, actor);
        }

        void Enter(Conn conn, Room room, Actor actor)
        {
            conn.Room = room;
            conn.Actor = actor;
            actor.Conn = conn;
            actor.Inactive = false;
            room.EmptySinceMs = -1;
            bool masterSwitched = false;
            Actor master;
            if (!room.Actors.TryGetValue(room.Master, out master) || master.Inactive || master.Conn == null)
            {
                masterSwitched = room.Master != 0 && room.Master != actor.Number;
                room.Master = actor.Number;
            }

            int lastViewSubId = room.Cache.Where(c => c.Creator == actor.Number).Select(c => c.ViewId % 1000).DefaultIfEmpty(0).Max();
            object[] actors = room.Actors.Values.Select(a => (object)ActorInfo(room, a, actor.Number)).ToArray();
            Send(conn, Msg.Joined, room.Name, RoomState(room), actors, actor.Number, room.Master, lastViewSubId);
            foreach (Actor other in room.Active)
            {
                if (other != actor)
                    Send(other.Conn, Msg.ActorJoined, ActorInfo(room, actor, other.Number));
            }
            foreach (Cached cached in room.Cache)
                conn.Outbox.Add(cached.Frame);
            if (masterSwitched)
                Broadcast(room, actor, Msg.MasterSwitched, room.Master);
        }

        void RemoveActor(Room room, Actor actor, bool becomeInactive)
        {
            actor.Conn = null;
            if (becomeInactive)
            {
                actor.Inactive = true;
                actor.InactiveSinceMs = NowMs;
            }
            else
            {
                room.Actors.Remove(actor.Number);
                room.Cache.RemoveAll(c => c.Creator == actor.Number);
            }

            int newMaster = 0;
            if (room.Master == actor.Number)
            {
                Actor next = room.Active.FirstOrDefault();
                if (next != null)
                {
                    room.Master = next.Number;
                    newMaster = next.Number;
                }
            }
            Broadcast(room, null, Msg.ActorLeft, actor.Number, becomeInactive, newMaster);
            if (!room.Active.Any() && room.EmptySinceMs < 0)
                room.EmptySinceMs = NowMs;
        }

        void HandleSetProps(Conn conn, int actorNr, Hashtable props, Hashtable expected)
        {
            Room room = conn.Room;
            if (room == null || props == null)
                return;
            Hashtable target;
            if (actorNr == 0)
            {
                target = room.Props;
            }
            else
            {
                Actor actor;
                if (!room.Actors.TryGetValue(actorNr, out actor))
                {
                    Send(conn, Msg.OpFailed, "SetProperties failed: actor " + actorNr + " is not in the room.");
                    return;
                }
                target = actor.Props;
            }
            if (expected != null)
            {
                foreach (var pair in expected)
                {
                    if (!Frames.ValueEquals(target[pair.Key], pair.Value))
                    {
                        Send(conn, Msg.OpFailed, "SetProperties failed: the expected value of " + pair.Key + " did not match (CAS).");
                        return;
                    }
                }
            }
            foreach (var pair in props)
            {
                if (pair.Value == null)
                    target.Remove(pair.Key);
                else
                    target[pair.Key] = pair.Value;
            }
            Broadcast(room, null, Msg.Props, actorNr, props);
        }

        /// <summary>
        /// Raised events are never cached here, so only Instantiate frames reach clients that join
        /// later. Photon's server can also keep raised events in the room cache for later joiners.
        /// </summary>
        void HandleRaiseEvent(Conn conn, byte code, object content, byte receivers, int[] targets)
        {
            Room room = conn.Room;
            if (room == null)
                return;
            byte[] frame = Frames.Encode(new object[] { Msg.Event, code, content, conn.Actor.Number });
            foreach (Actor actor in room.Active.ToArray())
            {
                bool deliver = targets != null
                    ? Array.IndexOf(targets, actor.Number) >= 0
                    : receivers == 1 || (receivers == 0 && actor != conn.Actor) || (receivers == 2 && actor.Number == room.Master);
                if (deliver)
                    actor.Conn.Outbox.Add(frame);
            }
        }

        static void ApplyFlags(Room room, Hashtable flags)
        {
            if (flags["MaxPlayers"] is int max) room.MaxPlayers = max;
            if (flags["IsOpen"] is bool open) room.IsOpen = open;
            if (flags["IsVisible"] is bool visible) room.IsVisible = visible;
            if (flags["PlayerTtl"] is int playerTtl) room.PlayerTtl = playerTtl;
            // Any EmptyRoomTtl is taken as sent, whereas Photon's cloud caps it at 300000 ms.
            if (flags["EmptyRoomTtl"] is int emptyTtl) room.EmptyRoomTtl = emptyTtl;
        }

        static Hashtable RoomState(Room room)
        {
            return new Hashtable
            {
                ["MaxPlayers"] = room.MaxPlayers,
                ["IsOpen"] = room.IsOpen,
                ["IsVisible"] = room.IsVisible,
                ["PlayerTtl"] = room.PlayerTtl,
                ["EmptyRoomTtl"] = room.EmptyRoomTtl,
                ["PublishUserId"] = room.PublishUserId,
                ["Props"] = room.Props,
                ["LobbyProps"] = room.LobbyProps,
                ["Scene"] = room.Scene,
            };
        }

        static object[] ActorInfo(Room room, Actor actor, int viewer)
        {
            string userId = room.PublishUserId || viewer == actor.Number ? actor.UserId : null;
            return new object[] { actor.Number, userId, actor.Inactive, actor.Props };
        }

        static string RoomKey(Conn conn, string name)
        {
            // Rooms are kept apart by AppId and version only. On Photon's cloud they are also kept
            // apart per region, and this relay has no regions.
            return conn.AppId + "\n" + conn.Version + "\n" + (name ?? string.Empty);
        }

        void Drop(Conn conn)
        {
            if (conn.Closed)
                return;
            conn.Closed = true;
            _conns.Remove(conn);
            conn.Outbox.CompleteAdding();
            if (conn.Room != null)
            {
                Room room = conn.Room;
                conn.Room = null;
                RemoveActor(room, conn.Actor, room.PlayerTtl != 0);
                conn.Actor = null;
            }
        }

        static void Send(Conn conn, params object[] message)
        {
            if (!conn.Outbox.IsAddingCompleted)
                conn.Outbox.Add(Frames.Encode(message));
        }

        static void Broadcast(Room room, Actor except, params object[] message)
        {
            BroadcastFrame(room, except, Frames.Encode(message));
        }

        static void BroadcastFrame(Room room, Actor except, byte[] frame)
        {
            foreach (Actor actor in room.Active)
            {
                if (actor != except && !actor.Conn.Outbox.IsAddingCompleted)
                    actor.Conn.Outbox.Add(frame);
            }
        }
    }
}
