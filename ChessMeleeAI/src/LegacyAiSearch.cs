/*
 * Chooses a move for one team with iterative-deepening alpha-beta minimax, expanding every
 * position through RuleEngine.Apply. FindBestMove resets per-search fields (settings, root team,
 * node counter, timeout flag, stopwatch) that Minimax, GetOrderedCandidates and IsOutOfTime then
 * read, so concurrent searches on one instance would mix these fields. At each node, moves are
 * filtered, trial-applied, ranked heuristically and cut to the candidate limit. Scores are always
 * from the root team's viewpoint. A depth's best move replaces the decision only if that depth
 * finished within the time budget, and FinalizeDecision stamps the statistics last.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using ChessMelee.Core;

namespace ChessMelee.AI
{
    public sealed class LegacyAiSearch : IAiSearchStrategy
    {
        /// <summary>
        /// Magnitude of a win or loss, far above any single bonus in ScoreTransition, so a decided
        /// match outranks heuristic gains.
        /// </summary>
        private const int WinScore = 100000000;

        private readonly RuleEngine _engine = new RuleEngine();
        /// <summary>
        /// Per-search state, written at the start of FindBestMove and read by the recursive
        /// helpers.
        /// </summary>
        private Stopwatch _stopwatch;
        private AiSearchSettings _settings;
        private Team _rootTeam;
        private int _visitedNodes;
        private bool _timedOut;

        public AiDecision FindBestMove(GameState sourceState, Team team, AiSearchSettings settings)
        {
            // Early returns hand back this bare decision with no action, source None, stop reason
            // None and zero statistics, since FinalizeDecision is not called for them.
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

            decision.RootRevision = sourceState.Revision;
            decision.RootStateHash = GameStateHasher.Compute(sourceState);
            decision.RootRandomState = sourceState.RandomState;
            decision.SearchProfileId = settings.ProfileId ?? string.Empty;

            _settings = settings;
            _rootTeam = team;
            _visitedNodes = 0;
            _timedOut = false;
            _stopwatch = Stopwatch.StartNew();

            // Root moves are applied to this clone, not to sourceState.
            GameState cloned = sourceState.Clone();
            // A fallback is chosen first so the decision already holds an action if ranking yields
            // nothing; a null fallback is treated as no legal action.
            GameAction fallback = AiTimeoutFallbackPolicy.Select(cloned, team);
            if (fallback == null)
            {
                return FinalizeDecision(decision, AiSearchStopReason.NoLegalAction);
            }

            decision.Action = fallback;
            decision.DecisionSource = AiDecisionSource.StructuredTimeoutFallback;
            // If filtering leaves no root candidates, the fallback action stands and the stop
            // reason is Completed.
            List<GameAction> rootCandidates = GetOrderedCandidates(cloned, team);
            if (rootCandidates.Count == 0)
            {
                return FinalizeDecision(decision, AiSearchStopReason.Completed);
            }

            // Seeding with the top-ranked candidate means a timeout during depth 1 still returns a
            // heuristically ranked move.
            decision.Action = rootCandidates[0];
            decision.DecisionSource = AiDecisionSource.DeterministicSeed;
            // A MaxDepth of 0 or less still searches one ply.
            int searchDepth = Math.Max(1, settings.MaxDepth);
            for (int depth = 1; depth <= searchDepth; depth++)
            {
                GameAction bestAction = null;
                int bestScore = int.MinValue;
                int alpha = -int.MaxValue;
                int beta = int.MaxValue;

                // Running out of time stops the loop mid-depth; that depth's partial best is then
                // dropped at the _timedOut check below.
                for (int i = 0; i < rootCandidates.Count; i++)
                {
                    if (IsOutOfTime())
                    {
                        break;
                    }

                    RuleTransition transition = _engine.Apply(cloned, rootCandidates[i]);
                    if (!transition.Result.Accepted)
                    {
                        continue;
                    }

                    int score = Minimax(transition.State, depth - 1, alpha, beta);
                    // Equal scores are broken by ordinal action key, which makes the choice
                    // independent of candidate order. For example, "M:…" sorts before "P:…", so a
                    // move beats a placement with the same score.
                    if (bestAction == null || score > bestScore || (score == bestScore && CompareActions(rootCandidates[i], bestAction) < 0))
                    {
                        bestScore = score;
                        bestAction = rootCandidates[i];
                    }

                    // Alpha stays one below the best score, so a later move that ties it is
                    // searched exactly and never ties on a pruned bound.
                    if (score - 1 > alpha)
                    {
                        alpha = score - 1;
                    }
                }

                // An interrupted depth is discarded. If depth 3 times out, the decision keeps
                // depth 2's action, score and CompletedDepth 2, and the stop reason becomes
                // HardDeadline.
                if (_timedOut)
                {
                    break;
                }

                // bestAction stays null when every root candidate was rejected; the earlier
                // decision is then kept.
                if (bestAction != null)
                {
                    decision.Action = bestAction;
                    decision.Score = bestScore;
                    decision.CompletedDepth = depth;
                    decision.DecisionSource = AiDecisionSource.CompletedIteration;
                }
            }

            return FinalizeDecision(decision, _timedOut ? AiSearchStopReason.HardDeadline : AiSearchStopReason.Completed);
        }

        /// <summary>
        /// Worked example: 4500 nodes in 150 ms gives 4500 × 1000 / 150 = 30000 nodes per second.
        /// The product is computed in long and clamped to int. With 0 elapsed ms, the raw node
        /// count is reported instead of dividing by zero.
        /// </summary>
        private AiDecision FinalizeDecision(AiDecision decision, AiSearchStopReason stopReason)
        {
            if (_stopwatch.IsRunning)
            {
                _stopwatch.Stop();
            }

            decision.VisitedNodes = _visitedNodes;
            decision.TimedOut = _timedOut;
            decision.ElapsedMilliseconds = _stopwatch.ElapsedMilliseconds;
            decision.NodesPerSecond = decision.ElapsedMilliseconds <= 0L
                ? _visitedNodes
                : (int)Math.Min(int.MaxValue, _visitedNodes * 1000L / decision.ElapsedMilliseconds);
            decision.StopReason = stopReason;
            if (decision.Action != null)
            {
                decision.PrincipalVariation.Add(decision.Action);
            }

            return decision;
        }

        /// <summary>
        /// Maximizes when the root team is to move and minimizes otherwise. The side is read from
        /// state.CurrentTeam instead of alternating, so consecutive turns by one team are scored
        /// correctly.
        /// </summary>
        private int Minimax(GameState state, int depth, int alpha, int beta)
        {
            _visitedNodes++;
            // A timeout turns the node into a leaf, so the values it returns are static
            // evaluations that the root later discards with the interrupted depth.
            if (depth <= 0 || state.Result.IsFinished || IsOutOfTime())
            {
                return Evaluate(state, _rootTeam);
            }

            bool maximizing = state.CurrentTeam == _rootTeam;
            List<GameAction> candidates = GetOrderedCandidates(state, state.CurrentTeam);
            if (candidates.Count == 0)
            {
                return Evaluate(state, _rootTeam);
            }

            int best = maximizing ? int.MinValue : int.MaxValue;
            for (int i = 0; i < candidates.Count; i++)
            {
                if (IsOutOfTime())
                {
                    break;
                }

                RuleTransition transition = _engine.Apply(state, candidates[i]);
                if (!transition.Result.Accepted)
                {
                    continue;
                }

                int value = Minimax(transition.State, depth - 1, alpha, beta);
                if (maximizing)
                {
                    if (value > best)
                    {
                        best = value;
                    }

                    if (best > alpha)
                    {
                        alpha = best;
                    }
                }
                else
                {
                    if (value < best)
                    {
                        best = value;
                    }

                    if (best < beta)
                    {
                        beta = best;
                    }
                }

                // Once the window closes, the remaining siblings cannot change the parent's
                // choice.
                if (beta <= alpha)
                {
                    break;
                }
            }

            // best is still a sentinel if every child was rejected or time ran out before the
            // first child; static evaluation stands in.
            if (best == int.MinValue || best == int.MaxValue)
            {
                return Evaluate(state, _rootTeam);
            }

            return best;
        }

        /// <summary>
        /// Drops concede and timeout actions and placements or revives far from existing pieces. It
        /// then trial-applies each remaining action, scores it by its rule events plus a scaled
        /// evaluation from the actor's viewpoint, and sorts by score descending with ties broken by
        /// action key. The list is cut to CandidateLimit, which is at least 1. Each legal action is
        /// applied here once, and accepted survivors are applied again by the caller.
        /// </summary>
        private List<GameAction> GetOrderedCandidates(GameState state, Team actor)
        {
            List<GameAction> legalActions = _engine.GetLegalActions(state, actor);
            List<ScoredAction> scored = new List<ScoredAction>();
            bool boardEmpty = IsBoardEmpty(state);
            int center = state.BoardSize / 2;

            for (int i = 0; i < legalActions.Count; i++)
            {
                GameAction action = legalActions[i];
                if (action is ConcedeAction || action is TurnTimeoutAction)
                {
                    continue;
                }

                PlacePieceAction place = action as PlacePieceAction;
                FourChainReviveAction revive = action as FourChainReviveAction;
                // (-1, -1) is only a placeholder; it is read only when the action is a placement
                // or revive.
                CellPosition target = place != null ? place.Target : revive != null ? revive.Target : new CellPosition(-1, -1);
                if ((place != null || revive != null) && !IsInterestingPlacement(state, target, boardEmpty, center))
                {
                    continue;
                }

                RuleTransition transition = _engine.Apply(state, action);
                if (!transition.Result.Accepted)
                {
                    continue;
                }

                // Dividing the evaluation by 100 lets event bonuses dominate. For example, a
                // revive's 25000 outweighs a positional swing of 120000, which contributes 1200.
                int score = ScoreTransition(transition, actor) + Evaluate(transition.State, actor) / 100;
                scored.Add(new ScoredAction
                {
                    Action = action,
                    Score = score,
                });
            }

            scored.Sort(delegate(ScoredAction left, ScoredAction right)
            {
                int scoreCompare = right.Score.CompareTo(left.Score);
                if (scoreCompare != 0)
                {
                    return scoreCompare;
                }

                return CompareActions(left.Action, right.Action);
            });

            // A CandidateLimit of 0 or less still keeps one action; with limit 8 and 3 scored
            // actions, all 3 are kept.
            int limit = Math.Min(Math.Max(1, _settings.CandidateLimit), scored.Count);
            List<GameAction> candidates = new List<GameAction>(limit);
            for (int i = 0; i < limit; i++)
            {
                candidates.Add(scored[i].Action);
            }

            return candidates;
        }

        /// <summary>
        /// On an empty board only the center cell qualifies, for example (7, 7) on a 15-wide board.
        /// Otherwise a target qualifies if any piece lies in the square of the given radius around
        /// it, clipped to the board. The radius is at least 1.
        /// </summary>
        private bool IsInterestingPlacement(GameState state, CellPosition target, bool boardEmpty, int center)
        {
            if (boardEmpty)
            {
                return target.Row == center && target.Column == center;
            }

            int radius = Math.Max(1, _settings.PlacementRadius);
            for (int row = Math.Max(0, target.Row - radius); row <= Math.Min(state.BoardSize - 1, target.Row + radius); row++)
            {
                for (int column = Math.Max(0, target.Column - radius); column <= Math.Min(state.BoardSize - 1, target.Column + radius); column++)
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
            // Returns at the first piece found, without counting all of them.
            foreach (PieceState piece in state.Pieces)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sums fixed bonuses per event. For example, a four-piece combo plus a special piece grant
        /// scores 8000 + 9000 = 17000. Combos shorter than 3 and draws add nothing.
        /// </summary>
        private static int ScoreTransition(RuleTransition transition, Team actor)
        {
            int score = 0;
            for (int i = 0; i < transition.Events.Count; i++)
            {
                RuleEvent ruleEvent = transition.Events[i];
                switch (ruleEvent.Kind)
                {
                    case RuleEventKind.MatchEnded:
                        if (ruleEvent.MatchResult.Outcome == MatchOutcome.Win)
                        {
                            score += ruleEvent.MatchResult.Winner == actor ? WinScore : -WinScore;
                        }
                        break;
                    case RuleEventKind.PieceRevived:
                        score += 25000;
                        break;
                    case RuleEventKind.PieceDied:
                        // The sign depends only on whether the event's Actor is the team being
                        // scored.
                        score += ruleEvent.Actor == actor ? 3500 : -3500;
                        break;
                    case RuleEventKind.SpecialPieceGranted:
                        score += 9000;
                        break;
                    case RuleEventKind.ComboTriggered:
                        if (ruleEvent.ComboLength == 3)
                        {
                            score += 4500;
                        }
                        else if (ruleEvent.ComboLength == 4)
                        {
                            score += 8000;
                        }
                        else if (ruleEvent.ComboLength >= 5)
                        {
                            score += 20000;
                        }
                        break;
                }
            }

            return score;
        }

        /// <summary>
        /// Finished games score 0 for a draw or ±WinScore. Otherwise each piece is worth 30000 as a
        /// spirit, 300 if basic and 2200 otherwise (including when its definition is missing). A
        /// centrality bonus of 3 × (BoardSize − Manhattan distance to the center), floored at 0, is
        /// added. For example, a basic piece at (7, 9) on a 15-wide board is worth 300 + 13 × 3 =
        /// 339.
        /// </summary>
        private static int Evaluate(GameState state, Team perspective)
        {
            if (state.Result.IsFinished)
            {
                if (state.Result.Outcome == MatchOutcome.Draw)
                {
                    return 0;
                }

                return state.Result.Winner == perspective ? WinScore : -WinScore;
            }

            int score = 0;
            int center = state.BoardSize / 2;
            foreach (PieceState piece in state.Pieces)
            {
                PieceDefinition definition = state.Configuration.GetPieceDefinition(piece.DefinitionId);
                int value = piece.IsSpirit ? 30000 : definition != null && definition.IsBasic ? 300 : 2200;
                int centrality = Math.Abs(piece.Position.Row - center) + Math.Abs(piece.Position.Column - center);
                value += Math.Max(0, state.BoardSize - centrality) * 3;
                score += piece.Team == perspective ? value : -value;
            }

            PlayerState own = state.GetPlayer(perspective);
            PlayerState enemy = state.GetPlayer(TeamUtility.Opponent(perspective));
            // Special stock, graveyard and remaining basic pieces are compared as differences
            // between the two players, so equal counts cancel.
            score += (own.SpecialStock.Count - enemy.SpecialStock.Count) * 1800;
            score += (enemy.Graveyard.Count - own.Graveyard.Count) * 350;
            score += (own.RemainingBasicPieces - enemy.RemainingBasicPieces) * 5;
            return score;
        }

        /// <summary>
        /// Only TimeBudgetMilliseconds is read, with a floor of 1 ms. The _timedOut flag it sets is
        /// never cleared during the search, so every later check also reports true.
        /// </summary>
        private bool IsOutOfTime()
        {
            if (_stopwatch.ElapsedMilliseconds < Math.Max(1, _settings.TimeBudgetMilliseconds))
            {
                return false;
            }

            _timedOut = true;
            return true;
        }

        /// <summary>
        /// Ordinal comparison keeps ordering and tie-breaking independent of culture settings.
        /// </summary>
        private static int CompareActions(GameAction left, GameAction right)
        {
            return string.CompareOrdinal(GetActionKey(left), GetActionKey(right));
        }

        /// <summary>
        /// Keys start with a per-kind prefix. Any other action kind falls back to its type name, so
        /// two such actions of the same type compare equal.
        /// </summary>
        private static string GetActionKey(GameAction action)
        {
            PlacePieceAction place = action as PlacePieceAction;
            if (place != null)
            {
                return "P:" + place.PieceDefinitionId + ":" + place.Target.Row + ":" + place.Target.Column;
            }

            MovePieceAction move = action as MovePieceAction;
            if (move != null)
            {
                return "M:" + move.PieceInstanceId + ":" + move.To.Row + ":" + move.To.Column;
            }

            FourChainCaptureAction capture = action as FourChainCaptureAction;
            if (capture != null)
            {
                return "C:" + capture.TargetPieceInstanceId;
            }

            FourChainReviveAction revive = action as FourChainReviveAction;
            if (revive != null)
            {
                return "R:" + revive.Target.Row + ":" + revive.Target.Column;
            }

            return action.GetType().Name;
        }

        /// <summary>
        /// Pairs an action with its ordering score for the sort in GetOrderedCandidates.
        /// </summary>
        private sealed class ScoredAction
        {
            public GameAction Action;
            public int Score;
        }
    }
}
