/*
 * Measures how many board cells could still belong to a five-cell line with no spirit piece, and
 * how many of one team's basic pieces stand on such cells. FindSpiritFreeFiveChainCells builds a
 * flat row-major flag array from every five-cell window in the four directions given by
 * ComboLineRules. Analyze counts the flags, then checks each qualifying piece's cell against them.
 * The flags ignore team, so both teams get the same cell count from the same state.
 */
using System;

namespace ChessMelee.Core
{
    public static class BoardSpiritPotentialEvaluator
    {
        /// <summary>
        /// Window length, used both to size the scratch line buffer and to find each window's last
        /// cell at offset RequiredChainLength - 1.
        /// </summary>
        private const int RequiredChainLength = 5;

        public static BoardSpiritPotential Analyze(GameState state, Team team)
        {
            if (state == null)
            {
                throw new ArgumentNullException("state");
            }

            // Computed before the piece loop because the loop looks up each piece's cell in it,
            // using the same row-major index as ToIndex.
            var spiritFreeFiveChainCells = FindSpiritFreeFiveChainCells(state);
            int spiritFreeCellCount = 0;
            for (int i = 0; i < spiritFreeFiveChainCells.Length; i++)
            {
                if (spiritFreeFiveChainCells[i])
                {
                    spiritFreeCellCount++;
                }
            }

            int onBoardBasicPieces = 0;
            int potentialBasicPieces = 0;
            foreach (PieceState piece in state.Pieces)
            {
                // The other team's pieces and spirit pieces are skipped. Only non-spirit pieces
                // whose definition exists and is basic reach the counters.
                if (piece.Team != team || piece.IsSpirit)
                {
                    continue;
                }

                PieceDefinition definition = state.Configuration.GetPieceDefinition(piece.DefinitionId);
                if (definition == null || !definition.IsBasic)
                {
                    continue;
                }

                onBoardBasicPieces++;
                // A piece counts as potential only if its own cell is flagged, meaning it lies in
                // at least one in-bounds five-cell window free of spirits.
                if (spiritFreeFiveChainCells[ToIndex(piece.Position, state.BoardSize)])
                {
                    potentialBasicPieces++;
                }
            }

            return new BoardSpiritPotential
            {
                SpiritFreeFiveChainCells = spiritFreeCellCount,
                OnBoardBasicPieces = onBoardBasicPieces,
                PotentialBasicPieces = potentialBasicPieces
            };
        }

        /// <summary>
        /// Returns one flag per cell. A flag is true when the cell belongs to at least one
        /// in-bounds five-cell window, in any of the four directions, with no spirit on any of its
        /// cells. Empty cells and non-spirit pieces of either team do not block a window. On a 19
        /// board the horizontal direction (0,1) has origins in columns 0 to 14, so there are 15
        /// windows per row.
        /// </summary>
        private static bool[] FindSpiritFreeFiveChainCells(GameState state)
        {
            var result = new bool[state.BoardSize * state.BoardSize];
            var line = new CellPosition[RequiredChainLength];

            for (int directionIndex = 0; directionIndex < ComboLineRules.DirectionCount; directionIndex++)
            {
                CellPosition direction = ComboLineRules.GetDirection(directionIndex);
                for (int row = 0; row < state.BoardSize; row++)
                {
                    for (int column = 0; column < state.BoardSize; column++)
                    {
                        var origin = new CellPosition(row, column);
                        // Checking only the last cell is enough. The origin is inside and each
                        // direction step is -1, 0 or 1 per axis, so every cell between them is
                        // inside too. For direction (1,-1) at origin (0,3), the last cell is
                        // (4,-1), so that window is skipped.
                        CellPosition last = Offset(origin, direction, RequiredChainLength - 1);
                        if (!state.IsInside(last))
                        {
                            continue;
                        }

                        bool containsSpirit = false;
                        for (int offset = 0; offset < RequiredChainLength; offset++)
                        {
                            CellPosition position = Offset(origin, direction, offset);
                            line[offset] = position;
                            PieceState piece = state.GetPieceAt(position);
                            if (piece != null && piece.IsSpirit)
                            {
                                containsSpirit = true;
                                // Breaking leaves line partly filled. This is harmless because the
                                // buffer is only read when no spirit was found. A cell flagged by
                                // several windows simply stays true.
                                break;
                            }
                        }

                        if (!containsSpirit)
                        {
                            for (int offset = 0; offset < RequiredChainLength; offset++)
                            {
                                result[ToIndex(line[offset], state.BoardSize)] = true;
                            }
                        }
                    }
                }
            }

            return result;
        }

        private static CellPosition Offset(CellPosition origin, CellPosition direction, int amount)
        {
            return new CellPosition(origin.Row + direction.Row * amount, origin.Column + direction.Column * amount);
        }

        private static int ToIndex(CellPosition position, int boardSize)
        {
            return position.Row * boardSize + position.Column;
        }
    }

    internal static class ComboLineRules
    {
        /// <summary>
        /// One step per line axis (vertical, horizontal and both diagonals) with no opposite
        /// directions, so each window is visited once per axis.
        /// </summary>
        private static readonly CellPosition[] Directions =
        {
            new CellPosition(1, 0),
            new CellPosition(0, 1),
            new CellPosition(1, 1),
            new CellPosition(1, -1)
        };

        public static int DirectionCount
        {
            get { return Directions.Length; }
        }

        public static CellPosition GetDirection(int index)
        {
            return Directions[index];
        }

        public static bool IsMatchingNormalPiece(GameState state, CellPosition position, Team team)
        {
            return IsMatchingNormalPiece(state.GetPieceAt(position), team);
        }

        public static bool IsMatchingNormalPiece(PieceState piece, Team team)
        {
            // Matches only an existing, non-spirit piece of the given team. Null, the other team
            // or a spirit all give false.
            return piece != null && piece.Team == team && !piece.IsSpirit;
        }
    }
}
