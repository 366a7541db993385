/*
 * Validates and applies one player action at a time to a game board where two teams place, move
 * and capture pieces, and reports each outcome as a RuleTransition with events and before and
 * after state hashes. Validate, Apply and ApplyInPlace all go through ApplyInternal. It runs the
 * shared checks, clones the state, and hands the clone to the handler for the action type. When
 * execution is requested, that handler changes the clone, scores lines through ProcessCombos, and
 * then calls CompleteAction, which settles four-chain choices, the match result or the turn
 * switch. GetLegalActions lists candidate actions using the same phase split, and Undo restores a
 * snapshot that ApplyInPlace returned.
 */
using System;
using System.Collections.Generic;

namespace ChessMelee.Core
{
    /// <summary>
    /// Holds no fields, so each call depends only on the state and action passed in.
    /// </summary>
    public sealed class RuleEngine
    {
        /// <summary>
        /// Dry run: with execute false each handler returns right after its checks, so nothing
        /// changes and no events are kept. The shared checks still run, the state is still cloned
        /// and hashed, and only the RuleResult is returned.
        /// </summary>
        public RuleResult Validate(GameState state, GameAction action)
        {
            return ApplyInternal(state, action, false).Result;
        }

        /// <summary>
        /// On acceptance the returned State is a new working clone and the caller's object is left
        /// untouched. On rejection State is the input object and StateHash equals
        /// PreviousStateHash.
        /// </summary>
        public RuleTransition Apply(GameState state, GameAction action)
        {
            return ApplyInternal(state, action, true);
        }

        /// <summary>
        /// A null state throws here instead of becoming a NullState rejection, because it must be
        /// cloned before Apply runs.
        /// </summary>
        public StateDelta ApplyInPlace(GameState state, GameAction action, out RuleTransition transition)
        {
            if (state == null)
            {
                throw new ArgumentNullException("state");
            }

            // The snapshot is taken before Apply so that Undo can restore it. A rejected action
            // still returns a delta, with WasApplied false and both hashes set to the old hash.
            GameState previous = state.Clone();
            transition = Apply(state, action);
            if (!transition.Result.Accepted)
            {
                return new StateDelta(previous, false, transition.PreviousStateHash, transition.PreviousStateHash);
            }

            // The accepted clone is copied into the caller's object so existing references to it
            // stay current. transition.State is then pointed back at that object in place of the
            // discarded clone.
            state.CopyFrom(transition.State);
            transition.State = state;
            return new StateDelta(previous, true, transition.PreviousStateHash, transition.StateHash);
        }

        /// <summary>
        /// Restores the Before snapshot through CopyFrom when the delta was applied. Nothing checks
        /// that this delta was made from this state or that it is the most recent one.
        /// </summary>
        public void Undo(GameState state, StateDelta delta)
        {
            if (state == null)
            {
                throw new ArgumentNullException("state");
            }

            if (delta == null)
            {
                throw new ArgumentNullException("delta");
            }

            if (!delta.WasApplied)
            {
                return;
            }

            state.CopyFrom(delta.Before);
        }

        /// <summary>
        /// Returns an empty list for a null state, a finished match or an actor that is not
        /// CurrentTeam, whatever the TurnPolicy. In every other case the list ends with a timeout
        /// and a concede, so it is never empty. Disconnect forfeits are never listed.
        /// </summary>
        public List<GameAction> GetLegalActions(GameState state, Team actor)
        {
            List<GameAction> actions = new List<GameAction>();
            if (state == null || state.Result.IsFinished || actor != state.CurrentTeam)
            {
                return actions;
            }

            // While a four-chain choice is pending, only captures, revives, timeout and concede
            // are offered, and no moves or placements. A capture is offered for each enemy piece
            // that is not a spirit.
            if (state.Phase == MatchPhase.AwaitingFourChainChoice)
            {
                PieceSource graveyardSource;
                int revivableDefinitionId;
                foreach (PieceState piece in state.Pieces)
                {
                    if (piece.Team != actor && !piece.IsSpirit)
                    {
                        actions.Add(new FourChainCaptureAction(actor, piece.InstanceId));
                    }
                }

                // A revive action carries only a cell. The piece to revive is looked up again
                // through TryGetFourChainReviveCandidate when the action is applied.
                if (RuleQueries.TryGetFourChainReviveCandidate(state, actor, out graveyardSource, out revivableDefinitionId))
                {
                    AddReviveTargets(state, actor, actions);
                }

                actions.Add(new TurnTimeoutAction(actor));
                actions.Add(new ConcedeAction(actor));
                return actions;
            }

            // In a normal turn the query yields at most one definition and source, so every
            // placement action listed uses that same piece and differs only by cell.
            PieceSource placementSource;
            int placementDefinitionId;
            if (RuleQueries.TryGetNormalPlacementCandidate(state, actor, out placementSource, out placementDefinitionId))
            {
                AddPlaceTargets(state, actor, placementDefinitionId, placementSource, actions);
            }

            // Spirit pieces are skipped here, just as ApplyMove rejects them.
            foreach (PieceState piece in state.Pieces)
            {
                if (piece.Team != actor || piece.IsSpirit)
                {
                    continue;
                }

                // These targets come from GetLegalTargets, while ApplyMove checks IsLegalTarget.
                // The two must agree for every listed move to be accepted.
                List<CellPosition> targets = MovementRules.GetLegalTargets(state, piece);
                for (int i = 0; i < targets.Count; i++)
                {
                    actions.Add(new MovePieceAction(actor, piece.InstanceId, piece.Position, targets[i]));
                }
            }

            actions.Add(new TurnTimeoutAction(actor));
            actions.Add(new ConcedeAction(actor));
            return actions;
        }

