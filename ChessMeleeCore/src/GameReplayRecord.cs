/*
 * Records a game as a serializable replay log and checks such a log against a rule engine. Capture
 * walks the actions from a cloned start state and applies each through RuleEngine.Apply. For each
 * step it stores the action in flat form, the state hashes and random states before and after, and
 * one hash of the emitted events. Verify rebuilds the start state from its snapshot and
 * configuration, reapplies each stored action and compares every recorded value, stopping at the
 * first step that differs. RuleEventStreamHasher reduces the events of one transition to the
 * single 64-bit value used in that comparison.
 */
using System;
using System.Collections.Generic;

namespace ChessMelee.Core
{
    /// <summary>
    /// Folds every field of every event into one 64-bit hash. Equal streams always give equal
    /// hashes, and both the order of fields and the order of events change the result.
    /// </summary>
    public static class RuleEventStreamHasher
    {
        private const ulong OffsetBasis = 14695981039346656037UL;
        private const ulong Prime = 1099511628211UL;

        public static ulong Compute(IEnumerable<RuleEvent> events)
        {
            ulong hash = OffsetBasis;
            // A null stream hashes as a single -1 marker with no count, so it differs from an
            // empty stream, whose only input is a count of 0.
            if (events == null)
            {
                Add(ref hash, -1);
                return hash;
            }
            int count = 0;
            foreach (RuleEvent e in events)
            {
                count++;
                // A null event still counts toward the total and leaves a -1 marker in its slot,
                // so later events keep their position.
                if (e == null) { Add(ref hash, -1); continue; }
                Add(ref hash, (int)e.Kind);
                Add(ref hash, e.ActionId);
                Add(ref hash, (int)e.Actor);
                Add(ref hash, (int)e.PieceTeam);
                Add(ref hash, e.PieceInstanceId);
                Add(ref hash, e.PieceDefinitionId);
                Add(ref hash, e.From.Row);
                Add(ref hash, e.From.Column);
                Add(ref hash, e.To.Row);
                Add(ref hash, e.To.Column);
                Add(ref hash, e.ComboLength);
                // The cell count goes in before the cells, so lists of different lengths cannot
                // run together into the same input.
                Add(ref hash, e.Cells.Count);
                for (int i = 0; i < e.Cells.Count; i++) { Add(ref hash, e.Cells[i].Row); Add(ref hash, e.Cells[i].Column); }
                // A missing match result feeds one -1 in place of the three result fields.
                if (e.MatchResult == null) Add(ref hash, -1);
                else { Add(ref hash, (int)e.MatchResult.Outcome); Add(ref hash, (int)e.MatchResult.Winner); Add(ref hash, (int)e.MatchResult.Reason); }
            }
            // Appending the total count ties the hash to the stream length as well as to its
            // content.
            Add(ref hash, count);
            return hash;
        }

        /// <summary>
        /// Ints go through uint, so -1 becomes 4294967295 and is hashed as eight bytes whose upper
        /// four are zero, with no sign extension into the ulong.
        /// </summary>
        private static void Add(ref ulong hash, int value) => Add(ref hash, (uint)value);
        private static void Add(ref ulong hash, ulong value)
        {
            // Takes the value one byte at a time, lowest byte first: it xors that byte into the
            // hash, then multiplies by Prime. The product wraps at 2^64 in the default unchecked
            // context.
            for (int i = 0; i < 8; i++) { hash ^= value & 255UL; hash *= Prime; value >>= 8; }
        }
        private static void Add(ref ulong hash, string value)
        {
            // Null hashes as -1 alone and an empty string as length 0, so the two differ. The
            // length prefix also keeps "ab","c" apart from "a","bc".
            if (value == null) { Add(ref hash, -1); return; }
            Add(ref hash, value.Length);
            for (int i = 0; i < value.Length; i++) Add(ref hash, value[i]);
        }
    }

    /// <summary>
    /// Flat, field-only form of a GameAction for serialization: Kind decides which of the piece and
    /// position fields carry meaning, and the rest keep their defaults.
    /// </summary>
    [Serializable]
    public sealed class ReplayActionRecord
    {
        public ReplayActionKind Kind;
        public string ActionId;
        public Team Actor;
        public long ExpectedRevision;
        public int PieceDefinitionId;
        public PieceSource PieceSource;
        public int PieceInstanceId;
        public int FromRow;
        public int FromColumn;
        public int ToRow;
        public int ToColumn;

