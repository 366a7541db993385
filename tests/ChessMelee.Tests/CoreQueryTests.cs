/*
 * Checks the engine's query side: the legal-action list, placement and revive candidates, the
 * timeout target preview, and in-place application with undo. For moves, the legal-action list and
 * Validate are cross-checked in both directions. The in-place test applies two actions and one
 * rejected action to the same object, then undoes them in reverse order, comparing hashes after
 * each step.
 */
using System.Collections.Generic;
using System.Linq;
using ChessMelee.Core;
using Xunit;
using static ChessMelee.Tests.CoreBoard;

namespace ChessMelee.Tests
{
    public class CoreQueryTests
    {
        private readonly RuleEngine _engine = new RuleEngine();

        [Fact]
        public void LegalActionsListPlacementsMovesTimeoutAndConcede()
        {
            // On an empty 3 by 3 board, Black gets nine basic placements, then a timeout at index
            // 9 and a concede at index 10. White, which is not on turn, and a null state get no
            // actions.
            GameState state = Builder("", size: 3).Build();
            List<GameAction> actions = _engine.GetLegalActions(state, Team.Black);
            Assert.Equal(11, actions.Count);
            Assert.Equal(9, actions.OfType<PlacePieceAction>().Count(a => a.Source == PieceSource.BasicSupply && a.PieceDefinitionId == BlackBasic));
            Assert.IsType<TurnTimeoutAction>(actions[9]);
            Assert.IsType<ConcedeAction>(actions[10]);
            Assert.Empty(_engine.GetLegalActions(state, Team.White));
            Assert.Empty(_engine.GetLegalActions(null, Team.Black));
        }

        [Fact]
        public void LegalActionsMatchWhatTheEngineAccepts()
        {
            // Black's stock holds a cannon, so every listed placement is a cannon, one for each of
            // the 81 - 8 = 73 empty cells.
            GameState state = Builder("6@4,4 7@2,2 1@6,6 1@0,0* 3@8,8 4@7,8 2@4,7 14@1,1").AddStock(Team.Black, BlackCannon).Build();
            List<GameAction> actions = _engine.GetLegalActions(state, Team.Black);
            Assert.All(actions, a => Assert.True(_engine.Validate(state, a).Accepted, a.GetType().Name));
            Assert.All(actions.OfType<PlacePieceAction>(), a => Assert.Equal(BlackCannon, a.PieceDefinitionId));
            Assert.Equal(81 - 8, actions.OfType<PlacePieceAction>().Count());

            // Every Black piece is tried against all 81 cells, and a move must validate exactly
            // when the list contains it.
            HashSet<string> listed = new HashSet<string>(actions.OfType<MovePieceAction>().Select(m => m.PieceInstanceId + ":" + m.To));
            foreach (PieceState piece in state.Pieces.Where(p => p.Team == Team.Black))
            {
                for (int row = 0; row < 9; row++)
                {
                    for (int column = 0; column < 9; column++)
                    {
                        bool accepted = _engine.Validate(state, new MovePieceAction(Team.Black, piece.InstanceId, piece.Position, P(row, column))).Accepted;
                        Assert.Equal(listed.Contains(piece.InstanceId + ":" + P(row, column)), accepted);
                    }
                }
            }

            // A pending four-chain choice offers only captures of enemy non-spirits and revives.
            GameState pending = State("1@4,1 1@4,2 1@4,3 2@0,0 2@0,1* 13@8,8");
            // Placing at 4,4 completes four Black pieces along row 4, so Black chooses next. It
            // may capture the non-spirit White pieces 4 and 6 (piece 5 is a spirit) or revive onto
            // one of the 81 - 7 = 74 empty cells, and with two further actions that makes 78.
            Play(_engine, ref pending, PlaceBasic(Team.Black, 4, 4));
            List<GameAction> choices = _engine.GetLegalActions(pending, Team.Black);
            Assert.Equal(new[] { 4, 6 }, choices.OfType<FourChainCaptureAction>().Select(c => c.TargetPieceInstanceId).OrderBy(i => i));
            Assert.Equal(81 - 7, choices.OfType<FourChainReviveAction>().Count());
            Assert.Equal(2 + 74 + 2, choices.Count);
            Assert.All(choices, a => Assert.True(_engine.Validate(pending, a).Accepted, a.GetType().Name));

            // After Black concedes, White has no legal actions.
            Play(_engine, ref pending, new ConcedeAction(Team.Black));
            Assert.Empty(_engine.GetLegalActions(pending, Team.White));
        }

