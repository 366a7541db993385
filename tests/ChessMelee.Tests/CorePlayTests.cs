/*
 * Drives the rule engine through placements, rejections, turn policies, piece movement and
 * captures. Boards use a compact notation: each entry is a definition id, then @, then a
 * row,column cell, and a trailing * marks a spirit. Each test builds a state, plays actions
 * through helpers that store the resulting state, and checks turn order, revision, supplies,
 * stock, graveyard and hashes. Movement is data driven: each definition's legal targets are
 * compared with an exact list, with the engine's listed move actions, and with the outcome of
 * playing every target from the same starting state.
 */
using System.Collections.Generic;
using System.Linq;
using ChessMelee.Core;
using Xunit;
using static ChessMelee.Tests.CoreBoard;

namespace ChessMelee.Tests
{
    public class CorePlayTests
    {
        private readonly RuleEngine _engine = new RuleEngine();

        [Fact]
        public void PlacementsAlternateTurns()
        {
            GameState initial = State("");
            GameState state = initial;
            // One Black basic placement emits PiecePlaced and then TurnChanged. It hands the turn
            // to White, moves the turn number from 1 to 2 and the revision from 0 to 1, and spends
            // one of the 20 basic pieces.
            RuleTransition first = Play(_engine, ref state, PlaceBasic(Team.Black, 4, 4));

            Assert.Equal(new[] { RuleEventKind.PiecePlaced, RuleEventKind.TurnChanged }, Kinds(first));
            Assert.Equal(Team.White, state.CurrentTeam);
            Assert.Equal(2, state.TurnNumber);
            Assert.Equal(1, state.Revision);
            Assert.Equal(19, state.Black.RemainingBasicPieces);
            Assert.Equal(Team.Black, state.GetPieceAt(P(4, 4)).Team);
            // The transition's hashes chain: the previous hash is the starting state's, and the
            // new hash is the resulting state's.
            Assert.Equal(GameStateHasher.Compute(initial), first.PreviousStateHash);
            Assert.Equal(GameStateHasher.Compute(state), first.StateHash);
            // Apply works on a clone: the caller's state is untouched.
            Assert.Null(initial.GetPieceAt(P(4, 4)));
            Assert.Equal(0, initial.Revision);

            Play(_engine, ref state, PlaceBasic(Team.White, 0, 0));
            Assert.Equal(Team.Black, state.CurrentTeam);
            Assert.Equal(3, state.TurnNumber);
            Assert.Equal(19, state.White.RemainingBasicPieces);
        }

        [Fact]
        public void SpecialStockIsPlacedBeforeBasicSupplyInGrantOrder()
        {
            GameState state = Builder("").AddStock(Team.Black, BlackRook, BlackHorse).Build();
            int rookSupply = state.SpecialSupplyRemaining[BlackRook];

            // Stock holds a rook and then a horse. While stock is non-empty, only its first entry
            // may be placed, so basic supply, the second stock entry and a graveyard-sourced rook
            // are all refused.
            Assert.Equal(RuleRejectionCode.PieceUnavailable, Reject(_engine, state, PlaceBasic(Team.Black, 0, 0)));
            Assert.Equal(RuleRejectionCode.PieceUnavailable, Reject(_engine, state, new PlacePieceAction(Team.Black, BlackHorse, PieceSource.SpecialStock, P(0, 0))));
            Assert.Equal(RuleRejectionCode.PieceUnavailable, Reject(_engine, state, new PlacePieceAction(Team.Black, BlackRook, PieceSource.Graveyard, P(0, 0))));

            // Placing the rook from stock leaves only the horse, leaves the 20 basic pieces
            // untouched, and does not change the shared special supply count.
            Play(_engine, ref state, new PlacePieceAction(Team.Black, BlackRook, PieceSource.SpecialStock, P(0, 0)));
            Assert.Equal(BlackRook, state.GetPieceAt(P(0, 0)).DefinitionId);
            Assert.Equal(new[] { BlackHorse }, state.Black.SpecialStock);
            Assert.Equal(20, state.Black.RemainingBasicPieces);
            Assert.Equal(rookSupply, state.SpecialSupplyRemaining[BlackRook]);
        }

