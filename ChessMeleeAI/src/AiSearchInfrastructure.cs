/*
 * Holds the fixed-size transposition table and the per-search budget state. The table maps a
 * 64-bit key to one slot chosen by the low bits and decides which entry survives a collision.
 * AiSearchContext turns the settings' three time budgets into soft and hard deadlines measured
 * from its construction, and decides whether iterative deepening may begin another depth.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace ChessMelee.AI
{
    internal sealed class AiTranspositionTable
    {
        private readonly AiTranspositionEntry[] _entries;
        private readonly int _mask;

        public AiTranspositionTable(int requestedCapacity)
        {
            // Rounds the request up to a power of two, capped at 2^24 slots, so masking replaces a
            // modulo: 5000 gives 8192 slots and mask 8191; zero or negative gives one slot and
            // mask 0.
            var capacity = 1;
            var safeCapacity = Math.Max(1, requestedCapacity);
            while (capacity < safeCapacity && capacity < 1 << 24)
                capacity <<= 1;

            _entries = new AiTranspositionEntry[capacity];
            _mask = capacity - 1;
        }

        public int Probes { get; private set; }
        public int Hits { get; private set; }
        public int Stores { get; private set; }

        public bool TryGet(ulong key, out AiTranspositionEntry entry)
        {
            Probes++;
            entry = _entries[(int)(key & (uint)_mask)];
            // The full key is compared because distinct keys sharing low bits land in the same
            // slot.
            if (!entry.Occupied || entry.Key != key)
                return false;

            Hits++;
            return true;
        }

        public void Store(
            ulong key,
            int depth,
            int score,
            AiTranspositionBound bound,
            string bestActionKey,
            int generation
        )
        {
            var index = (int)(key & (uint)_mask);
            var existing = _entries[index];
            // A slot held by another key from the same generation is kept when the new result is
            // shallower, or equally deep and not a better bound. Example: existing depth 3 Exact
            // versus new depth 3 LowerBound, same generation, is kept; new depth 4 replaces it.
            // The same key or an older generation is always overwritten.
            if (
                existing.Occupied
                && existing.Key != key
                && existing.Generation == generation
                && (
                    depth < existing.Depth
                    || (depth == existing.Depth && (bound != AiTranspositionBound.Exact
                        || existing.Bound == AiTranspositionBound.Exact))
                )
            )
                return;

            _entries[index] = new AiTranspositionEntry
            {
                Occupied = true,
                Key = key,
                Depth = depth,
                Score = score,
                Bound = bound,
                BestActionKey = bestActionKey,
                Generation = generation,
            };
            Stores++;
        }
    }

    internal sealed partial class AiSearchContext
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private readonly int _softDeadlineMilliseconds;
        private readonly int _hardDeadlineMilliseconds;
        private readonly int _maxVisitedNodes;

        public int VisitedNodes;
        public int AlphaBetaCutoffs;
        public AiSearchStopReason StopReason;

        public AiSearchContext(AiSearchSettings settings, CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
            _maxVisitedNodes = Math.Max(0, settings.MaxVisitedNodes);
            var legacyDeadline = Math.Max(0, settings.TimeBudgetMilliseconds);
            // A positive soft or hard budget overrides TimeBudgetMilliseconds; otherwise both fall
            // back to it, and zero means no deadline.
            _softDeadlineMilliseconds = settings.SoftTimeBudgetMilliseconds > 0 ? settings.SoftTimeBudgetMilliseconds : legacyDeadline;
            _hardDeadlineMilliseconds = settings.HardTimeBudgetMilliseconds > 0 ? settings.HardTimeBudgetMilliseconds : legacyDeadline;
            // Keeps the soft deadline no later than the hard one: soft 500 with hard 300 becomes
            // 300.
            if (_softDeadlineMilliseconds > 0 && _hardDeadlineMilliseconds > 0 && _softDeadlineMilliseconds > _hardDeadlineMilliseconds)
                _softDeadlineMilliseconds = _hardDeadlineMilliseconds;
        }

        public long ElapsedMilliseconds => _stopwatch.ElapsedMilliseconds;
        public int HardDeadlineMilliseconds => _hardDeadlineMilliseconds;
        public long DeadlineOvershootMilliseconds => _hardDeadlineMilliseconds > 0
            ? Math.Max(0L, ElapsedMilliseconds - _hardDeadlineMilliseconds)
            : 0L;

        /// <summary>
        /// A soft-deadline stop is not an abort, since it only prevents starting a new depth.
        /// </summary>
        public bool IsAborted =>
            StopReason == AiSearchStopReason.HardDeadline
            || StopReason == AiSearchStopReason.NodeBudget
            || StopReason == AiSearchStopReason.Cancelled;

        public bool ShouldStartNextIteration(int completedDepth, int minimumDepth)
        {
            // An abort check comes first, so a hard stop overrides the minimum depth.
            if (ShouldAbort())
                return false;
            // Below the minimum depth a new iteration starts even after the soft deadline: with
            // minimumDepth 2 and completedDepth 1 this returns true.
            if (completedDepth < Math.Max(0, minimumDepth))
                return true;
            if (_softDeadlineMilliseconds <= 0 || _stopwatch.ElapsedMilliseconds < _softDeadlineMilliseconds)
                return true;

            StopReason = AiSearchStopReason.SoftDeadline;
            return false;
        }
    }
}
