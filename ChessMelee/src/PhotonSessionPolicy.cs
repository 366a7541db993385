/*
 * Groups Photon session helpers: a stable UserId for authentication, time-to-live values derived
 * from the per-turn time limit, room occupancy checks, and per-player custom properties recording
 * the network view id and whether the app is suspended. The suspension checks read the frozen
 * black and white seats from PhotonMatchRoomPolicy. They then hand the resulting flags to
 * ApplicationSuspensionPolicy, which makes the decision.
 */
using System;
using ChessMelee.Core;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

internal static class PhotonSessionPolicy
{
    public const string NetworkPlayerViewIdKey = "network_player_view_id";
    public const string ApplicationSuspendedKey = "application_suspended";

    private const int ReconnectBackoffBudgetSeconds = 15;
    private const int RecoverySafetySeconds = 15;
    private const int MinimumRecoveryTtlSeconds = 60;
    private const int PhotonCloudMaximumTtlMilliseconds = 300000;
    /// <summary>
    /// 285 s plus the 15 s safety margin added for the empty-room TTL equals exactly the 300000 ms
    /// cap.
    /// </summary>
    private const int MaximumPlayerTtlSeconds = 285;

    private const string UserIdKeyPrefix = "chess_melee_photon_user_id";
    private static string UserIdKey => UserIdKeyPrefix + "_player";

    public static void EnsureStableUserId()
    {
        // An explicit UserId may be supplied on the command line; otherwise the durable
        // per-install id is used.
        string configuredUserId = GetCommandLineUserId();
        if (!string.IsNullOrWhiteSpace(configuredUserId))
        {
            PhotonNetwork.AuthValues = new AuthenticationValues(configuredUserId);
            return;
        }

        // 首次启动生成 GUID 并持久化，此后复用。
        string userId = PlayerPrefs.GetString(UserIdKey, string.Empty);
        // The GUID uses format N (32 hex digits, no hyphens) and is saved at once so later
        // launches reuse it.
        if (string.IsNullOrWhiteSpace(userId))
        {
            userId = Guid.NewGuid().ToString("N");
            PlayerPrefs.SetString(UserIdKey, userId);
            PlayerPrefs.Save();
        }

        // Only replace the authentication values when they do not already carry this UserId.
        if (PhotonNetwork.AuthValues == null ||
            !string.Equals(PhotonNetwork.AuthValues.UserId, userId, StringComparison.Ordinal))
        {
            PhotonNetwork.AuthValues = new AuthenticationValues(userId);
        }
    }

    private static string GetCommandLineUserId()
    {
        string[] arguments = Environment.GetCommandLineArgs();
        // The loop stops one short of the end so every match has a following value. A blank or
        // over-128-character value is skipped, and any later -photonUserId is tried.
        for (int index = 0; index < arguments.Length - 1; index++)
        {
            if (!string.Equals(arguments[index], "-photonUserId", StringComparison.OrdinalIgnoreCase))
                continue;

            string userId = arguments[index + 1] == null ? string.Empty : arguments[index + 1].Trim();
            if (userId.Length > 0 && userId.Length <= 128)
                return userId;
        }

        return string.Empty;
    }

    public static int GetPlayingPlayerTtlMilliseconds()
    {
        // Example: a 30 s turn limit gives 90 + 15 + 15 = 120 s, so 120000 ms. A 10 s limit gives
        // 60 s, the minimum. A 100 s limit gives 330 s, which is clamped to 285 s. A limit of 0 or
        // less counts as 1 s.
        int lastPossibleDeadlineSeconds = Mathf.Max(1, LevelConfig.CurrentTimeLimitPerTurn) * 3;
        int ttlSeconds = Mathf.Clamp(
            lastPossibleDeadlineSeconds + RecoverySafetySeconds + ReconnectBackoffBudgetSeconds,
            MinimumRecoveryTtlSeconds,
            MaximumPlayerTtlSeconds);
        return ttlSeconds * 1000;
    }

    public static int GetPlayingEmptyRoomTtlMilliseconds()
    {
        // Adds 15 s to the player TTL and caps the result at 300000 ms; 120000 ms becomes 135000
        // ms, and 285000 ms reaches the cap exactly.
        return Math.Min(
            PhotonCloudMaximumTtlMilliseconds,
            GetPlayingPlayerTtlMilliseconds() + RecoverySafetySeconds * 1000);
    }

    public static int GetActivePlayerCount(Room room)
    {
        if (room == null || room.Players == null)
            return 0;

        // The predicate handed to the policy treats null entries the same as Photon's inactive
        // players.
        return RoomOccupancyPolicy.CountActivePlayers(
            room.Players.Values,
            player => player == null || player.IsInactive);
    }

    public static bool HasInactivePlayers(Room room)
    {
        if (room == null || room.Players == null)
            return false;

        foreach (var player in room.Players.Values)
        {
            if (player != null && player.IsInactive)
                return true;
        }

        return false;
    }