        public static ReplayActionRecord FromAction(GameAction action)
        {
            if (action == null) throw new ArgumentNullException("action");
            // ActionId, Actor and ExpectedRevision are copied for every kind. The type tests then
            // fill only what that kind uses, so a FourChainCapture sets just PieceInstanceId and
            // leaves all row and column fields at 0.
            ReplayActionRecord r = new ReplayActionRecord { ActionId = action.ActionId, Actor = action.Actor, ExpectedRevision = action.ExpectedRevision };
            var p = action as PlacePieceAction;
            var m = action as MovePieceAction;
            var c = action as FourChainCaptureAction;
            var v = action as FourChainReviveAction;
            if (p != null) { r.Kind = ReplayActionKind.PlacePiece; r.PieceDefinitionId = p.PieceDefinitionId; r.PieceSource = p.Source; r.ToRow = p.Target.Row; r.ToColumn = p.Target.Column; }
            else if (m != null) { r.Kind = ReplayActionKind.MovePiece; r.PieceInstanceId = m.PieceInstanceId; r.FromRow = m.From.Row; r.FromColumn = m.From.Column; r.ToRow = m.To.Row; r.ToColumn = m.To.Column; }
            else if (c != null) { r.Kind = ReplayActionKind.FourChainCapture; r.PieceInstanceId = c.TargetPieceInstanceId; }
            else if (v != null) { r.Kind = ReplayActionKind.FourChainRevive; r.ToRow = v.Target.Row; r.ToColumn = v.Target.Column; }
            else if (action is ConcedeAction) r.Kind = ReplayActionKind.Concede;
            else if (action is TurnTimeoutAction) r.Kind = ReplayActionKind.TurnTimeout;
            else if (action is DisconnectForfeitAction) r.Kind = ReplayActionKind.DisconnectForfeit;
            else throw new InvalidOperationException("Unsupported replay action type " + action.GetType().FullName + ".");
            return r;
        }

        public GameAction ToAction()
        {
            // Kind and Actor come from deserialized data and may hold any integer, so undefined
            // values are rejected before any action is built.
            if (!Enum.IsDefined(typeof(ReplayActionKind), Kind)) throw new InvalidOperationException("Replay action kind is invalid.");
            if (!Enum.IsDefined(typeof(Team), Actor)) throw new InvalidOperationException("Replay actor is invalid.");
            // A defined kind with no case below reaches the default branch and throws.
            GameAction action; switch (Kind) {
                case ReplayActionKind.PlacePiece: action = new PlacePieceAction(Actor, PieceDefinitionId, PieceSource, new CellPosition(ToRow, ToColumn)); break;
                case ReplayActionKind.MovePiece: action = new MovePieceAction(Actor, PieceInstanceId, new CellPosition(FromRow, FromColumn), new CellPosition(ToRow, ToColumn)); break;
                case ReplayActionKind.FourChainCapture: action = new FourChainCaptureAction(Actor, PieceInstanceId); break;
                case ReplayActionKind.FourChainRevive: action = new FourChainReviveAction(Actor, new CellPosition(ToRow, ToColumn)); break;
                case ReplayActionKind.Concede: action = new ConcedeAction(Actor); break; case ReplayActionKind.TurnTimeout: action = new TurnTimeoutAction(Actor); break; case ReplayActionKind.DisconnectForfeit: action = new DisconnectForfeitAction(Actor); break;
                default: throw new InvalidOperationException("Unsupported replay action kind " + Kind + ".");
            }
            // None of the constructors takes these two values, so they are set afterwards to
            // restore what FromAction copied.
            action.ActionId = ActionId; action.ExpectedRevision = ExpectedRevision; return action;
        }
    }

    /// <summary>
    /// Per-step expectations taken during Capture; Verify requires each one to match exactly.
    /// </summary>
    [Serializable]
    public sealed class ReplayStepRecord
    {
        public int Index;
        public ReplayActionRecord Action;
        public ulong ExpectedBeforeStateHash, ExpectedAfterStateHash;
        public ulong ExpectedBeforeRandomState, ExpectedAfterRandomState;
        public ulong ExpectedEventHash;
    }

    [Serializable]
    public sealed class GameReplayRecord
    {
        /// <summary>
        /// Verify accepts only schema 1 and reports any other value as an error.
        /// </summary>
        public int SchemaVersion = 1;
        public ulong InitialStateHash;
        public GameStateSnapshot InitialState;
        public ReplayStepRecord[] Steps = new ReplayStepRecord[0];

