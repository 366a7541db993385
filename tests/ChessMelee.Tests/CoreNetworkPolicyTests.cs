/*
 * Exercises the pure decision policies behind networked play, plus a frame-time histogram. Each
 * test passes literal flags, ids and states and asserts the decision that comes back. The tests
 * cover seat resolution, the recovery state machine and its terminal states, the priority order of
 * room-join classification, the one-turn disconnect grace before a forfeit, resume tickets,
 * quitting and suspension, player spawning after recovery, input gating, rematch epochs, occupancy
 * counting and histogram statistics. Only the disconnect grace test feeds one evaluation's output
 * into the next call, carrying the grace flag and the forfeit turn forward.
 */
using System;
using System.Linq;
using ChessMelee.Core;
using ChessMelee.Performance;
using Xunit;

namespace ChessMelee.Tests
{
    public class CoreNetworkPolicyTests
    {
        [Fact]
        public void FrozenSeatsResolveOnlyTheMatchingActorAndUser()
        {
            // The first actor and user resolve to Black and the second pair to White, as the
            // asserts below show.
            FrozenSeatAssignment seats = new FrozenSeatAssignment(10, 20, "user-b", "user-w", 1);
            Team team;
            Assert.True(FrozenSeatPolicy.TryResolveTeam(seats, 10, "user-b", out team));
            Assert.Equal(Team.Black, team);
            Assert.True(FrozenSeatPolicy.TryResolveTeam(seats, 20, "user-w", out team));
            Assert.Equal(Team.White, team);
            // A lookup succeeds only when the actor id and the user id belong to the same seat, so
            // actor 10 with the White user fails, and so does unknown actor 30.
            Assert.False(FrozenSeatPolicy.TryResolveTeam(seats, 10, "user-w", out team));
            Assert.False(FrozenSeatPolicy.TryResolveTeam(seats, 30, "user-b", out team));

            // Each entry breaks one rule: the same actor on both seats, the same user on both
            // seats, a null user, an actor id of 0, a final argument of 0, and the all-default
            // struct.
            FrozenSeatAssignment[] invalid =
            {
                new FrozenSeatAssignment(10, 10, "user-b", "user-w", 1),
                new FrozenSeatAssignment(10, 20, "same", "same", 1),
                new FrozenSeatAssignment(10, 20, null, "user-w", 1),
                new FrozenSeatAssignment(0, 20, "user-b", "user-w", 1),
                new FrozenSeatAssignment(10, 20, "user-b", "user-w", 0),
                default(FrozenSeatAssignment)
            };
            Assert.All(invalid, s => Assert.False(s.IsValid));
            // invalid[4] carries the same actor and user as the valid seat above, so an invalid
            // assignment refuses a lookup that would otherwise succeed.
            Assert.False(FrozenSeatPolicy.TryResolveTeam(invalid[4], 10, "user-b", out team));
        }