        /// <summary>
        /// Runs in this order: shared checks, clone, type dispatch, then, only when executing, a
        /// revision bump, the invariant check and the new hash. Any rejection returns the original
        /// state with an empty event list.
        /// </summary>
        private RuleTransition ApplyInternal(GameState state, GameAction action, bool execute)
        {
            RuleTransition transition = new RuleTransition();
            transition.Action = action;
            transition.State = state;
            // Hashed before any checks, so even a rejected transition reports the hash of the
            // state it was judged against.
            transition.PreviousStateHash = GameStateHasher.Compute(state);
            transition.StateHash = transition.PreviousStateHash;

            RuleResult common = ValidateCommon(state, action);
            if (!common.Accepted)
            {
                transition.Result = common;
                return transition;
            }

            // Handlers mutate only this clone. A rejection partway through, for example a failed
            // timeout target or an invariant violation, leaves the caller's state untouched.
            GameState working = state.Clone();
            RuleResult actionResult;
            if (action is PlacePieceAction)
            {
                actionResult = ApplyPlace(working, (PlacePieceAction)action, transition.Events, execute);
            }
            else if (action is MovePieceAction)
            {
                actionResult = ApplyMove(working, (MovePieceAction)action, transition.Events, execute);
            }
            else if (action is FourChainCaptureAction)
            {
                actionResult = ApplyFourChainCapture(working, (FourChainCaptureAction)action, transition.Events, execute);
            }
            else if (action is FourChainReviveAction)
            {
                actionResult = ApplyFourChainRevive(working, (FourChainReviveAction)action, transition.Events, execute);
            }
            else if (action is ConcedeAction)
            {
                actionResult = ApplyConcede(working, (ConcedeAction)action, transition.Events, execute);
            }
            else if (action is TurnTimeoutAction)
            {
                actionResult = ApplyTimeout(working, (TurnTimeoutAction)action, transition.Events, execute);
            }
            else if (action is DisconnectForfeitAction)
            {
                actionResult = ApplyDisconnectForfeit(working, (DisconnectForfeitAction)action, transition.Events, execute);
            }
            else
            {
                // Any action type not listed above is rejected under the NullAction code.
                actionResult = RuleResult.Reject(RuleRejectionCode.NullAction, "Unsupported action type.");
            }

            // Clears events so that a nested handler which added a timeout event and then rejected
            // leaves none behind.
            if (!actionResult.Accepted || !execute)
            {
                transition.Result = actionResult;
                transition.Events.Clear();
                return transition;
            }

            // The revision only rises on executed, accepted actions. An action built against
            // revision 7 passes ValidateCommon only while the state is at 7, and the state moves
            // to 8 once it applies.
            working.Revision++;
            // A state that breaks any invariant rejects the whole action. The issue texts are
            // joined with " | " into the rejection message.
            List<string> issues = GameStateInvariantValidator.Validate(working);
            if (issues.Count > 0)
            {
                transition.Result = RuleResult.Reject(RuleRejectionCode.InvariantViolation, string.Join(" | ", issues.ToArray()));
                transition.Events.Clear();
                return transition;
            }

            transition.Result = actionResult;
            transition.State = working;
            transition.StateHash = GameStateHasher.Compute(working);
            return transition;
        }

        /// <summary>
        /// Checks in a fixed order, and the first failure wins: null state, null action, missing or
        /// finished result, stale revision, then wrong turn.
        /// </summary>
        private static RuleResult ValidateCommon(GameState state, GameAction action)
        {
            if (state == null)
            {
                return RuleResult.Reject(RuleRejectionCode.NullState, "State is required.");
            }

            if (action == null)
            {
                return RuleResult.Reject(RuleRejectionCode.NullAction, "Action is required.");
            }

            if (state.Result == null || state.Result.IsFinished)
            {
                return RuleResult.Reject(RuleRejectionCode.MatchAlreadyFinished, "Match is already finished.");
            }

            // A negative ExpectedRevision such as -1 turns off the stale check. A value of 5
            // against revision 6 is rejected.
            if (action.ExpectedRevision >= 0L && action.ExpectedRevision != state.Revision)
            {
                return RuleResult.Reject(RuleRejectionCode.StateVersionMismatch, "Action targets a stale state revision.");
            }

            // Concede and disconnect forfeit may come from either team at any time. Other actions
            // are tied to CurrentTeam only under Alternating.
            if (!(action is ConcedeAction) &&
                !(action is DisconnectForfeitAction) &&
                state.Configuration.TurnPolicy == TurnPolicy.Alternating &&
                action.Actor != state.CurrentTeam)
            {
                return RuleResult.Reject(RuleRejectionCode.WrongTurn, "Actor does not own the current turn.");
            }

            return RuleResult.Accept();
        }

