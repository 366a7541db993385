/*
 * Chooses a move for a scripted tutorial opponent without searching. SelectAction collects the
 * legal placement, move and four-chain actions by stable key. It returns the first directive key
 * that matches a legal action, otherwise the action with the ordinally smallest key, unless the
 * directive disables that fallback.
 */
using System;
using System.Collections.Generic;
using ChessMelee.Core;

namespace ChessMelee.AI
{
    public sealed class TutorialAiDirective
    {
        public readonly List<string> PreferredActionKeys = new List<string>();
        public bool AllowDeterministicFallback = true;
    }

    public static class TutorialAiPolicy
    {
        public static GameAction SelectAction(
            GameState state,
            Team actor,
            TutorialAiDirective directive
        )
        {
            // Returns null when the game is over or it is not the actor's turn.
            if (state == null || state.Result.IsFinished || state.CurrentTeam != actor)
                return null;

            var rules = new RuleEngine();
            var actions = rules.GetLegalActions(state, actor);
            var byKey = new Dictionary<string, GameAction>(StringComparer.Ordinal);
            GameAction smallest = null;
            string smallestKey = null;

            for (var i = 0; i < actions.Count; i++)
            {
                var action = actions[i];
                if (
                    !(action is PlacePieceAction
                        || action is MovePieceAction
                        || action is FourChainCaptureAction
                        || action is FourChainReviveAction)
                )
                    continue;

                // When two actions share a key, the later one is kept in byKey; the smallest is
                // tracked in the same pass using ordinal comparison, independent of culture.
                var key = CoreAiSearch.GetStableActionKey(action);
                byKey[key] = action;
                if (smallest == null || string.CompareOrdinal(key, smallestKey) < 0)
                {
                    smallest = action;
                    smallestKey = key;
                }
            }

            if (directive != null)
            {
                // Preferred keys are tried in list order, so earlier entries take priority; keys
                // that are not legal now are skipped.
                for (var i = 0; i < directive.PreferredActionKeys.Count; i++)
                {
                    if (byKey.TryGetValue(directive.PreferredActionKeys[i], out var preferred))
                        return preferred;
                }

                if (!directive.AllowDeterministicFallback)
                    return null;
            }

            // Null when no action of the four accepted kinds is legal; a null directive also ends
            // up here.
            return smallest;
        }
    }
}
