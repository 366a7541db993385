/*
 * Decides whether a match has ended and who won, based on spirit counts. AnalyzeSpiritRace tallies
 * spirit, normal and basic pieces and empty cells for each team. It then adds each team's board
 * potential from BoardSpiritPotentialEvaluator and caps each team's best reachable spirit count.
 * Evaluate applies the end conditions in a fixed order: an already finished result, a pending
 * four-chain choice, exhausted basic pieces, a full board, and finally an uncatchable lead when
 * that rule is enabled. ResolveScore ranks by spirit count, then by normal-piece count, and
 * otherwise declares a draw.
 */
using System;

namespace ChessMelee.Core
{
    public struct SpiritRaceAnalysis
    {
        public int BlackSpirit;
        public int WhiteSpirit;
        public int BlackNormal;
        public int WhiteNormal;
        public int BlackConvertibleBasic;
        public int WhiteConvertibleBasic;
        public int BlackBoardAdditionalSpirit;
        public int WhiteBoardAdditionalSpirit;

        /// <summary>
        /// Raw count of five-chain cells with zero spirit.
        /// </summary>
        public int SpiritFreeFiveChainCells;

        public int EmptyCells;
        public int MaxBlackSpirit;
        public int MaxWhiteSpirit;

        /// <summary>
        /// Whether one side is strictly ahead of every possible opponent endgame.
        /// </summary>
        public int BlackUncatchableMargin
        {
            // Positive when Black's current spirits exceed the most White could reach. Example:
            // Black 10 and White 4 spirits, with White potential 3, on a 19 board. MaxWhiteSpirit
            // is min(361 - 10, 4 + 3) = 7, so the margin is 3.
            get { return BlackSpirit - MaxWhiteSpirit; }
        }

        public int WhiteUncatchableMargin
        {
            get { return WhiteSpirit - MaxBlackSpirit; }
        }

        public bool TryGetUncatchableWinner(out Team winner)
        {
            // Black is tested first, so Black is reported if both margins are positive.
            if (BlackUncatchableMargin > 0)
            {
                winner = Team.Black;
                return true;
            }

            if (WhiteUncatchableMargin > 0)
            {
                winner = Team.White;
                return true;
            }

            // On false, the out value is Black only because C# requires it to be assigned. Callers
            // must ignore it.
            winner = Team.Black;
            return false;
        }
    }

    public static class GameResultEvaluator
    {
        public static MatchResult Evaluate(GameState state)
        {
            if (state == null)
            {
                throw new ArgumentNullException("state");
            }

            if (state.Result != null && state.Result.IsFinished)
            {
                // A finished result is returned as a clone so the caller cannot alter the state's
                // own result.
                return state.Result.Clone();
            }

            // While a four-chain choice is outstanding, the match is never scored, even if other
            // end conditions already hold.
            if (state.PendingFourChainChoices > 0 || state.Phase == MatchPhase.AwaitingFourChainChoice)
            {
                return MatchResult.Ongoing();
            }

            SpiritRaceAnalysis analysis = AnalyzeSpiritRace(state);

            // Exhaustion is checked before the board-full and lead checks, so its reason wins when
            // several conditions apply at once.
            if (state.Black.RemainingBasicPieces <= 0 || state.White.RemainingBasicPieces <= 0)
            {
                return ResolveScore(analysis, MatchEndReason.PieceExhausted);
            }

            if (analysis.EmptyCells == 0)
            {
                return ResolveScore(analysis, MatchEndReason.BoardFull);
            }

            Team uncatchableWinner;
            // The uncatchable lead ends the game early only when the configuration enables it.
            // Otherwise play continues until exhaustion or a full board.
            if (state.Configuration.EnableUncatchableSpiritLead &&
                analysis.TryGetUncatchableWinner(out uncatchableWinner))
            {
                return MatchResult.Win(uncatchableWinner, MatchEndReason.UncatchableSpiritLead);
            }

            return MatchResult.Ongoing();
        }

        public static SpiritRaceAnalysis AnalyzeSpiritRace(GameState state)
        {
            if (state == null)
            {
                throw new ArgumentNullException("state");
            }

            var analysis = new SpiritRaceAnalysis
            {
                EmptyCells = state.BoardSize * state.BoardSize
            };

            foreach (PieceState piece in state.Pieces)
            {
                // Each piece occupies one cell. Starting from BoardSize squared and subtracting
                // once per piece therefore gives the empty-cell count.
                analysis.EmptyCells -= 1;
                if (piece.Team == Team.Black)
                {
                    if (piece.IsSpirit)
                    {
                        analysis.BlackSpirit++;
                    }
                    else
                    {
                        analysis.BlackNormal++;
                        PieceDefinition blackDef = state.Configuration.GetPieceDefinition(piece.DefinitionId);
                        if (blackDef != null && blackDef.IsBasic)
                        {
                            analysis.BlackConvertibleBasic++;
                        }
                    }
                }
                else
                {
                    // Every piece that is not Black is tallied as White.
                    if (piece.IsSpirit)
                    {
                        analysis.WhiteSpirit++;
                    }
                    else
                    {
                        analysis.WhiteNormal++;
                        PieceDefinition whiteDef = state.Configuration.GetPieceDefinition(piece.DefinitionId);
                        if (whiteDef != null && whiteDef.IsBasic)
                        {
                            analysis.WhiteConvertibleBasic++;
                        }
                    }
                }
            }

            BoardSpiritPotential blackPotential = BoardSpiritPotentialEvaluator.Analyze(state, Team.Black);
            BoardSpiritPotential whitePotential = BoardSpiritPotentialEvaluator.Analyze(state, Team.White);
            analysis.BlackBoardAdditionalSpirit = blackPotential.MaximumAdditionalSpirit;
            analysis.WhiteBoardAdditionalSpirit = whitePotential.MaximumAdditionalSpirit;
            // Taken from Black's analysis only. The spirit-free cell count does not depend on
            // team, so White's value is the same.
            analysis.SpiritFreeFiveChainCells = blackPotential.SpiritFreeFiveChainCells;
            int totalCells = state.BoardSize * state.BoardSize;
            // Each team's maximum is its current spirits plus its board potential, capped by the
            // cells not already held by the opponent's spirits.
            analysis.MaxWhiteSpirit = Math.Min(totalCells - analysis.BlackSpirit, analysis.WhiteSpirit + analysis.WhiteBoardAdditionalSpirit);
            analysis.MaxBlackSpirit = Math.Min(totalCells - analysis.WhiteSpirit, analysis.BlackSpirit + analysis.BlackBoardAdditionalSpirit);

            return analysis;
        }

        /// <summary>
        /// Normal-piece counts break a tie in spirit counts. The reason passed in is kept for both
        /// wins and draws.
        /// </summary>
        private static MatchResult ResolveScore(SpiritRaceAnalysis statistics, MatchEndReason reason)
        {
            // 1. Compare raw spirit counts.
            if (statistics.BlackSpirit > statistics.WhiteSpirit)
            {
                return MatchResult.Win(Team.Black, reason);
            }
            if (statistics.WhiteSpirit > statistics.BlackSpirit)
            {
                return MatchResult.Win(Team.White, reason);
            }

            // 2. If totally equal, compare normal pieces.
            if (statistics.BlackNormal > statistics.WhiteNormal)
            {
                return MatchResult.Win(Team.Black, reason);
            }
            if (statistics.WhiteNormal > statistics.BlackNormal)
            {
                return MatchResult.Win(Team.White, reason);
            }

            // 3. Exhaustively tied scores mean a draw.
            return MatchResult.Draw(reason);
        }
    }
}
