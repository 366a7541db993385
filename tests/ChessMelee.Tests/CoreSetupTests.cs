/*
 * Checks how a match is assembled from the standard catalog's configuration and GameStateBuilder:
 * the catalog's definitions and per-team ids, the builder's chained additions and the defaults
 * Build fills in. It also checks that a built state no longer follows the builder or the caller's
 * configuration. Bad setups fail in two places: single additions throw at once, and Build gathers
 * every invariant issue of the finished state into one exception.
 */
using System;
using System.Linq;
using ChessMelee.Core;
using Xunit;
using static ChessMelee.Tests.CoreBoard;

namespace ChessMelee.Tests
{
    public class CoreSetupTests
    {
        [Fact]
        public void CatalogAndBuilderMakeAMatch()
        {
            // The arguments are board size 19, 100 basic pieces per side and seed 42, in the same
            // order Config uses; the rook's move range of 19 follows the board size.
            GameConfiguration configuration = StandardPieceCatalog.CreateConfiguration(19, 100, 42UL);
            Assert.Equal(18, configuration.PieceDefinitions.Count);
            Assert.Equal(BlackBasic, configuration.GetBasicPieceDefinitionId(Team.Black));
            Assert.Equal(WhiteBasic, configuration.GetBasicPieceDefinitionId(Team.White));
            // Exactly two definitions are kings: the black king (3) and the white king (10).
            Assert.Equal(new[] { 3, 10 }, configuration.PieceDefinitions.Values.Where(d => d.IsKing).Select(d => d.Id).OrderBy(i => i));
            Assert.Equal(19, configuration.GetPieceDefinition(BlackRook).MoveRange);

            GameState state = new GameStateBuilder(configuration, "m-1")
                .AddInitialPiece(BlackKing, P(3, 3), false)
                .AddInitialPiece(WhiteHorse, P(5, 5), false)
                .AddStock(Team.Black, BlackRook)
                .AddGraveyard(Team.White, WhiteRook)
                .WithSpecialSupply(BlackRook, 1)
                .Build();

            // Each side starts with the configured basic pieces; each special piece has two in the shared
            // supply, the basic pieces none.
            Assert.Equal(100, state.White.RemainingBasicPieces);
            // The horse still has its full supply of two; only the rook's supply was lowered to 1
            // here.
            Assert.Equal(2, state.SpecialSupplyRemaining[BlackHorse]);
            Assert.False(state.SpecialSupplyRemaining.ContainsKey(BlackBasic));
            // The assembled state, including the stock and graveyard entries, raises no invariant
            // issue.
            Assert.Empty(GameStateInvariantValidator.Validate(state));
        }

        [Fact]
        public void CatalogIsDeterministicAndBuiltStateIsDetached()
        {
            // Two builds from the same arguments hash equally, so catalog creation depends on
            // nothing but its inputs.
            Assert.Equal(
                GameStateHasher.Compute(new GameStateBuilder(StandardPieceCatalog.CreateConfiguration(9, 10, 5UL), "x").Build()),
                GameStateHasher.Compute(new GameStateBuilder(StandardPieceCatalog.CreateConfiguration(9, 10, 5UL), "x").Build()));

            GameConfiguration configuration = Config();
            GameStateBuilder builder = new GameStateBuilder(configuration, null);
            GameState built = builder.Build();
            // A null match id falls back to "local".
            Assert.Equal("local", built.MatchId);
            // Neither later builder calls nor edits to the caller's configuration reach the built state.
            builder.AddInitialPiece(BlackBasic, P(0, 0), false);
            // Both edits come after Build, so the built state must hold its own pieces and its own
            // copy of the definitions.
            configuration.PieceDefinitions[BlackRook].MoveRange = 1;
            Assert.Null(built.GetPieceAt(P(0, 0)));
            // 9 is the rook range that came from the default board size when the state was built.
            Assert.Equal(9, built.Configuration.GetPieceDefinition(BlackRook).MoveRange);
        }

        [Fact]
        public void InvalidSetupsAreRejected()
        {
            // Builder-time refusals.
            Assert.Throws<ArgumentException>(() => Builder("").AddInitialPiece(99, P(0, 0), false));
            // The cell is already occupied, the row is off the 9x9 board, a board size of 0 is
            // refused, and so is a null configuration.
            Assert.Throws<InvalidOperationException>(() => Builder("1@0,0").AddInitialPiece(BlackBasic, P(0, 0), false));
            Assert.Throws<ArgumentOutOfRangeException>(() => Builder("").AddInitialPiece(BlackBasic, P(9, 0), false));
            Assert.Throws<ArgumentOutOfRangeException>(() => new GameStateBuilder(Config(0), "m"));
            Assert.Throws<ArgumentNullException>(() => new GameStateBuilder(null, "m"));

            // Build-time refusals collect every invariant issue.
            InvalidOperationException wrongTeam = Assert.Throws<InvalidOperationException>(() => Builder("").AddStock(Team.Black, WhiteRook).Build());
            // Definition 13 is the white rook, so Black's stock may hold only its own team's
            // pieces.
            Assert.Contains("stock contains invalid piece definition 13", wrongTeam.Message);
            // Basic pieces may not sit in stock, and graveyard entries must name a known
            // definition.
            Assert.Throws<InvalidOperationException>(() => Builder("").AddStock(Team.Black, BlackBasic).Build());
            Assert.Throws<InvalidOperationException>(() => Builder("").AddGraveyard(Team.White, 99).Build());
            // A supply of 3 exceeds the special piece's maximum of two, and a basic piece may not
            // have a supply entry at all, even one of zero.
            Assert.Throws<InvalidOperationException>(() => Builder("").WithSpecialSupply(BlackRook, 3).Build());
            Assert.Throws<InvalidOperationException>(() => Builder("").WithSpecialSupply(BlackBasic, 0).Build());
            InvalidOperationException two = Assert.Throws<InvalidOperationException>(() =>
                Builder("", basicPieces: 5).WithRemainingBasicPieces(Team.Black, 6).WithRemainingBasicPieces(Team.White, 7).Build());
            Assert.Contains("Black basic supply exceeds", two.Message);
            Assert.Contains("White basic supply exceeds", two.Message);
        }
    }
}
