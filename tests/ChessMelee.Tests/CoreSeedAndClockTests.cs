/*
 * Covers two parts of match setup: the seed policy that turns a match id into a random seed and
 * mints new ids, and the per-turn deadline clock. FakeClock supplies the time, so each test moves
 * time by hand and reads the deadline, the remaining whole seconds and timeout claims at exact
 * instants. A turn must be armed with StartTurn or Restore before a timeout can be claimed, and
 * Clear disarms it again.
 */
using System;
using ChessMelee.Core;
using Xunit;

namespace ChessMelee.Tests
{
    public class CoreSeedAndClockTests
    {
        [Fact]
        public void SameMatchIdGivesTheSameSeed()
        {
            AuthoritativeMatchIdentity identity = MatchRandomSeedPolicy.CreateNew("Local");
            // A new id is the scope, a dash and 32 lowercase hex digits. Its seed is exactly what
            // FromMatchId derives from that id, so any peer holding the id gets the same seed.
            Assert.Matches("^Local-[0-9a-f]{32}$", identity.MatchId);
            Assert.Equal(MatchRandomSeedPolicy.FromMatchId(identity.MatchId), identity.RandomSeed);
            Assert.NotEqual(identity.MatchId, MatchRandomSeedPolicy.CreateNew("Local").MatchId);
            Assert.NotEqual(MatchRandomSeedPolicy.FromMatchId("room-a"), MatchRandomSeedPolicy.FromMatchId("room-b"));
            // FNV-1a over UTF-16 code units, the same on every peer.
            Assert.Equal(unchecked((14695981039346656037UL ^ 'a') * 1099511628211UL), MatchRandomSeedPolicy.FromMatchId("a"));
        }

        [Fact]
        public void SeedPolicyRefusesBlankOrLongScopes()
        {
            // A whitespace-only id is refused, as is a null scope.
            Assert.Throws<ArgumentException>(() => MatchRandomSeedPolicy.FromMatchId(" "));
            Assert.Throws<ArgumentException>(() => MatchRandomSeedPolicy.CreateNew(null));
            Assert.Throws<ArgumentException>(() => MatchRandomSeedPolicy.CreateNew(new string('s', 65)));
            // A 65-character scope is refused, while 64 characters padded with spaces are accepted
            // and trimmed. The length limit therefore applies to the trimmed scope.
            Assert.StartsWith(new string('s', 64) + "-", MatchRandomSeedPolicy.CreateNew("  " + new string('s', 64) + " ").MatchId);
        }

        [Fact]
        public void TurnDeadlineClaimsOneTimeoutPerTurnOverAFakeClock()
        {
            FakeClock clock = new FakeClock(10.0);
            TurnDeadlineClock deadline = new TurnDeadlineClock(clock);
            Assert.False(deadline.IsInitialized);
            Assert.Equal(0, deadline.RemainingSeconds);

            // Starting turn 1 at time 10 with 30 seconds puts the deadline at 40.
            deadline.StartTurn(1, 30.0);
            Assert.Equal(40.0, deadline.Deadline);
            clock.Advance(29.5);
            // At 39.5 only half a second is left, which is reported as 1, and the claim still
            // fails because the deadline has not been reached.
            Assert.Equal(1, deadline.RemainingSeconds);
            Assert.False(deadline.TryClaimTimeout(1));
            clock.Advance(0.5);
            // At exactly 40 the deadline is reached, but a claim naming another turn fails. The
            // right turn claims once, and a repeated claim fails.
            Assert.False(deadline.TryClaimTimeout(2));
            Assert.True(deadline.TryClaimTimeout(1));
            Assert.False(deadline.TryClaimTimeout(1));
            Assert.Equal(0, deadline.RemainingSeconds);

            // A new turn re-arms the clock, as GameMgr does when Core's turn number changes.
            Assert.False(deadline.IsForTurn(2));
            deadline.StartTurn(2, 30.0);
            Assert.True(deadline.IsForTurn(2));
            Assert.False(deadline.TimeoutClaimed);

            // A just-started 30 s turn reads 30 at a start time where (now + 30) - now is 30.000000000000004.
            clock.Set(40.4);
            deadline.StartTurn(3, 30.0);
            Assert.Equal(30, deadline.RemainingSeconds);
        }

        [Fact]
        public void PauseFreezesTheCountdownAndExtendsTheDeadline()
        {
            // The deadlines asserted below imply this clock starts at 0: turn 3 runs to 10, and
            // pausing at 4 leaves 6 seconds.
            FakeClock clock = new FakeClock();
            TurnDeadlineClock deadline = new TurnDeadlineClock(clock);
            deadline.StartTurn(3, 10.0);
            clock.Advance(4.0);
            deadline.Pause();
            clock.Advance(100.0);
            // A second Pause while already paused changes nothing: after 100 paused seconds, 6
            // still remain and no timeout can be claimed.
            deadline.Pause();
            Assert.Equal(6, deadline.RemainingSeconds);
            Assert.False(deadline.TryClaimTimeout(3));
            // Resuming at 104 shifts both the anchor (0 to 100) and the deadline (10 to 110) by
            // the 100 paused seconds, which keeps the 6 seconds that were left.
            deadline.Resume();
            Assert.Equal(110.0, deadline.Deadline);
            Assert.Equal(100.0, deadline.Anchor);
            clock.Advance(6.0);
            Assert.True(deadline.TryClaimTimeout(3));

            // After Clear no turn is armed, so even a claim for the turn that just timed out
            // fails.
            deadline.Clear();
            Assert.False(deadline.IsInitialized);
            Assert.False(deadline.TryClaimTimeout(3));
        }

        [Fact]
        public void ClockRefusesInvalidTimes()
        {
            FakeClock clock = new FakeClock(5.0);
            TurnDeadlineClock deadline = new TurnDeadlineClock(clock);
            Assert.Throws<ArgumentNullException>(() => new TurnDeadlineClock(null));
            // A zero or NaN duration and a turn number of 0 are refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => deadline.StartTurn(1, 0.0));
            Assert.Throws<ArgumentException>(() => deadline.StartTurn(1, double.NaN));
            Assert.Throws<ArgumentOutOfRangeException>(() => deadline.StartTurn(0, 10.0));
            // In Restore, a negative start, a deadline before its start and an infinite deadline
            // are all refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => deadline.Restore(1, -1.0, 3.0));
            Assert.Throws<ArgumentException>(() => deadline.Restore(1, 5.0, 4.0));
            Assert.Throws<ArgumentException>(() => deadline.Restore(1, 5.0, double.PositiveInfinity));
            // None of the refused calls left the clock armed.
            Assert.False(deadline.IsInitialized);

            // FakeClock refuses to move backwards, whether by a negative step or by setting an
            // earlier time, and refuses a NaN start; its time stays at 5.
            Assert.Throws<ArgumentOutOfRangeException>(() => clock.Advance(-1.0));
            Assert.Throws<ArgumentOutOfRangeException>(() => clock.Set(4.0));
            Assert.Throws<ArgumentOutOfRangeException>(() => new FakeClock(double.NaN));
            Assert.Equal(5.0, clock.Now);

            // A restored turn whose deadline has passed times out once again.
            deadline.Restore(4, 0.0, 5.0);
            Assert.True(deadline.TryClaimTimeout(4));
        }
    }
}