        /// <summary>
        /// Checks the phase, bounds, an empty target cell, that the definition exists, that it
        /// belongs to the actor, and then source availability. The definition null check must come
        /// before ValidatePlacementAvailability, which reads definition.IsBasic without checking
        /// for null.
        /// </summary>
        private RuleResult ApplyPlace(GameState state, PlacePieceAction action, List<RuleEvent> events, bool execute)
        {
            if (state.Phase != MatchPhase.NormalTurn)
            {
                return RuleResult.Reject(RuleRejectionCode.WrongPhase, "Normal placement is not allowed in the current phase.");
            }

            if (!state.IsInside(action.Target))
            {
                return RuleResult.Reject(RuleRejectionCode.OutOfBounds, "Placement target is outside the board.");
            }

            if (state.GetPieceAt(action.Target) != null)
            {
                return RuleResult.Reject(RuleRejectionCode.CellOccupied, "Placement target is occupied.");
            }

            PieceDefinition definition = state.Configuration.GetPieceDefinition(action.PieceDefinitionId);
            if (definition == null)
            {
                return RuleResult.Reject(RuleRejectionCode.PieceDefinitionNotFound, "Piece definition does not exist.");
            }

            if (definition.Team != action.Actor)
            {
                return RuleResult.Reject(RuleRejectionCode.PieceColorMismatch, "Piece definition belongs to the other team.");
            }

            RuleResult availability = ValidatePlacementAvailability(state, action.Actor, action.PieceDefinitionId, action.Source);
            if (!availability.Accepted)
            {
                return availability;
            }

            if (!execute)
            {
                return RuleResult.Accept();
            }

            // The source is consumed before the piece is added, both on this clone, after every
            // check has passed.
            ConsumePlacementSource(state, action.Actor, action.PieceDefinitionId, action.Source);
            PieceState placed = state.AddPiece(action.PieceDefinitionId, action.Actor, action.Target, false);
            events.Add(CreatePieceEvent(RuleEventKind.PiecePlaced, action, placed, action.Target, action.Target));
            // isActiveMove is false, so a placed piece never triggers a two-chain squeeze capture.
            ProcessCombos(state, action, placed, false, events);
            CompleteAction(state, action, events);
            return RuleResult.Accept();
        }

        /// <summary>
        /// The piece must be found by instance id and must be at From, so an action built from an
        /// old position is rejected as PieceNotFound.
        /// </summary>
        private RuleResult ApplyMove(GameState state, MovePieceAction action, List<RuleEvent> events, bool execute)
        {
            if (state.Phase != MatchPhase.NormalTurn)
            {
                return RuleResult.Reject(RuleRejectionCode.WrongPhase, "Movement is not allowed in the current phase.");
            }

            if (!state.IsInside(action.From) || !state.IsInside(action.To))
            {
                return RuleResult.Reject(RuleRejectionCode.OutOfBounds, "Movement coordinates are outside the board.");
            }

            PieceState moving = state.GetPiece(action.PieceInstanceId);
            if (moving == null || moving.Position != action.From)
            {
                return RuleResult.Reject(RuleRejectionCode.PieceNotFound, "Moving piece was not found at the expected position.");
            }

            if (moving.Team != action.Actor)
            {
                return RuleResult.Reject(RuleRejectionCode.PieceNotOwned, "Moving piece belongs to the other team.");
            }

            if (moving.IsSpirit)
            {
                return RuleResult.Reject(RuleRejectionCode.PieceIsSpirit, "Spirit pieces cannot move.");
            }

            if (!MovementRules.IsLegalTarget(state, moving, action.To))
            {
                return RuleResult.Reject(RuleRejectionCode.IllegalMove, "Target is not legal for this piece.");
            }

            if (!execute)
            {
                return RuleResult.Accept();
            }

            // Any piece on the destination is captured before MovePiece runs, so the destination
            // is empty when the mover arrives.
            PieceState captured = state.GetPieceAt(action.To);
            if (captured != null)
            {
                CapturePiece(state, action, captured, events);
            }

            // The origin is saved before MovePiece changes moving.Position, for use in the event.
            CellPosition from = moving.Position;
            state.MovePiece(moving, action.To);
            events.Add(CreatePieceEvent(RuleEventKind.PieceMoved, action, moving, from, action.To));
            // isActiveMove is true, so a basic mover that forms a two-long line can
            // squeeze-capture.
            ProcessCombos(state, action, moving, true, events);
            CompleteAction(state, action, events);
            return RuleResult.Accept();
        }

        /// <summary>
        /// The target must exist, be an enemy and not be a spirit. Its position is not checked.
        /// After the capture one pending choice is used up, and CompleteAction keeps the same team
        /// choosing while more choices remain.
        /// </summary>
        private RuleResult ApplyFourChainCapture(GameState state, FourChainCaptureAction action, List<RuleEvent> events, bool execute)
        {
            RuleResult phaseResult = ValidateFourChainPhase(state);
            if (!phaseResult.Accepted)
            {
                return phaseResult;
            }

            PieceState target = state.GetPiece(action.TargetPieceInstanceId);
            if (target == null)
            {
                return RuleResult.Reject(RuleRejectionCode.PieceNotFound, "Capture target was not found.");
            }

            if (target.Team == action.Actor)
            {
                return RuleResult.Reject(RuleRejectionCode.TargetNotEnemy, "Four-chain capture requires an enemy target.");
            }

            if (target.IsSpirit)
            {
                return RuleResult.Reject(RuleRejectionCode.TargetIsSpirit, "Spirit pieces cannot be captured.");
            }

            if (!execute)
            {
                return RuleResult.Accept();
            }

            CapturePiece(state, action, target, events);
            ResolveOneFourChainChoice(state, action, events);
            CompleteAction(state, action, events);
            return RuleResult.Accept();
        }