    public static bool IsViewCreatedByLocalPlayer(PhotonView view)
    {
        Photon.Realtime.Player localPlayer = PhotonNetwork.LocalPlayer;
        // ActorNumber must be positive, so a local player without an assigned actor number matches
        // no view.
        return view != null &&
               localPlayer != null &&
               localPlayer.ActorNumber > 0 &&
               view.CreatorActorNr == localPlayer.ActorNumber;
    }

    public static bool TryGetLocalNetworkPlayerViewId(out int viewId)
    {
        viewId = 0;
        Photon.Realtime.Player localPlayer = PhotonNetwork.LocalPlayer;
        if (localPlayer == null || localPlayer.CustomProperties == null)
            return false;

        if (!localPlayer.CustomProperties.TryGetValue(NetworkPlayerViewIdKey, out object value))
            return false;

        // Only a boxed Int32 is accepted; other numeric types are ignored.
        if (value is int typedValue && typedValue > 0)
        {
            viewId = typedValue;
            return true;
        }

        return false;
    }

    public static void RememberLocalNetworkPlayerViewId(int viewId)
    {
        if (viewId <= 0 || PhotonNetwork.LocalPlayer == null)
            return;

        // The id is stored as a boxed int, the only form TryGetLocalNetworkPlayerViewId accepts.
        PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable
        {
            [NetworkPlayerViewIdKey] = viewId
        });
    }

    public static void ClearLocalNetworkPlayerViewId()
    {
        if (PhotonNetwork.LocalPlayer == null)
            return;

        // Zero is a tombstone, not a Photon ViewID.
        PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable
        {
            [NetworkPlayerViewIdKey] = 0
        });
    }

    public static bool SetLocalApplicationSuspended(bool suspended)
    {
        var localPlayer = PhotonNetwork.LocalPlayer;
        if (localPlayer == null)
            return false;
        // Nothing is sent when the flag already matches. A missing key reads as false, so clearing
        // an unset flag returns true without sending.
        if (IsApplicationSuspended(localPlayer) == suspended)
            return true;
        // The result is whatever SetCustomProperties reports for sending the change.
        return localPlayer.SetCustomProperties(new Hashtable
        {
            [ApplicationSuspendedKey] = suspended
        });
    }

    public static bool IsApplicationSuspended(Photon.Realtime.Player player)
    {
        return player?.CustomProperties != null &&
               player.CustomProperties.TryGetValue(ApplicationSuspendedKey, out object value) &&
               value is bool suspended &&
               suspended;
    }

    public static bool IsFrozenOpponentApplicationSuspended(Room room, int localActorNumber)
    {
        // Returns false when the opponent can't be resolved. Otherwise the policy decides from the
        // opponent's inactive and suspended flags, with false as its last argument.
        return TryGetFrozenOpponentApplicationState(
                   room,
                   localActorNumber,
                   out _,
                   out bool opponentInactive,
                   out bool opponentSuspended) &&
               ApplicationSuspensionPolicy.ShouldRetireWhenLocalClientCloses(
                   opponentInactive,
                   opponentSuspended,
                   false);
    }

    public static bool TryGetFrozenOpponentApplicationState(
        Room room,
        int localActorNumber,
        out int opponentActor,
        out bool opponentInactive,
        out bool opponentSuspended)
    {
        // The inactive and suspended outputs stay false whenever the method returns false.
        opponentActor = -1;
        opponentInactive = false;
        opponentSuspended = false;
        if (room == null || room.Players == null ||
            !PhotonMatchRoomPolicy.TryGetFrozenSeats(room, out FrozenSeatAssignment seats))
        {
            return false;
        }

        // The opponent is the other frozen seat; a local actor in neither seat gives -1 and the
        // method returns false.
        opponentActor = localActorNumber == seats.BlackActor
            ? seats.WhiteActor
            : localActorNumber == seats.WhiteActor ? seats.BlackActor : -1;
        if (opponentActor <= 0 || !room.Players.TryGetValue(opponentActor, out Photon.Realtime.Player opponent))
            return false;

        opponentInactive = opponent.IsInactive;
        opponentSuspended = IsApplicationSuspended(opponent);
        return true;
    }

    public static bool AreBothFrozenSeatsApplicationSuspended(Room room)
    {
        bool hasMembership = PhotonMatchRoomPolicy.TryGetFrozenSeats(
            room,
            out FrozenSeatAssignment seats);
        Photon.Realtime.Player black = null;
        Photon.Realtime.Player white = null;
        // A seat's suspended flag is read only when its player is present in the room, so a
        // missing player is passed as absent and not suspended.
        bool hasBlack = hasMembership &&
                        room.Players != null &&
                        room.Players.TryGetValue(seats.BlackActor, out black);
        bool hasWhite = hasMembership &&
                        room.Players != null &&
                        room.Players.TryGetValue(seats.WhiteActor, out white);
        return ApplicationSuspensionPolicy.ShouldRetireRoom(
            hasMembership,
            hasBlack,
            hasBlack && IsApplicationSuspended(black),
            hasWhite,
            hasWhite && IsApplicationSuspended(white));
    }
}