        [Fact]
        public void WrongOrInvalidActionsAreRejectedWithTheirCodes()
        {
            // Pieces get instance ids 1 to 4 in the order written. The piece at 6,6 is a spirit,
            // and the piece at 4,5 is White's.
            GameState state = Builder("1@4,4 2@4,5 1@6,6* 9@7,7").Build();
            // A stale expected revision (3 against 0) is refused with nothing changed: both hashes
            // stay equal and no events are produced.
            RuleTransition stale = _engine.Apply(state, new PlacePieceAction(Team.Black, BlackBasic, PieceSource.BasicSupply, P(0, 0)) { ExpectedRevision = 3 });
            Assert.Equal(RuleRejectionCode.StateVersionMismatch, stale.Result.RejectionCode);
            Assert.Equal(stale.PreviousStateHash, stale.StateHash);
            Assert.Empty(stale.Events);

            Assert.Equal(RuleRejectionCode.NullState, _engine.Validate(null, PlaceBasic(Team.Black, 0, 0)).RejectionCode);
            Assert.Equal(RuleRejectionCode.NullAction, _engine.Validate(state, null).RejectionCode);
            // Placements and timeouts by the team that is not on turn are both refused as
            // WrongTurn.
            Assert.Equal(RuleRejectionCode.WrongTurn, Reject(_engine, state, PlaceBasic(Team.White, 0, 0)));
            Assert.Equal(RuleRejectionCode.WrongTurn, Reject(_engine, state, new TurnTimeoutAction(Team.White)));
            Assert.Equal(RuleRejectionCode.CellOccupied, Reject(_engine, state, PlaceBasic(Team.Black, 4, 5)));
            Assert.Equal(RuleRejectionCode.OutOfBounds, Reject(_engine, state, PlaceBasic(Team.Black, -1, 0)));
            Assert.Equal(RuleRejectionCode.PieceDefinitionNotFound, Reject(_engine, state, new PlacePieceAction(Team.Black, 99, PieceSource.BasicSupply, P(0, 0))));
            Assert.Equal(RuleRejectionCode.PieceColorMismatch, Reject(_engine, state, new PlacePieceAction(Team.Black, WhiteBasic, PieceSource.BasicSupply, P(0, 0))));
            // A Black definition that is not the basic piece cannot come from basic supply.
            Assert.Equal(RuleRejectionCode.PieceUnavailable, Reject(_engine, state, new PlacePieceAction(Team.Black, BlackRook, PieceSource.BasicSupply, P(0, 0))));

            // The Black basic piece at 4,4 may not move two cells, and it may not step onto the
            // White piece next to it at 4,5.
            Assert.Equal(RuleRejectionCode.IllegalMove, Reject(_engine, state, new MovePieceAction(Team.Black, 1, P(4, 4), P(4, 2))));
            Assert.Equal(RuleRejectionCode.IllegalMove, Reject(_engine, state, new MovePieceAction(Team.Black, 1, P(4, 4), P(4, 5))));
            // The id and the origin must agree: the right id with the wrong origin, and an unknown
            // id, both give PieceNotFound.
            Assert.Equal(RuleRejectionCode.PieceNotFound, Reject(_engine, state, new MovePieceAction(Team.Black, 1, P(3, 4), P(2, 4))));
            Assert.Equal(RuleRejectionCode.PieceNotFound, Reject(_engine, state, new MovePieceAction(Team.Black, 42, P(4, 4), P(3, 4))));
            Assert.Equal(RuleRejectionCode.PieceNotOwned, Reject(_engine, state, new MovePieceAction(Team.Black, 2, P(4, 5), P(3, 5))));
            Assert.Equal(RuleRejectionCode.PieceIsSpirit, Reject(_engine, state, new MovePieceAction(Team.Black, 3, P(6, 6), P(5, 6))));
            // Rows run from 0 to 8, so row 9 is off the board.
            Assert.Equal(RuleRejectionCode.OutOfBounds, Reject(_engine, state, new MovePieceAction(Team.Black, 4, P(7, 7), P(9, 7))));
            // Four-chain actions are refused as WrongPhase while no four-chain choice is pending.
            Assert.Equal(RuleRejectionCode.WrongPhase, Reject(_engine, state, new FourChainCaptureAction(Team.Black, 2)));
            Assert.Equal(RuleRejectionCode.WrongPhase, Reject(_engine, state, new FourChainReviveAction(Team.Black, P(0, 0))));

            // Validate agrees with Apply and never touches the state.
            Assert.True(_engine.Validate(state, PlaceBasic(Team.Black, 0, 0)).Accepted);
            Assert.Equal(0, state.Revision);
        }