        /// <summary>
        /// Unlike GameReplayRunner.Replay, a bad entry throws InvalidOperationException instead of
        /// being reported, so a record is produced only for a log that applies in full.
        /// </summary>
        public static GameReplayRecord Capture(GameState initialState, IEnumerable<ReplayEntry> entries, RuleEngine engine)
        {
            if (initialState == null) throw new ArgumentNullException("initialState"); if (entries == null) throw new ArgumentNullException("entries"); if (engine == null) throw new ArgumentNullException("engine");
            // The engine only ever receives the clone and its successors, so initialState is still
            // the starting position when its hash and snapshot are taken at the end.
            GameState state = initialState.Clone(); var steps = new List<ReplayStepRecord>(); int index = 0;
            foreach (ReplayEntry entry in entries) {
                if (entry == null || entry.Action == null) throw new InvalidOperationException("Replay entry " + index + " is missing its action.");
                ulong before = GameStateHasher.Compute(state); ulong randomBefore = state.RandomState;
                RuleTransition t = engine.Apply(state, entry.Action);
                if (!t.Result.Accepted) throw new InvalidOperationException("Replay entry " + index + " was rejected: " + t.Result.RejectionCode + ".");
                // An ExpectedStateHash of 0 means the entry carries no hash to check.
                if (entry.ExpectedStateHash != 0UL && t.StateHash != entry.ExpectedStateHash) throw new InvalidOperationException("Replay entry " + index + " has a stale expected state hash.");
                // Before values are read ahead of Apply and after values come from the transition,
                // so each step records the state around exactly one action.
                steps.Add(new ReplayStepRecord { Index = index, Action = ReplayActionRecord.FromAction(entry.Action), ExpectedBeforeStateHash = before, ExpectedAfterStateHash = t.StateHash, ExpectedBeforeRandomState = randomBefore, ExpectedAfterRandomState = t.State.RandomState, ExpectedEventHash = RuleEventStreamHasher.Compute(t.Events) });
                state = t.State; index++;
            }
            return new GameReplayRecord { InitialStateHash = GameStateHasher.Compute(initialState), InitialState = GameStateSnapshot.FromState(initialState), Steps = steps.ToArray() };
        }

        /// <summary>
        /// Returns a result instead of throwing. Errors found before any step is run leave
        /// FailedActionIndex at -1.
        /// </summary>
        public ReplayVerificationResult Verify(GameConfiguration configuration, RuleEngine engine)
        {
            ReplayVerificationResult result = new ReplayVerificationResult();
            if (SchemaVersion != 1) { result.Error = "Unsupported replay schema " + SchemaVersion + "."; return result; }
            if (InitialState == null || configuration == null || engine == null) { result.Error = "Replay initial state, configuration, and rule engine are required."; return result; }
            GameState state; try { state = InitialState.ToState(configuration); } catch (Exception ex) { result.Error = "Replay initial state is invalid: " + ex.Message; return result; }
            // This comparison checks that this snapshot, rebuilt with this configuration, gives
            // the same state that was hashed at capture.
            if (GameStateHasher.Compute(state) != InitialStateHash) { result.Error = "Replay initial state hash does not match its configuration."; result.FinalState = state; result.FinalStateHash = GameStateHasher.Compute(state); return result; }
            // A null Steps array counts as empty, which succeeds with the rebuilt initial state as
            // the final state.
            ReplayStepRecord[] steps = Steps ?? new ReplayStepRecord[0];
            for (int i = 0; i < steps.Length; i++) {
                ReplayStepRecord step = steps[i]; if (step == null || step.Action == null) return Fail(result, state, i, "Replay step or action is missing.");
                // The carried state must match the stored before values, so step 3's
                // ExpectedBeforeStateHash has to equal the hash left by applying step 2.
                if (GameStateHasher.Compute(state) != step.ExpectedBeforeStateHash) return Fail(result, state, i, "Replay before-state hash mismatch.");
                if (state.RandomState != step.ExpectedBeforeRandomState) return Fail(result, state, i, "Replay before-random-state mismatch.");
                GameAction action; try { action = step.Action.ToAction(); } catch (Exception ex) { return Fail(result, state, i, "Replay action is invalid: " + ex.Message); }
                RuleTransition t = engine.Apply(state, action);
                if (!t.Result.Accepted) return Fail(result, state, i, "Replay action rejected: " + t.Result.RejectionCode + " - " + t.Result.Message);
                // From here on a failure reports the post-action state, because the action was
                // accepted and the difference lies in its outcome.
                if (t.StateHash != step.ExpectedAfterStateHash) return Fail(result, t.State, i, "Replay after-state hash mismatch.");
                if (t.State.RandomState != step.ExpectedAfterRandomState) return Fail(result, t.State, i, "Replay after-random-state mismatch.");
                if (RuleEventStreamHasher.Compute(t.Events) != step.ExpectedEventHash) return Fail(result, t.State, i, "Replay event-stream hash mismatch.");
                // Only steps that passed every check are counted, so on failure AppliedActionCount
                // equals the failing position i.
                state = t.State; result.AppliedActionCount++;
            }
            result.Success = true; result.FinalState = state; result.FinalStateHash = GameStateHasher.Compute(state); return result;
        }
        /// <summary>
        /// Records where and why verification stopped. Success stays false, and the hash is
        /// recomputed from the state passed in.
        /// </summary>
        private static ReplayVerificationResult Fail(ReplayVerificationResult result, GameState state, int index, string error) { result.FailedActionIndex = index; result.Error = error; result.FinalState = state; result.FinalStateHash = GameStateHasher.Compute(state); return result; }
    }
}
