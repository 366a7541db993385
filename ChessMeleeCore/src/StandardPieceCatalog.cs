/*
 * Builds the standard GameConfiguration for a board size, starting basic count and random seed.
 * Ids 1 and 2 are the basic pieces of Black and White, and they are also set as each team's basic
 * definition id. Ids 3 to 9 are Black's special pieces, and ids 10 to 16 give White the same
 * movement kinds, ranges and counts. Ids 17 and 18 add one more all-direction piece per team.
 * Line-moving kinds take boardSize as their range, so the catalog follows the board it is built
 * for.
 */
namespace ChessMelee.Core
{
    public static class StandardPieceCatalog
    {
        public static GameConfiguration CreateConfiguration(int boardSize, int initialBasicPiecesPerTeam, ulong randomSeed)
        {
            GameConfiguration config = new GameConfiguration
            {
                BoardSize = boardSize,
                InitialBasicPiecesPerTeam = initialBasicPiecesPerTeam,
                BlackBasicPieceDefinitionId = 1,
                WhiteBasicPieceDefinitionId = 2,
                RandomSeed = randomSeed
            };
            // Arguments after the name run: team, movement kind, move range, maximum count, basic
            // flag, king flag. Only ids 3 and 10 set the king flag, and only ids 1 and 2 set the
            // basic flag.
            Add(config, 1, "黑棋", Team.Black, PieceMovementKind.BasicOrthogonal, 1, 160, true, false);
            Add(config, 2, "白棋", Team.White, PieceMovementKind.BasicOrthogonal, 1, 160, true, false);
            Add(config, 3, "将", Team.Black, PieceMovementKind.AllDirectionLine, 1, 1, false, true);
            Add(config, 4, "士", Team.Black, PieceMovementKind.Guard, 1, 2, false, false);
            Add(config, 5, "象", Team.Black, PieceMovementKind.Minister, 4, 2, false, false);
            // A range of boardSize lets a slide cross the whole board; with a board size of 9 the
            // range is 9.
            Add(config, 6, "车", Team.Black, PieceMovementKind.OrthogonalLine, boardSize, 2, false, false);
            Add(config, 7, "马", Team.Black, PieceMovementKind.Horse, 3, 2, false, false);
            Add(config, 8, "炮", Team.Black, PieceMovementKind.Cannon, boardSize, 2, false, false);
            Add(config, 9, "卒", Team.Black, PieceMovementKind.Soldier, 1, 5, false, false);
            Add(config, 10, "帅", Team.White, PieceMovementKind.AllDirectionLine, 1, 1, false, true);
            Add(config, 11, "仕", Team.White, PieceMovementKind.Guard, 1, 2, false, false);
            Add(config, 12, "相", Team.White, PieceMovementKind.Minister, 4, 2, false, false);
            Add(config, 13, "车", Team.White, PieceMovementKind.OrthogonalLine, boardSize, 2, false, false);
            Add(config, 14, "马", Team.White, PieceMovementKind.Horse, 3, 2, false, false);
            Add(config, 15, "炮", Team.White, PieceMovementKind.Cannon, boardSize, 2, false, false);
            Add(config, 16, "兵", Team.White, PieceMovementKind.Soldier, 1, 5, false, false);
            // These two share the AllDirectionLine kind with ids 3 and 10 but have range boardSize
            // instead of 1 and are not kings.
            Add(config, 17, "皇", Team.Black, PieceMovementKind.AllDirectionLine, boardSize, 1, false, false);
            Add(config, 18, "后", Team.White, PieceMovementKind.AllDirectionLine, boardSize, 1, false, false);
            return config;
        }

        /// <summary>
        /// Builds each PieceDefinition so that its Id equals the key it is stored under.
        /// </summary>
        private static void Add(GameConfiguration configuration, int id, string name, Team team, PieceMovementKind movementKind, int moveRange, int maxCount, bool isBasic, bool isKing)
        {
            configuration.PieceDefinitions.Add(id, new PieceDefinition { Id = id, Name = name, Team = team, MovementKind = movementKind, MoveRange = moveRange, MaxCount = maxCount, IsBasic = isBasic, IsKing = isKing });
        }
    }
}