        /// <summary>
        /// The revived definition and source come from TryGetFourChainReviveCandidate, not from the
        /// action, so only the target cell is up to the player.
        /// </summary>
        private RuleResult ApplyFourChainRevive(GameState state, FourChainReviveAction action, List<RuleEvent> events, bool execute)
        {
            RuleResult phaseResult = ValidateFourChainPhase(state);
            if (!phaseResult.Accepted)
            {
                return phaseResult;
            }

            if (!state.IsInside(action.Target))
            {
                return RuleResult.Reject(RuleRejectionCode.OutOfBounds, "Revive target is outside the board.");
            }

            if (state.GetPieceAt(action.Target) != null)
            {
                return RuleResult.Reject(RuleRejectionCode.CellOccupied, "Revive target is occupied.");
            }

            int definitionId;
            PieceSource source;
            if (!RuleQueries.TryGetFourChainReviveCandidate(state, action.Actor, out source, out definitionId))
            {
                return RuleResult.Reject(RuleRejectionCode.PieceUnavailable, "No piece is available to revive.");
            }

            if (!execute)
            {
                return RuleResult.Accept();
            }

            // The choice is resolved before the piece is added and scored. If the revived piece
            // forms a new four-line, ProcessCombos adds to the lowered count. For example, pending
            // 1 drops to 0, the new line brings it back to 1, and the phase stays
            // AwaitingFourChainChoice.
            ConsumePlacementSource(state, action.Actor, definitionId, source);
            ResolveOneFourChainChoice(state, action, events);
            PieceState revived = state.AddPiece(definitionId, action.Actor, action.Target, false);
            events.Add(CreatePieceEvent(RuleEventKind.PieceRevived, action, revived, action.Target, action.Target));
            ProcessCombos(state, action, revived, false, events);
            CompleteAction(state, action, events);
            return RuleResult.Accept();
        }

        /// <summary>
        /// ValidateCommon lets either team concede in any unfinished phase. The opponent of the
        /// actor wins, pending choices are dropped, and there is no turn switch. The revision still
        /// increments.
        /// </summary>
        private RuleResult ApplyConcede(GameState state, ConcedeAction action, List<RuleEvent> events, bool execute)
        {
            if (!execute)
            {
                return RuleResult.Accept();
            }

            state.PendingFourChainChoices = 0;
            state.Result = MatchResult.Win(TeamUtility.Opponent(action.Actor), MatchEndReason.Concede);
            state.Phase = MatchPhase.Finished;
            AddMatchEndedEvent(action, state.Result, events);
            return RuleResult.Accept();
        }

        /// <summary>
        /// Plays a fixed fallback for the actor. In a normal turn it places a piece on a chosen
        /// cell, or passes the turn if it cannot. During a four-chain choice it revives, else
        /// captures the enemy piece with the lowest instance id, else just uses up the choice. Any
        /// other phase is rejected.
        /// </summary>
        private RuleResult ApplyTimeout(GameState state, TurnTimeoutAction action, List<RuleEvent> events, bool execute)
        {
            if (state.Phase == MatchPhase.NormalTurn)
            {
                PieceSource source;
                int definitionId;
                CellPosition target;
                if (RuleQueries.TryGetNormalPlacementCandidate(state, action.Actor, out source, out definitionId) &&
                    RuleQueries.TryGetDeterministicTimeoutTarget(state, out target))
                {
                    // The dry run only peeks with TryGetDeterministicTimeoutTarget. Execution
                    // takes the cell with TryTakeDeterministicTimeoutTarget and rejects if none is
                    // left, so Validate and Apply can disagree here.
                    if (!execute)
                    {
                        return RuleResult.Accept();
                    }

                    if (!RuleQueries.TryTakeDeterministicTimeoutTarget(state, out target))
                    {
                        return RuleResult.Reject(RuleRejectionCode.CellOccupied, "No timeout placement target remains.");
                    }

                    AddTimeoutEvent(action, events);
                    // The placement reuses the timeout's ActionId, so every event shares one id.
                    // It still passes through all of ApplyPlace's checks.
                    PlacePieceAction placement = new PlacePieceAction(action.Actor, definitionId, source, target);
                    placement.ActionId = action.ActionId;
                    return ApplyPlace(state, placement, events, true);
                }

                if (!execute)
                {
                    return RuleResult.Accept();
                }

                // With nothing to place, the turn passes without moving any piece and without a
                // match-result check. Under a non-alternating policy SwitchTurn hands the turn
                // back to the same actor.
                AddTimeoutEvent(action, events);
                SwitchTurn(state, action, events);
                return RuleResult.Accept();
            }

            if (state.Phase == MatchPhase.AwaitingFourChainChoice)
            {
                PieceSource graveyardSource;
                int definitionId;
                CellPosition revivalTarget;
                if (RuleQueries.TryGetFourChainReviveCandidate(state, action.Actor, out graveyardSource, out definitionId) &&
                    RuleQueries.TryGetDeterministicTimeoutTarget(state, out revivalTarget))
                {
                    if (!execute)
                    {
                        return RuleResult.Accept();
                    }

                    if (!RuleQueries.TryTakeDeterministicTimeoutTarget(state, out revivalTarget))
                    {
                        return RuleResult.Reject(RuleRejectionCode.CellOccupied, "No timeout revive target remains.");
                    }

                    AddTimeoutEvent(action, events);
                    FourChainReviveAction revive = new FourChainReviveAction(action.Actor, revivalTarget);
                    revive.ActionId = action.ActionId;
                    return ApplyFourChainRevive(state, revive, events, true);
                }

                // Reached when no revive is possible.
                PieceState capture = FindDeterministicTimeoutCapture(state, action.Actor);
                if (capture == null)
                {
                    // With no enemy piece left to capture, the choice is used up with no effect,
                    // and CompleteAction may then end the match or switch the turn.
                    if (!execute)
                    {
                        return RuleResult.Accept();
                    }

                    AddTimeoutEvent(action, events);
                    ResolveOneFourChainChoice(state, action, events);
                    CompleteAction(state, action, events);
                    return RuleResult.Accept();
                }

                if (!execute)
                {
                    return RuleResult.Accept();
                }

                AddTimeoutEvent(action, events);
                FourChainCaptureAction captureAction = new FourChainCaptureAction(action.Actor, capture.InstanceId);
                captureAction.ActionId = action.ActionId;
                return ApplyFourChainCapture(state, captureAction, events, true);
            }

            return RuleResult.Reject(RuleRejectionCode.WrongPhase, "Timeout is not legal in the current phase.");
        }

