/*
 * Checks a GameState for internal consistency and returns every violation it finds as a readable
 * message, rather than stopping at the first one. Scalar fields and the match result are checked
 * first. Each piece is then cross-checked against the board grid and the configuration's
 * definitions, and the grid is scanned for ids that resolve to no piece. Last come the per-team
 * stock and graveyard lists and the special supply table, all checked against the configuration.
 * An empty list means no rule was broken; a null state yields a single message.
 */
using System.Collections.Generic;

namespace ChessMelee.Core
{
    public static class GameStateInvariantValidator
    {
        /// <summary>
        /// Checks that read Configuration, Black, White or Result first test them for null. A
        /// missing part therefore adds its own message, and the remaining checks still run.
        /// </summary>
        public static List<string> Validate(GameState state)
        {
            List<string> errors = new List<string>();
            // A null state returns at once because every later check dereferences it.
            if (state == null) { errors.Add("State is null."); return errors; }
            if (state.Configuration == null) errors.Add("Configuration is null.");
            if (state.BoardSize <= 0) errors.Add("Board size must be positive.");
            if (state.Revision < 0) errors.Add("Revision cannot be negative.");
            if (state.TurnNumber < 1) errors.Add("Turn number must be positive.");
            // Enum.IsDefined rejects integer values cast into the enum type that match no declared
            // member.
            if (!System.Enum.IsDefined(typeof(Team), state.CurrentTeam)) errors.Add("Current team is invalid.");
            if (!System.Enum.IsDefined(typeof(MatchPhase), state.Phase)) errors.Add("Match phase is invalid.");
            if (state.PendingFourChainChoices < 0) errors.Add("Pending four-chain choices cannot be negative.");
            if (state.NextPieceInstanceId < 1) errors.Add("Next piece instance id must be positive.");
            if (state.RandomState == 0) errors.Add("Random state cannot be zero.");
            if (state.Black == null || state.White == null) errors.Add("Player state is missing.");
            if (state.Result == null) errors.Add("Match result is missing.");
            if (state.Black != null && state.Black.RemainingBasicPieces < 0) errors.Add("Black basic supply is negative.");
            if (state.White != null && state.White.RemainingBasicPieces < 0) errors.Add("White basic supply is negative.");
            // Basic supply is bounded both ways, from 0 up to InitialBasicPiecesPerTeam inclusive.
            if (state.Configuration != null && state.Black != null && state.Black.RemainingBasicPieces > state.Configuration.InitialBasicPiecesPerTeam) errors.Add("Black basic supply exceeds its configured initial amount.");
            if (state.Configuration != null && state.White != null && state.White.RemainingBasicPieces > state.Configuration.InitialBasicPiecesPerTeam) errors.Add("White basic supply exceeds its configured initial amount.");
            if (state.Result != null)
            {
                if (!System.Enum.IsDefined(typeof(MatchOutcome), state.Result.Outcome)) errors.Add("Match outcome is invalid.");
                if (!System.Enum.IsDefined(typeof(Team), state.Result.Winner)) errors.Add("Match winner is invalid.");
                if (!System.Enum.IsDefined(typeof(MatchEndReason), state.Result.Reason)) errors.Add("Match end reason is invalid.");
                // The finished flag and the Finished phase must agree in both directions, which
                // the next two checks test.
                if (state.Result.IsFinished && state.Phase != MatchPhase.Finished) errors.Add("Finished result requires Finished phase.");
                if (!state.Result.IsFinished && state.Phase == MatchPhase.Finished) errors.Add("Finished phase requires a finished result.");
            }
            // PendingFourChainChoices must be positive exactly when the phase is
            // AwaitingFourChainChoice, and zero in every other phase.
            if (state.Phase == MatchPhase.AwaitingFourChainChoice && state.PendingFourChainChoices <= 0) errors.Add("Four-chain phase requires at least one pending choice.");
            if (state.Phase != MatchPhase.AwaitingFourChainChoice && state.PendingFourChainChoices != 0) errors.Add("Pending four-chain choices require the matching phase.");
            // Duplicates are found by HashSet.Add returning false. maxId keeps the largest
            // instance id seen, for the NextPieceInstanceId check after the loop.
            HashSet<int> ids = new HashSet<int>();
            HashSet<CellPosition> positions = new HashSet<CellPosition>();
            int maxId = 0;
            foreach (var piece in state.Pieces)
            {
                // A null entry is reported and skipped, so the remaining pieces are still checked.
                if (piece == null) { errors.Add("Piece collection contains null."); continue; }
                if (!ids.Add(piece.InstanceId)) errors.Add("Duplicate piece instance " + piece.InstanceId + ".");
                if (!positions.Add(piece.Position)) errors.Add("Multiple pieces occupy " + piece.Position + ".");
                if (!state.IsInside(piece.Position)) errors.Add("Piece " + piece.InstanceId + " is out of bounds.");
                // The grid cell at the piece's position must hold this piece's instance id. The
                // opposite direction, grid to piece, is checked by the scan below.
                if (state.GetPieceInstanceId(piece.Position) != piece.InstanceId) errors.Add("Board does not point back to piece " + piece.InstanceId + ".");
                // With no configuration the definition stays null, so each piece also reports a
                // missing definition.
                PieceDefinition definition = state.Configuration == null ? null : state.Configuration.GetPieceDefinition(piece.DefinitionId);
                if (definition == null) errors.Add("Missing definition " + piece.DefinitionId + ".");
                else if (definition.Team != piece.Team) errors.Add("Piece team does not match its definition.");
                if (piece.InstanceId > maxId) maxId = piece.InstanceId;
            }
            // Visits every cell, e.g. 64 cells for BoardSize 8. A nonzero id means the cell is
            // occupied, and that id must resolve to a piece through GetPiece.
            for (int row = 0; row < state.BoardSize; row++)
                for (int column = 0; column < state.BoardSize; column++)
                {
                    CellPosition position = new CellPosition(row, column);
                    int id = state.GetPieceInstanceId(position);
                    if (id != 0 && state.GetPiece(id) == null) errors.Add("Board references missing piece " + id + " at " + position + ".");
                }
            // Example: pieces with ids 3, 7 and 5 give maxId 7, so NextPieceInstanceId must be at
            // least 8.
            if (state.NextPieceInstanceId <= maxId) errors.Add("Next piece instance id is not greater than existing ids.");
            ValidatePlayerCollections(state, Team.Black, state.Black, errors);
            ValidatePlayerCollections(state, Team.White, state.White, errors);
            // Each supply entry must name a special, non-basic definition, and its count must lie
            // between 0 and MaxCount. A negative MaxCount disables the upper bound.
            foreach (KeyValuePair<int, int> supply in state.SpecialSupplyRemaining)
            {
                PieceDefinition definition = state.Configuration == null ? null : state.Configuration.GetPieceDefinition(supply.Key);
                if (definition == null || definition.IsBasic) errors.Add("Special supply references invalid definition " + supply.Key + ".");
                if (supply.Value < 0) errors.Add("Special supply is negative for definition " + supply.Key + ".");
                if (definition != null && definition.MaxCount >= 0 && supply.Value > definition.MaxCount) errors.Add("Special supply exceeds max count for definition " + supply.Key + ".");
            }
            // This is the reverse check: every non-basic definition in the configuration must have
            // a supply entry.
            if (state.Configuration != null)
                foreach (var pair in state.Configuration.PieceDefinitions)
                    if (!pair.Value.IsBasic && !state.SpecialSupplyRemaining.ContainsKey(pair.Key)) errors.Add("Special supply is missing definition " + pair.Key + ".");
            return errors;
        }
        /// <summary>
        /// Skips the check when the player or configuration is missing, since Validate has already
        /// reported those gaps.
        /// </summary>
        private static void ValidatePlayerCollections(GameState state, Team team, PlayerState player, List<string> errors)
        {
            if (player == null || state.Configuration == null) return;
            ValidateDefinitionList(state, team, player.SpecialStock, "stock", errors);
            ValidateDefinitionList(state, team, player.Graveyard, "graveyard", errors);
        }
        /// <summary>
        /// Every id in a stock or graveyard list must name a non-basic definition belonging to the
        /// given team. collectionName prefixes each message so the two lists can be told apart.
        /// </summary>
        private static void ValidateDefinitionList(GameState state, Team team, List<int> ids, string collectionName, List<string> errors)
        {
            for (int index = 0; index < ids.Count; index++)
            {
                PieceDefinition definition = state.Configuration.GetPieceDefinition(ids[index]);
                if (definition == null) errors.Add(collectionName + " references missing definition " + ids[index] + ".");
                else if (definition.Team != team || definition.IsBasic) errors.Add(collectionName + " contains invalid piece definition " + ids[index] + ".");
            }
        }
    }
}