        [Fact]
        public void ExternallyControlledPolicyLetsEitherTeamActAndKeepsTheActorsTurn()
        {
            GameConfiguration configuration = Config();
            // Under ExternallyControlled, White may act on Black's opening turn. Whichever team
            // acts becomes the current team, and the turn number still advances.
            configuration.TurnPolicy = TurnPolicy.ExternallyControlled;
            GameState state = new GameStateBuilder(configuration, "ext").Build();

            Play(_engine, ref state, PlaceBasic(Team.White, 0, 0));
            Assert.Equal(Team.White, state.CurrentTeam);
            Assert.Equal(2, state.TurnNumber);
            Play(_engine, ref state, PlaceBasic(Team.Black, 8, 8));
            Assert.Equal(Team.Black, state.CurrentTeam);
        }

        public static IEnumerable<object[]> MovementCases()
        {
            // definition, origin, other pieces, expected targets
            yield return new object[] { BlackBasic, "4,4", "2@3,4 1@4,5", "5,4 4,3" };
            // Slides stop just before the friend at 2,4, and stop on the enemy at 4,6, which is
            // captured.
            yield return new object[] { BlackRook, "4,4", "2@4,6 1@2,4", "4,5 4,6 3,4 5,4 6,4 7,4 8,4 4,3 4,2 4,1 4,0" };
            yield return new object[] { BlackKing, "4,4", "2@3,3 1@5,5", "3,3 3,4 3,5 4,3 4,5 5,3 5,4" };
            // Lines run straight and diagonally: the slide ends with a capture at 2,2 and stops
            // short of the friend at 4,6.
            yield return new object[] { BlackQueen, "4,4", "2@2,2 1@4,6", "3,3 2,2 4,5 5,4 6,4 7,4 8,4 3,4 2,4 1,4 0,4 4,3 4,2 4,1 4,0 5,5 6,6 7,7 8,8 5,3 6,2 7,1 8,0 3,5 2,6 1,7 0,8" };
            // The piece at 3,4 blocks both jumps toward row 2, so 2,3 and 2,5 are missing. 6,5 is
            // a capture, and the friend at 6,3 is excluded.
            yield return new object[] { BlackHorse, "4,4", "2@3,4 2@6,5 1@6,3", "6,5 5,6 5,2 3,6 3,2" };
            // Empty cells along a line are reachable up to the first piece. A capture needs
            // exactly one piece in between: 4,8 over the friend at 4,6, and 0,4 over the enemy at
            // 2,4.
            yield return new object[] { BlackCannon, "4,4", "1@4,6 2@4,8 2@2,4 2@0,4", "4,5 4,8 4,3 4,2 4,1 4,0 5,4 6,4 7,4 8,4 3,4 0,4" };
            // Row 5 is reachable but row 3 is not. The enemy at 5,3 is a diagonal capture, while
            // the enemy at 3,5 and the empty cell 5,5 are not targets.
            yield return new object[] { BlackSoldier, "4,4", "2@5,3 2@3,5 1@4,3", "5,4 4,5 5,3" };
            // Two-cell diagonal jumps: 2,2 is blocked by the piece on 3,3 in between, 6,2 holds a
            // friend, 6,6 is a capture, and 2,6 is empty.
            yield return new object[] { BlackMinister, "4,4", "2@6,6 1@3,3 1@6,2", "2,6 6,6" };
            // The guard's targets depend on the definition-3 piece. From 3,4 beside it, only 4,5
            // and 4,3 are reachable. From 0,0 it reaches the diagonal up to 3,3, and with no such
            // piece it has no targets.
            yield return new object[] { BlackGuard, "3,4", "3@4,4", "4,5 4,3" };
            yield return new object[] { BlackGuard, "0,0", "3@4,4", "1,1 2,2 3,3" };
            yield return new object[] { BlackGuard, "0,0", "", "" };
        }