        private static void AddTimeoutEvent(TurnTimeoutAction action, List<RuleEvent> events)
        {
            events.Add(new RuleEvent { Kind = RuleEventKind.TurnTimedOut, ActionId = action.ActionId, Actor = action.Actor });
        }

        /// <summary>
        /// Picks the enemy non-spirit piece with the smallest InstanceId, so the result does not
        /// depend on the order of Pieces. For example, ids 12, 5 and 9 give 5. Returns null when
        /// there is no candidate.
        /// </summary>
        private static PieceState FindDeterministicTimeoutCapture(GameState state, Team actor)
        {
            PieceState selected = null;
            foreach (PieceState piece in state.Pieces)
            {
                if (piece.Team == actor || piece.IsSpirit)
                {
                    continue;
                }

                if (selected == null || piece.InstanceId < selected.InstanceId)
                {
                    selected = piece;
                }
            }

            return selected;
        }

        /// <summary>
        /// Works like concede, but the match ends with reason DisconnectTimeout. The actor is the
        /// team that forfeits.
        /// </summary>
        private RuleResult ApplyDisconnectForfeit(GameState state, DisconnectForfeitAction action, List<RuleEvent> events, bool execute)
        {
            if (!execute)
            {
                return RuleResult.Accept();
            }

            state.PendingFourChainChoices = 0;
            state.Result = MatchResult.Win(TeamUtility.Opponent(action.Actor), MatchEndReason.DisconnectTimeout);
            state.Phase = MatchPhase.Finished;
            AddMatchEndedEvent(action, state.Result, events);
            return RuleResult.Accept();
        }

        /// <summary>
        /// The basic supply needs the team's own basic definition, an empty special stock and at
        /// least one basic piece left. The special stock serves only its front entry: with stock
        /// [7, 3], asking for 3 is rejected and asking for 7 is accepted. Every other source,
        /// including Graveyard, is rejected here.
        /// </summary>
        private static RuleResult ValidatePlacementAvailability(GameState state, Team actor, int definitionId, PieceSource source)
        {
            PlayerState player = state.GetPlayer(actor);
            PieceDefinition definition = state.Configuration.GetPieceDefinition(definitionId);

            if (source == PieceSource.BasicSupply)
            {
                if (!definition.IsBasic || definitionId != state.Configuration.GetBasicPieceDefinitionId(actor))
                {
                    return RuleResult.Reject(RuleRejectionCode.PieceUnavailable, "Requested piece is not the team's basic piece.");
                }

                if (player.SpecialStock.Count > 0)
                {
                    return RuleResult.Reject(RuleRejectionCode.PieceUnavailable, "Special stock must be used before basic supply.");
                }

                if (player.RemainingBasicPieces <= 0)
                {
                    return RuleResult.Reject(RuleRejectionCode.PieceUnavailable, "Basic piece supply is empty.");
                }

                return RuleResult.Accept();
            }

            if (source == PieceSource.SpecialStock)
            {
                if (player.SpecialStock.Count == 0 || player.SpecialStock[0] != definitionId)
                {
                    return RuleResult.Reject(RuleRejectionCode.PieceUnavailable, "Requested piece is not at the front of special stock.");
                }

                return RuleResult.Accept();
            }

            return RuleResult.Reject(RuleRejectionCode.PieceUnavailable, "Graveyard pieces require a four-chain revive action.");
        }

        /// <summary>
        /// Does no checks of its own, so callers must validate first. The special stock is removed
        /// from the front, and GrantRandomSpecialPiece appends to its end. The graveyard is removed
        /// from its last entry, and CapturePiece appends to its end. An unknown source changes
        /// nothing.
        /// </summary>
        private static void ConsumePlacementSource(GameState state, Team actor, int definitionId, PieceSource source)
        {
            PlayerState player = state.GetPlayer(actor);
            if (source == PieceSource.BasicSupply)
            {
                player.RemainingBasicPieces--;
                return;
            }

            if (source == PieceSource.SpecialStock)
            {
                player.SpecialStock.RemoveAt(0);
                return;
            }

            if (source == PieceSource.Graveyard)
            {
                player.Graveyard.RemoveAt(player.Graveyard.Count - 1);
            }
        }

