namespace ChessMelee.Core
{
    /// <summary>The immutable room-owner mapping of Photon actors to native authorities.</summary>
    public readonly struct FrozenSeatAssignment
    {
        public readonly int BlackActor;
        public readonly int WhiteActor;
        public readonly string BlackUserId;
        public readonly string WhiteUserId;
        public readonly int Version;

        /// <summary>
        /// Null user IDs are stored as empty strings, which IsValid then rejects.
        /// </summary>
        public FrozenSeatAssignment(
            int blackActor, int whiteActor, string blackUserId, string whiteUserId, int version)
        {
            BlackActor = blackActor;
            WhiteActor = whiteActor;
            BlackUserId = blackUserId ?? string.Empty;
            WhiteUserId = whiteUserId ?? string.Empty;
            Version = version;
        }

        /// <summary>
        /// Actors must be positive and distinct, user IDs non-blank and distinct, and the version
        /// positive.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return BlackActor > 0 && WhiteActor > 0 && BlackActor != WhiteActor &&
                       !string.IsNullOrWhiteSpace(BlackUserId) &&
                       !string.IsNullOrWhiteSpace(WhiteUserId) &&
                       !string.Equals(BlackUserId, WhiteUserId, System.StringComparison.Ordinal) &&
                       Version > 0;
            }
        }
    }

    /// <summary>Resolves actor authority from immutable properties, not mutable list order.</summary>
    public static class FrozenSeatPolicy
    {
        /// <summary>
        /// Both the actor number and the user ID must match the same seat; an invalid assignment
        /// resolves no one.
        /// </summary>
        public static bool TryResolveTeam(
            FrozenSeatAssignment seats, int actorNumber, string userId, out Team team)
        {
            if (seats.IsValid && actorNumber == seats.BlackActor &&
                string.Equals(userId, seats.BlackUserId, System.StringComparison.Ordinal))
            {
                team = Team.Black;
                return true;
            }
            if (seats.IsValid && actorNumber == seats.WhiteActor &&
                string.Equals(userId, seats.WhiteUserId, System.StringComparison.Ordinal))
            {
                team = Team.White;
                return true;
            }
            // On failure, team is set to Black only because out parameters need a value; callers
            // must check the return value.
            team = Team.Black;
            return false;
        }
    }

    public static class NetworkActionWaitPolicy
    {
        /// <summary>
        /// Do not leave a local action frozen when the optional action-data event
        /// cannot be submitted. The already authoritative snapshot remains the only
        /// source of truth, but normal input must not deadlock after a send failure.
        /// </summary>
        public static bool ShouldAwaitCommit(
            bool hasAuthoritativeSnapshot, bool alreadyAwaitingCommit, bool raiseEventSucceeded)
        {
            // A failed send returns false so local input is not left frozen waiting for a commit
            // that will never arrive.
            return hasAuthoritativeSnapshot && !alreadyAwaitingCommit && raiseEventSucceeded;
        }
    }

    public static class SnapshotRequestIdentityPolicy
    {
        /// <summary>
        /// Prefers the room's authoritative match identity as the snapshot request key.
        /// Only when the room has none does it fall back to the local identity, or to
        /// an empty key when that is missing too.
        /// </summary>
        public static string SelectMatchId(string roomMatchId, string localStateMatchId)
        {
            return string.IsNullOrWhiteSpace(roomMatchId) ? (localStateMatchId ?? string.Empty) : roomMatchId;
        }
    }

    public static class RematchEpochPolicy
    {
        /// <summary>
        /// Epochs start from zero and only increase; overflow throws instead of wrapping to a
        /// negative value.
        /// </summary>
        public static int NextEpoch(int currentEpoch)
        {
            if (currentEpoch < 0) throw new System.ArgumentOutOfRangeException("currentEpoch");
            if (currentEpoch == int.MaxValue) throw new System.InvalidOperationException("Rematch epoch is exhausted.");
            return currentEpoch + 1;
        }

        /// <summary>
        /// Epoch zero never matches, so a default or unset epoch is not counted as a vote or load.
        /// </summary>
        public static bool IsVoteForEpoch(int voteEpoch, int targetEpoch, bool isInactive)
        {
            return !isInactive && targetEpoch > 0 && voteEpoch == targetEpoch;
        }

        public static bool IsLoadedForEpoch(int loadedEpoch, int targetEpoch, bool isInactive)
        {
            return !isInactive && targetEpoch > 0 && loadedEpoch == targetEpoch;
        }

        public static bool IsLocalInitializationComplete(
            bool sceneLoaded, bool coreInitialized, bool localPlayerInitialized,
            string initializedMatchId, string expectedMatchId)
        {
            // A blank expected match ID never counts as complete, even if the initialized ID is
            // blank too.
            return sceneLoaded && coreInitialized && localPlayerInitialized &&
                   !string.IsNullOrWhiteSpace(expectedMatchId) &&
                   string.Equals(initializedMatchId, expectedMatchId, System.StringComparison.Ordinal);
        }

        /// <summary>
        /// A Start event must be independently applied as a strictly newer epoch on
        /// every client. Repeated delivery, stale delivery, or a different match ID is
        /// ignored even if it comes from the authoritative room-owner RPC surface.
        /// </summary>
        public static bool ShouldAcceptStart(
            bool senderIsMaster, int lastHandledEpoch, int roomEpoch,
            string roomMatchId, int eventEpoch, string eventMatchId)
        {
            // The event epoch must be newer than the last one handled and equal to the room's
            // epoch, so stale or duplicate Start events are dropped.
            return senderIsMaster && eventEpoch > lastHandledEpoch && eventEpoch == roomEpoch &&
                   !string.IsNullOrWhiteSpace(roomMatchId) &&
                   string.Equals(roomMatchId, eventMatchId, System.StringComparison.Ordinal);
        }
    }

    public static class DisconnectGracePolicy
    {
        /// <summary>
        /// Two stages: the disconnected team first gets one grace turn, then forfeits when its turn
        /// comes around at or after ForfeitTurn.
        /// </summary>
        public static DisconnectGraceEvaluation EvaluateAfterTransition(
            bool matchFinished, Team disconnectedTeam, Team actionActor,
            Team currentTeamAfter, int turnNumberAfter,
            bool graceTurnCompleted, int forfeitTurn)
        {
            var result = new DisconnectGraceEvaluation
            {
                Decision = DisconnectGraceDecision.None,
                GraceTurnCompleted = graceTurnCompleted,
                ForfeitTurn = forfeitTurn
            };
            if (matchFinished) return result;
            // Grace completes when the disconnected team made the move and the turn passed away
            // from it.
            if (!graceTurnCompleted && actionActor == disconnectedTeam && currentTeamAfter != disconnectedTeam)
            {
                result.Decision = DisconnectGraceDecision.GraceTurnCompleted;
                result.GraceTurnCompleted = true;
                // Example: if the turn number after the move is 12, forfeit becomes possible from
                // turn 13. The floor of 1 keeps the turn positive.
                result.ForfeitTurn = System.Math.Max(1, turnNumberAfter + 1);
                return result;
            }
            if (graceTurnCompleted && currentTeamAfter == disconnectedTeam && turnNumberAfter >= forfeitTurn)
                result.Decision = DisconnectGraceDecision.Forfeit;
            return result;
        }
    }

    public static class RoomOccupancyPolicy
    {
        /// <summary>
        /// Counts players for whom isInactive returns false; an empty sequence gives zero.
        /// </summary>
        public static int CountActivePlayers<T>(
            System.Collections.Generic.IEnumerable<T> players, System.Func<T, bool> isInactive)
        {
            if (players == null) throw new System.ArgumentNullException("players");
            if (isInactive == null) throw new System.ArgumentNullException("isInactive");
            int active = 0;
            foreach (T player in players) if (!isInactive(player)) active++;
            return active;
        }
    }
}
