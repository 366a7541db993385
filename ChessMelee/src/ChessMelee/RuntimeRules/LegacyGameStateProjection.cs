/*
 * Bridges the Core game state and the Unity GameMgr in both directions. CompareToLegacy reads both
 * sides and adds one readable string per disagreement, so an empty list means they match.
 * ApplyToLegacyWithTimeLimit flattens a Core state into sorted integer rows and hands them to
 * GameMgr as one snapshot. Only if GameMgr accepts it does it store the state in CoreGameSession
 * and bind the created runtime pieces. Team and color conversion goes through FactionMapping.
 */
using System;
using System.Collections.Generic;
using ChessMelee.Core;

namespace ChessMelee.RuntimeRules
{
    /// <summary>
    /// Projects authoritative Core state into the current Unity runtime and
    /// compares the two representations during transition tests.
    ///
    /// This class deliberately owns both sides of the compatibility boundary.
    /// Normal rule execution must use CoreGameSession and these projection
    /// calls, not unconstrained GameMgr mutation entry points.
    /// </summary>
    public static class LegacyGameStateProjection
    {
        /// <summary>
        /// A null input short-circuits with a single entry; otherwise every check runs, so one call
        /// can report several differences.
        /// </summary>
        public static List<string> CompareToLegacy(GameState core, GameMgr game, bool compareTurnFlow)
        {
            var differences = new List<string>();
            if (core == null)
            {
                differences.Add("Core state is null.");
                return differences;
            }

            if (game == null)
            {
                differences.Add("Legacy GameMgr is null.");
                return differences;
            }

            if (core.BoardSize != GameMgr.SIZE)
            {
                differences.Add("Board size differs.");
            }

            // Turn team and turn number are compared only on request, so callers can skip the
            // turn-flow check.
            if (compareTurnFlow)
            {
                if (core.CurrentTeam != ToCoreTeam(game.pieceColor))
                {
                    differences.Add("Current team differs.");
                }
                if (core.TurnNumber != game.turnCount)
                {
                    differences.Add("Turn number differs.");
                }
            }

            if (core.Black.RemainingBasicPieces != game.blackChessNum)
            {
                differences.Add("Black remaining count differs.");
            }
            if (core.White.RemainingBasicPieces != game.whiteChessNum)
            {
                differences.Add("White remaining count differs.");
            }

            // Cells are walked over the smaller of the two board sizes, so a size mismatch,
            // already reported above, does not index past either board.
            int size = Math.Min(core.BoardSize, GameMgr.SIZE);
            for (int row = 0; row < size; row++)
            {
                for (int column = 0; column < size; column++)
                {
                    var position = new CellPosition(row, column);
                    ChessMelee.Core.PieceState corePiece = core.GetPieceAt(position);
                    BasePiece unityPiece = game.GetPieceAt(row, column);

                    if (corePiece == null && unityPiece == null)
                    {
                        continue;
                    }
                    // When only one side has a piece, the cell is reported as an occupancy
                    // difference and its other fields are not compared.
                    if (corePiece == null || unityPiece == null)
                    {
                        differences.Add("Occupancy differs at " + position + ".");
                        continue;
                    }
                    // A Unity piece without piece data counts as a definition mismatch.
                    if (unityPiece.pieceData == null || corePiece.DefinitionId != unityPiece.pieceData.id)
                    {
                        differences.Add("Piece definition differs at " + position + ".");
                    }
                    if (corePiece.Team != ToCoreTeam(unityPiece.pieceColor))
                    {
                        differences.Add("Piece team differs at " + position + ".");
                    }
                    if (corePiece.IsSpirit != unityPiece.isSpirit)
                    {
                        differences.Add("Spirit flag differs at " + position + ".");
                    }
                }
            }

            CompareList("Black stock", core.Black.SpecialStock, game.GetStockPieceIds(PieceColor.Black), differences);
            CompareList("White stock", core.White.SpecialStock, game.GetStockPieceIds(PieceColor.White), differences);
            CompareList("Black graveyard", core.Black.Graveyard, game.GetDeadPieceIds(PieceColor.Black), differences);
            CompareList("White graveyard", core.White.Graveyard, game.GetDeadPieceIds(PieceColor.White), differences);

            // Supply is checked from the Unity side. Each entry is a definition id and a remaining
            // count; entries shorter than two are skipped, and an id missing from Core counts as a
            // difference.
            List<int[]> unitySupply = DataMgr.Instance.ExportSpecialRemainSnapshot();
            for (int index = 0; index < unitySupply.Count; index++)
            {
                int[] entry = unitySupply[index];
                if (entry == null || entry.Length < 2)
                {
                    continue;
                }

                int remaining;
                if (!core.SpecialSupplyRemaining.TryGetValue(entry[0], out remaining) || remaining != entry[1])
                {
                    differences.Add("Special supply differs for definition " + entry[0] + ".");
                }
            }

            return differences;
        }