        /// <summary>
        /// Only the longest lines through the acting piece count, and every direction tied at that
        /// length is handled. Two crossing three-lines grant two special pieces, while a four-line
        /// beside a three-line counts only the four. A line of one (the piece alone) does nothing.
        /// The phase is then set from the total pending count, including choices that were already
        /// pending.
        /// </summary>
        private void ProcessCombos(GameState state, GameAction action, PieceState actingPiece, bool isActiveMove, List<RuleEvent> events)
        {
            // The lines are collected before any effect is applied, so ascensions or captures made
            // while processing one line do not change the other lines in this list.
            List<List<CellPosition>> lines = GetLongestConnectedLines(state, actingPiece.Position);

            for (int lineIndex = 0; lineIndex < lines.Count; lineIndex++)
            {
                List<CellPosition> line = lines[lineIndex];
                int length = line.Count;
                // A line of five or more turns its basic, non-spirit pieces into spirits,
                // including the acting piece when it is basic.
                if (length >= 5)
                {
                    AddComboEvent(action, length, line, events);
                    AscendBasicPieces(state, action, line, events);
                    continue;
                }

                if (length == 4)
                {
                    AddComboEvent(action, length, line, events);
                    // Each four-line adds one pending choice on top of any already pending.
                    state.PendingFourChainChoices++;
                    RuleEvent pending = new RuleEvent();
                    pending.Kind = RuleEventKind.FourChainChoiceRequired;
                    pending.ActionId = action.ActionId;
                    pending.Actor = action.Actor;
                    pending.ComboLength = 4;
                    pending.Cells.AddRange(line);
                    events.Add(pending);
                    continue;
                }

                if (length == 3)
                {
                    AddComboEvent(action, length, line, events);
                    GrantRandomSpecialPiece(state, action, events);
                    continue;
                }

                // A two-line counts only for an active move by a piece whose definition is basic.
                if (length == 2 && isActiveMove)
                {
                    PieceDefinition definition = state.Configuration.GetPieceDefinition(actingPiece.DefinitionId);
                    if (definition != null && definition.IsBasic)
                    {
                        ProcessTwoChainCapture(state, action, line, events);
                    }
                }
            }

            state.Phase = state.PendingFourChainChoices > 0
                ? MatchPhase.AwaitingFourChainChoice
                : MatchPhase.NormalTurn;
        }

        /// <summary>
        /// Builds a unit direction from the two ends and checks the cell just beyond each end. For
        /// the line (3,3),(3,4) the direction is (0,1), so it checks (3,2), backed by (3,1), and
        /// (3,5), backed by (3,6). Any victims are reported in one combo event of length 2 that
        /// lists the victim cells.
        /// </summary>
        private void ProcessTwoChainCapture(GameState state, GameAction action, List<CellPosition> line, List<RuleEvent> events)
        {
            // Guards the index arithmetic below, which needs at least two cells.
            if (line.Count < 2)
            {
                return;
            }

            CellPosition a = line[0];
            CellPosition b = line[line.Count - 1];
            CellPosition direction = new CellPosition(Math.Sign(b.Row - a.Row), Math.Sign(b.Column - a.Column));
            List<CellPosition> victims = new List<CellPosition>();

            TryCaptureSqueezedPiece(state, action, Offset(a, direction, -1), direction, -1, victims, events);
            TryCaptureSqueezedPiece(state, action, Offset(b, direction, 1), direction, 1, victims, events);

            if (victims.Count > 0)
            {
                AddComboEvent(action, 2, victims, events);
            }
        }

        private void TryCaptureSqueezedPiece(
            GameState state,
            GameAction action,
            CellPosition targetPosition,
            CellPosition direction,
            int directionMultiplier,
            List<CellPosition> victims,
            List<RuleEvent> events)
        {
            // Only an enemy piece that is not a spirit can be squeezed.
            PieceState target = state.GetPieceAt(targetPosition);
            if (target == null || target.Team == action.Actor || target.IsSpirit)
            {
                return;
            }

            // The cell one step further out in the same direction. A same-team, non-spirit piece
            // there blocks the capture.
            CellPosition allyPosition = Offset(targetPosition, direction, directionMultiplier);
            PieceState ally = state.GetPieceAt(allyPosition);
            if (ally != null && ally.Team == target.Team && !ally.IsSpirit)
            {
                return;
            }

            victims.Add(targetPosition);
            CapturePiece(state, action, target, events);
        }

        /// <summary>
        /// The definition is read before removal. Only non-basic pieces go to their owner's
        /// graveyard, where they can later be revived, and basic pieces are simply removed. If
        /// nothing is removed, no event is added.
        /// </summary>
        private static void CapturePiece(GameState state, GameAction action, PieceState target, List<RuleEvent> events)
        {
            CellPosition position = target.Position;
            PieceDefinition definition = state.Configuration.GetPieceDefinition(target.DefinitionId);
            PieceState removed = state.RemovePiece(position);
            if (removed == null)
            {
                return;
            }

            if (definition != null && !definition.IsBasic)
            {
                state.GetPlayer(removed.Team).Graveyard.Add(removed.DefinitionId);
            }

            events.Add(CreatePieceEvent(RuleEventKind.PieceDied, action, removed, position, position));
        }

