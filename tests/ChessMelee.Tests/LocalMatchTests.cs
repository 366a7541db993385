using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace ChessMelee.Tests
{
    // Matches against the AI, played through the built player from the menus. Cell (r,c) is at
    // (-6.35 + c*g, -3.85 + r*g) with g = 7.7/(size-1); the basket at (4.5, 0). Easy's AI searches to a
    // fixed depth of one, so its replies to the same moves are the same in every match.
    public class LocalMatchTests : IDisposable
    {
        private readonly string persistent = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), "ChessMeleeLocalMatch_" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(persistent, true);
        }

        // One running match against the AI, begun from the menus at the given level.
        private sealed class Game : PlayerSession
        {
            internal readonly float Grid;

            internal Game(string persistent, int level, int size) : base(persistent)
            {
                Grid = 7.7f / (size - 1);
                Send("wait 3", "click startButton", "wait 15", "click btnChoose", "wait 15", "click btnLevel" + level, "wait 10",
                    "click aiButton", "wait 30");
            }

            // Waits for the side to move to answer: the round on GamePanel moves on.
            internal string WaitForNextRound(string screen)
            {
                string round = Round(screen);
                return WaitFor(s => Round(s) != round || s.Contains("panel OverPanel"));
            }

            internal string Tap(int row, int column, int frames = 5)
            {
                Send(string.Format(CultureInfo.InvariantCulture, "tap {0:0.####} {1:0.####}", -6.35f + column * Grid, -3.85f + row * Grid),
                    "wait " + frames);
                return Screen();
            }

            internal string Place(int row, int column)
            {
                Send("tap 4.5 0", "wait 3");
                return Tap(row, column);
            }

            internal string Move(int fromRow, int fromColumn, int toRow, int toColumn)
            {
                Tap(fromRow, fromColumn, 3);
                return Tap(toRow, toColumn);
            }

            // The pieces standing on cells, by their sprite; a held piece is off the grid and left out.
            internal Dictionary<(int, int), string> Board(string screen)
            {
                Dictionary<(int, int), string> board = new Dictionary<(int, int), string>();
                foreach (Match m in Regex.Matches(screen, @"sprite basicPiece\(Clone\) \[(\w+)\] at \(([-\d.]+), ([-\d.]+)\)"))
                {
                    float x = float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                    float y = float.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
                    int column = (int)Math.Round((x + 6.35f) / Grid);
                    int row = (int)Math.Round((y + 3.85f) / Grid);
                    if (Math.Abs(-6.35f + column * Grid - x) < 0.011f && Math.Abs(-3.85f + row * Grid - y) < 0.011f)
                        board[(row, column)] = m.Groups[1].Value;
                }
                return board;
            }
        }

        private static string Round(string screen)
        {
            return Regex.Match(screen, "text textRound \"([^\"]*)\"").Groups[1].Value;
        }

        private static int Seconds(string screen)
        {
            return int.Parse(Regex.Match(screen, "text textTime \"(\\d+)s\"").Groups[1].Value);
        }

        private static int Count(Dictionary<(int, int), string> board, string sprite)
        {
            int count = 0;
            foreach (string value in board.Values) if (value == sprite) count++;
            return count;
        }

        [Theory]
        [InlineData(1, 9, "30s", true)]
        [InlineData(2, 14, "60s", false)]
        [InlineData(3, 19, "90s", false)]
        public void AiButtonStartsTheBoardOfTheChosenDifficultyAgainstTheAi(int level, int size, string clock, bool awaitAi)
        {
            Game match = new Game(persistent, level, size);
            string start = match.WaitFor(s => s.Contains("panel GamePanel(Clone)"));
            Assert.Contains("scene GameScene", start);
            Assert.Contains("text textTime \"" + clock + "\"", start);
            Assert.Contains("sprite ChessBasket(Clone) [bluePieceGetImg] at (4.5, 0)", start);
            Assert.Empty(match.Board(start));

            // Blue takes from the basket and places on cell (1,1) of this board's grid; then White is to move.
            string placed = match.Place(1, 1);
            KeyValuePair<(int, int), string> piece = Assert.Single(match.Board(placed));
            Assert.Equal(((1, 1), "blueBasic"), (piece.Key, piece.Value));
            Assert.NotEqual(Round(start), Round(placed));
            if (awaitAi)
            {
                // The AI answers as White (red), with a placement of its own.
                string answered = match.WaitForNextRound(placed);
                Dictionary<(int, int), string> board = match.Board(answered);
                Assert.Equal(2, board.Count);
                Assert.Equal(1, Count(board, "redBasic"));
            }
            Assert.Equal(0, match.Quit().ExitCode);
        }

        [Fact]
        public void PlaceAndMoveThenTheAiAnswersAndThePanelFollowsTheCore()
        {
            Game match = new Game(persistent, 1, 9);
            string placed = match.Place(4, 4);
            Assert.Contains("sprite lastOperateImg(Clone) [lastOperateImg] at (-2.5, 0)", placed);
            string answered = match.WaitForNextRound(placed);
            Dictionary<(int, int), string> board = match.Board(answered);
            Assert.Equal("redBasic", board[(3, 3)]);

            // Selecting the own piece marks its four free neighbours; the tap on one moves it there.
            string selected = match.Tap(4, 4);
            Assert.Equal(4, Regex.Matches(selected, @"sprite canChooseImg \[Pooled Move\]").Count);
            string moved = match.Tap(5, 4);
            board = match.Board(moved);
            Assert.Equal("blueBasic", board[(5, 4)]);
            Assert.False(board.ContainsKey((4, 4)));
            Assert.DoesNotContain("canChooseImg", moved);

            answered = match.WaitForNextRound(moved);
            board = match.Board(answered);
            Assert.Equal(3, board.Count);
            Assert.Equal(2, Count(board, "redBasic"));
            Assert.Contains("text textBlueScore \"0\"", answered);
            Assert.Contains("text textRedScore \"0\"", answered);
            Assert.DoesNotContain("lastOutNameText", answered);
            Assert.Equal(0, match.Quit().ExitCode);
        }

        [Fact]
        public void TwoChainSqueezeFourChainReviveAndFiveChainSpiritsShowTheirHints()
        {
            Game match = new Game(persistent, 1, 9);
            string screen = match.Place(4, 4);
            screen = match.WaitForNextRound(screen);
            screen = match.WaitForNextRound(match.Place(5, 6));
            Assert.Equal("redBasic", match.Board(screen)[(5, 5)]);
            screen = match.WaitForNextRound(match.Place(6, 7));

            // (6,7) -> (5,7) pairs with (5,6): red (5,5), squeezed with nothing of its own behind, dies.
            string squeeze = match.Move(6, 7, 5, 7);
            Assert.Contains("text Toast Title \"2连·淘汰\"", squeeze);
            screen = match.WaitForNextRound(squeeze);
            // Red answers on (5,5) again: still three red pieces, so the squeezed one is gone.
            Assert.Equal(3, Count(match.Board(screen), "redBasic"));

            // Row 7 and column 4 both wait on one more piece; red blocks the column and blue fills the row.
            foreach ((int, int) cell in new[] { (7, 1), (7, 2), (5, 4), (7, 4) })
                screen = match.WaitForNextRound(match.Place(cell.Item1, cell.Item2));
            string four = match.Place(7, 3);
            Assert.Contains("text Toast Title \"4连·抉择\"", four);
            Assert.True(Regex.Matches(four, @"sprite canEatImg \[Pooled EnemyHighlight\]").Count > 0);
            Assert.Equal(Round(screen), Round(four));

            // The choice: revive through the basket onto (7,5), which makes five in row 7: blue spirits.
            match.Send("tap 4.5 0", "wait 3");
            string revived = match.Tap(7, 5);
            Dictionary<(int, int), string> board = match.Board(revived);
            for (int column = 1; column <= 5; column++) Assert.Equal("blueSpirit", board[(7, column)]);
            Assert.Contains("text textBlueScore \"5\"", revived);
            match.WaitFor(s => s.Contains("text Toast Title \"5连·飞升\""), 10000);
            Assert.Equal(0, match.Quit().ExitCode);
        }

        [Fact]
        public void TurnClockCountsDownAndEndTurnAppliesTheTimeoutAction()
        {
            Game match = new Game(persistent, 1, 9);
            string start = match.WaitFor(s => s.Contains("panel GamePanel(Clone)"));
            Assert.InRange(Seconds(start), 28, 30);
            match.WaitFor(s => Seconds(s) < Seconds(start), 20000);

            // buttonEnd spends the clock: Core's timeout places a blue piece, then the AI answers.
            match.Send("click buttonEnd", "wait 5");
            string ended = match.WaitFor(s => Round(s) != Round(start), 10000);
            Assert.Equal(1, Count(match.Board(ended), "blueBasic"));
            string answered = match.WaitForNextRound(ended);
            Assert.Equal(1, Count(match.Board(answered), "redBasic"));
            // Blue's next turn began with a fresh clock.
            Assert.InRange(Seconds(answered), 25, 30);
            Assert.Equal(0, match.Quit().ExitCode);
        }

        [Fact]
        public void ConcedeShowsTheWinnerRestartPlaysTheSameModeAndBackReturnsToChoosePanel()
        {
            Game match = new Game(persistent, 1, 9);
            match.Place(4, 4);
            match.Send("click buttonConced", "wait 20");
            string over = match.WaitFor(s => s.Contains("panel OverPanel(Clone)"));
            Assert.Contains("text textWinner \"红方胜利！\"", over);

            // A new match against the AI: empty board, first round, and the AI answers again.
            match.Send("click buttonReStart", "wait 40");
            string again = match.WaitFor(s => !s.Contains("OverPanel") && match.Board(s).Count == 0 && s.Contains("panel GamePanel(Clone)"));
            Assert.Contains("scene GameScene", again);
            Assert.Contains("text textRound \"回合一\"", again);
            string answered = match.WaitForNextRound(match.Place(4, 4));
            Assert.Equal(1, Count(match.Board(answered), "redBasic"));

            match.Send("click buttonConced", "wait 20");
            match.WaitFor(s => s.Contains("panel OverPanel(Clone)"));
            match.Send("click buttonBack", "wait 40");
            string back = match.WaitFor(s => s.Contains("scene BeginScene") && s.Contains("panel ChoosePanel(Clone)\n"));
            Assert.DoesNotContain("GamePanel", back);
            Assert.Equal(0, match.Quit().ExitCode);
        }
    }
}
