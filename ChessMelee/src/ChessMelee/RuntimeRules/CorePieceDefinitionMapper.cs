/*
 * Builds a Core game configuration from editor-authored piece data. Board size, basic piece count
 * and random seed are copied in, and the basic definition ids are fixed at 1 and 2. Each piece
 * data entry becomes a Core definition keyed by its id, with its team taken from the data color
 * and its movement kind from its script name.
 */
using System;
using System.Collections.Generic;
using ChessMelee.Core;

namespace ChessMelee.RuntimeRules
{
    /// <summary>
    /// Converts the existing Unity piece metadata into Core definitions. This
    /// is Unity initialization, not scene code, because PieceData is the
    /// editor-authored source of piece rules for the current project.
    /// </summary>
    public static class CorePieceDefinitionMapper
    {
        public static GameConfiguration CreateConfiguration(int boardSize, int initialBasicPiecesPerTeam,
            ulong randomSeed, IList<PieceData> sourceDefinitions)
        {
            var configuration = new GameConfiguration
            {
                BoardSize = boardSize,
                InitialBasicPiecesPerTeam = initialBasicPiecesPerTeam,
                BlackBasicPieceDefinitionId = 1,
                WhiteBasicPieceDefinitionId = 2,
                RandomSeed = randomSeed
            };

            // A null source list yields a configuration with the scalar settings only and no piece
            // definitions.
            if (sourceDefinitions == null)
            {
                return configuration;
            }

            for (int index = 0; index < sourceDefinitions.Count; index++)
            {
                PieceData data = sourceDefinitions[index];
                // Null entries are skipped, and when two entries share an id the first one in list
                // order is kept.
                if (data == null || configuration.PieceDefinitions.ContainsKey(data.id))
                {
                    continue;
                }

                PieceColor color;
                // Any data color other than 1 or -1 aborts the whole build with an exception
                // instead of skipping the entry.
                if (!FactionMapping.TryFromPieceDataColor(data.color, out color))
                {
                    throw new InvalidOperationException("Piece definition " + data.id + " has invalid data color " + data.color + ".");
                }

                // Ids 1 and 2 are marked basic, matching the Black and White basic ids set above,
                // and ids 3 and 10 are marked as kings.
                var definition = new PieceDefinition
                {
                    Id = data.id,
                    Name = data.name,
                    Team = FactionMapping.ToTeam(color),
                    MovementKind = MapMovementKind(data.script),
                    MoveRange = data.moveRange,
                    MaxCount = data.maxCount,
                    IsBasic = data.id == 1 || data.id == 2,
                    IsKing = data.id == FactionMapping.BlueKingDefinitionId || data.id == FactionMapping.RedKingDefinitionId
                };
                configuration.PieceDefinitions.Add(data.id, definition);
            }

            return configuration;
        }

        /// <summary>
        /// Matches the script name exactly and case-sensitively; any other name, including null,
        /// falls back to BasicOrthogonal.
        /// </summary>
        private static PieceMovementKind MapMovementKind(string scriptName)
        {
            switch (scriptName)
            {
                case "LinePiece": return PieceMovementKind.OrthogonalLine;
                case "AllDirectionLinePiece": return PieceMovementKind.AllDirectionLine;
                case "HorsePiece": return PieceMovementKind.Horse;
                case "CannoPiece": return PieceMovementKind.Cannon;
                case "SoldierPiece": return PieceMovementKind.Soldier;
                case "MinisterPiece": return PieceMovementKind.Minister;
                case "KnightPiece": return PieceMovementKind.Guard;
                default: return PieceMovementKind.BasicOrthogonal;
            }
        }
    }
}