        /// <summary>
        /// Basic, non-spirit pieces in the line become spirits in place. Special pieces in the line
        /// are left as they are. Spirits cannot move, cannot be captured and do not start lines.
        /// </summary>
        private static void AscendBasicPieces(GameState state, GameAction action, List<CellPosition> line, List<RuleEvent> events)
        {
            for (int i = 0; i < line.Count; i++)
            {
                PieceState piece = state.GetPieceAt(line[i]);
                if (piece == null || piece.IsSpirit)
                {
                    continue;
                }

                PieceDefinition definition = state.Configuration.GetPieceDefinition(piece.DefinitionId);
                if (definition == null || !definition.IsBasic)
                {
                    continue;
                }

                state.SetSpirit(piece, true);
                events.Add(CreatePieceEvent(RuleEventKind.PieceAscended, action, piece, piece.Position, piece.Position));
            }
        }

        /// <summary>
        /// Draws one of the actor's special definitions, weighted by how many of each remain. For
        /// example, with id 4 (2 left) and id 9 (1 left) the cursor runs 2 and then 3, so a draw of
        /// 0 or 1 picks 4 and a draw of 2 picks 9. The chosen id moves from the shared supply to
        /// the end of the actor's special stock.
        /// </summary>
        private static void GrantRandomSpecialPiece(GameState state, GameAction action, List<RuleEvent> events)
        {
            List<int> definitionIds = new List<int>();
            int totalRemaining = 0;
            foreach (KeyValuePair<int, int> entry in state.SpecialSupplyRemaining)
            {
                PieceDefinition definition = state.Configuration.GetPieceDefinition(entry.Key);
                if (definition == null || definition.Team != action.Actor || entry.Value <= 0)
                {
                    continue;
                }

                definitionIds.Add(entry.Key);
                totalRemaining += entry.Value;
            }

            if (totalRemaining <= 0)
            {
                return;
            }

            // Sorting fixes the order of the ids, so the same draw always picks the same
            // definition whatever order the supply is enumerated in.
            definitionIds.Sort();
            int draw = state.NextRandom(totalRemaining);
            int cursor = 0;
            int selectedDefinition = 0;
            for (int i = 0; i < definitionIds.Count; i++)
            {
                int definitionId = definitionIds[i];
                cursor += state.SpecialSupplyRemaining[definitionId];
                if (draw < cursor)
                {
                    selectedDefinition = definitionId;
                    break;
                }
            }

            // An id of 0 is treated as no selection, and then nothing is granted.
            if (selectedDefinition == 0)
            {
                return;
            }

            state.SpecialSupplyRemaining[selectedDefinition]--;
            state.GetPlayer(action.Actor).SpecialStock.Add(selectedDefinition);
            events.Add(new RuleEvent
            {
                Kind = RuleEventKind.SpecialPieceGranted,
                ActionId = action.ActionId,
                Actor = action.Actor,
                PieceDefinitionId = selectedDefinition
            });
        }

        /// <summary>
        /// Lowers the pending count, never below zero, and sets the phase from what remains.
        /// </summary>
        private static void ResolveOneFourChainChoice(GameState state, GameAction action, List<RuleEvent> events)
        {
            state.PendingFourChainChoices = Math.Max(0, state.PendingFourChainChoices - 1);
            state.Phase = state.PendingFourChainChoices > 0
                ? MatchPhase.AwaitingFourChainChoice
                : MatchPhase.NormalTurn;
            events.Add(new RuleEvent
            {
                Kind = RuleEventKind.FourChainChoiceResolved,
                ActionId = action.ActionId,
                Actor = action.Actor
            });
        }

        /// <summary>
        /// Needs both the four-chain phase and a positive pending count. The two can differ, so
        /// both are checked.
        /// </summary>
        private static RuleResult ValidateFourChainPhase(GameState state)
        {
            if (state.Phase != MatchPhase.AwaitingFourChainChoice)
            {
                return RuleResult.Reject(RuleRejectionCode.WrongPhase, "Four-chain choice is not active.");
            }

            if (state.PendingFourChainChoices <= 0)
            {
                return RuleResult.Reject(RuleRejectionCode.NoPendingFourChainChoice, "No four-chain choice remains.");
            }

            return RuleResult.Accept();
        }

        /// <summary>
        /// While choices are pending, the same team stays on move and the result is not evaluated.
        /// Otherwise the match either ends, clearing pending choices and adding a MatchEnded event,
        /// or the turn switches.
        /// </summary>
        private static void CompleteAction(GameState state, GameAction action, List<RuleEvent> events)
        {
            if (state.PendingFourChainChoices > 0)
            {
                state.Phase = MatchPhase.AwaitingFourChainChoice;
                return;
            }

            MatchResult result = GameResultEvaluator.Evaluate(state);
            if (result.IsFinished)
            {
                state.PendingFourChainChoices = 0;
                state.Result = result;
                state.Phase = MatchPhase.Finished;
                AddMatchEndedEvent(action, result, events);
                return;
            }

            SwitchTurn(state, action, events);
        }

        /// <summary>
        /// Under Alternating the turn passes to the opponent of CurrentTeam. Under any other policy
        /// it goes to whoever acted. TurnNumber rises in both cases, and the event's Actor is the
        /// new current team.
        /// </summary>
        private static void SwitchTurn(GameState state, GameAction action, List<RuleEvent> events)
        {
            state.CurrentTeam = state.Configuration.TurnPolicy == TurnPolicy.Alternating
                ? TeamUtility.Opponent(state.CurrentTeam)
                : action.Actor;
            state.TurnNumber++;
            state.Phase = MatchPhase.NormalTurn;
            events.Add(new RuleEvent { Kind = RuleEventKind.TurnChanged, ActionId = action.ActionId, Actor = state.CurrentTeam });
        }

