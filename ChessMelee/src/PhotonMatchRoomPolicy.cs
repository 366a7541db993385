using System;
using ChessMelee.Core;
using Photon.Pun;
using Photon.Realtime;
using Hashtable = ExitGames.Client.Photon.Hashtable;

/// <summary>
/// Room lifecycle kept in room properties: waiting -> playing -> finished -> loading (rematch)
/// -> playing. Seats are frozen once, when the master first marks the room playing.
/// </summary>
public static class PhotonMatchRoomPolicy
{
    public const int ProtocolVersion = 6;

    public const string StateKey = "match_state";
    public const string PoolKey = "match_pool";
    public const string ProtocolKey = "protocol";
    public const string MatchIdKey = "core_match_id";
    public const string RematchEpochKey = "rematch_epoch";
    public const string SeatVersionKey = "seat_version";
    public const string SeatBlackActorKey = "seat_black_actor";
    public const string SeatWhiteActorKey = "seat_white_actor";
    public const string SeatBlackUserKey = "seat_black_user";
    public const string SeatWhiteUserKey = "seat_white_user";

    public const string WaitingState = "waiting";
    public const string LoadingState = "loading";
    public const string PlayingState = "playing";
    public const string FinishedState = "finished";

    private const int FrozenSeatVersion = 1;

    public static RoomOptions BuildWaitingRoomOptions(string pool, int maxPlayers)
    {
        // Waiting seats are not kept: a player who drops before the match starts is gone at once.
        return new RoomOptions
        {
            MaxPlayers = maxPlayers,
            IsOpen = true,
            IsVisible = true,
            PlayerTtl = 0,
            EmptyRoomTtl = 0,
            PublishUserId = true,
            CustomRoomProperties = new Hashtable
            {
                [StateKey] = WaitingState,
                [PoolKey] = pool ?? string.Empty,
                [ProtocolKey] = ProtocolVersion,
                [RematchEpochKey] = 0
            },
            CustomRoomPropertiesForLobby = new[] { StateKey, PoolKey, ProtocolKey }
        };
    }

    public static Hashtable BuildWaitingFilter(string pool)
    {
        return new Hashtable
        {
            [StateKey] = WaitingState,
            [PoolKey] = pool ?? string.Empty,
            [ProtocolKey] = ProtocolVersion
        };
    }

    public static string CreateUniqueRoomName(string pool)
    {
        return (pool ?? string.Empty) + "-" + Guid.NewGuid().ToString("N");
    }

    public static bool IsWaitingRoomForPool(Room room, string pool)
    {
        return string.Equals(GetState(room), WaitingState, StringComparison.Ordinal) &&
               ReadProperty(room, PoolKey) is string roomPool &&
               string.Equals(roomPool, pool, StringComparison.Ordinal);
    }

    public static bool IsPlayingRoom(Room room)
    {
        return string.Equals(GetState(room), PlayingState, StringComparison.Ordinal);
    }

    public static bool IsLoadingRematch(Room room)
    {
        return string.Equals(GetState(room), LoadingState, StringComparison.Ordinal);
    }

    /// <summary>A missing state reads as empty, which is none of the four lifecycle states.</summary>
    public static string GetState(Room room)
    {
        return ReadProperty(room, StateKey) as string ?? string.Empty;
    }

    public static string GetMatchId(Room room)
    {
        return ReadProperty(room, MatchIdKey) as string ?? string.Empty;
    }

    /// <summary>Zero when the room carries no protocol, so such a room never matches.</summary>
    public static int GetProtocolVersion(Room room)
    {
        return ReadProperty(room, ProtocolKey) is int version ? version : 0;
    }

    public static int GetRematchEpoch(Room room)
    {
        return ReadProperty(room, RematchEpochKey) is int epoch ? epoch : 0;
    }