        [Fact]
        public void RecoveryStatesFollowTheirPathAndTerminalStatesStick()
        {
            // This is the normal recovery cycle, ending back at Ready; every adjacent pair in the
            // array must be an allowed transition.
            NetworkRecoveryState[] path =
            {
                NetworkRecoveryState.Ready, NetworkRecoveryState.NetworkLost, NetworkRecoveryState.RejoiningRoom,
                NetworkRecoveryState.RestoringPlayer, NetworkRecoveryState.AwaitingSnapshot, NetworkRecoveryState.Ready
            };
            for (int i = 1; i < path.Length; i++)
            {
                Assert.True(NetworkRecoveryStatePolicy.CanTransition(path[i - 1], path[i]));
            }
            // Ready may go straight to AwaitingSnapshot, and RestoringPlayer may drop back to
            // NetworkLost. Ready cannot skip NetworkLost to reach RejoiningRoom, and NetworkLost
            // cannot return directly to Ready.
            Assert.True(NetworkRecoveryStatePolicy.CanTransition(NetworkRecoveryState.Ready, NetworkRecoveryState.AwaitingSnapshot));
            Assert.True(NetworkRecoveryStatePolicy.CanTransition(NetworkRecoveryState.RestoringPlayer, NetworkRecoveryState.NetworkLost));
            Assert.False(NetworkRecoveryStatePolicy.CanTransition(NetworkRecoveryState.Ready, NetworkRecoveryState.RejoiningRoom));
            Assert.False(NetworkRecoveryStatePolicy.CanTransition(NetworkRecoveryState.NetworkLost, NetworkRecoveryState.Ready));
            // A rejoin may end in IncompatibleSession, which is one of the four terminal states
            // listed next.
            Assert.True(NetworkRecoveryStatePolicy.CanTransition(NetworkRecoveryState.RejoiningRoom, NetworkRecoveryState.IncompatibleSession));

            NetworkRecoveryState[] terminal = { NetworkRecoveryState.ExplicitQuit, NetworkRecoveryState.GraceExpired, NetworkRecoveryState.ServerFailure, NetworkRecoveryState.IncompatibleSession };
            // This runs over every enum value, so any added state is checked here. A state must be
            // terminal exactly when it is listed above, a transition to itself must be allowed,
            // and a terminal state must not return to Ready.
            foreach (NetworkRecoveryState state in Enum.GetValues(typeof(NetworkRecoveryState)))
            {
                Assert.Equal(terminal.Contains(state), NetworkRecoveryStatePolicy.IsTerminal(state));
                Assert.True(NetworkRecoveryStatePolicy.CanTransition(state, state));
                if (terminal.Contains(state))
                {
                    Assert.False(NetworkRecoveryStatePolicy.CanTransition(state, NetworkRecoveryState.Ready));
                }
            }
            // Recovery counts as in progress exactly for the states whose underlying values are 1
            // through 4, so renumbering or reordering the enum changes this result.
            Assert.Equal(new[] { 1, 2, 3, 4 }, Enum.GetValues(typeof(NetworkRecoveryState)).Cast<NetworkRecoveryState>()
                .Where(NetworkRecoveryStatePolicy.IsRecoveryInProgress).Select(s => (int)s));

            // The room's id wins unless it is whitespace, in which case the local id is used. With
            // both ids null, the result is an empty string rather than null.
            Assert.Equal("room-id", SnapshotRequestIdentityPolicy.SelectMatchId("room-id", "local-id"));
            Assert.Equal("local-id", SnapshotRequestIdentityPolicy.SelectMatchId(" ", "local-id"));
            Assert.Equal(string.Empty, SnapshotRequestIdentityPolicy.SelectMatchId(null, null));
        }

        /// <summary>
        /// The rows follow the priority the classifier must keep. Without a resume request the join
        /// is fresh, even though the ids differ. A failed protocol check outranks a finished match,
        /// and a finished match outranks resuming. A resume needs both ids to match and to be
        /// non-empty, since equal empty room ids still give InvalidSession.
        /// </summary>
        [Theory]
        [InlineData(false, false, true, false, "room", "m", "x", "y", false, NetworkRoomJoinClassification.FreshJoin)]
        [InlineData(true, false, true, true, "room", "m", "room", "m", true, NetworkRoomJoinClassification.IncompatibleProtocol)]
        [InlineData(true, true, true, true, "room", "m", "room", "m", true, NetworkRoomJoinClassification.FinishedMatch)]
        [InlineData(true, true, false, true, "room", "m", "room", "m", true, NetworkRoomJoinClassification.ResumeMatch)]
        [InlineData(true, true, false, true, "room", "m", "room", "other", true, NetworkRoomJoinClassification.InvalidSession)]
        [InlineData(true, true, false, true, "", "m", "", "m", true, NetworkRoomJoinClassification.InvalidSession)]
        public void RoomJoinIsClassifiedInPriorityOrder(bool resume, bool protocol, bool finished, bool allowsResume,
            string expectedRoom, string expectedMatch, string actualRoom, string actualMatch, bool seats, NetworkRoomJoinClassification expected)
        {
            Assert.Equal(expected, NetworkRecoveryRoomPolicy.Classify(resume, protocol, finished, allowsResume,
                expectedRoom, expectedMatch, actualRoom, actualMatch, seats));
        }

