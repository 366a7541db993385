/*
 * Checks that a recorded match can be captured into a GameReplayRecord and verified again step by
 * step, and that GameReplayRunner replays raw entries directly. Record plays the five-action match
 * used by most tests through Play, which stamps each action's revision and adopts the returned
 * state. For each step it stores a round-tripped copy of the action together with the hash its
 * transition produced. The tests capture that list, then change single steps or the whole record.
 * They expect each divergence to be reported at the right step index, with a message naming what
 * differed.
 */
using System;
using System.Collections.Generic;
using ChessMelee.Core;
using Xunit;
using static ChessMelee.Tests.CoreBoard;

namespace ChessMelee.Tests
{
    public class CoreReplayTests
    {
        /// <summary>
        /// All recording, capture and verification in one fact go through this single engine; xUnit
        /// creates a new class instance for every fact, so nothing carries over between tests.
        /// </summary>
        private readonly RuleEngine _engine = new RuleEngine();

        /// <summary>
        /// Records a short match the way CoreGameSession.ApplyDeferred does: each accepted action is
        /// stored through ReplayActionRecord with the state hash it produced.
        /// </summary>
        private GameState Record(List<ReplayEntry> entries, out GameState initial)
        {
            // Two black and two white basic pieces on the default 9x9 board, with Black to move.
            // The same object is handed out through initial so that Capture can hash it and replay
            // from it later.
            initial = State("1@4,1 1@4,2 2@0,0 2@0,1");
            GameState state = initial;
            // The actors alternate, starting with Black, who is to move. The timeout and the
            // concession check that kinds other than placements and moves also survive the record
            // conversion.
            GameAction[] actions =
            {
                PlaceBasic(Team.Black, 4, 3),
                PlaceBasic(Team.White, 0, 2),
                new TurnTimeoutAction(Team.Black),
                new MovePieceAction(Team.White, 3, P(0, 0), P(1, 0)),
                new ConcedeAction(Team.Black)
            };
            foreach (GameAction action in actions)
            {
                RuleTransition transition = Play(_engine, ref state, action);
                // FromAction followed by ToAction sends each action through its record form. Any
                // kind or field that does not survive that conversion then surfaces when the
                // entries are replayed, instead of being hidden by reusing the live action object.
                entries.Add(new ReplayEntry { Action = ReplayActionRecord.FromAction(action).ToAction(), ExpectedStateHash = transition.StateHash });
            }
            return state;
        }

        [Fact]
        public void RecordedMatchCapturesAndVerifies()
        {
            List<ReplayEntry> entries = new List<ReplayEntry>();
            GameState initial;
            GameState final = Record(entries, out initial);

            // Capture replays the entries itself; the test expects one step per entry and the hash
            // of the untouched initial state.
            GameReplayRecord record = GameReplayRecord.Capture(initial, entries, _engine);
            Assert.Equal(5, record.Steps.Length);
            Assert.Equal(GameStateHasher.Compute(initial), record.InitialStateHash);
            ReplayVerificationResult result = record.Verify(Config(), _engine);
            Assert.True(result.Success, result.Error);
            Assert.Equal(5, result.AppliedActionCount);
            Assert.Equal(-1, result.FailedActionIndex);
            Assert.Equal(GameStateHasher.Compute(final), result.FinalStateHash);
            // A revision of 0 shows that recording, capture and verification never advanced the
            // initial state object.
            Assert.Equal(0, initial.Revision);
        }

        [Fact]
        public void FourChainChoicesAndForfeitReplayThroughTheirRecords()
        {
            // Black's pieces at 4,1 to 4,3 make placing at 4,4 a line of four. White's pieces at
            // 0,0 to 0,2 do the same for its placement at 0,3, so each side gets a four-chain
            // choice.
            GameState initial = State("1@4,1 1@4,2 1@4,3 2@0,0 2@0,1 2@0,2 2@8,8");
            GameState state = initial;
            List<ReplayEntry> entries = new List<ReplayEntry>();
            GameAction[] actions =
            {
                PlaceBasic(Team.Black, 4, 4),
                new FourChainCaptureAction(Team.Black, 7),
                PlaceBasic(Team.White, 0, 3),
                new FourChainReviveAction(Team.White, P(8, 0)),
                new DisconnectForfeitAction(Team.White)
            };
            foreach (GameAction action in actions)
            {
                Play(_engine, ref state, action);
                // Unlike Record, these entries set no ExpectedStateHash, and the test expects
                // Capture to accept them.
                entries.Add(new ReplayEntry { Action = action });
            }

            ReplayVerificationResult result = GameReplayRecord.Capture(initial, entries, _engine).Verify(Config(), _engine);
            Assert.True(result.Success, result.Error);
            Assert.Equal(GameStateHasher.Compute(state), result.FinalStateHash);
            Assert.Equal(MatchEndReason.DisconnectTimeout, result.FinalState.Result.Reason);
        }

