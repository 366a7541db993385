/*
 * Records AI self-play results: one row per game with statistics split by color, and a batch that
 * keeps those rows next to per-profile totals. The batch totals are plain fields that the code
 * building the batch fills in. Nothing here recomputes them from Games, so they agree with the
 * rows only if that code updates both. The derived rates and averages divide those totals by
 * Games.Count or by a decision count, and return 0 when the divisor is zero. ToCsv exports only
 * the game rows, in list order.
 */
using System.Collections.Generic;
using System.Text;
using ChessMelee.Core;

namespace ChessMelee.AI
{
    /// <summary>
    /// One row per self-play game. The per-side fields are by color, not by contender or baseline.
    /// </summary>
    public sealed class AiSelfPlayGameResult
    {
        public int GameIndex;
        public ulong Seed;
        public string BlackProfileId;
        public string WhiteProfileId;
        public MatchOutcome Outcome;
        /// <summary>
        /// Only read for export when Outcome is MatchOutcome.Win. For any other outcome the CSV
        /// winner column is empty, whatever this holds.
        /// </summary>
        public Team Winner;
        public MatchEndReason EndReason;
        public int AppliedActions;
        public int IllegalActions;
        public long TotalThinkMilliseconds;
        public long BlackThinkMilliseconds;
        public long WhiteThinkMilliseconds;
        public int BlackDecisions;
        public int WhiteDecisions;
        /// <summary>
        /// Sum of completed depths over this color's decisions. Divide by BlackDecisions for an
        /// average, as the batch does per profile.
        /// </summary>
        public int BlackCompletedDepthTotal;
        public int WhiteCompletedDepthTotal;
        /// <summary>
        /// These decisions are still counted in BlackDecisions, so they pull the batch's average
        /// depth down.
        /// </summary>
        public int BlackZeroDepthDecisions;
        public int WhiteZeroDepthDecisions;
        public int BlackHardDeadlineStops;
        public int WhiteHardDeadlineStops;
        public long TotalVisitedNodes;
        public long TotalTranspositionHits;
        public bool ReachedActionLimit;
        /// <summary>
        /// Exported as 1 or 0 rather than as a boolean name.
        /// </summary>
        public bool ReplayVerified;
        public ulong FinalStateHash;
        public int BlackSpirit;
        public int WhiteSpirit;
        public int BlackNormal;
        public int WhiteNormal;
        public int BlackRemainingBasic;
        public int WhiteRemainingBasic;
        public int BlackSpecialStock;
        public int WhiteSpecialStock;
        public int BlackGraveyard;
        public int WhiteGraveyard;
    }

    /// <summary>
    /// Aggregates a batch of games between two profiles. Win counts and decision stats are kept per
    /// profile, whatever color it played.
    /// </summary>
    public sealed class AiSelfPlayBatchResult
    {
        /// <summary>
        /// The field cannot be reassigned, but the list can still be changed. Its Count is the
        /// divisor for both rates, so each game counted in the win and draw fields should also be
        /// added here.
        /// </summary>
        public readonly List<AiSelfPlayGameResult> Games = new List<AiSelfPlayGameResult>();
        public string ContenderProfileId;
        public string BaselineProfileId;
        /// <summary>
        /// The rates divide these counters by Games.Count, not by their sum. A row added without
        /// updating a counter lowers the rates.
        /// </summary>
        public int ContenderWins;
        public int BaselineWins;
        public int Draws;
        public int IllegalActions;
        public long TotalThinkMilliseconds;
        /// <summary>
        /// Divisor of AverageThinkMilliseconds. It covers both profiles' decisions, so it should
        /// match ContenderDecisions plus BaselineDecisions when filled consistently.
        /// </summary>
        public long TotalDecisions;
        public long ContenderThinkMilliseconds;
        public long ContenderDecisions;
        public long BaselineThinkMilliseconds;
        public long BaselineDecisions;
        public long ContenderCompletedDepthTotal;
        public long BaselineCompletedDepthTotal;
        public long ContenderZeroDepthDecisions;
        public long BaselineZeroDepthDecisions;
        public long ContenderHardDeadlineStops;
        public long BaselineHardDeadlineStops;

        /// <summary>
        /// A draw counts as half a win: 6 wins and 2 draws in 10 games give 0.7. With no games the
        /// rate is 0.
        /// </summary>
        public double ContenderScoreRate => Games.Count == 0
            ? 0
            : (ContenderWins + Draws * 0.5) / Games.Count;

        /// <summary>
        /// Draws add nothing here: 6 wins and 2 draws in 10 games give 0.6, against a score rate of
        /// 0.7.
        /// </summary>
        public double ContenderWinRate => Games.Count == 0
            ? 0
            : (double)ContenderWins / Games.Count;