    /// <summary>
    /// Master only. Freezes the master as White and the other active actor as Black, with their
    /// UserIds, and keeps seats for the playing TTLs. The write is conditional on the room still
    /// waiting, so the seats are frozen once and a second call changes nothing.
    /// </summary>
    public static void MarkPlaying(Room room)
    {
        Photon.Realtime.Player master = PhotonNetwork.MasterClient;
        if (room == null || room.Players == null || master == null ||
            !string.Equals(GetState(room), WaitingState, StringComparison.Ordinal))
            return;

        Photon.Realtime.Player black = null;
        Photon.Realtime.Player white = null;
        foreach (Photon.Realtime.Player player in room.Players.Values)
        {
            if (player == null || player.IsInactive)
                continue;
            if (player.ActorNumber == master.ActorNumber)
                white = player;
            else if (black == null || player.ActorNumber < black.ActorNumber)
                black = player;
        }
        if (black == null || white == null)
            return;

        var seats = new FrozenSeatAssignment(
            black.ActorNumber, white.ActorNumber, black.UserId, white.UserId, FrozenSeatVersion);
        if (!seats.IsValid)
            return;

        room.PlayerTtl = PhotonSessionPolicy.GetPlayingPlayerTtlMilliseconds();
        room.EmptyRoomTtl = PhotonSessionPolicy.GetPlayingEmptyRoomTtlMilliseconds();
        room.SetCustomProperties(
            new Hashtable
            {
                [StateKey] = PlayingState,
                [SeatVersionKey] = seats.Version,
                [SeatBlackActorKey] = seats.BlackActor,
                [SeatWhiteActorKey] = seats.WhiteActor,
                [SeatBlackUserKey] = seats.BlackUserId,
                [SeatWhiteUserKey] = seats.WhiteUserId
            },
            new Hashtable { [StateKey] = WaitingState });
    }

    /// <summary>Only a playing room becomes finished, so a late call cannot undo a rematch.</summary>
    public static void MarkFinished(Room room)
    {
        if (!IsPlayingRoom(room))
            return;

        room.SetCustomProperties(
            new Hashtable { [StateKey] = FinishedState },
            new Hashtable { [StateKey] = PlayingState });
    }

    /// <summary>
    /// Compare-and-set from the finished match at epoch - 1 to loading epoch with the new match
    /// id. False when the request cannot be sent; a lost race shows only as room properties that
    /// never reach the target epoch.
    /// </summary>
    public static bool TryBeginRematch(Room room, int epoch, string matchId)
    {
        if (room == null || epoch <= 0 || string.IsNullOrWhiteSpace(matchId))
            return false;

        return room.SetCustomProperties(
            new Hashtable
            {
                [StateKey] = LoadingState,
                [RematchEpochKey] = epoch,
                [MatchIdKey] = matchId
            },
            new Hashtable
            {
                [StateKey] = FinishedState,
                [RematchEpochKey] = epoch - 1
            });
    }

    /// <summary>Compare-and-set from loading this epoch and match id to playing.</summary>
    public static bool TryCompleteRematch(Room room, int epoch, string matchId)
    {
        if (room == null || epoch <= 0 || string.IsNullOrWhiteSpace(matchId))
            return false;

        return room.SetCustomProperties(
            new Hashtable { [StateKey] = PlayingState },
            new Hashtable
            {
                [StateKey] = LoadingState,
                [RematchEpochKey] = epoch,
                [MatchIdKey] = matchId
            });
    }

    /// <summary>
    /// Closes a room whose two seats both left by closing the app: nobody may join or rejoin, and
    /// the finished state makes any stored resume ticket for it invalid. True when the request
    /// was queued.
    /// </summary>
    public static bool RetireFullySuspendedRoom(Room room)
    {
        if (room == null)
            return false;

        room.IsOpen = false;
        room.IsVisible = false;
        room.PlayerTtl = 0;
        room.EmptyRoomTtl = 0;
        return room.SetCustomProperties(new Hashtable { [StateKey] = FinishedState });
    }

    /// <summary>
    /// True when all five seat properties are present with their types; callers check IsValid.
    /// </summary>
    public static bool TryGetFrozenSeats(Room room, out FrozenSeatAssignment seats)
    {
        if (ReadProperty(room, SeatVersionKey) is int version &&
            ReadProperty(room, SeatBlackActorKey) is int blackActor &&
            ReadProperty(room, SeatWhiteActorKey) is int whiteActor &&
            ReadProperty(room, SeatBlackUserKey) is string blackUserId &&
            ReadProperty(room, SeatWhiteUserKey) is string whiteUserId)
        {
            seats = new FrozenSeatAssignment(blackActor, whiteActor, blackUserId, whiteUserId, version);
            return true;
        }

        seats = default(FrozenSeatAssignment);
        return false;
    }

    private static object ReadProperty(Room room, string key)
    {
        if (room == null || room.CustomProperties == null ||
            !room.CustomProperties.TryGetValue(key, out object value))
            return null;
        return value;
    }
}
