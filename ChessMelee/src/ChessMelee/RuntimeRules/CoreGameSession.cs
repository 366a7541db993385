using System;
using System.Collections.Generic;
using System.Linq;
using ChessMelee.Core;

namespace ChessMelee.RuntimeRules
{
    /// <summary>
    /// Process-wide authoritative Core session for the current match.
    ///
    /// The Core state sits beside the existing Unity mutation
    /// path. This class is the shared Core owner; later adapters must apply
    /// entire transitions through it rather than creating independent state.
    /// </summary>
    public sealed class CoreGameSession
    {
        /// <summary>
        /// Single instance shared by the whole process; Reset or Initialize must run between
        /// matches, or the old history carries over.
        /// </summary>
        private static readonly CoreGameSession Shared = new CoreGameSession();
        private readonly RuleEngine _engine = new RuleEngine();
        private readonly List<ReplayEntry> _replayEntries = new List<ReplayEntry>();
        /// <summary>
        /// Ids of accepted actions whose events are not yet raised; Publish fires each id at most
        /// once.
        /// </summary>
        private readonly HashSet<string> _unpublishedActionIds = new HashSet<string>();

        private CoreGameSession()
        {
        }

        public static CoreGameSession Instance => Shared;

        public GameState State { get; private set; }
        public GameState ReplayInitialState { get; private set; }
        public RuleTransition LastTransition { get; private set; }
        public bool IsInitialized => State != null;
        public event System.Action<RuleTransition> TransitionApplied;
        public IReadOnlyList<ReplayEntry> ReplayEntries
        {
            // A read-only wrapper over the live list, so callers cannot add entries but will see
            // entries added later.
            get { return _replayEntries.AsReadOnly(); }
        }

        /// <summary>
        /// Puts the session back to uninitialized; Validate and Apply then reject with NullState
        /// until Initialize runs.
        /// </summary>
        public void Reset()
        {
            State = null;
            ReplayInitialState = null;
            LastTransition = null;
            _replayEntries.Clear();
            _unpublishedActionIds.Clear();
        }

        /// <summary>Initializes from a fully validated state.</summary>
        public void Initialize(GameState initialState)
        {
            if (initialState == null)
            {
                throw new ArgumentNullException("initialState");
            }

            List<string> invariantDifferences = GameStateInvariantValidator.Validate(initialState);
            if (invariantDifferences.Count > 0)
            {
                throw new InvalidOperationException("Cannot initialize Core session: " + string.Join(" | ", invariantDifferences.ToArray()));
            }

            // Two separate clones: the live state moves forward while the replay baseline stays
            // fixed at the starting position.
            State = initialState.Clone();
            ReplayInitialState = initialState.Clone();
            LastTransition = null;
            _replayEntries.Clear();
            _unpublishedActionIds.Clear();
        }

        /// <summary>
        /// Replaces the current state after an external host-authoritative
        /// Unity snapshot has been applied. The caller must pass a fully
        /// constructed and validated Core state, never a raw network DTO.
        /// </summary>
        public void ReplaceState(GameState state, bool clearReplay)
        {
            if (state == null)
            {
                throw new ArgumentNullException("state");
            }

            List<string> invariantDifferences = GameStateInvariantValidator.Validate(state);
            if (invariantDifferences.Count > 0)
            {
                throw new InvalidOperationException("Cannot replace Core session state: " + string.Join(" | ", invariantDifferences.ToArray()));
            }

            // The replay baseline is kept when clearReplay is false, so the history must still
            // replay from the old baseline to the new state.
            State = state.Clone();
            LastTransition = null;
            if (clearReplay)
            {
                ReplayInitialState = state.Clone();
                _replayEntries.Clear();
                _unpublishedActionIds.Clear();
            }
        }

        /// <summary>Pure validation against the active Core state.</summary>
        public RuleResult Validate(GameAction action)
        {
            if (State == null)
            {
                return RuleResult.Reject(RuleRejectionCode.NullState, "Core game session is not initialized.");
            }

            return _engine.Validate(State, action);
        }

        /// <summary>
        /// Applies a Core action atomically and publishes its events only after
        /// the internal state has been committed. Legacy consumers must not be
        /// coupled here; an adapter owns the transactional Unity mutation.
        /// </summary>
        public RuleTransition Apply(GameAction action)
        {
            // Deferred apply followed by an immediate publish: subscribers only ever see a state
            // that is already committed.
            RuleTransition transition = ApplyDeferred(action);
            Publish(transition);
            return transition;
        }

