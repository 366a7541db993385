/*
 * Factory methods that each return a new AiSearchSettings for one difficulty tier, so callers can
 * change the result without affecting other callers. The tiered profiles leave
 * TimeBudgetMilliseconds at 0 and set explicit soft and hard budgets, which AiSearchContext uses
 * directly. The legacy profile sets only the single budget, so its soft and hard deadlines both
 * become 900 ms. Each TranspositionTableCapacity given is a power of two, so the table uses it
 * unchanged.
 */
namespace ChessMelee.AI
{
    public static class AiSearchProfiles
    {
        /// <summary>
        /// The depth is fixed at 1. The soft budget ends 1000 ms before the hard one, so no new
        /// depth starts in the last second.
        /// </summary>
        public static AiSearchSettings CreateEasy() =>
            new AiSearchSettings
            {
                ProfileId = "easy-v4",
                MinDepth = 1,
                MaxDepth = 1,
                TimeBudgetMilliseconds = 0,
                SoftTimeBudgetMilliseconds = 9000,
                HardTimeBudgetMilliseconds = 10000,
                RootCandidateLimit = 12,
                InnerCandidateLimit = 6,
                CandidateLimit = 6,
                PlacementRadius = 2,
                EnableTranspositionTable = true,
                TranspositionTableCapacity = 8192,
            };

        /// <summary>
        /// Searches at least depth 2 and at most 3, with a 2000 ms gap between the soft and hard
        /// deadlines.
        /// </summary>
        public static AiSearchSettings CreateMedium() =>
            new AiSearchSettings
            {
                ProfileId = "medium-v3",
                MinDepth = 2,
                MaxDepth = 3,
                TimeBudgetMilliseconds = 0,
                SoftTimeBudgetMilliseconds = 18000,
                HardTimeBudgetMilliseconds = 20000,
                RootCandidateLimit = 28,
                InnerCandidateLimit = 14,
                CandidateLimit = 14,
                PlacementRadius = 2,
                EnableTranspositionTable = true,
                TranspositionTableCapacity = 32768,
            };

        /// <summary>
        /// Widest tier: more candidates at the root and inner nodes and a placement radius of 3.
        /// </summary>
        public static AiSearchSettings CreateHard() =>
            new AiSearchSettings
            {
                ProfileId = "hard-v3",
                MinDepth = 3,
                MaxDepth = 5,
                TimeBudgetMilliseconds = 0,
                SoftTimeBudgetMilliseconds = 27000,
                HardTimeBudgetMilliseconds = 30000,
                RootCandidateLimit = 36,
                InnerCandidateLimit = 18,
                CandidateLimit = 18,
                PlacementRadius = 3,
                EnableTranspositionTable = true,
                TranspositionTableCapacity = 131072,
            };

        /// <summary>
        /// A one-ply search with millisecond budgets: 15 ms soft and 20 ms hard.
        /// </summary>
        public static AiSearchSettings CreateEmergency() =>
            new AiSearchSettings
            {
                ProfileId = "emergency-v1",
                MinDepth = 1,
                MaxDepth = 1,
                TimeBudgetMilliseconds = 0,
                SoftTimeBudgetMilliseconds = 15,
                HardTimeBudgetMilliseconds = 20,
                RootCandidateLimit = 12,
                InnerCandidateLimit = 8,
                CandidateLimit = 8,
                PlacementRadius = 1,
                EnableTranspositionTable = true,
                TranspositionTableCapacity = 2048,
            };

        /// <summary>
        /// With the transposition table off, its capacity is left unset, and all three candidate
        /// limits are 48.
        /// </summary>
        public static AiSearchSettings CreateLegacyBaseline() =>
            new AiSearchSettings
            {
                ProfileId = "legacy-ai-v1",
                MinDepth = 1,
                MaxDepth = 3,
                TimeBudgetMilliseconds = 900,
                CandidateLimit = 48,
                RootCandidateLimit = 48,
                InnerCandidateLimit = 48,
                PlacementRadius = 2,
                EnableTranspositionTable = false,
            };
    }
}