        [Fact]
        public void PlacementAndReviveCandidatesFollowTheirPriority()
        {
            PieceSource source;
            int definition;
            // A null state has no candidate.
            Assert.False(RuleQueries.TryGetNormalPlacementCandidate(null, Team.Black, out source, out definition));

            GameState state = Builder("").AddStock(Team.Black, BlackRook, BlackHorse).AddGraveyard(Team.Black, BlackCannon, BlackMinister).Build();
            // Normal placement takes the first special-stock entry, the rook. A four-chain revive
            // prefers the graveyard and takes its last entry, the minister, which was added after
            // the cannon.
            Assert.True(RuleQueries.TryGetNormalPlacementCandidate(state, Team.Black, out source, out definition));
            Assert.Equal(PieceSource.SpecialStock, source);
            Assert.Equal(BlackRook, definition);
            Assert.True(RuleQueries.TryGetFourChainReviveCandidate(state, Team.Black, out source, out definition));
            Assert.Equal(PieceSource.Graveyard, source);
            Assert.Equal(BlackMinister, definition);

            // White has no stock, so it falls back to a basic piece from supply.
            Assert.True(RuleQueries.TryGetNormalPlacementCandidate(state, Team.White, out source, out definition));
            Assert.Equal(PieceSource.BasicSupply, source);
            Assert.Equal(WhiteBasic, definition);

            // With no basic pieces and an empty graveyard, a revive uses the special stock.
            GameState stockOnly = Builder("").AddStock(Team.Black, BlackHorse).WithRemainingBasicPieces(Team.Black, 0).Build();
            Assert.True(RuleQueries.TryGetFourChainReviveCandidate(stockOnly, Team.Black, out source, out definition));
            Assert.Equal(PieceSource.SpecialStock, source);
            Assert.Equal(BlackHorse, definition);

            // With stock, graveyard and basic supply all empty, neither candidate exists.
            GameState none = Builder("").WithRemainingBasicPieces(Team.Black, 0).Build();
            Assert.False(RuleQueries.TryGetNormalPlacementCandidate(none, Team.Black, out source, out definition));
            Assert.False(RuleQueries.TryGetFourChainReviveCandidate(none, Team.Black, out source, out definition));
        }

        [Fact]
        public void TimeoutTargetPreviewIsStableAndNeedsAnEmptyCell()
        {
            GameState state = State("1@0,0", size: 3);
            ulong random = state.RandomState;
            CellPosition first, second;
            // Repeating the preview returns the same empty cell and leaves RandomState unchanged,
            // so previewing does not advance the random sequence.
            Assert.True(RuleQueries.TryGetDeterministicTimeoutTarget(state, out first));
            Assert.True(RuleQueries.TryGetDeterministicTimeoutTarget(state, out second));
            Assert.Equal(first, second);
            Assert.Null(state.GetPieceAt(first));
            Assert.Equal(random, state.RandomState);

            GameState full = State("1@0,0 2@0,1 2@1,0 1@1,1", size: 2);
            CellPosition none;
            // On a full 2 by 2 board the preview fails and reports (-1, -1).
            Assert.False(RuleQueries.TryGetDeterministicTimeoutTarget(full, out none));
            Assert.Equal(new CellPosition(-1, -1), none);
        }

        [Fact]
        public void ApplyInPlaceUpdatesTheCallersStateAndUndoRestoresIt()
        {
            GameState state = State("");
            ulong start = GameStateHasher.Compute(state);
            RuleTransition transition;
            // Unlike Apply, this changes the caller's own object and returns it as
            // transition.State; the delta records the hashes before and after.
            StateDelta first = _engine.ApplyInPlace(state, PlaceBasic(Team.Black, 4, 4), out transition);
            Assert.True(first.WasApplied);
            Assert.Same(state, transition.State);
            Assert.Equal(1, state.Revision);
            Assert.Equal(start, first.BeforeHash);
            Assert.Equal(GameStateHasher.Compute(state), first.AfterHash);
            StateDelta second = _engine.ApplyInPlace(state, PlaceBasic(Team.White, 0, 0), out transition);
            ulong afterSecond = GameStateHasher.Compute(state);

            // White acting on Black's turn is rejected, and the delta is marked as not applied, so
            // undoing it leaves the hash unchanged.
            StateDelta rejected = _engine.ApplyInPlace(state, PlaceBasic(Team.White, 1, 1), out transition);
            Assert.False(rejected.WasApplied);
            Assert.Equal(RuleRejectionCode.WrongTurn, transition.Result.RejectionCode);
            _engine.Undo(state, rejected);
            Assert.Equal(afterSecond, GameStateHasher.Compute(state));

            // Undoing in reverse order restores each earlier hash, ending with an empty board and
            // Black on turn.
            _engine.Undo(state, second);
            Assert.Equal(first.AfterHash, GameStateHasher.Compute(state));
            _engine.Undo(state, first);
            Assert.Equal(start, GameStateHasher.Compute(state));
            Assert.Empty(state.Pieces);
            Assert.Equal(Team.Black, state.CurrentTeam);

            // A null state or a null delta throws.
            Assert.Throws<System.ArgumentNullException>(() => _engine.ApplyInPlace(null, PlaceBasic(Team.Black, 0, 0), out transition));
            Assert.Throws<System.ArgumentNullException>(() => _engine.Undo(state, null));
        }
    }
}