        [Theory]
        [MemberData(nameof(MovementCases))]
        public void EachMovementKindMovesAndCapturesByItsRule(int definitionId, string origin, string others, string expected)
        {
            CellPosition from = Cells(origin)[0];
            GameState state = Builder(definitionId + "@" + origin + " " + others).Build();
            PieceState piece = state.GetPieceAt(from);

            List<CellPosition> targets = MovementRules.GetLegalTargets(state, piece);
            Assert.Equal(Cells(expected).OrderBy(c => c.Row).ThenBy(c => c.Column), targets.OrderBy(c => c.Row).ThenBy(c => c.Column));
            // The engine's move list for this piece must contain as many entries as there are
            // targets.
            Assert.Equal(targets.Count, _engine.GetLegalActions(state, Team.Black).OfType<MovePieceAction>().Count(m => m.PieceInstanceId == piece.InstanceId));

            foreach (CellPosition target in targets)
            {
                // Each target is played from the same starting state; the state variable is left
                // unchanged because Play applies to a clone.
                GameState after = state;
                int enemiesBefore = state.Pieces.Count(p => p.Team == Team.White);
                PieceState victim = state.GetPieceAt(target);
                Play(_engine, ref after, new MovePieceAction(Team.Black, piece.InstanceId, from, target));
                Assert.Equal(piece.InstanceId, after.GetPieceAt(target).InstanceId);
                Assert.Null(after.GetPieceAt(from));
                if (victim != null)
                {
                    Assert.Null(after.GetPiece(victim.InstanceId));
                    Assert.Equal(enemiesBefore - 1, after.Pieces.Count(p => p.Team == Team.White));
                }
            }

            // Cell 0,1 appears in none of the target lists, so moving there must be rejected in
            // every case.
            Assert.Equal(RuleRejectionCode.IllegalMove, Reject(_engine, state, new MovePieceAction(Team.Black, piece.InstanceId, from, P(0, 1))));
        }

        [Fact]
        public void CapturedSpecialPiecesGoToTheGraveyardButBasicPiecesDoNot()
        {
            // Piece 1 captures White's piece 2, whose definition is the horse, and later captures
            // White's basic piece 3 at 0,4. White's placements in between keep the turns
            // alternating.
            GameState state = Builder("6@4,4 14@4,8 2@0,4").Build();
            RuleTransition capture = Play(_engine, ref state, new MovePieceAction(Team.Black, 1, P(4, 4), P(4, 8)));
            RuleEvent died = capture.Events.Single(e => e.Kind == RuleEventKind.PieceDied);
            Assert.Equal(2, died.PieceInstanceId);
            Assert.Equal(Team.White, died.PieceTeam);
            // A captured special piece enters its owner's graveyard as its definition id.
            Assert.Equal(new[] { WhiteHorse }, state.White.Graveyard);

            Play(_engine, ref state, PlaceBasic(Team.White, 8, 0));
            Play(_engine, ref state, new MovePieceAction(Team.Black, 1, P(4, 8), P(0, 8)));
            Play(_engine, ref state, PlaceBasic(Team.White, 8, 1));
            Play(_engine, ref state, new MovePieceAction(Team.Black, 1, P(0, 8), P(0, 4)));
            // The basic piece is gone from the board, yet the graveyard still holds only the
            // horse.
            Assert.Null(state.GetPiece(3));
            Assert.Equal(new[] { WhiteHorse }, state.White.Graveyard);
        }
    }
}
