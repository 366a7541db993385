/*
 * Shared helpers for the Core tests: the standard catalog ids as constants, shorthands for cells
 * and configurations, a text format for laying out boards, and wrappers that apply an action and
 * assert it was accepted or rejected. Tests import the class statically, build a state through
 * Builder or State, and pass it through Play. Play replaces the caller's state with each accepted
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ChessMelee.Core;
using Xunit;

namespace ChessMelee.Tests
{
    /// <summary>
    /// Builds boards the way the game does (StandardPieceCatalog + GameStateBuilder) and plays
    /// actions through RuleEngine.Apply, as CoreGameSession.ApplyDeferred does.
    /// </summary>
    internal static class CoreBoard
    {
        // Standard catalog ids.
        public const int BlackBasic = 1, WhiteBasic = 2, BlackKing = 3, BlackGuard = 4, BlackMinister = 5,
            BlackRook = 6, BlackHorse = 7, BlackCannon = 8, BlackSoldier = 9, WhiteKing = 10,
            WhiteRook = 13, WhiteHorse = 14, WhiteSoldier = 16, BlackQueen = 17;

        public static CellPosition P(int row, int column)
        {
            return new CellPosition(row, column);
        }

        /// <summary>
        /// These defaults match what Builder passes, so a state from State verifies against
        /// Config(), while changing only the seed gives a different configuration.
        /// </summary>
        public static GameConfiguration Config(int size = 9, int basicPieces = 20, ulong seed = 7)
        {
            return StandardPieceCatalog.CreateConfiguration(size, basicPieces, seed);
        }

        /// <summary>Pieces as "def@row,col" separated by spaces; a trailing "*" marks a spirit.</summary>
        public static GameStateBuilder Builder(string pieces, int size = 9, int basicPieces = 20, GameConfiguration configuration = null)
        {
            // Every board built here shares the match id "test-match" unless the caller supplies
            // its own configuration, which keeps that id.
            GameStateBuilder builder = new GameStateBuilder(configuration ?? Config(size, basicPieces), "test-match");
            // A null string means an empty board, and repeated spaces are skipped.
            foreach (string token in (pieces ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                bool spirit = token.EndsWith("*");
                // For "2@8,8*" the star is removed and splitting on '@' and ',' gives "2", "8",
                // "8": definition 2 at row 8, column 8, as a spirit.
                string[] parts = token.TrimEnd('*').Split('@', ',');
                builder.AddInitialPiece(int.Parse(parts[0]), P(int.Parse(parts[1]), int.Parse(parts[2])), spirit);
            }
            return builder;
        }

        public static GameState State(string pieces, int size = 9, Team toMove = Team.Black)
        {
            // State always uses 20 basic pieces per side and lets only the board size and the side
            // to move vary.
            return Builder(pieces, size).WithCurrentTeam(toMove).Build();
        }

        public static List<CellPosition> Cells(string cells)
        {
            // "0,0 1,2" gives the cells at row 0, column 0 and row 1, column 2.
            return cells.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(c => c.Split(','))
                .Select(c => P(int.Parse(c[0]), int.Parse(c[1])))
                .ToList();
        }

        /// <summary>Applies an action that must be accepted and returns the transition.</summary>
        public static RuleTransition Play(RuleEngine engine, ref GameState state, GameAction action)
        {
            // The action is changed in place, so an action array played once keeps the revisions
            // it was played at.
            action.ExpectedRevision = state.Revision;
            RuleTransition transition = engine.Apply(state, action);
            Assert.True(transition.Result.Accepted, transition.Result.RejectionCode + ": " + transition.Result.Message);
            // Through ref, the caller's variable now holds the accepted state, ready for the next
            // Play.
            state = transition.State;
            return transition;
        }

        public static RuleRejectionCode Reject(RuleEngine engine, GameState state, GameAction action)
        {
            // Unlike Play, Reject leaves ExpectedRevision as the caller set it.
            RuleTransition transition = engine.Apply(state, action);
            Assert.False(transition.Result.Accepted);
            // The rejected transition must hand back the very same state object, not a copy.
            Assert.Same(state, transition.State);
            return transition.Result.RejectionCode;
        }

        public static PlacePieceAction PlaceBasic(Team team, int row, int column)
        {
            return new PlacePieceAction(team, team == Team.Black ? BlackBasic : WhiteBasic, PieceSource.BasicSupply, P(row, column));
        }

        public static List<RuleEventKind> Kinds(RuleTransition transition)
        {
            return transition.Events.Select(e => e.Kind).ToList();
        }
    }
}
