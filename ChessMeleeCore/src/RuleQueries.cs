/*
 * Read-only rule queries that pick the piece a player would place next and the empty cell a
 * timed-out turn lands on. Normal placement takes the first special stock entry and otherwise a
 * basic piece. A four-chain revive takes the last graveyard entry, then the first stock entry,
 * then a basic piece. Every candidate must be defined in the configuration, belong to the actor,
 * and be basic or special as its source requires. The timeout target counts empty cells, draws an
 * index from the state's random sequence and walks the board row by row to that cell.
 */
namespace ChessMelee.Core
{
    public static class RuleQueries
    {
        /// <summary>
        /// Returns false for a null state, configuration or player. Once special stock is
        /// non-empty, only its first entry is tried: if that entry is unusable, the result is
        /// false, with no fallback to basic supply.
        /// </summary>
        public static bool TryGetNormalPlacementCandidate(GameState state, Team actor, out PieceSource source, out int definitionId)
        {
            source = PieceSource.BasicSupply;
            definitionId = 0;
            if (state == null || state.Configuration == null)
                return false;
            PlayerState player = state.GetPlayer(actor);
            if (player == null)
                return false;
            if (player.SpecialStock.Count > 0)
            {
                source = PieceSource.SpecialStock;
                definitionId = player.SpecialStock[0];
                return IsDefinitionUsable(state, actor, definitionId, false);
            }
            if (player.RemainingBasicPieces <= 0)
                return false;
            definitionId = state.Configuration.GetBasicPieceDefinitionId(actor);
            return IsDefinitionUsable(state, actor, definitionId, true);
        }

        public static bool TryGetFourChainReviveCandidate(GameState state, Team actor, out PieceSource source, out int definitionId)
        {
            source = PieceSource.BasicSupply;
            definitionId = 0;
            if (state == null || state.Configuration == null)
                return false;
            PlayerState player = state.GetPlayer(actor);
            if (player == null)
                return false;
            // Each source is tried in turn, but only the first non-empty one decides, so an
            // unusable graveyard entry gives false even when stock or basic pieces remain.
            if (player.Graveyard.Count > 0)
            {
                source = PieceSource.Graveyard;
                definitionId = player.Graveyard[player.Graveyard.Count - 1];
                return IsDefinitionUsable(state, actor, definitionId, false);
            }
            if (player.SpecialStock.Count > 0)
            {
                source = PieceSource.SpecialStock;
                definitionId = player.SpecialStock[0];
                return IsDefinitionUsable(state, actor, definitionId, false);
            }
            if (player.RemainingBasicPieces <= 0)
                return false;
            source = PieceSource.BasicSupply;
            definitionId = state.Configuration.GetBasicPieceDefinitionId(actor);
            return IsDefinitionUsable(state, actor, definitionId, true);
        }

        public static bool TryGetDeterministicTimeoutTarget(GameState state, out CellPosition target)
        {
            return TrySelectTimeoutTarget(state, false, out target);
        }

        internal static bool TryTakeDeterministicTimeoutTarget(GameState state, out CellPosition target)
        {
            return TrySelectTimeoutTarget(state, true, out target);
        }

        /// <summary>
        /// With consumeRandom true, NextRandom advances the state's random sequence. With false,
        /// PeekNextRandom is used, so the public query previews the cell the internal take will
        /// pick, as long as the board and random state do not change in between.
        /// </summary>
        private static bool TrySelectTimeoutTarget(GameState state, bool consumeRandom, out CellPosition target)
        {
            target = new CellPosition(-1, -1);
            if (state == null)
                return false;
            int empty = 0;
            for (int row = 0; row < state.BoardSize; row++)
                for (int column = 0; column < state.BoardSize; column++)
                    if (state.GetPieceAt(new CellPosition(row, column)) == null)
                        empty++;
            // A full board returns false before any random draw, so the random state is left as it
            // was.
            if (empty <= 0)
                return false;
            // Example: empty cells (0,2), (1,0) and (2,1) give empty = 3. A draw of 1 skips (0,2)
            // and returns (1,0). A draw outside 0 to 2 would fall through to the final false.
            int choice = consumeRandom ? state.NextRandom(empty) : state.PeekNextRandom(empty);
            for (int row = 0; row < state.BoardSize; row++)
            {
                for (int column = 0; column < state.BoardSize; column++)
                {
                    CellPosition position = new CellPosition(row, column);
                    if (state.GetPieceAt(position) != null)
                        continue;
                    // The post-decrement compares first and then counts down, so choice 0 selects
                    // the first empty cell met.
                    if (choice-- == 0)
                    {
                        target = position;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// requireBasic false demands a non-basic definition, so a basic id found in stock or the
        /// graveyard makes the query fail.
        /// </summary>
        private static bool IsDefinitionUsable(GameState state, Team actor, int definitionId, bool requireBasic)
        {
            PieceDefinition definition = state.Configuration.GetPieceDefinition(definitionId);
            return definition != null && definition.Team == actor && definition.IsBasic == requireBasic;
        }
    }
}
