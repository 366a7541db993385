/*
 * Holds static decision rules for network play that read only their arguments. They cover which
 * recovery-state moves are allowed and how a resumed join or a stored resume ticket is judged
 * against the expected room name and match ID. They also decide what quitting, suspending or
 * leaving means for a seat, and when input and player spawning may go ahead. Each returns a plain
 * verdict for the caller to act on.
 */
namespace ChessMelee.Core
{
    /// <summary>Deterministic transition guard for recovery orchestration.</summary>
    public static class NetworkRecoveryStatePolicy
    {
        /// <summary>
        /// No state leaves a terminal state except by staying in it.
        /// </summary>
        public static bool IsTerminal(NetworkRecoveryState state)
        {
            return state == NetworkRecoveryState.ExplicitQuit ||
                   state == NetworkRecoveryState.GraceExpired ||
                   state == NetworkRecoveryState.ServerFailure ||
                   state == NetworkRecoveryState.IncompatibleSession;
        }

        public static bool IsRecoveryInProgress(NetworkRecoveryState state)
        {
            return state == NetworkRecoveryState.NetworkLost ||
                   state == NetworkRecoveryState.RejoiningRoom ||
                   state == NetworkRecoveryState.RestoringPlayer ||
                   state == NetworkRecoveryState.AwaitingSnapshot;
        }

        /// <summary>
        /// The rules apply in order: staying put is always allowed, terminal states never leave,
        /// and any non-terminal state may move to a terminal one. Otherwise only the listed steps
        /// are allowed. The forward path is Ready, NetworkLost, RejoiningRoom, RestoringPlayer,
        /// AwaitingSnapshot, Ready. The three middle states may fall back to NetworkLost, and Ready
        /// may go straight to AwaitingSnapshot. Example: RestoringPlayer to Ready is false, while
        /// RestoringPlayer to GraceExpired is true.
        /// </summary>
        public static bool CanTransition(NetworkRecoveryState current, NetworkRecoveryState next)
        {
            if (current == next) return true;
            if (IsTerminal(current)) return false;
            if (IsTerminal(next)) return true;
            switch (current)
            {
                case NetworkRecoveryState.Ready:
                    return next == NetworkRecoveryState.NetworkLost ||
                           next == NetworkRecoveryState.AwaitingSnapshot;
                case NetworkRecoveryState.NetworkLost:
                    return next == NetworkRecoveryState.RejoiningRoom;
                case NetworkRecoveryState.RejoiningRoom:
                    return next == NetworkRecoveryState.NetworkLost ||
                           next == NetworkRecoveryState.RestoringPlayer;
                case NetworkRecoveryState.RestoringPlayer:
                    return next == NetworkRecoveryState.NetworkLost ||
                           next == NetworkRecoveryState.AwaitingSnapshot;
                case NetworkRecoveryState.AwaitingSnapshot:
                    return next == NetworkRecoveryState.NetworkLost ||
                           next == NetworkRecoveryState.Ready;
                // Any other non-terminal state can only stay where it is or move to a terminal
                // state.
                default:
                    return false;
            }
        }
    }

    public static class NetworkRecoveryRoomPolicy
    {
        /// <summary>
        /// Checks run in priority order, so a finished room with a mismatched protocol reports
        /// IncompatibleProtocol, not FinishedMatch. A resume needs a room that allows it, valid
        /// frozen seats, and a non-blank room name and match ID that are ordinally equal to the
        /// expected ones; anything else is InvalidSession.
        /// </summary>
        public static NetworkRoomJoinClassification Classify(
            bool resumeRequested, bool protocolMatches, bool roomFinished,
            bool roomAllowsResume, string expectedRoomName, string expectedMatchId,
            string actualRoomName, string actualMatchId, bool hasValidFrozenSeats)
        {
            // Without a resume request, nothing about the room is checked.
            if (!resumeRequested) return NetworkRoomJoinClassification.FreshJoin;
            if (!protocolMatches) return NetworkRoomJoinClassification.IncompatibleProtocol;
            if (roomFinished) return NetworkRoomJoinClassification.FinishedMatch;
            if (!roomAllowsResume || !hasValidFrozenSeats ||
                string.IsNullOrWhiteSpace(expectedRoomName) ||
                string.IsNullOrWhiteSpace(expectedMatchId) ||
                !string.Equals(expectedRoomName, actualRoomName, System.StringComparison.Ordinal) ||
                !string.Equals(expectedMatchId, actualMatchId, System.StringComparison.Ordinal))
                return NetworkRoomJoinClassification.InvalidSession;
            return NetworkRoomJoinClassification.ResumeMatch;
        }
    }

    public static class NetworkExitPolicy
    {
        /// <summary>
        /// The seat is kept only when all four conditions hold, which means a quit during an
        /// unfinished networked match in a room marked playing. Any other quit is a permanent
        /// leave.
        /// </summary>
        public static NetworkExitDisposition ClassifyApplicationQuit(
            bool inRoom, bool networkMode, bool matchFinished, bool roomMarkedPlaying)
        {
            return inRoom && networkMode && !matchFinished && roomMarkedPlaying
                ? NetworkExitDisposition.PreserveSeat
                : NetworkExitDisposition.PermanentLeave;
        }
    }

