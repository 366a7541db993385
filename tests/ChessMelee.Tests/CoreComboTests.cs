/*
 * Drives RuleEngine through the chain combos on small hand-built 9x9 boards and checks the events,
 * board and supplies each combo leaves. Boards come from CoreBoard's State and Builder strings.
 * Each token puts a piece definition at a cell, a trailing * makes it a spirit, and instance ids
 * follow token order from 1, with a newly placed piece taking the next id. Play applies an action
 * and updates the state through ref, and Reject returns the rejection code for an action. The
 * combos checked are: two in a line squeezes an enemy, three grants a special, four asks for a
 * capture or revive, and five ascends pieces to spirits.
 */
using System.Linq;
using ChessMelee.Core;
using Xunit;
using static ChessMelee.Tests.CoreBoard;

namespace ChessMelee.Tests
{
    public class CoreComboTests
    {
        /// <summary>
        /// The black special definitions a three-chain can grant. The grant tests set each of them
        /// to zero supply to steer the grant or exhaust it.
        /// </summary>
        private static readonly int[] BlackSpecials = { 3, 4, 5, 6, 7, 8, 9, 17 };
        private readonly RuleEngine _engine = new RuleEngine();

        [Fact]
        public void TwoChainMoveSqueezesAnUnbackedEnemy()
        {
            // Black piece 1 is at (4,2) and black piece 2 at (5,3); enemies sit at (4,4), (4,1)
            // and (4,0). Moving piece 2 to (4,3) forms the pair (4,2)-(4,3), with (4,4) beyond one
            // end and (4,1) beyond the other.
            GameState state = State("1@4,2 1@5,3 2@4,4 2@4,1 2@4,0");
            RuleTransition move = Play(_engine, ref state, new MovePieceAction(Team.Black, 2, P(5, 3), P(4, 3)));

            // The death comes between the move and the combo event, and the turn still passes
            // after a two-chain.
            Assert.Equal(new[] { RuleEventKind.PieceMoved, RuleEventKind.PieceDied, RuleEventKind.ComboTriggered, RuleEventKind.TurnChanged }, Kinds(move));
            RuleEvent combo = move.Events.Single(e => e.Kind == RuleEventKind.ComboTriggered);
            Assert.Equal(2, combo.ComboLength);
            Assert.Equal(new[] { P(4, 4) }, combo.Cells);
            Assert.Null(state.GetPieceAt(P(4, 4)));
            // The enemy backed by a team-mate on the same line survives.
            Assert.NotNull(state.GetPieceAt(P(4, 1)));
        }

        [Fact]
        public void TwoChainCapturesOnlyOnABasicPiecesMoveAndNeverSpirits()
        {
            // Placement into the pair.
            GameState placed = State("1@4,2 2@4,4");
            // Placing a basic piece into the gap forms the pair but captures nothing, because only
            // a move triggers the squeeze.
            Play(_engine, ref placed, PlaceBasic(Team.Black, 4, 3));
            Assert.NotNull(placed.GetPieceAt(P(4, 4)));

            // A special piece moving into the pair.
            GameState rook = State("1@4,2 6@6,3 2@4,4");
            // Piece 2 is a special here, so its move into the gap captures nothing either.
            Play(_engine, ref rook, new MovePieceAction(Team.Black, 2, P(6, 3), P(4, 3)));
            Assert.NotNull(rook.GetPieceAt(P(4, 4)));

            // A spirit at the end of the pair.
            GameState spirit = State("1@4,2 1@5,3 2@4,4*");
            // This is an ordinary basic move, but the enemy beyond the pair is a spirit, so it
            // survives.
            Play(_engine, ref spirit, new MovePieceAction(Team.Black, 2, P(5, 3), P(4, 3)));
            Assert.NotNull(spirit.GetPieceAt(P(4, 4)));
        }

        [Fact]
        public void ThreeChainGrantsASpecialPieceFromTheActorsSupply()
        {
            GameState state = State("1@4,2 1@4,3");
            // The grant is drawn from the state's random generator, so the generator state must
            // advance; the exhausted case below keeps it unchanged.
            ulong randomBefore = state.RandomState;
            RuleTransition place = Play(_engine, ref state, PlaceBasic(Team.Black, 4, 4));

            Assert.Equal(3, place.Events.Single(e => e.Kind == RuleEventKind.ComboTriggered).ComboLength);
            int granted = place.Events.Single(e => e.Kind == RuleEventKind.SpecialPieceGranted).PieceDefinitionId;
            // Which special comes out depends on the random state, so the test checks only that it
            // is a black special and that it moved from supply into stock.
            Assert.Contains(granted, BlackSpecials);
            Assert.Equal(new[] { granted }, state.Black.SpecialStock);
            Assert.Equal(state.Configuration.GetPieceDefinition(granted).MaxCount - 1, state.SpecialSupplyRemaining[granted]);
            Assert.NotEqual(randomBefore, state.RandomState);

            // The granted piece must be placed before the basic supply on Black's next turn.
            Play(_engine, ref state, PlaceBasic(Team.White, 0, 0));
            // With a special in stock, a basic placement is refused as PieceUnavailable.
            Assert.Equal(RuleRejectionCode.PieceUnavailable, Reject(_engine, state, PlaceBasic(Team.Black, 8, 8)));
            Play(_engine, ref state, new PlacePieceAction(Team.Black, granted, PieceSource.SpecialStock, P(8, 8)));
            Assert.Empty(state.Black.SpecialStock);
        }

