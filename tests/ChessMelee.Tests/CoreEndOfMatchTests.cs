/*
 * Checks how RuleEngine ends a match: by concession, disconnect forfeit, a full board, exhausted
 * basic pieces, the optional uncatchable spirit lead and turn timeouts. It also checks
 * GameResultEvaluator and the spirit-potential queries. Each test builds a board from CoreBoard
 * notation, applies actions with Play, then reads state.Result and the emitted events. Reject
 * confirms that a finished match refuses further actions. Several cases first complete a
 * four-chain, so the end check has to wait until the pending choice is resolved.
 */
using System;
using System.Linq;
using ChessMelee.Core;
using Xunit;
using static ChessMelee.Tests.CoreBoard;

namespace ChessMelee.Tests
{
    public class CoreEndOfMatchTests
    {
        private readonly RuleEngine _engine = new RuleEngine();

        [Fact]
        public void ConcedeEndsTheMatchForTheOpponent()
        {
            // On an empty board, White concedes while it is Black's turn, so concession is
            // accepted out of turn.
            GameState state = State("");
            RuleTransition concede = Play(_engine, ref state, new ConcedeAction(Team.White));

            Assert.Equal(MatchOutcome.Win, state.Result.Outcome);
            Assert.Equal(Team.Black, state.Result.Winner);
            Assert.Equal(MatchEndReason.Concede, state.Result.Reason);
            Assert.Equal(MatchPhase.Finished, state.Phase);
            // Concession emits only MatchEnded, with no turn change.
            Assert.Equal(RuleEventKind.MatchEnded, concede.Events.Single().Kind);
            // After the end, both a placement and a second concession are refused as
            // MatchAlreadyFinished.
            Assert.Equal(RuleRejectionCode.MatchAlreadyFinished, Reject(_engine, state, PlaceBasic(Team.Black, 0, 0)));
            Assert.Equal(RuleRejectionCode.MatchAlreadyFinished, Reject(_engine, state, new ConcedeAction(Team.Black)));
        }

        [Fact]
        public void ConcedeAndForfeitCloseAPendingFourChainChoice()
        {
            GameState pending = State("1@4,1 1@4,2 1@4,3");
            Play(_engine, ref pending, PlaceBasic(Team.Black, 4, 4));

            // Both branches start from the state where Black's four-chain choice is pending, and
            // each ends the match a different way; either way the pending count drops to 0.
            GameState conceded = pending;
            Play(_engine, ref conceded, new ConcedeAction(Team.Black));
            Assert.Equal(0, conceded.PendingFourChainChoices);
            Assert.Equal(Team.White, conceded.Result.Winner);

            GameState forfeited = pending;
            // White forfeits while Black holds the pending choice, and Black wins by
            // DisconnectTimeout.
            Play(_engine, ref forfeited, new DisconnectForfeitAction(Team.White));
            Assert.Equal(0, forfeited.PendingFourChainChoices);
            Assert.Equal(Team.Black, forfeited.Result.Winner);
            Assert.Equal(MatchEndReason.DisconnectTimeout, forfeited.Result.Reason);
            Assert.Equal(MatchPhase.Finished, forfeited.Phase);
        }

        [Theory]
        [InlineData("1@0,0 2@0,1 2@1,0", MatchOutcome.Draw, Team.Black)]
        [InlineData("1@0,0 2@0,1 2@1,0*", MatchOutcome.Win, Team.White)]
        public void FullBoardIsScoredBySpiritsThenNormalPieces(string pieces, MatchOutcome outcome, Team winner)
        {
            // On a 2x2 board, Black's placement at (1,1) fills the last cell. First row: two
            // normal pieces each and no spirits, so a draw. Second row: White's spirit wins it for
            // White even though the normal counts are tied.
            GameState state = Builder(pieces, size: 2).Build();
            RuleTransition last = Play(_engine, ref state, PlaceBasic(Team.Black, 1, 1));

            Assert.Equal(outcome, state.Result.Outcome);
            Assert.Equal(winner, state.Result.Winner);
            Assert.Equal(MatchEndReason.BoardFull, state.Result.Reason);
            Assert.Equal(RuleEventKind.MatchEnded, last.Events.Last().Kind);
        }