        /// <summary>
        /// Arguments are a leading flag, the disconnected team, the team that just acted, the team
        /// now on turn, the turn number, and then the grace flag and forfeit turn carried over from
        /// the previous evaluation.
        /// </summary>
        [Fact]
        public void DisconnectGraceGivesOneTurnThenForfeitsOnTheNextOwnTurn()
        {
            // White is disconnected; Black moves first.
            DisconnectGraceEvaluation e = DisconnectGracePolicy.EvaluateAfterTransition(false, Team.White, Team.Black, Team.White, 2, false, 0);
            // Handing the turn to the disconnected White on turn 2 starts nothing yet.
            Assert.Equal(DisconnectGraceDecision.None, e.Decision);
            // White's grace turn (e.g. its timeout) passes the turn back.
            e = DisconnectGracePolicy.EvaluateAfterTransition(false, Team.White, Team.White, Team.Black, 3, e.GraceTurnCompleted, e.ForfeitTurn);
            Assert.Equal(DisconnectGraceDecision.GraceTurnCompleted, e.Decision);
            Assert.True(e.GraceTurnCompleted);
            // Finishing the grace turn sets ForfeitTurn to 4, one past the turn number 3 that was
            // passed in.
            Assert.Equal(4, e.ForfeitTurn);
            // A four-chain choice keeps Black on turn 3: no forfeit yet.
            Assert.Equal(DisconnectGraceDecision.None,
                DisconnectGracePolicy.EvaluateAfterTransition(false, Team.White, Team.Black, Team.Black, 3, true, 4).Decision);
            // On turn 4, with the grace already used, the turn reaches White again and the result
            // is Forfeit, with ForfeitTurn kept at 4. The same inputs with the leading flag set
            // give None.
            DisconnectGraceEvaluation forfeit = DisconnectGracePolicy.EvaluateAfterTransition(false, Team.White, Team.Black, Team.White, 4, true, 4);
            Assert.Equal(DisconnectGraceDecision.Forfeit, forfeit.Decision);
            Assert.Equal(4, forfeit.ForfeitTurn);
            Assert.Equal(DisconnectGraceDecision.None,
                DisconnectGracePolicy.EvaluateAfterTransition(true, Team.White, Team.Black, Team.White, 4, true, 4).Decision);

            // Grace starts for false, false, true. Setting the first or the second flag while
            // clearing the third gives false.
            Assert.True(PlayerDeparturePolicy.ShouldStartDisconnectGrace(false, false, true));
            Assert.False(PlayerDeparturePolicy.ShouldStartDisconnectGrace(true, false, false));
            Assert.False(PlayerDeparturePolicy.ShouldStartDisconnectGrace(false, true, false));
        }

        [Fact]
        public void ResumeTicketsMustMatchVersionRoomAndExpiry()
        {
            // Arguments are room, match, stored version, current version, expiry and current time.
            // A null version and an empty version count as equal, and a ticket expiring at 100 is
            // valid at 99 but not at 100.
            Assert.True(ResumeTicketPolicy.IsStoredTicketValid("room", "m", "1.0", "1.0", 100, 99));
            Assert.True(ResumeTicketPolicy.IsStoredTicketValid("room", "m", null, "", 100, 99));
            Assert.False(ResumeTicketPolicy.IsStoredTicketValid("room", "m", "1.0", "1.1", 100, 99));
            Assert.False(ResumeTicketPolicy.IsStoredTicketValid("room", "m", "1.0", "1.0", 100, 100));
            // A whitespace room id or a null match id invalidates the ticket.
            Assert.False(ResumeTicketPolicy.IsStoredTicketValid(" ", "m", "1.0", "1.0", 100, 99));
            Assert.False(ResumeTicketPolicy.IsStoredTicketValid("room", null, "1.0", "1.0", 100, 99));

            // A match needs the final flag set, and the room comparison is case-sensitive, so
            // "Room" does not match "room".
            Assert.True(ResumeTicketPolicy.MatchesPlayingRoom("room", "m", "room", "m", true));
            Assert.False(ResumeTicketPolicy.MatchesPlayingRoom("room", "m", "room", "m", false));
            Assert.False(ResumeTicketPolicy.MatchesPlayingRoom("room", "m", "Room", "m", true));
        }

        [Fact]
        public void ExitKeepsTheSeatOnlyInAPlayingNetworkMatch()
        {
            // PreserveSeat needs exactly true, true, false, true; each of the next four rows flips
            // one of these flags and falls back to PermanentLeave.
            Assert.Equal(NetworkExitDisposition.PreserveSeat, NetworkExitPolicy.ClassifyApplicationQuit(true, true, false, true));
            Assert.Equal(NetworkExitDisposition.PermanentLeave, NetworkExitPolicy.ClassifyApplicationQuit(false, true, false, true));
            Assert.Equal(NetworkExitDisposition.PermanentLeave, NetworkExitPolicy.ClassifyApplicationQuit(true, false, false, true));
            Assert.Equal(NetworkExitDisposition.PermanentLeave, NetworkExitPolicy.ClassifyApplicationQuit(true, true, true, true));
            Assert.Equal(NetworkExitDisposition.PermanentLeave, NetworkExitPolicy.ClassifyApplicationQuit(true, true, false, false));

            // The third argument is optional. Across these four calls the result is true only when
            // the second flag is set together with the first or the third.
            Assert.True(ApplicationSuspensionPolicy.ShouldRetireWhenLocalClientCloses(true, true));
            Assert.True(ApplicationSuspensionPolicy.ShouldRetireWhenLocalClientCloses(false, true, true));
            Assert.False(ApplicationSuspensionPolicy.ShouldRetireWhenLocalClientCloses(true, false, true));
            Assert.False(ApplicationSuspensionPolicy.ShouldRetireWhenLocalClientCloses(false, true));
            // The room is not retired when either the first or the last flag is cleared.
            Assert.True(ApplicationSuspensionPolicy.ShouldRetireRoom(true, true, true, true, true));
            Assert.False(ApplicationSuspensionPolicy.ShouldRetireRoom(false, true, true, true, true));
            Assert.False(ApplicationSuspensionPolicy.ShouldRetireRoom(true, true, true, true, false));
        }

