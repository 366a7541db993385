/*
 * Checks that GameStateSnapshot restores a state exactly and that its restore refuses each broken
 * field with a message naming it. It also checks that state hashes follow every rule field while
 * ignoring the order of definitions, and that the invariant validator reports every problem at
 * once. PlayedState gives a state waiting on a four-chain choice, with a graveyard entry and a
 * spirit, so the snapshot and hash tests see every kind of field filled in.
 */
using System;
using System.Linq;
using ChessMelee.Core;
using Xunit;
using static ChessMelee.Tests.CoreBoard;

namespace ChessMelee.Tests
{
    public class CoreSnapshotTests
    {
        private readonly RuleEngine _engine = new RuleEngine();

        private GameState PlayedState()
        {
            // Black has three pieces on row 4, White has a rook at 0,0, a spirit basic piece at
            // 8,8 and a horse in its graveyard.
            GameState state = Builder("1@4,1 1@4,2 1@4,3 13@0,0 2@8,8*").AddGraveyard(Team.White, WhiteHorse).Build();
            // Placing at 4,4 completes Black's line of four, which leaves the state waiting on one
            // four-chain choice.
            Play(_engine, ref state, PlaceBasic(Team.Black, 4, 4));
            return state;
        }

        [Fact]
        public void SnapshotRoundTripRestoresTheSameState()
        {
            GameState state = PlayedState();
            GameStateSnapshot snapshot = GameStateSnapshot.FromState(state);
            GameState restored = snapshot.ToState(Config());

            Assert.Equal(GameStateHasher.Compute(state), GameStateHasher.Compute(restored));
            Assert.Equal(MatchPhase.AwaitingFourChainChoice, restored.Phase);
            Assert.Equal(1, restored.PendingFourChainChoices);
            Assert.Equal(new[] { WhiteHorse }, restored.White.Graveyard);
            Assert.True(restored.GetPieceAt(P(8, 8)).IsSpirit);
            // The snapshot lists ids 1 to 6 in order: five initial pieces plus the one placed.
            Assert.Equal(Enumerable.Range(1, 6), snapshot.Pieces.Select(p => p.InstanceId));

            // Play continues identically from the restored state, including new instance ids.
            RuleTransition live = _engine.Apply(state, new FourChainReviveAction(Team.Black, P(7, 0)));
            // The restored state is given the same action id as the live one. Equal hashes and the
            // new piece getting id 7 show that the instance counter was restored too.
            RuleTransition again = _engine.Apply(restored, new FourChainReviveAction(Team.Black, P(7, 0)) { ActionId = live.Action.ActionId });
            Assert.Equal(live.StateHash, again.StateHash);
            Assert.Equal(7, again.State.GetPieceAt(P(7, 0)).InstanceId);
        }

        [Fact]
        public void SnapshotRestoreRefusesBrokenFields()
        {
            // Each case snapshots a fresh played state, breaks one field and returns the message
            // of whatever ToState throws.
            Func<Action<GameStateSnapshot>, string> restore = edit =>
            {
                GameStateSnapshot snapshot = GameStateSnapshot.FromState(PlayedState());
                edit(snapshot);
                return Assert.ThrowsAny<Exception>(() => snapshot.ToState(Config())).Message;
            };

            Assert.Contains("schema", restore(s => s.SchemaVersion = 2));
            Assert.Contains("revision", restore(s => s.Revision = -1));
            Assert.Contains("turn number", restore(s => s.TurnNumber = 0));
            Assert.Contains("phase", restore(s => s.Phase = (MatchPhase)9));
            Assert.Contains("winner", restore(s => s.Winner = (Team)2));
            Assert.Contains("random state", restore(s => s.RandomState = 0));
            Assert.Contains("player state", restore(s => s.White = null));
            Assert.Contains("basic supply", restore(s => s.Black.RemainingBasicPieces = -1));
            // Ids 1 to 6 are already in use, so a next id of 3 is refused.
            Assert.Contains("next piece instance id", restore(s => s.NextPieceInstanceId = 3));
            // This puts a second piece onto 4,1, which one of Black's pieces already holds.
            Assert.Contains("occupied", restore(s => { s.Pieces[1].Row = 4; s.Pieces[1].Column = 1; }));
            Assert.Contains("Four-chain phase requires", restore(s => s.PendingFourChainChoices = 0));
            Assert.Contains("invalid piece definition", restore(s => s.Black.Graveyard = new[] { WhiteRook }));
            // The rook's supply entry is removed, and the message names its definition, 6.
            Assert.Contains("missing definition 6", restore(s => s.SpecialSupply = s.SpecialSupply.Where(x => x.DefinitionId != BlackRook).ToArray()));
            Assert.Throws<ArgumentNullException>(() => GameStateSnapshot.FromState(PlayedState()).ToState(null));
        }