    public static class ApplicationSuspensionPolicy
    {
        /// <summary>
        /// A suspended participant is absent for game-rule purposes, but a mobile
        /// foreground signal can be lost if the app is killed. Closing the local client
        /// therefore retires a room whose opponent explicitly suspended and is either
        /// inactive or was seen suspending during the handshake.
        /// </summary>
        public static bool ShouldRetireWhenLocalClientCloses(
            bool opponentIsInactive, bool opponentSuspended,
            bool suspensionSignalObservedDuringHandshake = false)
        {
            // Example: an opponent who is suspended but still active, with no handshake signal,
            // gives false; suspended and inactive gives true. An opponent who is inactive without
            // a suspension marker never qualifies.
            return opponentSuspended && (opponentIsInactive || suspensionSignalObservedDuringHandshake);
        }

        /// <summary>
        /// Returns whether the currently empty, frozen-seat room contains two explicit
        /// suspension markers and can therefore be physically retired. Room-marked turn
        /// skip does NOT qualify by itself: automatic one-turn disconnect grace uses the
        /// same marker and must retain any private resume ticket written during its grace.
        /// </summary>
        public static bool ShouldRetireRoom(
            bool hasFrozenSeats,
            bool blackSeatPresent, bool blackSuspended,
            bool whiteSeatPresent, bool whiteSuspended)
        {
            // All five flags must be true. If one seat is present but not suspended, the room is
            // kept.
            return hasFrozenSeats && blackSeatPresent && whiteSeatPresent &&
                   blackSuspended && whiteSuspended;
        }
    }

    public static class PlayerDeparturePolicy
    {
        /// <summary>
        /// Grace starts for any departure before the match ends, unless a concede has already been
        /// committed.
        /// </summary>
        public static bool ShouldStartDisconnectGrace(
            bool matchFinished, bool authoritativeConcedeCommitted, bool photonInactive)
        {
            return !matchFinished && !authoritativeConcedeCommitted;
        }
    }

    public static class ResumeTicketPolicy
    {
        /// <summary>
        /// A ticket needs a non-blank room name and match ID and a stored version equal to the
        /// current one; null counts as empty, so null and empty match. Its expiry must also be
        /// strictly later than now, so a ticket expiring exactly at nowUtcTicks is already invalid.
        /// </summary>
        public static bool IsStoredTicketValid(
            string roomName, string matchId, string storedVersion, string currentVersion,
            long expiresUtcTicks, long nowUtcTicks)
        {
            return !string.IsNullOrWhiteSpace(roomName) &&
                   !string.IsNullOrWhiteSpace(matchId) &&
                   string.Equals(storedVersion ?? string.Empty, currentVersion ?? string.Empty,
                                 System.StringComparison.Ordinal) &&
                   expiresUtcTicks > nowUtcTicks;
        }

        /// <summary>
        /// The room must be marked playing, and both room name and match ID must be ordinally
        /// equal. Unlike IsStoredTicketValid, no blank check is made here.
        /// </summary>
        public static bool MatchesPlayingRoom(
            string expectedRoomName, string expectedMatchId,
            string actualRoomName, string actualMatchId, bool roomMarkedPlaying)
        {
            return roomMarkedPlaying &&
                   string.Equals(expectedRoomName, actualRoomName, System.StringComparison.Ordinal) &&
                   string.Equals(expectedMatchId, actualMatchId, System.StringComparison.Ordinal);
        }
    }

    public static class NetworkInputPolicy
    {
        /// <summary>
        /// All six conditions must hold at once. Any one failing, such as a missing authoritative
        /// snapshot, blocks local action.
        /// </summary>
        public static bool CanActInStartedMatch(
            bool networkMode, bool inRoom, bool coreInitialized,
            bool matchFinished, bool localInputFrozen,
            bool hasAuthoritativeSnapshot)
        {
            return networkMode && inRoom && coreInitialized && !matchFinished &&
                   !localInputFrozen && hasAuthoritativeSnapshot;
        }
    }

    public static class NetworkPlayerSpawnPolicy
    {
        /// <summary>
        /// Chooses the only safe player-object outcome for one actor. A newly
        /// assigned actor has never had a player object; a resume actor must either
        /// receive its restored object or remain in the short restoration phase.
        /// </summary>
        public static NetworkPlayerSpawnDecision Decide(
            bool isResumeJoin, int localOwnedPlayerCount,
            bool hasPersistedViewId, bool restoreDeadlineExpired)
        {
            // Order matters. More than one owned player is rejected before anything else, and a
            // resume join without a persisted view id fails even if a player object exists.
            // Example: a resume join with one owned player and a known view id gives
            // UseRestoredPlayer. With zero owned players and the deadline not yet passed, it gives
            // WaitForRestoredPlayer.
            if (localOwnedPlayerCount < 0) throw new System.ArgumentOutOfRangeException("localOwnedPlayerCount");
            if (localOwnedPlayerCount > 1) return NetworkPlayerSpawnDecision.RejectDuplicatePlayers;
            if (isResumeJoin && !hasPersistedViewId) return NetworkPlayerSpawnDecision.RecoveryFailed;
            if (localOwnedPlayerCount == 1) return NetworkPlayerSpawnDecision.UseRestoredPlayer;
            // From here no player is owned. A fresh join spawns one; a resume join keeps waiting
            // until the restore deadline has expired, then fails.
            if (!isResumeJoin) return NetworkPlayerSpawnDecision.SpawnFreshPlayer;
            return restoreDeadlineExpired
                ? NetworkPlayerSpawnDecision.RecoveryFailed
                : NetworkPlayerSpawnDecision.WaitForRestoredPlayer;
        }
    }
}
