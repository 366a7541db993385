/*
 * Captures one recovery-state transition together with the room, match, actor, view, seat,
 * revision and hash it happened under, and renders it as a single log line. The constructor turns
 * null strings into empty ones so the formatter never prints a gap.
 */
using System.Globalization;
using ChessMelee.Core;

/// <summary>One recovery transition with the identity it happened under.</summary>
public readonly struct NetworkRecoveryDiagnostic
{
    public readonly NetworkRecoveryState Previous;
    public readonly NetworkRecoveryState Current;
    public readonly string RoomName;
    public readonly string MatchId;
    public readonly int LocalActor;
    public readonly string LocalUserId;
    public readonly int MasterActor;
    public readonly int ViewId;
    public readonly int SeatVersion;
    /// <summary>
    /// The coordinator fills Revision with its last applied revision, which is -1 while no
    /// authoritative state has been accepted.
    /// </summary>
    public readonly long Revision;
    public readonly ulong StateHash;
    public readonly int ReconnectAttempt;
    public readonly string Reason;

    public NetworkRecoveryDiagnostic(
        NetworkRecoveryState previous, NetworkRecoveryState current,
        string roomName, string matchId, int localActor, string localUserId,
        int masterActor, int viewId, int seatVersion, long revision, ulong stateHash,
        int reconnectAttempt, string reason)
    {
        Previous = previous;
        Current = current;
        RoomName = roomName ?? string.Empty;
        MatchId = matchId ?? string.Empty;
        LocalActor = localActor;
        LocalUserId = localUserId ?? string.Empty;
        MasterActor = masterActor;
        ViewId = viewId;
        SeatVersion = seatVersion;
        Revision = revision;
        StateHash = stateHash;
        ReconnectAttempt = reconnectAttempt;
        Reason = reason ?? string.Empty;
    }
}

public static class NetworkDiagnostics
{
    /// <summary>A single log line of space-separated key=value pairs.</summary>
    public static string FormatRecovery(NetworkRecoveryDiagnostic diagnostic)
    {
        // InvariantCulture keeps number formatting the same on every machine; enum fields print by
        // name and the hash as an unsigned decimal. Values are not quoted, so a reason containing
        // spaces spreads over several tokens.
        return string.Format(
            CultureInfo.InvariantCulture,
            "[NetworkRecovery] transition previous={0} state={1} room={2} match={3} actor={4} " +
            "userId={5} master={6} viewId={7} seatVersion={8} revision={9} stateHash={10} " +
            "reconnectAttempt={11} reason={12}",
            diagnostic.Previous,
            diagnostic.Current,
            diagnostic.RoomName,
            diagnostic.MatchId,
            diagnostic.LocalActor,
            diagnostic.LocalUserId,
            diagnostic.MasterActor,
            diagnostic.ViewId,
            diagnostic.SeatVersion,
            diagnostic.Revision,
            diagnostic.StateHash,
            diagnostic.ReconnectAttempt,
            diagnostic.Reason);
    }
}
