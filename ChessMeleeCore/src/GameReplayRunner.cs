/*
 * Applies actions in order to a clone of a start state. It reports, without throwing, the first
 * entry that is null, is rejected by the engine or gives a state hash other than its nonzero
 * expected hash.
 */
using System;
using System.Collections.Generic;

namespace ChessMelee.Core
{
    public static class GameReplayRunner
    {
        public static ReplayVerificationResult Replay(
            GameState initialState,
            IEnumerable<ReplayEntry> entries,
            RuleEngine engine)
        {
            if (initialState == null) throw new ArgumentNullException("initialState");
            if (entries == null) throw new ArgumentNullException("entries");
            if (engine == null) throw new ArgumentNullException("engine");

            // Only the clone and its successors reach the engine, so the caller's initialState is
            // never handed to Apply.
            GameState state = initialState.Clone();
            ReplayVerificationResult result = new ReplayVerificationResult();
            int index = 0;

            foreach (ReplayEntry entry in entries)
            {
                if (entry == null || entry.Action == null)
                {
                    result.FailedActionIndex = index;
                    result.Error = "Replay entry or action is null.";
                    result.FinalState = state;
                    result.FinalStateHash = GameStateHasher.Compute(state);
                    return result;
                }

                RuleTransition transition = engine.Apply(state, entry.Action);
                if (!transition.Result.Accepted)
                {
                    result.FailedActionIndex = index;
                    result.Error = "Action rejected: "
                        + transition.Result.RejectionCode
                        + " - "
                        + transition.Result.Message;
                    // A rejected action reports the state before it, which is the last state that
                    // applied.
                    result.FinalState = state;
                    result.FinalStateHash = GameStateHasher.Compute(state);
                    return result;
                }

                // An expected hash of 0 skips this check.
                if (entry.ExpectedStateHash != 0UL && transition.StateHash != entry.ExpectedStateHash)
                {
                    result.FailedActionIndex = index;
                    result.Error = "State hash mismatch. Expected "
                        + entry.ExpectedStateHash
                        + ", got "
                        + transition.StateHash
                        + ".";
                    // Here the reported state is the one the action produced, and its hash is
                    // taken from the transition instead of being recomputed.
                    result.FinalState = transition.State;
                    result.FinalStateHash = transition.StateHash;
                    return result;
                }

                state = transition.State;
                // index and AppliedActionCount advance together, so at any failure both equal the
                // position of the failing entry.
                result.AppliedActionCount++;
                index++;
            }

            result.Success = true;
            result.FinalState = state;
            result.FinalStateHash = GameStateHasher.Compute(state);
            return result;
        }
    }
}