        /// <summary>Projects an accepted Core transition before publishing it.</summary>
        public RuleTransition ApplyWithProjection(GameAction action, Action<RuleTransition> projector)
        {
            if (projector == null)
            {
                throw new ArgumentNullException("projector");
            }

            if (State == null)
            {
                return new RuleTransition
                {
                    State = null,
                    Result = RuleResult.Reject(RuleRejectionCode.NullState, "Core game session is not initialized.")
                };
            }

            // Snapshot used for rollback: if the projector throws, state, last transition, replay
            // entries and the pending id are all restored, then the exception is rethrown.
            var originalState = State.Clone();
            RuleTransition originalTransition = LastTransition;
            int originalReplayCount = _replayEntries.Count;

            RuleTransition transition = ApplyDeferred(action);
            // A rejected action changed no state, so it goes back without running the projector.
            if (!transition.Result.Accepted)
            {
                return transition;
            }

            try
            {
                projector(transition);
            }
            catch
            {
                State = originalState;
                LastTransition = originalTransition;
                while (_replayEntries.Count > originalReplayCount)
                {
                    _replayEntries.RemoveAt(_replayEntries.Count - 1);
                }

                if (action != null)
                {
                    // Removing the id stops a later Publish call from announcing an action that
                    // was rolled back.
                    _unpublishedActionIds.Remove(action.ActionId);
                }
                throw;
            }

            // Set again because the projector may have applied other transitions in the meantime.
            LastTransition = transition;
            Publish(transition);
            return transition;
        }

        public RuleTransition ApplyDeferred(GameAction action)
        {
            if (State == null)
            {
                return new RuleTransition
                {
                    State = null,
                    Result = RuleResult.Reject(RuleRejectionCode.NullState, "Core game session is not initialized.")
                };
            }

            // The engine returns a new state; the current state is replaced only when the action
            // is accepted.
            RuleTransition transition = _engine.Apply(State, action);
            // Recorded even when rejected, so callers can read why the last action failed.
            LastTransition = transition;
            if (!transition.Result.Accepted)
            {
                return transition;
            }

            State = transition.State;
            _replayEntries.Add(new ReplayEntry
            {
                Action = ReplayActionRecord.FromAction(action).ToAction(),
                ExpectedStateHash = transition.StateHash
            });
            _unpublishedActionIds.Add(action.ActionId);
            return transition;
        }

        public void Publish(RuleTransition transition)
        {
            // Events are raised only for accepted transitions that carry an action.
            if (transition == null || transition.Result == null || !transition.Result.Accepted || transition.Action == null)
            {
                return;
            }

            // An unknown or already published id returns silently, so repeated Publish calls raise
            // each event only once.
            if (!_unpublishedActionIds.Remove(transition.Action.ActionId))
            {
                return;
            }

            // Copies the delegate first, so a subscriber unsubscribing on another thread cannot
            // null it between the check and the call.
            Action<RuleTransition> subscribers = TransitionApplied;
            if (subscribers != null)
            {
                subscribers(transition);
            }
        }

        /// <summary>Replays a caller-supplied trusted initial state.</summary>
        public ReplayVerificationResult VerifyReplay(GameState initialState)
        {
            // Replays the recorded history from the state given by the caller, not from the stored
            // baseline.
            return GameReplayRunner.Replay(initialState, _replayEntries, _engine);
        }

        /// <summary>
        /// Replays history from the first state captured by Initialize.
        /// Returns an unsuccessful result rather than guessing if no trusted
        /// baseline exists.
        /// </summary>
        public ReplayVerificationResult VerifyReplay()
        {
            if (ReplayInitialState == null)
            {
                return new ReplayVerificationResult
                {
                    Success = false,
                    Error = "Replay initial state is unavailable."
                };
            }

            return GameReplayRunner.Replay(ReplayInitialState, _replayEntries, _engine);
        }

        /// <summary>Captures a persistent record for bug reports and automated tests.</summary>
        public GameReplayRecord CreateReplayRecord()
        {
            if (ReplayInitialState == null)
            {
                throw new InvalidOperationException("Replay initial state is unavailable.");
            }

            return GameReplayRecord.Capture(ReplayInitialState, _replayEntries, _engine);
        }
    }
}
