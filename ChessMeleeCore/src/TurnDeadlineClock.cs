/*
 * Keeps the deadline for one turn against an injected time source, and FakeClock supplies a
 * settable source that only moves forward. StartTurn anchors the turn at the source's current time
 * with a deadline duration seconds later, while Restore sets the anchor and deadline directly.
 * Both of these reset the pause and claim state. Pause freezes the effective time, and Resume
 * pushes the anchor and deadline forward by the paused span. TryClaimTimeout grants one claim per
 * started turn once the effective time reaches the deadline, and Clear returns the clock to its
 * uninitialized state.
 */
using System;

namespace ChessMelee.Core
{
    /// <summary>
    /// Now is treated as seconds, since durations in seconds are added to it.
    /// </summary>
    public interface IAuthoritativeClock
    {
        double Now { get; }
    }

    /// <summary>
    /// Deterministic monotonic clock for focused timing tests.
    /// </summary>
    public sealed class FakeClock : IAuthoritativeClock
    {
        public double Now { get; private set; }

        public FakeClock(double initialTime = 0.0)
        {
            // Now starts at 0, so a negative initial time fails the monotonic check in Set.
            Set(initialTime);
        }

        public void Advance(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0.0)
                throw new ArgumentOutOfRangeException("seconds", "Clock advancement must be finite and non-negative.");
            Now += seconds;
        }

        public void Set(double absoluteTime)
        {
            if (double.IsNaN(absoluteTime) || double.IsInfinity(absoluteTime) || absoluteTime < Now)
                throw new ArgumentOutOfRangeException("absoluteTime", "Fake clock time must be finite and monotonic.");
            Now = absoluteTime;
        }
    }

    /// <summary>
    /// Pure timeout bookkeeping.
    /// Pauses extend the anchored deadline by exactly the observed pause interval.
    /// </summary>
    public sealed class TurnDeadlineClock
    {
        private readonly IAuthoritativeClock source;
        private bool timeoutClaimed;
        private bool paused;
        private double pausedAt;

        /// <summary>
        /// The -1 values mark "no turn"; IsInitialized stays false until StartTurn or Restore runs.
        /// </summary>
        public int TurnNumber { get; private set; } = -1;
        public double Anchor { get; private set; } = -1.0;
        public double Deadline { get; private set; } = -1.0;

        public TurnDeadlineClock(IAuthoritativeClock source)
        {
            this.source = source ?? throw new ArgumentNullException("source");
        }

        public bool IsInitialized { get { return TurnNumber > 0 && Anchor >= 0.0 && Deadline >= Anchor; } }
        public bool IsPaused { get { return paused; } }
        public bool TimeoutClaimed { get { return timeoutClaimed; } }

        public int RemainingSeconds
        {
            get
            {
                if (!IsInitialized) return 0;
                // While paused, EffectiveNow stays at pausedAt, so the remaining time does not
                // shrink.
                double remaining = Deadline - EffectiveNow;
                if (remaining <= 0.0) return 0;
                // Clamping avoids an overflowing cast. Ceiling rounds 0.2 seconds left up to 1; rounding
                // to microseconds first keeps (now + 30) - now, which can be 30.000000000000004, at 30.
                if (remaining >= int.MaxValue) return int.MaxValue;
                return (int)Math.Ceiling(Math.Round(remaining, 6));
            }
        }

        public void StartTurn(int turnNumber, double durationSeconds)
        {
            ValidateFinite(durationSeconds, "durationSeconds");
            if (durationSeconds <= 0.0) throw new ArgumentOutOfRangeException("durationSeconds", "Turn duration must be positive.");
            double now = source.Now;
            // Going through Restore means that starting a turn while paused drops the pause and
            // clears any earlier claim.
            Restore(turnNumber, now, now + durationSeconds);
        }

        public void Restore(int turnNumber, double anchor, double deadline)
        {
            if (turnNumber < 1) throw new ArgumentOutOfRangeException("turnNumber", "Turn number must be positive.");
            ValidateFinite(anchor, "anchor");
            ValidateFinite(deadline, "deadline");
            if (anchor < 0.0) throw new ArgumentOutOfRangeException("anchor", "Clock anchor cannot be negative.");
            // An equal deadline and anchor is allowed, giving a zero-length turn that can be
            // claimed at once.
            if (deadline < anchor) throw new ArgumentException("Deadline cannot precede its authoritative anchor.", "deadline");
            TurnNumber = turnNumber;
            Anchor = anchor;
            Deadline = deadline;
            timeoutClaimed = false;
            paused = false;
            pausedAt = -1.0;
        }

        public bool IsForTurn(int turnNumber)
        {
            return IsInitialized && TurnNumber == turnNumber;
        }

        /// <summary>
        /// Claims at most one timeout for the active turn. A false return leaves the clock usable for later checks.
        /// </summary>
        public bool TryClaimTimeout(int expectedTurnNumber)
        {
            // Reaching the deadline exactly counts as expired. For a deadline of 130, a call at
            // 129.9 returns false, one at 130 returns true, and any later call returns false until
            // the next StartTurn or Restore.
            if (!IsForTurn(expectedTurnNumber) || paused || timeoutClaimed || EffectiveNow < Deadline)
                return false;
            timeoutClaimed = true;
            return true;
        }

        public void Pause()
        {
            // A second Pause is ignored, so the pause interval is measured from the first call.
            if (!IsInitialized || paused) return;
            pausedAt = source.Now;
            paused = true;
        }

        public void Resume()
        {
            if (!IsInitialized || !paused) return;
            double now = source.Now;
            // Paused at 110 and resumed at 125, the clock adds 15, moving a deadline of 130 to
            // 145. Math.Max keeps a source that reads earlier than pausedAt from pulling the
            // deadline back.
            double elapsedPause = Math.Max(0.0, now - pausedAt);
            Anchor += elapsedPause;
            Deadline += elapsedPause;
            pausedAt = -1.0;
            paused = false;
        }

        /// <summary>
        /// Unlike Restore, this leaves IsInitialized false, so RemainingSeconds returns 0 and no
        /// timeout can be claimed.
        /// </summary>
        public void Clear()
        {
            TurnNumber = -1;
            Anchor = -1.0;
            Deadline = -1.0;
            timeoutClaimed = false;
            paused = false;
            pausedAt = -1.0;
        }

        private double EffectiveNow { get { return paused ? pausedAt : source.Now; } }

        private static void ValidateFinite(double value, string parameterName)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) throw new ArgumentException("Clock values must be finite.", parameterName);
        }
    }
}