        /// <summary>
        /// Averaged per decision, not per game. With no decisions the value is 0, which avoids
        /// dividing by zero.
        /// </summary>
        public double AverageThinkMilliseconds => TotalDecisions == 0
            ? 0
            : (double)TotalThinkMilliseconds / TotalDecisions;

        /// <summary>
        /// For example, 900 ms over 12 contender decisions gives 75. With zero decisions the value
        /// is 0 rather than NaN.
        /// </summary>
        public double ContenderAverageThinkMilliseconds => ContenderDecisions == 0
            ? 0
            : (double)ContenderThinkMilliseconds / ContenderDecisions;

        public double BaselineAverageThinkMilliseconds => BaselineDecisions == 0
            ? 0
            : (double)BaselineThinkMilliseconds / BaselineDecisions;

        /// <summary>
        /// For example, a depth total of 30 over 12 decisions gives 2.5.
        /// </summary>
        public double ContenderAverageCompletedDepth => ContenderDecisions == 0
            ? 0
            : (double)ContenderCompletedDepthTotal / ContenderDecisions;

        /// <summary>
        /// Uses the same zero-decision guard as the contender figure, so a baseline that never
        /// decided reports depth 0.
        /// </summary>
        public double BaselineAverageCompletedDepth => BaselineDecisions == 0
            ? 0
            : (double)BaselineCompletedDepthTotal / BaselineDecisions;

        /// <summary>
        /// Writes only the per-game rows, not the batch totals. The header and the appends must
        /// keep the same 34 columns in the same order. Enums are written by name and fields are not
        /// quoted.
        /// </summary>
        public string ToCsv()
        {
            var builder = new StringBuilder();
            // The header is written even when Games is empty, so an empty batch yields a single
            // header line.
            builder.AppendLine(
                "game,seed,blackProfile,whiteProfile,outcome,winner,reason,actions,illegal,thinkMs,"
                + "blackThinkMs,whiteThinkMs,blackDecisions,whiteDecisions,blackDepthTotal,"
                + "whiteDepthTotal,blackZeroDepth,whiteZeroDepth,blackHardDeadline,whiteHardDeadline,"
                + "nodes,ttHits,replayVerified,finalHash,blackSpirit,whiteSpirit,blackNormal,whiteNormal,"
                + "blackRemainingBasic,whiteRemainingBasic,blackSpecialStock,whiteSpecialStock,blackGraveyard,whiteGraveyard"
            );
            // Rows follow the order of Games, not GameIndex, so the CSV is sorted only if the list
            // was filled in order.
            for (var i = 0; i < Games.Count; i++)
            {
                var game = Games[i];
                // The last value ends the row with AppendLine instead of a comma. A new column
                // must be added both here and in the header, at the same position.
                builder
                    .Append(game.GameIndex).Append(',')
                    .Append(game.Seed).Append(',')
                    .Append(game.BlackProfileId).Append(',')
                    .Append(game.WhiteProfileId).Append(',')
                    .Append(game.Outcome).Append(',')
                    .Append(game.Outcome == MatchOutcome.Win ? game.Winner.ToString() : string.Empty).Append(',')
                    .Append(game.EndReason).Append(',')
                    .Append(game.AppliedActions).Append(',')
                    .Append(game.IllegalActions).Append(',')
                    .Append(game.TotalThinkMilliseconds).Append(',')
                    .Append(game.BlackThinkMilliseconds).Append(',')
                    .Append(game.WhiteThinkMilliseconds).Append(',')
                    .Append(game.BlackDecisions).Append(',')
                    .Append(game.WhiteDecisions).Append(',')
                    .Append(game.BlackCompletedDepthTotal).Append(',')
                    .Append(game.WhiteCompletedDepthTotal).Append(',')
                    .Append(game.BlackZeroDepthDecisions).Append(',')
                    .Append(game.WhiteZeroDepthDecisions).Append(',')
                    .Append(game.BlackHardDeadlineStops).Append(',')
                    .Append(game.WhiteHardDeadlineStops).Append(',')
                    .Append(game.TotalVisitedNodes).Append(',')
                    .Append(game.TotalTranspositionHits).Append(',')
                    .Append(game.ReplayVerified ? 1 : 0).Append(',')
                    .Append(game.FinalStateHash).Append(',')
                    .Append(game.BlackSpirit).Append(',')
                    .Append(game.WhiteSpirit).Append(',')
                    .Append(game.BlackNormal).Append(',')
                    .Append(game.WhiteNormal).Append(',')
                    .Append(game.BlackRemainingBasic).Append(',')
                    .Append(game.WhiteRemainingBasic).Append(',')
                    .Append(game.BlackSpecialStock).Append(',')
                    .Append(game.WhiteSpecialStock).Append(',')
                    .Append(game.BlackGraveyard).Append(',')
                    .Append(game.WhiteGraveyard).AppendLine();
            }
            // Each line ends with Environment.NewLine, which StringBuilder.AppendLine uses.
            return builder.ToString();
        }
    }
}
