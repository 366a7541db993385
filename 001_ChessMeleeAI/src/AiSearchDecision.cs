using ChessMelee.Core;

namespace ChessMelee.AI
{
    /// <summary>
    /// Records which stage produced the returned action: the ordering seed, a completed depth, or
    /// the timeout fallback.
    /// </summary>
    public enum AiDecisionSource
    {
        None = 0,
        DeterministicSeed = 1,
        CompletedIteration = 2,
        PartialRootTimeout = 3,
        StructuredTimeoutFallback = 4,
    }

    /// <summary>
    /// Why the search stopped. This strategy only reports Completed, HardDeadline or NoLegalAction.
    /// </summary>
    public enum AiSearchStopReason
    {
        None = 0,
        Completed = 1,
        SoftDeadline = 2,
        HardDeadline = 3,
        NodeBudget = 4,
        Cancelled = 5,
        NoLegalAction = 6,
    }

    /// <summary>
    /// States whether a stored score is exact or only a lower or upper alpha-beta bound.
    /// </summary>
    internal enum AiTranspositionBound
    {
        Exact = 0,
        Lower = 1,
        Upper = 2,
    }

    /// <summary>
    /// Occupied marks a live slot, and Generation tells entries from different searches apart.
    /// </summary>
    internal struct AiTranspositionEntry
    {
        public bool Occupied;
        public ulong Key;
        public int Depth;
        public int Score;
        public AiTranspositionBound Bound;
        public string BestActionKey;
        public int Generation;
    }

    public interface IAiSearchStrategy
    {
        AiDecision FindBestMove(GameState sourceState, Team team, AiSearchSettings settings);
    }
}