        /// <summary>
        /// Uses the GameMgr's current time limit, or 0 for a null game, which the called method
        /// then rejects by throwing.
        /// </summary>
        public static void ApplyToLegacy(GameState core, GameMgr game)
        {
            ApplyToLegacyWithTimeLimit(core, game, game != null ? game.timeLimit : 0);
        }

        /// <summary>
        /// Replaces the mutable runtime snapshot from an already validated Core
        /// state. GameMgr must commit the complete snapshot before this method
        /// stores the Core state as the tutorial/AI session baseline.
        /// </summary>
        public static void ApplyToLegacyWithTimeLimit(GameState core, GameMgr game, int timeLimit)
        {
            if (core == null)
            {
                throw new ArgumentNullException("core");
            }
            if (game == null)
            {
                throw new ArgumentNullException("game");
            }

            // Each unit row is [row, column, definition id, spirit 1 or 0, PieceColor value].
            // Sorting by row, then column, makes the order independent of Core piece order: (2,1)
            // comes before (2,5), which comes before (3,0).
            var units = new List<int[]>();
            foreach (ChessMelee.Core.PieceState piece in core.Pieces)
            {
                units.Add(new int[]
                {
                    piece.Position.Row,
                    piece.Position.Column,
                    piece.DefinitionId,
                    piece.IsSpirit ? 1 : 0,
                    (int)FactionMapping.ToPieceColor(piece.Team)
                });
            }
            units.Sort(delegate(int[] left, int[] right) {
                int rowOrder = left[0].CompareTo(right[0]);
                return rowOrder == 0 ? left[1].CompareTo(right[1]) : rowOrder;
            });

            // Supply rows are [definition id, remaining], sorted by id.
            var supply = new List<int[]>();
            foreach (KeyValuePair<int, int> entry in core.SpecialSupplyRemaining)
            {
                supply.Add(new int[] { entry.Key, entry.Value });
            }
            supply.Sort(delegate(int[] left, int[] right) {
                return left[0].CompareTo(right[0]);
            });

            // Core lists are copied into new lists before being handed over. The two flags receive
            // !IsFinished and IsFinished, so exactly one of them is true.
            bool accepted = game.ApplyNetworkSnapshot(
                units,
                new List<int>(core.Black.SpecialStock),
                new List<int>(core.White.SpecialStock),
                new List<int>(core.Black.Graveyard),
                new List<int>(core.White.Graveyard),
                supply,
                (int)FactionMapping.ToPieceColor(core.CurrentTeam),
                core.TurnNumber,
                timeLimit,
                !core.Result.IsFinished,
                core.Result.IsFinished,
                core.Black.RemainingBasicPieces,
                core.White.RemainingBasicPieces);
            // A rejected snapshot throws before the session is touched. On success, ReplaceState
            // runs with clearReplay false, so the session keeps its replay baseline and history
            // while its current state becomes this snapshot.
            if (!accepted)
            {
                throw new InvalidOperationException("Validated Core state could not be projected to Unity.");
            }

            // Store a detached canonical snapshot only after Unity accepted the
            // complete snapshot, and bind the resulting runtime pieces afterwards.
            CoreGameSession.Instance.ReplaceState(core, false);
            game.BindCorePieceInstances(core);
        }

        public static Team ToCoreTeam(PieceColor color)
        {
            return FactionMapping.ToTeam(color);
        }

        public static PieceColor ToLegacyColor(Team team)
        {
            return FactionMapping.ToPieceColor(team);
        }

        /// <summary>
        /// Compares two id lists in order. A count mismatch is reported on its own; otherwise only
        /// the first differing index is reported, so each list adds at most one entry.
        /// </summary>
        private static void CompareList(string label, IList<int> core, IList<int> legacy, List<string> differences)
        {
            if (core.Count != legacy.Count)
            {
                differences.Add(label + " count differs.");
                return;
            }

            for (int index = 0; index < core.Count; index++)
            {
                if (core[index] != legacy[index])
                {
                    differences.Add(label + " differs at index " + index + ".");
                    return;
                }
            }
        }
    }
}