        [Fact]
        public void ThreeChainGrantFollowsTheRemainingSupplyAndEachTiedLineCounts()
        {
            // Placing at (4,4) completes two three-chains at once: the line through (4,2) and
            // (4,3), and the line through (2,4) and (3,4).
            GameStateBuilder onlyHorse = Builder("1@4,2 1@4,3 1@2,4 1@3,4");
            foreach (int id in BlackSpecials)
            {
                // Only the horse keeps any supply, two pieces, so both grants are horses and its
                // supply drains to zero.
                onlyHorse.WithSpecialSupply(id, id == BlackHorse ? 2 : 0);
            }
            GameState state = onlyHorse.Build();
            RuleTransition place = Play(_engine, ref state, PlaceBasic(Team.Black, 4, 4));
            Assert.Equal(2, place.Events.Count(e => e.Kind == RuleEventKind.ComboTriggered));
            Assert.Equal(new[] { BlackHorse, BlackHorse }, state.Black.SpecialStock);
            Assert.Equal(0, state.SpecialSupplyRemaining[BlackHorse]);

            GameStateBuilder empty = Builder("1@4,2 1@4,3");
            foreach (int id in BlackSpecials)
            {
                empty.WithSpecialSupply(id, 0);
            }
            GameState exhausted = empty.Build();
            ulong randomBefore = exhausted.RandomState;
            // With every black special at zero the combo still fires, but nothing is granted and
            // no random draw is spent.
            RuleTransition none = Play(_engine, ref exhausted, PlaceBasic(Team.Black, 4, 4));
            Assert.Contains(RuleEventKind.ComboTriggered, Kinds(none));
            Assert.DoesNotContain(RuleEventKind.SpecialPieceGranted, Kinds(none));
            Assert.Empty(exhausted.Black.SpecialStock);
            Assert.Equal(randomBefore, exhausted.RandomState);
        }

        [Fact]
        public void FourChainCaptureChoiceTakesAnEnemyThenPassesTheTurn()
        {
            // Pieces 1-3 are black, piece 4 is a white non-spirit at (0,0) and piece 5 is a white
            // spirit at (8,8). The placement at (4,4) makes four in a line.
            GameState state = State("1@4,1 1@4,2 1@4,3 13@0,0 2@8,8*");
            RuleTransition place = Play(_engine, ref state, PlaceBasic(Team.Black, 4, 4));
            Assert.Contains(RuleEventKind.FourChainChoiceRequired, Kinds(place));
            // Until the choice is resolved, the turn stays with Black and the turn number does not
            // move.
            Assert.DoesNotContain(RuleEventKind.TurnChanged, Kinds(place));
            Assert.Equal(MatchPhase.AwaitingFourChainChoice, state.Phase);
            Assert.Equal(1, state.PendingFourChainChoices);
            Assert.Equal(Team.Black, state.CurrentTeam);
            Assert.Equal(1, state.TurnNumber);

            // While the choice is pending, ordinary placements and moves are refused by phase and
            // the opponent is refused by turn. A capture target must exist, belong to the enemy
            // and not be a spirit.
            Assert.Equal(RuleRejectionCode.WrongPhase, Reject(_engine, state, PlaceBasic(Team.Black, 8, 0)));
            Assert.Equal(RuleRejectionCode.WrongPhase, Reject(_engine, state, new MovePieceAction(Team.Black, 1, P(4, 1), P(3, 1))));
            Assert.Equal(RuleRejectionCode.WrongTurn, Reject(_engine, state, new FourChainCaptureAction(Team.White, 1)));
            Assert.Equal(RuleRejectionCode.TargetNotEnemy, Reject(_engine, state, new FourChainCaptureAction(Team.Black, 1)));
            Assert.Equal(RuleRejectionCode.TargetIsSpirit, Reject(_engine, state, new FourChainCaptureAction(Team.Black, 5)));
            Assert.Equal(RuleRejectionCode.PieceNotFound, Reject(_engine, state, new FourChainCaptureAction(Team.Black, 99)));

            RuleTransition capture = Play(_engine, ref state, new FourChainCaptureAction(Team.Black, 4));
            // Resolving the choice kills the target, adds it to its owner's graveyard and then
            // passes the turn.
            Assert.Equal(new[] { RuleEventKind.PieceDied, RuleEventKind.FourChainChoiceResolved, RuleEventKind.TurnChanged }, Kinds(capture));
            Assert.Null(state.GetPiece(4));
            Assert.Equal(new[] { WhiteRook }, state.White.Graveyard);
            Assert.Equal(MatchPhase.NormalTurn, state.Phase);
            Assert.Equal(0, state.PendingFourChainChoices);
            Assert.Equal(Team.White, state.CurrentTeam);
        }

