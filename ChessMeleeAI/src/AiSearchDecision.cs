/*
 * Defines the data passed into and out of an AI move search. A caller hands an IAiSearchStrategy a
 * game state, a team and an AiSearchSettings, and gets back an AiDecision. The decision carries
 * the chosen action, the root position it was searched from, how the action was picked, why the
 * search stopped, and node, timing and transposition counters. AiTranspositionEntry and
 * AiTranspositionBound describe one cached search result and are internal to the AI assembly.
 */
using System.Collections.Generic;
using ChessMelee.Core;

namespace ChessMelee.AI
{
    /// <summary>
    /// How the action in an AiDecision was picked. LegacyAiSearch sets StructuredTimeoutFallback
    /// for the fallback policy's move, DeterministicSeed for the top-ranked root candidate and
    /// CompletedIteration once a whole depth has finished.
    /// </summary>
    public enum AiDecisionSource
    {
        /// <summary>
        /// Left in place when a search returns before choosing anything, such as on a null state, a
        /// finished game or the wrong team to move.
        /// </summary>
        None = 0,
        DeterministicSeed = 1,
        CompletedIteration = 2,
        PartialRootTimeout = 3,
        StructuredTimeoutFallback = 4,
    }

    /// <summary>
    /// Why the search stopped. LegacyAiSearch only reports Completed, HardDeadline or NoLegalAction.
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
    /// Uses the usual alpha-beta meaning: Exact is the true score, Lower means the true score is at
    /// least Score, and Upper means it is at most Score.
    /// </summary>
    internal enum AiTranspositionBound
    {
        Exact = 0,
        Lower = 1,
        Upper = 2,
    }

    internal struct AiTranspositionEntry
    {
        /// <summary>
        /// A default struct has Occupied false, which tells an empty slot apart from a stored entry
        /// whose other fields happen to be zero.
        /// </summary>
        public bool Occupied;
        public ulong Key;
        public int Depth;
        public int Score;
        public AiTranspositionBound Bound;
        public string BestActionKey;
        public int Generation;
    }

    /// <summary>
    /// The chosen action with the root it was searched from and the search's statistics.
    /// </summary>
    public sealed class AiDecision
    {
        public GameAction Action;
        public int Score;
        public int CompletedDepth;
        public AiDecisionSource DecisionSource;
        public AiSearchStopReason StopReason;
        public bool TimedOut;
        /// <summary>
        /// Readonly, so it is filled in place; LegacyAiSearch adds only the chosen action.
        /// </summary>
        public readonly List<GameAction> PrincipalVariation = new List<GameAction>();
        public long RootRevision;
        public ulong RootStateHash;
        public ulong RootRandomState;
        public int EvaluationProfileVersion;
        public ulong EvaluationProfileFingerprint;
        public string SearchProfileId;
        public int VisitedNodes;
        public long ElapsedMilliseconds;
        public int NodesPerSecond;
        public int AlphaBetaCutoffs;
        public int HardDeadlineMilliseconds;
        public long DeadlineOvershootMilliseconds;
        public int TranspositionProbes;
        public int TranspositionHits;
        public int TranspositionStores;

        /// <summary>
        /// False on the early returns that never set Action.
        /// </summary>
        public bool HasAction => Action != null;
    }

    /// <summary>
    /// Depth, time and node budgets of one search. Budgets of 0 mean no limit; see
    /// AiSearchContext for how the time budgets fall back.
    /// </summary>
    public sealed class AiSearchSettings
    {
        public string ProfileId;
        public int MinDepth;
        public int MaxDepth;
        public int TimeBudgetMilliseconds;
        public int SoftTimeBudgetMilliseconds;
        public int HardTimeBudgetMilliseconds;
        public int MaxVisitedNodes;
        public int CandidateLimit;
        public int RootCandidateLimit;
        public int InnerCandidateLimit;
        public int PlacementRadius;
        public bool EnableTranspositionTable;
        public int TranspositionTableCapacity;
    }

    public interface IAiSearchStrategy
    {
        /// <summary>
        /// Takes the team expected to move in sourceState and returns a decision even when no move
        /// is chosen, so callers should check HasAction.
        /// </summary>
        AiDecision FindBestMove(GameState sourceState, Team team, AiSearchSettings settings);
    }
}
