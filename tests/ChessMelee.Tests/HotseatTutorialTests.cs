using System;
using System.IO;
using Xunit;

namespace ChessMelee.Tests
{
    // Hotseat and the tutorial, played through the built player from the menus (9x9 board: cell (r,c) at
    // (-6.35 + c*0.9625, -3.85 + r*0.9625); the basket at (4.5, 0)).
    public class HotseatTutorialTests : IDisposable
    {
        private readonly string persistent = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), "ChessMeleeHotseatTutorial_" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(persistent, true);
        }

        private PlayerRun Play(params string[] commands)
        {
            return PlayerHarness.Play(persistent, null, null, commands);
        }

        private static readonly string[] OpenTutorialLevel =
        {
            "wait 3", "click startButton", "wait 15", "click btnTeach", "wait 15", "click TutorialLevelButton(Clone)", "wait 60",
        };

        private static string[] Concat(string[] first, params string[] rest)
        {
            string[] all = new string[first.Length + rest.Length];
            first.CopyTo(all, 0);
            rest.CopyTo(all, first.Length);
            return all;
        }

        [Fact]
        public void HotseatBothColoursPlayFromOnePlayerToAConcededMatch()
        {
            PlayerRun run = Play(
                "wait 3", "click startButton", "wait 15", "click btnChoose", "wait 15", "click btnLevel1", "wait 10",
                "click hotseatButton", "wait 60",
                "tap 4.5 0", "wait 10", "tap -2.5 0", "wait 20", "screen",
                "tap 4.5 0", "wait 10", "tap -1.5375 0", "wait 20", "screen",
                "tap 4.5 0", "wait 10", "tap -6.35 -3.85", "wait 20",
                "tap -1.5375 0", "wait 10", "tap -1.5375 0.9625", "wait 20", "screen",
                "click buttonConced", "wait 30", "screen", "quit");

            Assert.Equal(0, run.ExitCode);
            Assert.Equal(4, run.Screens.Count);
            // Blue placed; red is to move and the one basket turned red.
            Assert.Contains("scene GameScene", run.Screens[0]);
            Assert.Contains("text textRound \"红方回合 · 二\"", run.Screens[0]);
            Assert.Contains("sprite ChessBasket(Clone) [redPieceGetImg] at (4.5, 0)", run.Screens[0]);
            Assert.Contains("[blueBasic] at (-2.5, 0)", run.Screens[0]);
            // Red placed from the same basket; blue again.
            Assert.Contains("text textRound \"蓝方回合 · 三\"", run.Screens[1]);
            Assert.Contains("sprite ChessBasket(Clone) [bluePieceGetImg] at (4.5, 0)", run.Screens[1]);
            Assert.Contains("[redBasic] at (-1.54, 0)", run.Screens[1]);
            // Red moved its own piece (4,5) -> (5,5) after blue's second placement.
            Assert.Contains("text textRound \"蓝方回合 · 五\"", run.Screens[2]);
            Assert.Contains("[redBasic] at (-1.54, 0.96)", run.Screens[2]);
            Assert.DoesNotContain("[redBasic] at (-1.54, 0)\n", run.Screens[2]);
            // Blue, the side to move, concedes.
            Assert.Contains("panel OverPanel(Clone)", run.Screens[3]);
            Assert.Contains("text textWinner \"红方胜利！\"", run.Screens[3]);
        }

        [Fact]
        public void TutorialStepsRunInOrderAndItsEndReturnsToTutorialPanel()
        {
            PlayerRun run = Play(Concat(OpenTutorialLevel,
                "screen",
                "tap 0 -4.5", "wait 20", "screen",
                "tap 4.5 0", "wait 10", "tap -2.5 0", "wait 150", "screen",
                "tap -2.5 0", "wait 20", "tap -2.5 0.9625", "wait 150", "screen",
                "tap 0 -4.5", "wait 60", "screen", "quit"));

            Assert.Equal(0, run.ExitCode);
            Assert.Equal(5, run.Screens.Count);
            Assert.Contains("panel TutorialMask(Clone)", run.Screens[0]);
            Assert.Contains("text contentText \"欢迎来到 ChessMelee！点击任意处继续。\"", run.Screens[0]);
            Assert.Contains("text contentText \"点击棋篓取出一枚棋子。\"", run.Screens[1]);
            // Placed at the target; the scripted red placement followed at (4,6).
            Assert.Contains("text contentText \"点击你的棋子。\"", run.Screens[2]);
            Assert.Contains("[blueBasic] at (-2.5, 0)", run.Screens[2]);
            Assert.Contains("[redBasic] at (-0.58, 0)", run.Screens[2]);
            // Moved (4,4) -> (5,4); the scripted red move (4,6) -> (5,6) followed.
            Assert.Contains("text contentText \"红方走了一步。点击任意处结束教程。\"", run.Screens[3]);
            Assert.Contains("[blueBasic] at (-2.5, 0.96)", run.Screens[3]);
            Assert.Contains("[redBasic] at (-0.58, 0.96)", run.Screens[3]);
            Assert.Contains("scene BeginScene", run.Screens[4]);
            Assert.Contains("panel TutorialPanel(Clone)", run.Screens[4]);
            Assert.DoesNotContain("GamePanel", run.Screens[4]);
            Assert.DoesNotContain("TutorialDialog", run.Screens[4]);
        }

        [Fact]
        public void TutorialRefusesActionsOffTheStepTarget()
        {
            PlayerRun run = Play(Concat(OpenTutorialLevel,
                // The basket is refused while the step asks for any click; the click still passes the step.
                "tap 4.5 0", "wait 20", "screen",
                // A placement on (4,5) instead of (4,4) is refused: the piece stays in hand, the turn stays.
                "tap 4.5 0", "wait 10", "tap -1.5375 0", "wait 20", "screen",
                // With the piece selected, the (4,5) marker and a miss are refused and the selection stays.
                "tap -2.5 0", "wait 150", "tap -2.5 0", "wait 20", "tap -1.5375 0", "wait 10", "tap 0 -4.5", "wait 20",
                "screen", "quit"));

            Assert.Equal(0, run.ExitCode);
            Assert.Equal(3, run.Screens.Count);
            Assert.Contains("text contentText \"点击棋篓取出一枚棋子。\"", run.Screens[0]);
            Assert.DoesNotContain("basicPiece", run.Screens[0]);
            Assert.Contains("text contentText \"把棋子放到高亮的格子上。\"", run.Screens[1]);
            Assert.Contains("text textRound \"蓝方回合 · 一\"", run.Screens[1]);
            Assert.DoesNotContain("lastOperateImg", run.Screens[1]);
            Assert.Contains("text contentText \"把它移到高亮的格子上。\"", run.Screens[2]);
            Assert.Contains("[blueBasic] at (-2.5, 0)", run.Screens[2]);
            Assert.Equal(4, run.Screens[2].Split("[canChooseImg]").Length - 1);
        }
    }
}