        [Fact]
        public void FourChainReviveTakesTheLatestGraveyardPieceThenFallsBackToSupply()
        {
            // BlackHorse is added to the graveyard after BlackRook, so it is the latest entry and
            // the one revived.
            GameState state = Builder("1@4,1 1@4,2 1@4,3").AddGraveyard(Team.Black, BlackRook, BlackHorse).Build();
            Play(_engine, ref state, PlaceBasic(Team.Black, 4, 4));
            // A revive needs an empty cell on the 9x9 board; (0,9) lies one past the edge.
            Assert.Equal(RuleRejectionCode.CellOccupied, Reject(_engine, state, new FourChainReviveAction(Team.Black, P(4, 4))));
            Assert.Equal(RuleRejectionCode.OutOfBounds, Reject(_engine, state, new FourChainReviveAction(Team.Black, P(0, 9))));

            RuleTransition revive = Play(_engine, ref state, new FourChainReviveAction(Team.Black, P(8, 0)));
            RuleEvent revived = revive.Events.Single(e => e.Kind == RuleEventKind.PieceRevived);
            Assert.Equal(BlackHorse, revived.PieceDefinitionId);
            Assert.Equal(BlackHorse, state.GetPieceAt(P(8, 0)).DefinitionId);
            Assert.Equal(new[] { BlackRook }, state.Black.Graveyard);
            Assert.Equal(Team.White, state.CurrentTeam);
            Assert.Equal(MatchPhase.NormalTurn, state.Phase);

            // With an empty graveyard the revive falls back to a basic piece from supply. Together
            // with the placement, that leaves 18 basic pieces.
            GameState plain = State("1@4,1 1@4,2 1@4,3");
            Play(_engine, ref plain, PlaceBasic(Team.Black, 4, 4));
            Play(_engine, ref plain, new FourChainReviveAction(Team.Black, P(8, 0)));
            Assert.Equal(BlackBasic, plain.GetPieceAt(P(8, 0)).DefinitionId);
            Assert.Equal(18, plain.Black.RemainingBasicPieces);
        }

        [Fact]
        public void FiveChainAscendsItsBasicPiecesToSpirits()
        {
            // Piece 1 at (4,0) is a special, pieces 2-4 are basics, and the placement becomes
            // piece 5, making five in a line.
            GameState state = State("6@4,0 1@4,1 1@4,2 1@4,3");
            RuleTransition place = Play(_engine, ref state, PlaceBasic(Team.Black, 4, 4));

            Assert.Equal(5, place.Events.Single(e => e.Kind == RuleEventKind.ComboTriggered).ComboLength);
            // Only the basic pieces 2-5 ascend; the special at (4,0) stays normal even though it
            // is part of the five.
            Assert.Equal(new[] { 2, 3, 4, 5 }, place.Events.Where(e => e.Kind == RuleEventKind.PieceAscended).Select(e => e.PieceInstanceId));
            Assert.False(state.GetPieceAt(P(4, 0)).IsSpirit);
            Assert.All(Enumerable.Range(1, 4), column => Assert.True(state.GetPieceAt(P(4, column)).IsSpirit));
            Assert.Equal(Team.White, state.CurrentTeam);

            // Spirits no longer move nor extend a line.
            Play(_engine, ref state, PlaceBasic(Team.White, 0, 0));
            Assert.Equal(RuleRejectionCode.PieceIsSpirit, Reject(_engine, state, new MovePieceAction(Team.Black, 2, P(4, 1), P(5, 1))));
            // Placing at (4,5), next to the spirits, forms no combo because spirits do not extend
            // a line.
            RuleTransition next = Play(_engine, ref state, PlaceBasic(Team.Black, 4, 5));
            Assert.DoesNotContain(RuleEventKind.ComboTriggered, Kinds(next));
        }
    }
}