        [Fact]
        public void RunningOutOfBasicPiecesEndsTheMatchOnceNoChoiceIsPending()
        {
            // With one basic piece left, Black's placement uses it up, and the match ends for
            // Black by PieceExhausted.
            GameState simple = Builder("").WithRemainingBasicPieces(Team.Black, 1).Build();
            Play(_engine, ref simple, PlaceBasic(Team.Black, 0, 0));
            Assert.Equal(Team.Black, simple.Result.Winner);
            Assert.Equal(MatchEndReason.PieceExhausted, simple.Result.Reason);

            GameState state = Builder("1@4,1 1@4,2 1@4,3 2@0,0").WithRemainingBasicPieces(Team.Black, 1).Build();
            // This placement also completes a four-chain, so the match stays open until the choice
            // is made.
            Play(_engine, ref state, PlaceBasic(Team.Black, 4, 4));
            Assert.False(state.Result.IsFinished);
            Assert.Equal(MatchOutcome.Ongoing, GameResultEvaluator.Evaluate(state).Outcome);
            // Nothing is left to revive, so only the capture remains.
            Assert.Equal(RuleRejectionCode.PieceUnavailable, Reject(_engine, state, new FourChainReviveAction(Team.Black, P(8, 8))));
            // Capturing piece 4, the white piece at (0,0), resolves the choice, and only then does
            // exhaustion end the match.
            RuleTransition capture = Play(_engine, ref state, new FourChainCaptureAction(Team.Black, 4));
            Assert.Equal(RuleEventKind.MatchEnded, capture.Events.Last().Kind);
            Assert.Equal(Team.Black, state.Result.Winner);
            Assert.Equal(MatchEndReason.PieceExhausted, state.Result.Reason);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UncatchableSpiritLeadEndsTheMatchOnlyWhenEnabled(bool enabled)
        {
            // A 4x4 board with a single black spirit; after Black's placement, the flag alone
            // decides whether that lead ends the match.
            GameConfiguration configuration = Config(4);
            configuration.EnableUncatchableSpiritLead = enabled;
            GameState state = Builder("1@0,0*", configuration: configuration).Build();
            Play(_engine, ref state, PlaceBasic(Team.Black, 3, 3));

            Assert.Equal(enabled, state.Result.IsFinished);
            if (enabled)
            {
                Assert.Equal(Team.Black, state.Result.Winner);
                Assert.Equal(MatchEndReason.UncatchableSpiritLead, state.Result.Reason);
            }
            else
            {
                Assert.Equal(Team.White, state.CurrentTeam);
            }
        }

        [Fact]
        public void TurnTimeoutPlacesTheOfferedPieceOnThePreviewedCell()
        {
            GameState state = State("1@4,4 2@0,0");
            CellPosition preview;
            // The preview query must name the same cell that the timeout then fills.
            Assert.True(RuleQueries.TryGetDeterministicTimeoutTarget(state, out preview));
            TurnTimeoutAction timeout = new TurnTimeoutAction(Team.Black);
            RuleTransition transition = Play(_engine, ref state, timeout);

            Assert.Equal(RuleEventKind.TurnTimedOut, transition.Events[0].Kind);
            RuleEvent placed = transition.Events.Single(e => e.Kind == RuleEventKind.PiecePlaced);
            Assert.Equal(preview, placed.To);
            Assert.Equal(BlackBasic, state.GetPieceAt(preview).DefinitionId);
            // Every event of the timeout carries the timeout action's id.
            Assert.All(transition.Events, e => Assert.Equal(timeout.ActionId, e.ActionId));
            Assert.Equal(Team.White, state.CurrentTeam);
        }

        [Fact]
        public void TurnTimeoutFallsBackToPassReviveOrLowestCapture()
        {
            // No piece to offer: the turn just passes.
            GameState pass = Builder("").WithRemainingBasicPieces(Team.Black, 0).Build();
            // With no basic pieces, the timeout emits only TurnTimedOut and TurnChanged and places
            // nothing.
            RuleTransition passed = Play(_engine, ref pass, new TurnTimeoutAction(Team.Black));
            Assert.Equal(new[] { RuleEventKind.TurnTimedOut, RuleEventKind.TurnChanged }, Kinds(passed));
            Assert.Empty(pass.Pieces);

            // A pending four-chain choice is resolved by a revive on the previewed cell.
            GameState revive = Builder("1@4,1 1@4,2 1@4,3").AddGraveyard(Team.Black, BlackRook).Build();
            Play(_engine, ref revive, PlaceBasic(Team.Black, 4, 4));
            CellPosition preview;
            // The preview also covers a pending choice: it names the cell the timed-out revive
            // fills with BlackRook from the graveyard.
            Assert.True(RuleQueries.TryGetDeterministicTimeoutTarget(revive, out preview));
            Play(_engine, ref revive, new TurnTimeoutAction(Team.Black));
            Assert.Equal(BlackRook, revive.GetPieceAt(preview).DefinitionId);
            Assert.Equal(Team.White, revive.CurrentTeam);

            // Without a revive candidate it captures the lowest-id enemy that is not a spirit.
            GameState capture = Builder("1@4,1 1@4,2 1@4,3 2@0,0* 2@8,8 2@7,7").WithRemainingBasicPieces(Team.Black, 1).Build();
            Play(_engine, ref capture, PlaceBasic(Team.Black, 4, 4));
            RuleTransition captured = Play(_engine, ref capture, new TurnTimeoutAction(Team.Black));
            Assert.Equal(5, captured.Events.Single(e => e.Kind == RuleEventKind.PieceDied).PieceInstanceId);
            Assert.NotNull(capture.GetPiece(4));
            Assert.NotNull(capture.GetPiece(6));
            Assert.Equal(MatchEndReason.PieceExhausted, capture.Result.Reason);
        }

        [Fact]
        public void EvaluatorAndSpiritRaceAnalysis()
        {
            Assert.Throws<ArgumentNullException>(() => GameResultEvaluator.Evaluate(null));
            Assert.Throws<ArgumentNullException>(() => GameResultEvaluator.AnalyzeSpiritRace(null));

            // On the 9x9 board: a black spirit at (0,0), a black basic at (0,1), a black special
            // at (0,2) and a white piece at (1,0), leaving 81 - 4 = 77 empty cells.
            GameState state = State("1@0,0* 1@0,1 6@0,2 2@1,0");
            SpiritRaceAnalysis analysis = GameResultEvaluator.AnalyzeSpiritRace(state);
            Assert.Equal(1, analysis.BlackSpirit);
            Assert.Equal(2, analysis.BlackNormal);
            Assert.Equal(1, analysis.BlackConvertibleBasic);
            Assert.Equal(1, analysis.WhiteNormal);
            Assert.Equal(77, analysis.EmptyCells);
            // Every cell but the spirit's own lies on a five-cell window free of spirits.
            Assert.Equal(80, analysis.SpiritFreeFiveChainCells);
            // Each maximum equals current spirits plus the 80 spirit-free cells: 0 + 80 for White
            // and 1 + 80 for Black. Neither side is out of reach, so there is no uncatchable
            // winner.
            Assert.Equal(80, analysis.MaxWhiteSpirit);
            Assert.Equal(81, analysis.MaxBlackSpirit);
            Team winner;
            Assert.False(analysis.TryGetUncatchableWinner(out winner));
            BoardSpiritPotential potential = BoardSpiritPotentialEvaluator.Analyze(state, Team.Black);
            // Only the basic at (0,1) counts as an on-board basic for Black; the spirit and the
            // special do not.
            Assert.Equal(1, potential.OnBoardBasicPieces);
            Assert.Equal(1, potential.PotentialBasicPieces);
            Assert.Equal(MatchOutcome.Ongoing, GameResultEvaluator.Evaluate(state).Outcome);

            // A finished result is returned as a copy.
            Play(_engine, ref state, new ConcedeAction(Team.Black));
            MatchResult result = GameResultEvaluator.Evaluate(state);
            // Changing the returned result must leave the winner in state.Result unchanged.
            result.Winner = Team.Black;
            Assert.Equal(Team.White, state.Result.Winner);
        }
    }
}
