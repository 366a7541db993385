/*
 * Converts faction values between the Core Team enum, the Unity PieceColor enum, the piece data
 * color (1 or -1), the board cell value (1 or 2) and the king definition id (3 or 10). Blue
 * corresponds to PieceColor.Black and Team.Black, and red to White. Strict converters throw
 * ArgumentOutOfRangeException for any value outside the two factions, while the Try variants
 * return false. Opponent goes through Team, so both enums share one notion of the other side.
 */
using System;
using ChessMelee.Core;

namespace ChessMelee.RuntimeRules
{
    /// <summary>
    /// Explicit bidirectional faction mapping for the existing Unity runtime.
    ///
    /// Existing code uses several incompatible encodings: PieceColor.Black == 0,
    /// PieceColor.White == 1, piece data color 1/-1, terrain value 1/2, and
    /// fixed King piece IDs 3/10. This class gives one checked contract
    /// for converting between those representations without changing Unity data.
    /// </summary>
    public static class FactionMapping
    {
        /// <summary>
        /// Piece data encodes blue as 1 and red as -1; FromPieceDataColor(-1), for example, returns
        /// PieceColor.White.
        /// </summary>
        public const int BluePieceDataColor = 1;
        public const int RedPieceDataColor = -1;

        /// <summary>
        /// Board cells use 1 for blue and 2 for red, a different scale from piece data colors.
        /// </summary>
        public const int BlueBoardValue = 1;
        public const int RedBoardValue = 2;

        /// <summary>
        /// Fixed ids of the blue and red king definitions; CorePieceDefinitionMapper marks
        /// definitions with these ids as kings.
        /// </summary>
        public const int BlueKingDefinitionId = 3;
        public const int RedKingDefinitionId = 10;

        /// <summary>
        /// Catches enum values cast from out-of-range integers, which the strict converters would
        /// reject by throwing.
        /// </summary>
        public static bool IsDefined(PieceColor color)
        {
            return color == PieceColor.Black || color == PieceColor.White;
        }

        public static bool IsDefined(Team team)
        {
            return team == Team.Black || team == Team.White;
        }

        public static Team ToTeam(PieceColor color)
        {
            if (color == PieceColor.Black) return Team.Black;
            if (color == PieceColor.White) return Team.White;
            throw new ArgumentOutOfRangeException("color", color, "Unknown PieceColor value.");
        }

        public static PieceColor ToPieceColor(Team team)
        {
            if (team == Team.Black) return PieceColor.Black;
            if (team == Team.White) return PieceColor.White;
            throw new ArgumentOutOfRangeException("team", team, "Unknown Team value.");
        }

        /// <summary>
        /// An undefined color throws in ToTeam first; otherwise whatever team TeamUtility reports
        /// as the opponent is mapped back to a PieceColor.
        /// </summary>
        public static PieceColor Opponent(PieceColor color)
        {
            return ToPieceColor(TeamUtility.Opponent(ToTeam(color)));
        }

        /// <summary>
        /// Accepts only the integers behind PieceColor.Black or White. On failure the out value is
        /// still set to Black, so callers must check the return value before using it.
        /// </summary>
        public static bool TryParsePieceColor(int value, out PieceColor color)
        {
            if (value == (int)PieceColor.Black)
            {
                color = PieceColor.Black;
                return true;
            }
            if (value == (int)PieceColor.White)
            {
                color = PieceColor.White;
                return true;
            }

            color = PieceColor.Black;
            return false;
        }

        public static bool TryParseTeam(int value, out Team team)
        {
            if (value == (int)Team.Black)
            {
                team = Team.Black;
                return true;
            }
            if (value == (int)Team.White)
            {
                team = Team.White;
                return true;
            }

            team = Team.Black;
            return false;
        }

        /// <summary>
        /// Same failure behavior: an unknown data color returns false with Black in the out value.
        /// </summary>
        public static bool TryFromPieceDataColor(int value, out PieceColor color)
        {
            if (value == BluePieceDataColor)
            {
                color = PieceColor.Black;
                return true;
            }
            if (value == RedPieceDataColor)
            {
                color = PieceColor.White;
                return true;
            }

            color = PieceColor.Black;
            return false;
        }

        public static PieceColor FromPieceDataColor(int value)
        {
            PieceColor color;
            if (TryFromPieceDataColor(value, out color)) return color;
            throw new ArgumentOutOfRangeException("value", value, "Piece data color must be 1 or -1.");
        }

        public static int ToPieceDataColor(PieceColor color)
        {
            if (color == PieceColor.Black) return BluePieceDataColor;
            if (color == PieceColor.White) return RedPieceDataColor;
            throw new ArgumentOutOfRangeException("color", color, "Unknown PieceColor value.");
        }

        public static bool TryFromBoardValue(int value, out PieceColor color)
        {
            if (value == BlueBoardValue)
            {
                color = PieceColor.Black;
                return true;
            }
            if (value == RedBoardValue)
            {
                color = PieceColor.White;
                return true;
            }

            color = PieceColor.Black;
            return false;
        }

        public static int ToBoardValue(PieceColor color)
        {
            if (color == PieceColor.Black) return BlueBoardValue;
            if (color == PieceColor.White) return RedBoardValue;
            throw new ArgumentOutOfRangeException("color", color, "Unknown PieceColor value.");
        }

        public static int GetKingDefinitionId(PieceColor color)
        {
            if (color == PieceColor.Black) return BlueKingDefinitionId;
            if (color == PieceColor.White) return RedKingDefinitionId;
            throw new ArgumentOutOfRangeException("color", color, "Unknown PieceColor value.");
        }

        /// <summary>
        /// Returns a fixed Chinese label for the blue or red side; any other value throws instead
        /// of returning a fallback label.
        /// </summary>
        public static string GetDisplayName(PieceColor color)
        {
            if (color == PieceColor.Black) return "蓝方";
            if (color == PieceColor.White) return "红方";
            throw new ArgumentOutOfRangeException("color", color, "Unknown PieceColor value.");
        }
    }
}
