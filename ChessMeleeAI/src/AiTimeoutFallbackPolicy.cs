/*
 * Picks one legal action for the side to move without any search, by a fixed ranking of action
 * kinds. Four-chain capture or revive actions rank first, then placements (the centre cell on an
 * empty board above the others), then moves, then a turn timeout. Any other action kind is never
 * picked. Ties go to the action whose stable key from CoreAiSearch sorts first in ordinal order,
 * so the same state always yields the same action.
 */
using System.Collections.Generic;
using ChessMelee.Core;

namespace ChessMelee.AI
{
    public static class AiTimeoutFallbackPolicy
    {
        /// <summary>
        /// Returns null when there is no state, no result, a finished game, or when it is not
        /// actor's turn; otherwise returns null only if no legal action has a non-negative
        /// priority. A new RuleEngine is created on each call.
        /// </summary>
        public static GameAction Select(GameState state, Team actor)
        {
            if (state == null ||
                state.Result == null ||
                state.Result.IsFinished ||
                state.CurrentTeam != actor)
            {
                return null;
            }

            RuleEngine engine = new RuleEngine();
            List<GameAction> legalActions = engine.GetLegalActions(state, actor);
            GameAction bestAction = null;
            string bestKey = null;
            int bestPriority = int.MinValue;
            // Integer division gives the centre index, e.g. a board size of 15 gives 7 and a size
            // of 14 also gives 7.
            int center = state.BoardSize / 2;
            bool boardEmpty = IsBoardEmpty(state);

            for (int i = 0; i < legalActions.Count; i++)
            {
                GameAction action = legalActions[i];
                int priority = GetPriority(action, boardEmpty, center);
                // Kinds ranked -1 by GetPriority, such as a concede, are skipped so they can never
                // become the fallback.
                if (priority < 0)
                {
                    continue;
                }

                string key = CoreAiSearch.GetStableActionKey(action);
                // Higher priority wins; on equal priority the ordinally smaller key wins, so the
                // result does not depend on the engine's list order.
                if (bestAction == null ||
                    priority > bestPriority ||
                    (priority == bestPriority &&
                     string.CompareOrdinal(key, bestKey) < 0))
                {
                    bestAction = action;
                    bestKey = key;
                    bestPriority = priority;
                }
            }

            return bestAction;
        }

        /// <summary>
        /// Fixed ranks: 400 for four-chain capture or revive, 350 for a placement on the exact
        /// centre of an empty board, 300 for any other placement, 200 for a move, 100 for a turn
        /// timeout, -1 for anything else.
        /// </summary>
        private static int GetPriority(GameAction action, bool boardEmpty, int center)
        {
            if (action is FourChainCaptureAction ||
                action is FourChainReviveAction)
            {
                return 400;
            }

            PlacePieceAction placement = action as PlacePieceAction;
            if (placement != null)
            {
                return boardEmpty &&
                       placement.Target.Row == center &&
                       placement.Target.Column == center
                    ? 350
                    : 300;
            }

            if (action is MovePieceAction)
            {
                return 200;
            }

            if (action is TurnTimeoutAction)
            {
                return 100;
            }

            return -1;
        }

        /// <summary>
        /// Returns false as soon as the enumeration yields one piece, without counting them all.
        /// </summary>
        private static bool IsBoardEmpty(GameState state)
        {
            foreach (PieceState piece in state.Pieces)
            {
                return false;
            }

            return true;
        }
    }
}