        [Fact]
        public void HashesFollowEveryRuleFieldButNotCollectionOrder()
        {
            GameState state = PlayedState();
            ulong hash = GameStateHasher.Compute(state);
            // A clone hashes like the original, and a null state hashes to 0.
            Assert.Equal(hash, GameStateHasher.Compute(state.Clone()));
            Assert.Equal(0UL, GameStateHasher.Compute(null));

            GameState changed = state.Clone();
            // The random state, a configuration flag and a graveyard are each changed alone, and
            // every one of them changes the hash.
            changed.RandomState++;
            Assert.NotEqual(hash, GameStateHasher.Compute(changed));
            changed = state.Clone();
            changed.Configuration.EnableUncatchableSpiritLead = false;
            Assert.NotEqual(hash, GameStateHasher.Compute(changed));
            changed = state.Clone();
            changed.White.Graveyard.Add(WhiteRook);
            Assert.NotEqual(hash, GameStateHasher.Compute(changed));

            // Definitions entered in another order hash the same.
            GameConfiguration forward = Config();
            GameConfiguration reversed = Config();
            // The definitions are rebuilt as clones in reverse insertion order, so only the
            // dictionary's order differs.
            reversed.PieceDefinitions.Clear();
            foreach (PieceDefinition definition in forward.PieceDefinitions.Values.Reverse())
            {
                reversed.PieceDefinitions.Add(definition.Id, definition.Clone());
            }
            Assert.Equal(
                GameStateHasher.Compute(new GameStateBuilder(forward, "h").Build()),
                GameStateHasher.Compute(new GameStateBuilder(reversed, "h").Build()));
        }

        [Fact]
        public void InvariantValidatorCollectsEveryIssue()
        {
            Assert.Equal(new[] { "State is null." }, GameStateInvariantValidator.Validate(null));
            Assert.Empty(GameStateInvariantValidator.Validate(PlayedState()));

            // Each edit below breaks a separate invariant, and the test expects all of them in one
            // list.
            GameState broken = State("");
            broken.Phase = MatchPhase.Finished;
            broken.PendingFourChainChoices = 2;
            broken.TurnNumber = 0;
            broken.RandomState = 0;
            // Five exceeds the horse's maximum of two, and a black horse in White's stock names
            // the same definition, 7.
            broken.SpecialSupplyRemaining[BlackHorse] = 5;
            broken.White.SpecialStock.Add(BlackHorse);
            var errors = GameStateInvariantValidator.Validate(broken);
            Assert.Contains("Finished phase requires a finished result.", errors);
            Assert.Contains("Pending four-chain choices require the matching phase.", errors);
            Assert.Contains("Turn number must be positive.", errors);
            Assert.Contains("Random state cannot be zero.", errors);
            Assert.Contains("Special supply exceeds max count for definition 7.", errors);
            Assert.Contains("stock contains invalid piece definition 7.", errors);

            // The engine refuses a step whose result breaks an invariant, leaving the state as it was.
            GameState overfull = State("");
            // 25 exceeds the configured 20 basic pieces. Validate still accepts the placement, but
            // Apply rejects its result with InvariantViolation, and the input state gains no
            // piece.
            overfull.Black.RemainingBasicPieces = 25;
            RuleTransition transition = _engine.Apply(overfull, PlaceBasic(Team.Black, 0, 0));
            Assert.Equal(RuleRejectionCode.InvariantViolation, transition.Result.RejectionCode);
            Assert.True(_engine.Validate(overfull, PlaceBasic(Team.Black, 0, 0)).Accepted);
            Assert.Empty(overfull.Pieces);
        }
    }
}