        [Fact]
        public void TamperedReplayRecordsFailAtTheirStep()
        {
            List<ReplayEntry> entries = new List<ReplayEntry>();
            GameState initial;
            Record(entries, out initial);
            // Each case captures a fresh record from the same entries and applies one edit, so no
            // edit leaks into the next case. Verification of that record must then fail.
            Func<Action<GameReplayRecord>, ReplayVerificationResult> verify = edit =>
            {
                GameReplayRecord record = GameReplayRecord.Capture(initial, entries, _engine);
                edit(record);
                ReplayVerificationResult result = record.Verify(Config(), _engine);
                Assert.False(result.Success);
                return result;
            };

            // Moving White's placement from 0,2 to 0,3 keeps it legal, so step 1 is applied but
            // its after-state hash differs. Only step 0 counts as applied.
            ReplayVerificationResult moved = verify(r => r.Steps[1].Action.ToColumn = 3);
            Assert.Equal(1, moved.FailedActionIndex);
            Assert.Equal(1, moved.AppliedActionCount);
            Assert.Contains("after-state hash", moved.Error);
            // Step 3 is White's move of its own piece at 0,0; naming Black as the actor makes the
            // engine reject it.
            Assert.Contains("rejected", verify(r => r.Steps[3].Action.Actor = Team.Black).Error);
            // XOR with 1 flips the lowest bit, so the stored value always differs from the
            // recorded one, whatever it was.
            Assert.Contains("event-stream", verify(r => r.Steps[2].ExpectedEventHash ^= 1).Error);
            Assert.Contains("after-random-state", verify(r => r.Steps[2].ExpectedAfterRandomState ^= 1).Error);
            Assert.Contains("before-state", verify(r => r.Steps[4].ExpectedBeforeStateHash ^= 1).Error);
            // The cast forces a kind value the test expects to be outside ReplayActionKind.
            Assert.Contains("invalid", verify(r => r.Steps[0].Action.Kind = (ReplayActionKind)99).Error);
            Assert.Contains("missing", verify(r => r.Steps[0] = null).Error);
            Assert.Contains("schema", verify(r => r.SchemaVersion = 2).Error);
            // The recorded initial state is changed while its stored hash is not, so verification
            // stops before the first step.
            Assert.Contains("initial state hash", verify(r => r.InitialState.Black.RemainingBasicPieces = 5).Error);

            // A configuration other than the recorded one is caught before any step runs.
            ReplayVerificationResult otherConfig = GameReplayRecord.Capture(initial, entries, _engine).Verify(Config(seed: 8), _engine);
            Assert.False(otherConfig.Success);
            // An index of -1 means no step was reached.
            Assert.Equal(-1, otherConfig.FailedActionIndex);

            // Capture refuses a rejected entry or a stale hash outright.
            List<ReplayEntry> rejected = new List<ReplayEntry>(entries);
            // White is not to move in the initial state, so this entry is rejected and Capture
            // throws instead of recording a failing step.
            rejected.Insert(0, new ReplayEntry { Action = PlaceBasic(Team.White, 8, 8) });
            Assert.Throws<InvalidOperationException>(() => GameReplayRecord.Capture(initial, rejected, _engine));
            // The made-up hash 1 is expected not to match what the first action really produces,
            // so Capture throws.
            List<ReplayEntry> stale = new List<ReplayEntry> { new ReplayEntry { Action = entries[0].Action, ExpectedStateHash = 1 } };
            Assert.Throws<InvalidOperationException>(() => GameReplayRecord.Capture(initial, stale, _engine));
        }

        [Fact]
        public void ReplayRunnerStopsAtTheFirstDivergence()
        {
            List<ReplayEntry> entries = new List<ReplayEntry>();
            GameState initial;
            GameState final = Record(entries, out initial);

            ReplayVerificationResult ok = GameReplayRunner.Replay(initial, entries, _engine);
            Assert.True(ok.Success);
            Assert.Equal(5, ok.AppliedActionCount);
            Assert.Equal(GameStateHasher.Compute(final), ok.FinalStateHash);

            List<ReplayEntry> tampered = new List<ReplayEntry>(entries);
            // Only step 2's expected hash is altered. The runner applies step 2, finds the
            // mismatch and counts two applied actions. The final hash it reports is the one step 2
            // really produced, which equals the untampered expectation.
            tampered[2] = new ReplayEntry { Action = entries[2].Action, ExpectedStateHash = entries[2].ExpectedStateHash ^ 1 };
            ReplayVerificationResult mismatch = GameReplayRunner.Replay(initial, tampered, _engine);
            Assert.False(mismatch.Success);
            Assert.Equal(2, mismatch.FailedActionIndex);
            Assert.Equal(2, mismatch.AppliedActionCount);
            Assert.Equal(entries[2].ExpectedStateHash, mismatch.FinalStateHash);

            // A null entry stops the run before step 2, so the final hash stays at the state after
            // step 1.
            tampered[2] = null;
            ReplayVerificationResult missing = GameReplayRunner.Replay(initial, tampered, _engine);
            Assert.Equal(2, missing.FailedActionIndex);
            Assert.Equal(entries[1].ExpectedStateHash, missing.FinalStateHash);

            // The engine rejects this move of Black's piece from 4,1 to 8,8 as IllegalMove; the
            // runner reports the failure at step 2 and keeps the state after step 1.
            tampered[2] = new ReplayEntry { Action = new MovePieceAction(Team.Black, 1, P(4, 1), P(8, 8)) };
            ReplayVerificationResult rejected = GameReplayRunner.Replay(initial, tampered, _engine);
            Assert.Equal(2, rejected.FailedActionIndex);
            Assert.Contains("IllegalMove", rejected.Error);
            Assert.Equal(entries[1].ExpectedStateHash, rejected.FinalStateHash);

            Assert.Throws<ArgumentNullException>(() => GameReplayRunner.Replay(null, entries, _engine));
        }
    }
}