        /// <summary>
        /// Columns are the resume flag, the owned player count, the persisted view flag and the
        /// expiry flag. Without resuming, zero owned spawns a fresh player and one owned is reused.
        /// When resuming, one owned player is used even if expired, but without a persisted view
        /// recovery fails. With none owned the client waits while unexpired and fails once expired.
        /// Two owned players are rejected as duplicates.
        /// </summary>
        [Theory]
        [InlineData(false, 0, false, false, NetworkPlayerSpawnDecision.SpawnFreshPlayer)]
        [InlineData(false, 1, false, false, NetworkPlayerSpawnDecision.UseRestoredPlayer)]
        [InlineData(true, 1, true, true, NetworkPlayerSpawnDecision.UseRestoredPlayer)]
        [InlineData(true, 0, true, false, NetworkPlayerSpawnDecision.WaitForRestoredPlayer)]
        [InlineData(true, 0, true, true, NetworkPlayerSpawnDecision.RecoveryFailed)]
        [InlineData(true, 1, false, false, NetworkPlayerSpawnDecision.RecoveryFailed)]
        [InlineData(false, 2, true, false, NetworkPlayerSpawnDecision.RejectDuplicatePlayers)]
        public void PlayerSpawnDecision(bool resume, int owned, bool persistedView, bool expired, NetworkPlayerSpawnDecision expected)
        {
            Assert.Equal(expected, NetworkPlayerSpawnPolicy.Decide(resume, owned, persistedView, expired));
            // A negative owned count throws in every row, whatever the other flags are.
            Assert.Throws<ArgumentOutOfRangeException>(() => NetworkPlayerSpawnPolicy.Decide(resume, -1, persistedView, expired));
        }

        [Fact]
        public void InputNeedsAStartedUnfrozenAuthoritativeMatch()
        {
            // The baseline passes, and flipping any single flag rejects input. So the first three
            // flags and the last must be true, and the fourth and fifth must be false.
            Assert.True(NetworkInputPolicy.CanActInStartedMatch(true, true, true, false, false, true));
            for (int i = 0; i < 6; i++)
            {
                bool[] flags = { true, true, true, false, false, true };
                flags[i] = !flags[i];
                Assert.False(NetworkInputPolicy.CanActInStartedMatch(flags[0], flags[1], flags[2], flags[3], flags[4], flags[5]));
            }

            // Awaiting a commit needs the third flag and is refused once the second flag is set.
            Assert.True(NetworkActionWaitPolicy.ShouldAwaitCommit(true, false, true));
            Assert.False(NetworkActionWaitPolicy.ShouldAwaitCommit(true, false, false));
            Assert.False(NetworkActionWaitPolicy.ShouldAwaitCommit(true, true, true));
        }

