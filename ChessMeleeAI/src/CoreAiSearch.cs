/*
 * Chooses an action for one team by iterative-deepening negamax with alpha-beta pruning over
 * states produced by RuleEngine.Apply, with an optional transposition table. FindBestMove first
 * seeds the answer with AiTimeoutFallbackPolicy's choice, then searches depth 1, 2, and so on.
 * After each depth that finishes, it replaces the answer and feeds the best action back into the
 * move ordering of the next depth. Per-call state (settings, search context, table and
 * fingerprints) sits in fields set at the start of FindBestMove and read by Negamax and the
 * helpers, so those helpers are meaningful only inside a FindBestMove call. Candidate lists are
 * pruned to nearby placements and a size limit, keeping forcing, loss-preventing and preferred
 * actions.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ChessMelee.Core;

namespace ChessMelee.AI
{
    public sealed class CoreAiSearch : IAiSearchStrategy
    {
        private readonly CoreAiEvaluator _evaluator;
        private readonly RuleEngine _engine = new RuleEngine();
        /// <summary>
        /// These fields are overwritten at the start of each FindBestMove call and are shared by
        /// every recursive Negamax call of that search.
        /// </summary>
        private AiSearchSettings _settings;
        private AiSearchContext _context;
        private AiTranspositionTable _transpositionTable;
        /// <summary>
        /// Both fingerprints are mixed into each transposition key, so a position evaluated under
        /// another rules configuration or evaluation profile gives a different key.
        /// </summary>
        private ulong _configurationFingerprint;
        private ulong _evaluationFingerprint;
        private int _generation;

        public CoreAiSearch()
            : this(AiEvaluationProfile.CreateDefault())
        {
        }

        public CoreAiSearch(AiEvaluationProfile profile)
        {
            _evaluator = new CoreAiEvaluator(profile);
        }

        /// <summary>
        /// Same as the four-argument overload with a token that is never cancelled, so only the
        /// settings' limits stop the search.
        /// </summary>
        public AiDecision FindBestMove(
            GameState sourceState,
            Team team,
            AiSearchSettings settings)
        {
            return FindBestMove(
                sourceState,
                team,
                settings,
                CancellationToken.None);
        }

        /// <summary>
        /// A decision with no action is returned early when the inputs are missing, the game is
        /// over, or it is not team's turn. In those early returns the root identity fields and
        /// statistics are left unset.
        /// </summary>
        public AiDecision FindBestMove(
            GameState sourceState,
            Team team,
            AiSearchSettings settings,
            CancellationToken cancellationToken)
        {
            AiDecision decision = new AiDecision();

            if (sourceState == null ||
                settings == null ||
                sourceState.Result.IsFinished)
            {
                return decision;
            }

            if (sourceState.CurrentTeam != team)
            {
                return decision;
            }

            // Revision, state hash and random state are recorded here so IsDecisionCurrent can
            // later reject this decision if the live state has moved on.
            decision.RootRevision = sourceState.Revision;
            decision.RootStateHash = GameStateHasher.Compute(sourceState);
            decision.RootRandomState = sourceState.RandomState;
            decision.EvaluationProfileVersion = _evaluator.Profile.Version;
            _evaluationFingerprint = _evaluator.Profile.ComputeFingerprint();
            decision.EvaluationProfileFingerprint = _evaluationFingerprint;
            decision.SearchProfileId = settings.ProfileId ?? string.Empty;

            _settings = settings;
            _context = new AiSearchContext(settings, cancellationToken);
            _evaluator.ResetCaches();
            _configurationFingerprint = AiPositionHasher.ComputeConfigurationFingerprint(sourceState.Configuration);
            _generation++;
            // A new table is built on each call, so no entry outlives one FindBestMove. The
            // capacity is clamped to at least 1.
            _transpositionTable = settings.EnableTranspositionTable
                ? new AiTranspositionTable(Math.Max(1, settings.TranspositionTableCapacity))
                : null;

            // Both the fallback policy and the search work on this clone rather than on the
            // caller's object.
            GameState rootState = sourceState.Clone();
            GameAction deterministicAction = AiTimeoutFallbackPolicy.Select(rootState, team);

            // A null fallback means no action the policy accepts; the decision is finalized with
            // NoLegalAction and no action.
            if (deterministicAction == null)
            {
                _context.StopReason = AiSearchStopReason.NoLegalAction;
                FinalizeDecision(decision);
                return decision;
            }

            // The seed action guarantees an answer even if not a single depth completes before a
            // deadline.
            decision.Action = deterministicAction;
            decision.DecisionSource = AiDecisionSource.DeterministicSeed;
            decision.PrincipalVariation.Add(deterministicAction);
            string previousIterationBestActionKey = GetStableActionKey(deterministicAction);

            GameAction partialRootAction = null;
            int partialRootScore = 0;
            List<GameAction> partialRootPrincipalVariation = null;

            // Math.Max ensures at least depth 1 is attempted even when MaxDepth is zero or
            // negative.
            for (int depth = 1; depth <= Math.Max(1, settings.MaxDepth); depth++)
            {
                if (!_context.ShouldStartNextIteration(
                        decision.CompletedDepth,
                        settings.MinDepth))
                {
                    break;
                }

                // The root entry stored at the end of the previous depth supplies a table-best
                // key, which GetOrderedCandidates boosts by 9000 on top of the 10000 for the
                // previous best key.
                AiTranspositionEntry hint;
                string tableBestActionKey = TryGetTranspositionEntry(rootState, out hint)
                    ? hint.BestActionKey
                    : null;

                List<GameAction> candidates = GetOrderedCandidates(
                    rootState,
                    team,
                    true,
                    previousIterationBestActionKey,
                    tableBestActionKey);

                if (_context.IsAborted || candidates.Count == 0)
                {
                    break;
                }

                GameAction bestAction = null;
                int bestScore = int.MinValue;
                List<GameAction> bestPrincipalVariation = null;
                // -int.MaxValue rather than int.MinValue, so negating the window for the
                // opponent's reply cannot overflow.
                int alpha = -int.MaxValue;
                int beta = int.MaxValue;

                for (int i = 0; i < candidates.Count; i++)
                {
                    if (_context.ShouldAbort())
                    {
                        break;
                    }

                    RuleTransition transition = _engine.Apply(rootState, candidates[i]);
                    if (!transition.Result.Accepted)
                    {
                        continue;
                    }

                    List<GameAction> childPv;
                    // Depth is only consumed when the turn number changes or the game ends, so
                    // several actions within one turn are searched at the same depth.
                    int requestedDepth = GetRemainingDepth(rootState, transition.State, depth);
                    int childScore;

                    // If the same team moves again after this action, the child is scored from our
                    // side with the window unchanged. Otherwise the opponent's score is negated
                    // and the window is negated and swapped.
                    if (transition.State.CurrentTeam == team)
                    {
                        childScore = Negamax(
                            transition.State,
                            requestedDepth,
                            alpha,
                            beta,
                            out childPv);
                    }
                    else
                    {
                        childScore = -Negamax(
                            transition.State,
                            requestedDepth,
                            -beta,
                            -alpha,
                            out childPv);
                    }

                    // A child aborted part-way returns 0, which is not a real score, so it is
                    // dropped before it can affect the best move.
                    if (_context.IsAborted)
                    {
                        break;
                    }

                    // Equal scores are broken by the ordinally smaller stable key, so the same
                    // tree gives the same choice whatever the ordering.
                    if (bestAction == null ||
                        childScore > bestScore ||
                        (childScore == bestScore &&
                         CompareActions(candidates[i], bestAction) < 0))
                    {
                        bestScore = childScore;
                        bestAction = candidates[i];
                        bestPrincipalVariation = new List<GameAction> { candidates[i] };
                        bestPrincipalVariation.AddRange(childPv);
                    }

                    // During depth 1 the best result so far is copied after every accepted child,
                    // so a hard deadline mid-iteration can still return the best scored action.
                    if (depth == 1 && bestAction != null)
                    {
                        partialRootAction = bestAction;
                        partialRootScore = bestScore;
                        partialRootPrincipalVariation = new List<GameAction>(bestPrincipalVariation);
                    }

                    // Alpha stays one below the best score, so a later move that ties it is
                    // searched exactly and never ties on a cutoff bound.
                    if (childScore - 1 > alpha)
                    {
                        alpha = childScore - 1;
                    }
                }

                // An iteration cut short by an abort is discarded entirely; the decision keeps the
                // last completed depth.
                if (_context.IsAborted)
                {
                    break;
                }

                if (bestAction != null)
                {
                    decision.Action = bestAction;
                    decision.Score = bestScore;
                    decision.CompletedDepth = depth;
                    decision.DecisionSource = AiDecisionSource.CompletedIteration;
                    decision.PrincipalVariation.Clear();
                    decision.PrincipalVariation.AddRange(bestPrincipalVariation);

                    // This key becomes the preferred key for the next depth, and it is also stored
                    // in the table as an exact root entry.
                    previousIterationBestActionKey = GetStableActionKey(bestAction);
                    StoreTransposition(
                        rootState,
                        depth,
                        bestScore,
                        AiTranspositionBound.Exact,
                        previousIterationBestActionKey);
                }
            }

            // Only when a hard deadline hits before depth 1 completes: use the partial depth-1
            // best if one exists, otherwise keep the seed action but mark the source as a
            // structured timeout fallback.
            if (_context.StopReason == AiSearchStopReason.HardDeadline &&
                decision.CompletedDepth == 0)
            {
                if (partialRootAction != null)
                {
                    decision.Action = partialRootAction;
                    decision.Score = partialRootScore;
                    decision.DecisionSource = AiDecisionSource.PartialRootTimeout;
                    decision.PrincipalVariation.Clear();
                    decision.PrincipalVariation.AddRange(partialRootPrincipalVariation);
                }
                else
                {
                    decision.DecisionSource = AiDecisionSource.StructuredTimeoutFallback;
                }
            }

            // No stop reason set by the context means the loop ended normally, through MaxDepth,
            // no candidates, or ShouldStartNextIteration declining.
            if (_context.StopReason == AiSearchStopReason.None)
            {
                _context.StopReason = AiSearchStopReason.Completed;
            }

            FinalizeDecision(decision);
            return decision;
        }

        /// <summary>
        /// A decision is current only if it has an action and the state still has the same
        /// revision, hash and random state as the searched root.
        /// </summary>
        public static bool IsDecisionCurrent(GameState state, AiDecision decision)
        {
            return state != null &&
                   decision != null &&
                   decision.HasAction &&
                   state.Revision == decision.RootRevision &&
                   GameStateHasher.Compute(state) == decision.RootStateHash &&
                   state.RandomState == decision.RootRandomState;
        }

        /// <summary>
        /// Returns a score from the side to move in state; principalVariation is empty when the
        /// value comes from an abort, a leaf or a table hit.
        /// </summary>
        private int Negamax(
            GameState state,
            int depth,
            int alpha,
            int beta,
            out List<GameAction> principalVariation)
        {
            principalVariation = new List<GameAction>();

            // Aborts return 0; every caller checks IsAborted right after the call and ignores that
            // value.
            if (_context.ShouldAbort())
            {
                return 0;
            }

            _context.VisitedNodes++;

            // Leaves and finished games are scored from the side to move, matching the negamax
            // convention.
            if (depth <= 0 || state.Result.IsFinished)
            {
                return EvaluateSearchNode(state, state.CurrentTeam);
            }

            int originalAlpha = alpha;
            int originalBeta = beta;
            AiTranspositionEntry hint;
            bool hasHint = TryGetTranspositionEntry(state, out hint);

            // An entry is used only if it was searched at least as deep. Exact returns at once;
            // Lower raises alpha and Upper lowers beta; a window that closes returns the stored
            // score.
            if (hasHint && hint.Depth >= depth)
            {
                if (hint.Bound == AiTranspositionBound.Exact)
                {
                    return hint.Score;
                }

                if (hint.Bound == AiTranspositionBound.Lower && hint.Score > alpha)
                {
                    alpha = hint.Score;
                }

                if (hint.Bound == AiTranspositionBound.Upper && hint.Score < beta)
                {
                    beta = hint.Score;
                }

                if (alpha >= beta)
                {
                    _context.AlphaBetaCutoffs++;
                    return hint.Score;
                }
            }

            Team actor = state.CurrentTeam;
            // Inner nodes have no previous-iteration key and use isRoot false, so the inner
            // candidate limit applies; the table's best action is still boosted.
            List<GameAction> candidates = GetOrderedCandidates(
                state,
                actor,
                false,
                null,
                hasHint ? hint.BestActionKey : null);

            if (_context.IsAborted)
            {
                return 0;
            }

            // No candidates, for example after pruning removed all placements, is scored like a
            // leaf rather than as a loss.
            if (candidates.Count == 0)
            {
                return EvaluateSearchNode(state, actor);
            }

            int bestScore = int.MinValue;
            GameAction bestAction = null;
            List<GameAction> bestChildPv = null;

            for (int i = 0; i < candidates.Count; i++)
            {
                if (_context.ShouldAbort())
                {
                    break;
                }

                RuleTransition transition = _engine.Apply(state, candidates[i]);
                if (!transition.Result.Accepted)
                {
                    continue;
                }

                List<GameAction> childPv;
                int requestedDepth = GetRemainingDepth(
                    state,
                    transition.State,
                    depth);
                int childScore;

                // Same sign and window rule as at the root, for teams that act twice in a row.
                if (transition.State.CurrentTeam == actor)
                {
                    childScore = Negamax(
                        transition.State,
                        requestedDepth,
                        alpha,
                        beta,
                        out childPv);
                }
                else
                {
                    childScore = -Negamax(
                        transition.State,
                        requestedDepth,
                        -beta,
                        -alpha,
                        out childPv);
                }

                if (_context.IsAborted)
                {
                    return 0;
                }

                // With bestAction still null this branch is only reached for a score of
                // int.MinValue; CompareActions puts null last, so the candidate is taken.
                if (childScore > bestScore ||
                    (childScore == bestScore &&
                     CompareActions(candidates[i], bestAction) < 0))
                {
                    bestScore = childScore;
                    bestAction = candidates[i];
                    bestChildPv = childPv;
                }

                if (bestScore > alpha)
                {
                    alpha = bestScore;
                }

                // A fail-high: the opponent would avoid this line, so the remaining candidates
                // need not be searched.
                if (alpha >= beta)
                {
                    _context.AlphaBetaCutoffs++;
                    break;
                }
            }

            // Still int.MinValue means every candidate was rejected by Apply, so the node is
            // scored statically.
            if (bestScore == int.MinValue)
            {
                return EvaluateSearchNode(state, actor);
            }

            principalVariation.Add(bestAction);
            if (bestChildPv != null)
            {
                principalVariation.AddRange(bestChildPv);
            }

            // The bound is judged against the window on entry: at or below the original alpha the
            // true value may be lower (Upper), at or above the original beta it may be higher
            // (Lower), else Exact.
            AiTranspositionBound bound;
            if (bestScore <= originalAlpha)
            {
                bound = AiTranspositionBound.Upper;
            }
            else if (bestScore >= originalBeta)
            {
                bound = AiTranspositionBound.Lower;
            }
            else
            {
                bound = AiTranspositionBound.Exact;
            }

            StoreTransposition(
                state,
                depth,
                bestScore,
                bound,
                GetStableActionKey(bestAction));

            return bestScore;
        }

        /// <summary>
        /// Finished games use the full Evaluate while other states use the cheaper EvaluateStatic;
        /// both take the Total from perspective's side.
        /// </summary>
        private int EvaluateSearchNode(GameState state, Team perspective)
        {
            if (_context.ShouldAbort())
            {
                return 0;
            }

            int score = state.Result != null && state.Result.IsFinished
                ? _evaluator.Evaluate(state, perspective).Total
                : _evaluator.EvaluateStatic(state, perspective).Total;

            // The return value is discarded; the call is made for its effect on _context before
            // the score is handed back to callers that check IsAborted.
            _context.ShouldAbort();
            return score;
        }

        /// <summary>
        /// Example: depth 3 and an action that ends the turn returns 2; an action that leaves
        /// TurnNumber unchanged returns 3; a finished game at depth 0 stays 0.
        /// </summary>
        private static int GetRemainingDepth(
            GameState before,
            GameState after,
            int depth)
        {
            if (after == null || after.Result.IsFinished)
            {
                return Math.Max(0, depth - 1);
            }

            if (after.TurnNumber != before.TurnNumber)
            {
                return Math.Max(0, depth - 1);
            }

            return depth;
        }

        /// <summary>
        /// Builds the move list for one node: filters, applies and analyses each legal action,
        /// sorts them, then cuts the list to the candidate limit. Abort checks between steps return
        /// an empty or partial list, which callers treat as no candidates after checking IsAborted.
        /// </summary>
        private List<GameAction> GetOrderedCandidates(
            GameState state,
            Team actor,
            bool isRoot,
            string preferredActionKey,
            string tableBestActionKey)
        {
            List<GameAction> legalActions = _engine.GetLegalActions(state, actor);
            List<ScoredAction> scored = new List<ScoredAction>();

            if (_context.ShouldAbort())
            {
                return new List<GameAction>();
            }

            bool boardEmpty = IsBoardEmpty(state);
            int center = state.BoardSize / 2;
            bool deathmatch = false;
            Team opponent = TeamUtility.Opponent(actor);
            // A limit of zero or less disables both the threat check and the cut, so every
            // surviving action is kept.
            int candidateLimit = GetCandidateLimit(isRoot);
            bool immediateThreat = false;

            // The opponent counts as threatening if it has an immediate winning action or, failing
            // that, an immediate five-chain action. In either case the placement-distance filter
            // is switched off below.
            if (!deathmatch && candidateLimit > 0)
            {
                immediateThreat = _evaluator.HasImmediateWinningAction(state, opponent);
                if (_context.ShouldAbort())
                {
                    return new List<GameAction>();
                }

                if (!immediateThreat)
                {
                    immediateThreat = _evaluator.HasImmediateFiveChainAction(state, opponent);
                    if (_context.ShouldAbort())
                    {
                        return new List<GameAction>();
                    }
                }
            }

            for (int i = 0; i < legalActions.Count; i++)
            {
                if (_context.ShouldAbort())
                {
                    break;
                }

                GameAction action = legalActions[i];
                // Concede and turn-timeout actions are never searched.
                if (action is ConcedeAction || action is TurnTimeoutAction)
                {
                    continue;
                }

                string stableActionKey = GetStableActionKey(action);
                bool preferred = string.Equals(
                    stableActionKey,
                    preferredActionKey,
                    StringComparison.Ordinal);
                bool tableBest = string.Equals(
                    stableActionKey,
                    tableBestActionKey,
                    StringComparison.Ordinal);

                // Without a threat, a placement is kept only if it is the preferred or table-best
                // action or lies near existing pieces.
                PlacePieceAction placement = action as PlacePieceAction;
                if (placement != null &&
                    !immediateThreat &&
                    !preferred &&
                    !tableBest &&
                    !IsInterestingPlacement(state, placement.Target, boardEmpty, center))
                {
                    continue;
                }

                RuleTransition transition = _engine.Apply(state, action);
                if (!transition.Result.Accepted)
                {
                    continue;
                }

                if (_context.ShouldAbort())
                {
                    break;
                }

                AiTransitionAnalysis analysis = _evaluator.AnalyzeTransition(
                    state,
                    transition,
                    actor);

                if (_context.ShouldAbort())
                {
                    break;
                }

                // An action prevents the loss if it wins outright, or if it hands the turn to the
                // opponent and that opponent then has neither a winning nor a five-chain action.
                // If the actor moves again, only an outright win counts.
                bool preventsImmediateLoss = false;
                if (immediateThreat)
                {
                    preventsImmediateLoss =
                        transition.State.Result.IsFinished &&
                        transition.State.Result.Outcome == MatchOutcome.Win &&
                        transition.State.Result.Winner == actor;

                    if (!preventsImmediateLoss && transition.State.CurrentTeam == opponent)
                    {
                        bool stillOpponentWins = _evaluator.HasImmediateWinningAction(
                            transition.State,
                            opponent);
                        if (_context.ShouldAbort())
                        {
                            break;
                        }

                        bool stillHasFiveChain = !stillOpponentWins &&
                            _evaluator.HasImmediateFiveChainAction(
                                transition.State,
                                opponent);
                        if (_context.ShouldAbort())
                        {
                            break;
                        }

                        preventsImmediateLoss = !stillOpponentWins && !stillHasFiveChain;
                    }
                }

                // The preferred key adds 10000 and the table key adds 9000 to the analyser's
                // priority, so these actions sort ahead of ordinary ones unless the analyser's
                // priority differs by more.
                scored.Add(new ScoredAction
                {
                    Action = action,
                    Score = analysis.OrderingScore,
                    Priority = analysis.Priority +
                               (preferred ? 10000 : 0) +
                               (tableBest ? 9000 : 0),
                    IsForcing = analysis.IsForcing,
                    PreventsImmediateLoss = preventsImmediateLoss,
                    IsPreferred = preferred || tableBest
                });
            }

            // Order is priority descending, then ordering score descending, then stable key
            // ascending, which makes the final order deterministic.
            scored.Sort((left, right) =>
            {
                int priority = right.Priority.CompareTo(left.Priority);
                if (priority != 0)
                {
                    return priority;
                }

                int score = right.Score.CompareTo(left.Score);
                return score == 0
                    ? CompareActions(left.Action, right.Action)
                    : score;
            });

            if (_context.ShouldAbort())
            {
                return new List<GameAction>();
            }

            // Math.Max(1, ...) keeps at least one action when a positive limit is set and any
            // action survived.
            int takeCount = deathmatch || candidateLimit <= 0
                ? scored.Count
                : Math.Min(Math.Max(1, candidateLimit), scored.Count);

            List<GameAction> ordered = new List<GameAction>(takeCount);
            // Actions past the limit are still kept if forcing, loss-preventing or preferred.
            // Example: limit 8, 20 sorted actions, two forcing ones at positions 12 and 15 give 10
            // candidates.
            for (int i = 0; i < scored.Count; i++)
            {
                if (i < takeCount ||
                    scored[i].IsForcing ||
                    scored[i].PreventsImmediateLoss ||
                    scored[i].IsPreferred)
                {
                    ordered.Add(scored[i].Action);
                }
            }

            return ordered;
        }

        /// <summary>
        /// On an empty board only the exact centre qualifies; otherwise a placement needs some
        /// piece inside a square of the given radius around it.
        /// </summary>
        private bool IsInterestingPlacement(
            GameState state,
            CellPosition target,
            bool boardEmpty,
            int center)
        {
            if (boardEmpty)
            {
                return target.Row == center && target.Column == center;
            }

            // The radius is clamped to at least 1, so a setting of 0 still checks the eight
            // neighbours.
            int radius = Math.Max(1, _settings.PlacementRadius);

            // The square is clipped to the board. Example: radius 2 at (0, 5) on a 15-wide board
            // scans rows 0 to 2 and columns 3 to 7.
            for (int row = Math.Max(0, target.Row - radius);
                 row <= Math.Min(state.BoardSize - 1, target.Row + radius);
                 row++)
            {
                for (int column = Math.Max(0, target.Column - radius);
                     column <= Math.Min(state.BoardSize - 1, target.Column + radius);
                     column++)
                {
                    if (state.GetPieceAt(new CellPosition(row, column)) != null)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static bool IsBoardEmpty(GameState state)
        {
            foreach (PieceState piece in state.Pieces)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A root or inner limit of 0 falls back to the general CandidateLimit; a negative specific
        /// limit is returned as is and means no cut.
        /// </summary>
        private int GetCandidateLimit(bool isRoot)
        {
            int limit = isRoot
                ? _settings.RootCandidateLimit
                : _settings.InnerCandidateLimit;

            return limit == 0
                ? _settings.CandidateLimit
                : limit;
        }

        /// <summary>
        /// With the table disabled this always reports a miss, so Negamax and the root fall back to
        /// ordering without table hints.
        /// </summary>
        private bool TryGetTranspositionEntry(
            GameState state,
            out AiTranspositionEntry entry)
        {
            entry = default(AiTranspositionEntry);
            if (_transpositionTable == null)
            {
                return false;
            }

            ulong key = AiPositionHasher.Compute(
                state,
                _configurationFingerprint,
                _evaluationFingerprint);

            return _transpositionTable.TryGet(key, out entry);
        }

        /// <summary>
        /// Results are never stored once the search is aborted, so scores from a cut-short subtree
        /// cannot reach the table.
        /// </summary>
        private void StoreTransposition(
            GameState state,
            int depth,
            int score,
            AiTranspositionBound bound,
            string bestActionKey)
        {
            if (_transpositionTable == null || _context.IsAborted)
            {
                return;
            }

            ulong key = AiPositionHasher.Compute(
                state,
                _configurationFingerprint,
                _evaluationFingerprint);

            _transpositionTable.Store(key, depth, score, bound, bestActionKey, _generation);
        }

        /// <summary>
        /// When _context is null every counter is zero and the stop reason is None.
        /// </summary>
        private void FinalizeDecision(AiDecision decision)
        {
            decision.VisitedNodes = _context != null ? _context.VisitedNodes : 0;
            decision.ElapsedMilliseconds = _context != null ? _context.ElapsedMilliseconds : 0L;
            decision.AlphaBetaCutoffs = _context != null ? _context.AlphaBetaCutoffs : 0;
            decision.StopReason = _context != null ? _context.StopReason : AiSearchStopReason.None;
            decision.HardDeadlineMilliseconds = _context != null ? _context.HardDeadlineMilliseconds : 0;
            decision.DeadlineOvershootMilliseconds = _context != null ? _context.DeadlineOvershootMilliseconds : 0L;
            // Soft deadline, hard deadline and node budget count as timeouts; cancellation or
            // completion do not.
            decision.TimedOut = decision.StopReason == AiSearchStopReason.SoftDeadline ||
                                decision.StopReason == AiSearchStopReason.HardDeadline ||
                                decision.StopReason == AiSearchStopReason.NodeBudget;
            // Example: 5000 nodes in 250 ms gives 5000 * 1000 / 250 = 20000. The long arithmetic
            // and clamp stop the result from overflowing int.
            decision.NodesPerSecond = decision.ElapsedMilliseconds > 0
                ? (int)Math.Min(int.MaxValue, decision.VisitedNodes * 1000L / decision.ElapsedMilliseconds)
                : 0;

            // Table counters stay at their defaults when the table is disabled.
            if (_transpositionTable != null)
            {
                decision.TranspositionProbes = _transpositionTable.Probes;
                decision.TranspositionHits = _transpositionTable.Hits;
                decision.TranspositionStores = _transpositionTable.Stores;
            }
        }

        /// <summary>
        /// Sort record for one candidate: Priority and Score drive the order, and the three flags
        /// let an action survive the candidate limit.
        /// </summary>
        private sealed class ScoredAction
        {
            public GameAction Action;
            public int Score;
            public int Priority;
            public bool IsForcing;
            public bool PreventsImmediateLoss;
            public bool IsPreferred;
        }

        /// <summary>
        /// Orders actions by ordinal stable key, with null after any action.
        /// </summary>
        private static int CompareActions(GameAction left, GameAction right)
        {
            if (ReferenceEquals(left, right))
            {
                return 0;
            }

            if (left == null)
            {
                return 1;
            }

            if (right == null)
            {
                return -1;
            }

            return string.CompareOrdinal(
                GetStableActionKey(left),
                GetStableActionKey(right));
        }

        /// <summary>
        /// Public so AiTimeoutFallbackPolicy breaks ties with the same keys as the search. Null
        /// gives the empty string.
        /// </summary>
        public static string GetStableActionKey(GameAction action)
        {
            if (action == null)
            {
                return string.Empty;
            }

            PlacePieceAction placement = action as PlacePieceAction;
            if (placement != null)
            {
                // Example: piece definition 3, source value 1, target (7, 7) gives "P:3:1:7:7".
                return "P:" +
                       placement.PieceDefinitionId.ToString() + ":" +
                       ((int)placement.Source).ToString() + ":" +
                       placement.Target.Row.ToString() + ":" +
                       placement.Target.Column.ToString();
            }

            MovePieceAction move = action as MovePieceAction;
            if (move != null)
            {
                return "M:" +
                       move.PieceInstanceId.ToString() + ":" +
                       move.From.Row.ToString() + ":" + move.From.Column.ToString() + ":" +
                       move.To.Row.ToString() + ":" + move.To.Column.ToString();
            }

            FourChainCaptureAction capture = action as FourChainCaptureAction;
            if (capture != null)
            {
                return "C:" + capture.TargetPieceInstanceId.ToString();
            }

            FourChainReviveAction revive = action as FourChainReviveAction;
            if (revive != null)
            {
                return "R:" + revive.Target.Row.ToString() + ":" + revive.Target.Column.ToString();
            }

            // Any other action kind is keyed by its type name alone, so two actions of the same
            // such type compare equal.
            return action.GetType().Name;
        }
    }
}
