/*
 * Persists a resume ticket in PlayerPrefs so a client can find its in-progress Photon room again;
 * the ticket holds the room name, match id, app version and an expiry in UTC ticks.
 * TrySaveCurrentRoom saves only for a playing room that has a match id. TryLoad returns the ticket
 * only when ResumeTicketPolicy accepts it, and deletes it otherwise. Every key includes the Photon
 * UserId current at the call, so saves and loads under different UserIds use separate tickets.
 */
using System;
using System.Globalization;
using ChessMelee.Core;
using Photon.Pun;
using UnityEngine;

internal static class NetworkResumeTicket
{
    private const string KeyPrefix = "chess_melee_resume_";

    public static void Save(string roomName, string matchId)
    {
        if (string.IsNullOrWhiteSpace(roomName) || string.IsNullOrWhiteSpace(matchId))
            return;

        // The ticket expires after the empty-room TTL from PhotonSessionPolicy; for example, with
        // a 120000 ms player TTL it lasts 135000 ms from now.
        long expiresAt = DateTime.UtcNow
            .AddMilliseconds(PhotonSessionPolicy.GetPlayingEmptyRoomTtlMilliseconds())
            .Ticks;
        string gameVersion = Application.version ?? string.Empty;
        PlayerPrefs.SetString(GetKey("room"), roomName.Trim());
        PlayerPrefs.SetString(GetKey("match"), matchId.Trim());
        PlayerPrefs.SetString(GetKey("version"), gameVersion);
        PlayerPrefs.SetString(GetKey("expires"), expiresAt.ToString(CultureInfo.InvariantCulture));
        PlayerPrefs.Save();
    }

    public static bool TrySaveCurrentRoom()
    {
        var room = PhotonNetwork.CurrentRoom;
        if (room == null || !PhotonMatchRoomPolicy.IsPlayingRoom(room))
            return false;

        string matchId = PhotonMatchRoomPolicy.GetMatchId(room);
        if (string.IsNullOrWhiteSpace(matchId))
            return false;

        Save(room.Name, matchId);
        return true;
    }

    public static bool TryLoad(out string roomName, out string matchId)
    {
        roomName = PlayerPrefs.GetString(GetKey("room"), string.Empty);
        matchId = PlayerPrefs.GetString(GetKey("match"), string.Empty);
        string gameVersion = PlayerPrefs.GetString(GetKey("version"), string.Empty);
        string expiresText = PlayerPrefs.GetString(GetKey("expires"), string.Empty);

        if (long.TryParse(
                expiresText,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var expiresAt) &&
            ResumeTicketPolicy.IsStoredTicketValid(
                roomName,
                matchId,
                gameVersion,
                Application.version ?? string.Empty,
                expiresAt,
                DateTime.UtcNow.Ticks))
        {
            return true;
        }

        // A failed parse or a rejected ticket is deleted, and both outputs are blanked so callers
        // never see stale values.
        Clear();
        roomName = string.Empty;
        matchId = string.Empty;
        return false;
    }

    public static void Clear()
    {
        PlayerPrefs.DeleteKey(GetKey("room"));
        PlayerPrefs.DeleteKey(GetKey("match"));
        PlayerPrefs.DeleteKey(GetKey("version"));
        PlayerPrefs.DeleteKey(GetKey("expires"));
        PlayerPrefs.Save();
    }

    private static string GetKey(string suffix)
    {
        string userId = PhotonNetwork.AuthValues == null ? string.Empty : PhotonNetwork.AuthValues.UserId;
        if (string.IsNullOrWhiteSpace(userId))
            userId = "anonymous";

        // Example: user id abc with suffix room gives chess_melee_resume_abc_room.
        return KeyPrefix + userId + "_" + suffix;
    }
}