        [Fact]
        public void RematchEpochsOnlyMoveForwardAndMustMatch()
        {
            // Epochs advance by one from zero. A negative epoch is an argument error, and
            // int.MaxValue throws instead of wrapping to a negative value.
            Assert.Equal(1, RematchEpochPolicy.NextEpoch(0));
            Assert.Throws<ArgumentOutOfRangeException>(() => RematchEpochPolicy.NextEpoch(-1));
            Assert.Throws<InvalidOperationException>(() => RematchEpochPolicy.NextEpoch(int.MaxValue));

            // A vote must name the same epoch with the flag clear, and epoch 0 is refused even
            // when both values agree.
            Assert.True(RematchEpochPolicy.IsVoteForEpoch(2, 2, false));
            Assert.False(RematchEpochPolicy.IsVoteForEpoch(2, 2, true));
            Assert.False(RematchEpochPolicy.IsVoteForEpoch(0, 0, false));
            Assert.False(RematchEpochPolicy.IsLoadedForEpoch(1, 2, false));
            Assert.True(RematchEpochPolicy.IsLoadedForEpoch(2, 2, false));

            // A start for epoch 2 is accepted while at epoch 1 with a matching, non-empty match
            // id. It is refused when already at 2, when the two epoch arguments differ, when the
            // match ids differ, or when both ids are empty.
            Assert.True(RematchEpochPolicy.ShouldAcceptStart(true, 1, 2, "m2", 2, "m2"));
            Assert.False(RematchEpochPolicy.ShouldAcceptStart(false, 1, 2, "m2", 2, "m2"));
            Assert.False(RematchEpochPolicy.ShouldAcceptStart(true, 2, 2, "m2", 2, "m2"));
            Assert.False(RematchEpochPolicy.ShouldAcceptStart(true, 1, 3, "m2", 2, "m2"));
            Assert.False(RematchEpochPolicy.ShouldAcceptStart(true, 1, 2, "m2", 2, "m1"));
            Assert.False(RematchEpochPolicy.ShouldAcceptStart(true, 1, 2, "", 2, ""));

            // Completion needs the third flag and two equal match ids that are not whitespace.
            Assert.True(RematchEpochPolicy.IsLocalInitializationComplete(true, true, true, "m2", "m2"));
            Assert.False(RematchEpochPolicy.IsLocalInitializationComplete(true, true, false, "m2", "m2"));
            Assert.False(RematchEpochPolicy.IsLocalInitializationComplete(true, true, true, "m1", "m2"));
            Assert.False(RematchEpochPolicy.IsLocalInitializationComplete(true, true, true, " ", " "));
        }

        [Fact]
        public void OccupancyCountsActivePlayers()
        {
            // Entries count when the predicate returns false, so { false, true, false } gives 2
            // and an empty array gives 0. A null array or a null predicate throws.
            Assert.Equal(2, RoomOccupancyPolicy.CountActivePlayers(new[] { false, true, false }, inactive => inactive));
            Assert.Equal(0, RoomOccupancyPolicy.CountActivePlayers(new bool[0], inactive => inactive));
            Assert.Throws<ArgumentNullException>(() => RoomOccupancyPolicy.CountActivePlayers<bool>(null, inactive => inactive));
            Assert.Throws<ArgumentNullException>(() => RoomOccupancyPolicy.CountActivePlayers(new[] { true }, null));
        }

        [Fact]
        public void FrameTimeHistogramCountsSlowFramesAndPercentiles()
        {
            BoundedFrameTimeHistogram histogram = new BoundedFrameTimeHistogram();
            // An empty histogram reports 0 for a percentile instead of throwing.
            Assert.Equal(0.0, histogram.Percentile(0.5));
            // The -5 sample is taken as 0 rather than rejected. That is why Count is 10 and the
            // average is 612.5 / 10 = 61.25, not 607.5 / 10 = 60.75.
            foreach (double ms in new[] { 16.6, 16.6, 40.0, 60.0, 10.0, 120.0, 300.0, 33.3, -5.0, 16.0 })
            {
                histogram.Add(ms);
            }

            Assert.Equal(10, histogram.Count);
            // Thresholds are strict: 16.0 is not over 16, and 33.3 is not counted over 33. That
            // leaves 40, 60, 120 and 300 as the four frames over 33.
            Assert.Equal(7, histogram.FramesOver16Milliseconds);
            Assert.Equal(4, histogram.FramesOver33Milliseconds);
            Assert.Equal(3, histogram.FramesOver50Milliseconds);
            Assert.Equal(2, histogram.FramesOver100Milliseconds);
            // The runs over 33 are 40, 60 and then 120, 300, separated by 10, so the longest run
            // is 2.
            Assert.Equal(2, histogram.LongestConsecutiveFramesOver33Milliseconds);
            Assert.Equal(300.0, histogram.MaximumMilliseconds);
            Assert.Equal(61.25, histogram.AverageMilliseconds, 6);
            // Percentiles do not return the raw samples: the median sample 16.6 reads as 16.75 and
            // the zeroed sample as 0.25, while the top percentile returns the 300 maximum.
            Assert.Equal(16.75, histogram.Percentile(0.5));
            Assert.Equal(0.25, histogram.Percentile(0.1));
            Assert.Equal(300.0, histogram.Percentile(1.0));

            // NaN and percentiles outside (0, 1] throw, and the failed Add leaves Count at 10.
            Assert.Throws<ArgumentOutOfRangeException>(() => histogram.Add(double.NaN));
            Assert.Throws<ArgumentOutOfRangeException>(() => histogram.Percentile(0.0));
            Assert.Throws<ArgumentOutOfRangeException>(() => histogram.Percentile(1.5));
            Assert.Equal(10, histogram.Count);
        }
    }
}