        /// <summary>
        /// Keeps every direction whose line ties for the longest. For example, line lengths 3, 1, 3
        /// and 2 return the two lines of 3. If the origin cell is empty or holds a spirit, every
        /// line is empty and the result is empty.
        /// </summary>
        private static List<List<CellPosition>> GetLongestConnectedLines(GameState state, CellPosition origin)
        {
            List<List<CellPosition>> longest = new List<List<CellPosition>>();
            int longestLength = 0;
            for (int directionIndex = 0; directionIndex < ComboLineRules.DirectionCount; directionIndex++)
            {
                List<CellPosition> line = GetConnectedLine(state, origin, ComboLineRules.GetDirection(directionIndex));
                if (line.Count == 0)
                {
                    continue;
                }

                if (line.Count > longestLength)
                {
                    longestLength = line.Count;
                    longest.Clear();
                    longest.Add(line);
                }
                else if (line.Count == longestLength)
                {
                    longest.Add(line);
                }
            }

            return longest;
        }

        /// <summary>
        /// Walks backward to the first matching cell, then collects forward, so the list runs from
        /// one end to the other along the direction and includes the origin. For example, pieces at
        /// (3,2) to (3,5), origin (3,4) and direction (0,1) give (3,2), (3,3), (3,4), (3,5). Each
        /// walk stops at the first cell for which IsMatchingNormalPiece is false.
        /// </summary>
        private static List<CellPosition> GetConnectedLine(GameState state, CellPosition origin, CellPosition direction)
        {
            List<CellPosition> line = new List<CellPosition>();
            PieceState seed = state.GetPieceAt(origin);
            if (seed == null || seed.IsSpirit)
            {
                return line;
            }

            CellPosition first = origin;
            while (ComboLineRules.IsMatchingNormalPiece(state, Offset(first, direction, -1), seed.Team))
            {
                first = Offset(first, direction, -1);
            }

            CellPosition cursor = first;
            while (ComboLineRules.IsMatchingNormalPiece(state, cursor, seed.Team))
            {
                line.Add(cursor);
                cursor = Offset(cursor, direction, 1);
            }

            return line;
        }

        /// <summary>
        /// Copies the cells into the event, so later changes to the caller's list do not reach it.
        /// </summary>
        private static void AddComboEvent(GameAction action, int comboLength, List<CellPosition> cells, List<RuleEvent> events)
        {
            RuleEvent ev = new RuleEvent();
            ev.Kind = RuleEventKind.ComboTriggered;
            ev.ActionId = action.ActionId;
            ev.Actor = action.Actor;
            ev.ComboLength = comboLength;
            ev.Cells.AddRange(cells);
            events.Add(ev);
        }

        /// <summary>
        /// The piece's team, id and definition are read at the time of the call. For PieceDied
        /// events this is the removed piece.
        /// </summary>
        private static RuleEvent CreatePieceEvent(RuleEventKind kind, GameAction action, PieceState piece, CellPosition from, CellPosition to)
        {
            return new RuleEvent
            {
                Kind = kind,
                ActionId = action.ActionId,
                Actor = action.Actor,
                PieceTeam = piece.Team,
                PieceInstanceId = piece.InstanceId,
                PieceDefinitionId = piece.DefinitionId,
                From = from,
                To = to
            };
        }

        /// <summary>
        /// The result is cloned so the event does not share the object stored in state.Result.
        /// </summary>
        private static void AddMatchEndedEvent(GameAction action, MatchResult result, List<RuleEvent> events)
        {
            events.Add(new RuleEvent
            {
                Kind = RuleEventKind.MatchEnded,
                ActionId = action.ActionId,
                Actor = action.Actor,
                MatchResult = result.Clone()
            });
        }

        /// <summary>
        /// Does no bounds check, and callers may pass cells off the board.
        /// </summary>
        private static CellPosition Offset(CellPosition origin, CellPosition direction, int multiplier)
        {
            return new CellPosition(
                origin.Row + direction.Row * multiplier,
                origin.Column + direction.Column * multiplier);
        }

        /// <summary>
        /// Adds one action per empty cell, in row-major order, with no further checks. An empty
        /// board of size N gives N*N actions.
        /// </summary>
        private static void AddPlaceTargets(GameState state, Team actor, int definitionId, PieceSource source, List<GameAction> actions)
        {
            for (int row = 0; row < state.BoardSize; row++)
            {
                for (int column = 0; column < state.BoardSize; column++)
                {
                    CellPosition target = new CellPosition(row, column);
                    if (state.GetPieceAt(target) == null)
                    {
                        actions.Add(new PlacePieceAction(actor, definitionId, source, target));
                    }
                }
            }
        }

        /// <summary>
        /// Lists every empty cell, in the same row-major order as AddPlaceTargets.
        /// </summary>
        private static void AddReviveTargets(GameState state, Team actor, List<GameAction> actions)
        {
            for (int row = 0; row < state.BoardSize; row++)
            {
                for (int column = 0; column < state.BoardSize; column++)
                {
                    CellPosition target = new CellPosition(row, column);
                    if (state.GetPieceAt(target) == null)
                    {
                        actions.Add(new FourChainReviveAction(actor, target));
                    }
                }
            }
        }
    }
}
