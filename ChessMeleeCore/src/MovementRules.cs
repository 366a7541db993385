/*
 * Computes the cells a piece may move to or capture on the current board. GetLegalTargets looks up
 * the piece's definition and dispatches on its MovementKind to one generator, which appends
 * reachable cells to a shared list. IsLegalTarget regenerates that list and searches it. A spirit
 * piece gets no targets and is never capturable; pieces of the mover's own team block but are
 * never captured.
 */
using System;
using System.Collections.Generic;

namespace ChessMelee.Core
{
    public static class MovementRules
    {
        private static readonly CellPosition[] OrthogonalDirections = { new CellPosition(1,0), new CellPosition(-1,0), new CellPosition(0,1), new CellPosition(0,-1) };
        private static readonly CellPosition[] DiagonalDirections = { new CellPosition(1,1), new CellPosition(1,-1), new CellPosition(-1,1), new CellPosition(-1,-1) };
        /// <summary>
        /// Each horse offset moves two cells along one axis and one along the other.
        /// AddHorseTargets derives the blocking leg cell from the two-cell axis.
        /// </summary>
        private static readonly CellPosition[] HorseOffsets = { new CellPosition(2,1), new CellPosition(2,-1), new CellPosition(-2,1), new CellPosition(-2,-1), new CellPosition(1,2), new CellPosition(1,-2), new CellPosition(-1,2), new CellPosition(-1,-2) };
        /// <summary>
        /// Returns an empty list for a null state or piece, a spirit, or a definition the
        /// configuration does not know. A movement kind not handled by the switch also yields an
        /// empty list. AllDirectionLine runs orthogonal and diagonal rays with the same range.
        /// </summary>
        public static List<CellPosition> GetLegalTargets(GameState state, PieceState piece)
        {
            List<CellPosition> targets = new List<CellPosition>();
            if (state == null || piece == null || piece.IsSpirit) return targets;
            PieceDefinition definition = state.Configuration.GetPieceDefinition(piece.DefinitionId);
            if (definition == null) return targets;
            switch (definition.MovementKind)
            {
                case PieceMovementKind.BasicOrthogonal: AddBasicTargets(state, piece, definition.MoveRange, targets); break;
                case PieceMovementKind.OrthogonalLine: AddRayTargets(state, piece, OrthogonalDirections, definition.MoveRange, targets); break;
                case PieceMovementKind.AllDirectionLine: AddRayTargets(state, piece, OrthogonalDirections, definition.MoveRange, targets); AddRayTargets(state, piece, DiagonalDirections, definition.MoveRange, targets); break;
                case PieceMovementKind.Horse: AddHorseTargets(state, piece, targets); break;
                case PieceMovementKind.Cannon: AddCannonTargets(state, piece, definition.MoveRange, targets); break;
                case PieceMovementKind.Soldier: AddSoldierTargets(state, piece, targets); break;
                case PieceMovementKind.Minister: AddMinisterTargets(state, piece, targets); break;
                case PieceMovementKind.Guard: AddGuardTargets(state, piece, targets); break;
            }
            return targets;
        }
        /// <summary>
        /// Rebuilds the whole target list on every call, so each check costs a full generation.
        /// </summary>
        public static bool IsLegalTarget(GameState state, PieceState piece, CellPosition target) { return GetLegalTargets(state, piece).Contains(target); }
        /// <summary>
        /// Slides orthogonally up to range cells, but only onto empty cells. The first occupied or
        /// off-board cell ends that direction, so this kind never captures. A range of zero or less
        /// yields nothing.
        /// </summary>
        private static void AddBasicTargets(GameState state, PieceState piece, int range, List<CellPosition> targets)
        {
            for (int d = 0; d < OrthogonalDirections.Length; d++)
            {
                CellPosition direction = OrthogonalDirections[d];
                for (int distance = 1; distance <= Math.Max(0, range); distance++)
                {
                    CellPosition target = Offset(piece.Position, direction, distance);
                    if (!state.IsInside(target) || state.GetPieceAt(target) != null) break;
                    targets.Add(target);
                }
            }
        }
        /// <summary>
        /// Empty cells are added. The first occupied cell is added only if capturable, and it
        /// always stops the ray. Example: range 3 from (2,2) along +row with an enemy at (4,2)
        /// gives (3,2) and (4,2).
        /// </summary>
        private static void AddRayTargets(GameState state, PieceState piece, CellPosition[] directions, int range, List<CellPosition> targets)
        {
            for (int d = 0; d < directions.Length; d++)
            {
                for (int distance = 1; distance <= Math.Max(0, range); distance++)
                {
                    CellPosition target = Offset(piece.Position, directions[d], distance);
                    if (!state.IsInside(target)) break;
                    PieceState blocker = state.GetPieceAt(target);
                    if (blocker == null) targets.Add(target);
                    else { if (CanCapture(piece, blocker)) targets.Add(target); break; }
                }
            }
        }
        private static void AddHorseTargets(GameState state, PieceState piece, List<CellPosition> targets)
        {
            for (int index = 0; index < HorseOffsets.Length; index++)
            {
                CellPosition offset = HorseOffsets[index];
                int blockerRow = piece.Position.Row, blockerColumn = piece.Position.Column;
                // The leg cell is one step along the axis where the offset is two. For offset
                // (2,1) from (4,4), the leg is (5,4) and the target is (6,5). A piece of either
                // team on the leg blocks the jump.
                if (Math.Abs(offset.Row) == 2) blockerRow += offset.Row > 0 ? 1 : -1; else blockerColumn += offset.Column > 0 ? 1 : -1;
                CellPosition blockerPosition = new CellPosition(blockerRow, blockerColumn);
                CellPosition target = Offset(piece.Position, offset, 1);
                if (!state.IsInside(target) || state.GetPieceAt(blockerPosition) != null) continue;
                PieceState occupant = state.GetPieceAt(target);
                if (occupant == null || CanCapture(piece, occupant)) targets.Add(target);
            }
        }
        /// <summary>
        /// Before a screen, the cannon moves onto empty cells like a line piece. The first occupied
        /// cell becomes the screen and is not a target. After it, empty cells are skipped and the
        /// next occupied cell is a target only if capturable; either way it ends the direction.
        /// Range caps the total distance, jump included. Example: from (0,0) along +column with
        /// pieces at (0,2) and (0,4), the targets are (0,1) and, if it is an enemy, (0,4).
        /// </summary>
        private static void AddCannonTargets(GameState state, PieceState piece, int range, List<CellPosition> targets)
        {
            for (int d = 0; d < OrthogonalDirections.Length; d++)
            {
                bool foundScreen = false;
                for (int distance = 1; distance <= Math.Max(0, range); distance++)
                {
                    CellPosition target = Offset(piece.Position, OrthogonalDirections[d], distance);
                    if (!state.IsInside(target)) break;
                    PieceState occupant = state.GetPieceAt(target);
                    if (!foundScreen) { if (occupant == null) targets.Add(target); else foundScreen = true; }
                    else if (occupant != null) { if (CanCapture(piece, occupant)) targets.Add(target); break; }
                }
            }
        }
        /// <summary>
        /// Black advances toward higher rows and White toward lower rows. Forward and sideways
        /// steps go only to empty cells, and captures happen only on the two forward diagonals.
        /// Example: a Black soldier at (3,3) may move to (4,3), (3,4) or (3,2), and capture at
        /// (4,4) or (4,2).
        /// </summary>
        private static void AddSoldierTargets(GameState state, PieceState piece, List<CellPosition> targets)
        {
            int forward = piece.Team == Team.Black ? 1 : -1;
            TryAddEmpty(state, new CellPosition(piece.Position.Row + forward, piece.Position.Column), targets);
            TryAddEmpty(state, new CellPosition(piece.Position.Row, piece.Position.Column + 1), targets);
            TryAddEmpty(state, new CellPosition(piece.Position.Row, piece.Position.Column - 1), targets);
            TryAddCapture(state, piece, new CellPosition(piece.Position.Row + forward, piece.Position.Column + 1), targets);
            TryAddCapture(state, piece, new CellPosition(piece.Position.Row + forward, piece.Position.Column - 1), targets);
        }
        /// <summary>
        /// Moves exactly two cells diagonally. Any piece on the intermediate diagonal cell blocks
        /// that direction.
        /// </summary>
        private static void AddMinisterTargets(GameState state, PieceState piece, List<CellPosition> targets)
        {
            for (int d = 0; d < DiagonalDirections.Length; d++)
            {
                CellPosition blocker = Offset(piece.Position, DiagonalDirections[d], 1);
                CellPosition target = Offset(piece.Position, DiagonalDirections[d], 2);
                if (!state.IsInside(target) || state.GetPieceAt(blocker) != null) continue;
                PieceState occupant = state.GetPieceAt(target);
                if (occupant == null || CanCapture(piece, occupant)) targets.Add(target);
            }
        }
        /// <summary>
        /// A guard moves relative to the first same-team king found in Pieces; with no king it has
        /// no targets. The surround is the 3x3 square centred on the king. A guard on the king's
        /// row or column slides along the diagonals toward the king's line. A guard inside the
        /// surround but off those lines steps one diagonal cell and stays inside it. Any other
        /// guard slides diagonally toward the king.
        /// </summary>
        private static void AddGuardTargets(GameState state, PieceState piece, List<CellPosition> targets)
        {
            PieceState king = FindKing(state, piece.Team);
            if (king == null) return;
            int minRow = king.Position.Row - 1, maxRow = king.Position.Row + 1, minColumn = king.Position.Column - 1, maxColumn = king.Position.Column + 1;
            bool startsInSurround = IsInRectangle(piece.Position, minRow, maxRow, minColumn, maxColumn);
            // This test comes before the surround test. A guard orthogonally adjacent to the king
            // therefore takes the ray branch even though it starts inside the surround.
            if (piece.Position.Row == king.Position.Row || piece.Position.Column == king.Position.Column)
            {
                List<CellPosition> rayDirections = GetGuardDirectionsTowardKing(piece.Position, king.Position);
                AddGuardRays(state, piece, king.Position, minRow, maxRow, minColumn, maxColumn, rayDirections, targets);
            }
            else if (startsInSurround)
            {
                for (int d = 0; d < DiagonalDirections.Length; d++)
                {
                    CellPosition target = Offset(piece.Position, DiagonalDirections[d], 1);
                    if (!IsInRectangle(target, minRow, maxRow, minColumn, maxColumn)) continue;
                    PieceState occupant = state.GetPieceAt(target);
                    if (occupant == null || CanCapture(piece, occupant)) targets.Add(target);
                }
            }
            else
            {
                // A diagonal is kept only if one step along it does not increase the distance to
                // the king on either axis. Because the guard differs from the king on both axes
                // here, exactly one diagonal survives. Example: guard (0,0) and king (4,5) keep
                // only (1,1).
                List<CellPosition> diagonalDirections = new List<CellPosition>();
                for (int d = 0; d < DiagonalDirections.Length; d++)
                {
                    CellPosition target = Offset(piece.Position, DiagonalDirections[d], 1);
                    if (Distance(target.Row, king.Position.Row) <= Distance(piece.Position.Row, king.Position.Row) && Distance(target.Column, king.Position.Column) <= Distance(piece.Position.Column, king.Position.Column))
                        diagonalDirections.Add(DiagonalDirections[d]);
                }
                AddGuardRays(state, piece, king.Position, minRow, maxRow, minColumn, maxColumn, diagonalDirections, targets);
            }
        }
        /// <summary>
        /// Each direction is walked up to BoardSize steps. A cell is added if it is empty or
        /// capturable, and an occupied cell always ends the ray. Reaching a cell inside the
        /// surround or on the king's row or column also ends it, after the cell is added. Example:
        /// guard (0,0), king (4,5), direction (1,1) gives (1,1), (2,2), (3,3) and stops at (4,4) on
        /// the king's row, assuming all are empty.
        /// </summary>
        private static void AddGuardRays(GameState state, PieceState piece, CellPosition king, int minRow, int maxRow, int minColumn, int maxColumn, List<CellPosition> directions, List<CellPosition> targets)
        {
            for (int d = 0; d < directions.Count; d++)
            {
                for (int distance = 1; distance <= state.BoardSize; distance++)
                {
                    CellPosition target = Offset(piece.Position, directions[d], distance);
                    if (!state.IsInside(target)) break;
                    PieceState occupant = state.GetPieceAt(target);
                    bool haltsOnArrival = IsInRectangle(target, minRow, maxRow, minColumn, maxColumn) || target.Row == king.Row || target.Column == king.Column;
                    if (occupant == null) targets.Add(target);
                    else { if (CanCapture(piece, occupant)) targets.Add(target); break; }
                    if (haltsOnArrival) break;
                }
            }
        }
        /// <summary>
        /// Example: guard (4,1) with king (4,4) gets (1,1) and (-1,1), both stepping toward the
        /// king's column.
        /// </summary>
        private static List<CellPosition> GetGuardDirectionsTowardKing(CellPosition from, CellPosition king)
        {
            List<CellPosition> directions = new List<CellPosition>();
            if (from.Row == king.Row)
            {
                int columnStep = from.Column < king.Column ? 1 : -1;
                directions.Add(new CellPosition(1, columnStep));
                directions.Add(new CellPosition(-1, columnStep));
            }
            else if (from.Column == king.Column)
            {
                int rowStep = from.Row < king.Row ? 1 : -1;
                directions.Add(new CellPosition(rowStep, 1));
                directions.Add(new CellPosition(rowStep, -1));
            }
            return directions;
        }
        /// <summary>
        /// Returns the first piece of the team whose definition is a king, in Pieces enumeration
        /// order, or null if there is none.
        /// </summary>
        private static PieceState FindKing(GameState state, Team team)
        {
            foreach (PieceState piece in state.Pieces)
            {
                if (piece.Team != team) continue;
                PieceDefinition definition = state.Configuration.GetPieceDefinition(piece.DefinitionId);
                if (definition != null && definition.IsKing) return piece;
            }
            return null;
        }
        private static void TryAddEmpty(GameState state, CellPosition target, List<CellPosition> targets) { if (state.IsInside(target) && state.GetPieceAt(target) == null) targets.Add(target); }
        private static void TryAddCapture(GameState state, PieceState piece, CellPosition target, List<CellPosition> targets)
        {
            if (!state.IsInside(target)) return;
            PieceState occupant = state.GetPieceAt(target);
            if (occupant != null && CanCapture(piece, occupant)) targets.Add(target);
        }
        /// <summary>
        /// Any opposing piece that is not a spirit can be captured. Own pieces and spirits only
        /// block.
        /// </summary>
        private static bool CanCapture(PieceState attacker, PieceState target) { return target.Team != attacker.Team && !target.IsSpirit; }
        /// <summary>
        /// Scales the direction by distance. AddHorseTargets passes 1 so that an offset is used as
        /// it stands.
        /// </summary>
        private static CellPosition Offset(CellPosition origin, CellPosition direction, int distance) { return new CellPosition(origin.Row + direction.Row * distance, origin.Column + direction.Column * distance); }
        private static bool IsInRectangle(CellPosition position, int minRow, int maxRow, int minColumn, int maxColumn) { return position.Row >= minRow && position.Row <= maxRow && position.Column >= minColumn && position.Column <= maxColumn; }
        private static int Distance(int left, int right) { return Math.Abs(left - right); }
    }
}
