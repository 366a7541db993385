/*
 * Builds the starting Core state for a tutorial level from a game configuration and the level's
 * setup. It forces alternating turns and disables the uncatchable spirit lead on the given
 * configuration. It optionally overrides each team's basic piece count and special supply, and
 * checks each listed piece against the board and its definition before passing it to
 * GameStateBuilder. Any bad entry throws InvalidOperationException instead of being skipped.
 */
using System;
using ChessMelee.Core;

namespace ChessMelee.RuntimeRules
{
    /// <summary>
    /// Converts the editor-authored tutorial setup into an initial Core state.
    ///
    /// Tutorial levels remain deterministic initial states. The adapter does not
    /// grant special supply, establish recharge/energy, or make remote spirit
    /// decisions through any runtime projection path.
    /// </summary>
    public static class TutorialInitialStateAdapter
    {
        /// <summary>
        /// The configuration object is modified in place, so the caller's instance keeps the forced
        /// turn policy and spirit setting after the call.
        /// </summary>
        public static GameState Create(GameConfiguration configuration, string matchId,
            TutorialLevelConfig tutorial)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException("configuration");
            }
            if (tutorial == null)
            {
                throw new ArgumentNullException("tutorial");
            }

            // Ordinary governed movement does not grant one-shot enemy-spirit
            // or lead-kill privileges.
            configuration.EnableUncatchableSpiritLead = false;
            configuration.TurnPolicy = TurnPolicy.Alternating;
            var builder = new GameStateBuilder(configuration, matchId);

            // Basic piece counts are set only when the level asks for an override.
            if (tutorial.overrideBasicSupply)
            {
                builder.WithRemainingBasicPieces(Team.Black, tutorial.playerRemainingBasicPieces)
                    .WithRemainingBasicPieces(Team.White, tutorial.enemyRemainingBasicPieces);
            }

            // Start every special piece at zero, then apply the listed supply
            // only. A null tutorial list is therefore safe and communicates
            // that the lesson needs no special supply.
            if (tutorial.replaceSpecialSupply)
            {
                // Only non-basic definitions are zeroed. When replaceSpecialSupply is false, the
                // level's specialSupply list is ignored entirely.
                foreach (PieceDefinition definition in configuration.PieceDefinitions.Values)
                {
                    if (!definition.IsBasic)
                    {
                        builder.WithSpecialSupply(definition.Id, 0);
                    }
                }

                if (tutorial.specialSupply != null)
                {
                    for (int index = 0; index < tutorial.specialSupply.Count; index++)
                    {
                        TutorialSpecialSupplySetup entry = tutorial.specialSupply[index];
                        if (entry == null)
                        {
                            throw new InvalidOperationException("Tutorial special supply entry cannot be null.");
                        }

                        // Entries must name an existing non-basic definition; a basic or unknown
                        // id throws.
                        PieceDefinition definition = configuration.GetPieceDefinition(entry.pieceId);
                        if (definition == null || definition.IsBasic)
                        {
                            throw new InvalidOperationException("Tutorial special supply references invalid definition " + entry.pieceId + ".");
                        }

                        builder.WithSpecialSupply(entry.pieceId, entry.count);
                    }
                }
            }

            // With no piece list, the state is built from the supply settings alone.
            if (tutorial.initialPieces == null)
            {
                return builder.Build();
            }

            for (int index = 0; index < tutorial.initialPieces.Count; index++)
            {
                PieceSetup setup = tutorial.initialPieces[index];
                if (setup == null)
                {
                    throw new InvalidOperationException("Tutorial initial piece cannot be null.");
                }

                // Setups store x as the column and y as the row: x = 3, y = 1 becomes row 1,
                // column 3, and both must lie in 0 to BoardSize - 1.
                var position = new CellPosition(setup.y, setup.x);
                if (position.Row < 0 || position.Row >= configuration.BoardSize ||
                    position.Column < 0 || position.Column >= configuration.BoardSize)
                {
                    throw new InvalidOperationException("Tutorial piece is outside the board: " + position + ".");
                }

                PieceDefinition definition = configuration.GetPieceDefinition(setup.pieceId);
                if (definition == null)
                {
                    throw new InvalidOperationException("Tutorial references unknown piece definition " + setup.pieceId + ".");
                }

                // Player pieces belong to Black and enemy pieces to White, so a setup whose
                // definition belongs to the other team is rejected.
                Team expectedTeam = setup.isPlayer ? Team.Black : Team.White;
                if (definition.Team != expectedTeam)
                {
                    throw new InvalidOperationException("Tutorial piece team does not match definition " + setup.pieceId + ".");
                }

                builder.AddInitialPiece(setup.pieceId, position, setup.isSpirit);
            }

            return builder.Build();
        }
    }
}
