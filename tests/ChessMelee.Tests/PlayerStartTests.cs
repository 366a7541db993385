/*
 * These tests drive the game through PlayerHarness.Play, which takes a persistent-data directory
 * and a list of text commands (wait, screen, click, slider, quit) and returns a PlayerRun with an
 * exit code and the captured Screens texts, in the order of the screen commands. Each test
 * instance gets its own temporary root with a persistent folder. The constructor creates it and
 * Dispose deletes it, so saved files never carry over between tests. The settings test runs the
 * player twice against one folder to check that data saved in the first run loads in the second.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace ChessMelee.Tests
{
    // The game started as a user starts it: the built stubs/UnityPlayer, commands on its standard input.
    public class PlayerStartTests : IDisposable
    {
        /// <summary>
        /// The fresh GUID gives each instance its own directory. xUnit builds a new instance per
        /// Fact, so no two tests share saved files.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "ChessMeleePlayer_" + Guid.NewGuid().ToString("N"));
        private readonly string persistent;

        public PlayerStartTests()
        {
            persistent = Directory.CreateDirectory(Path.Combine(root, "persistent")).FullName;
        }

        public void Dispose()
        {
            // The recursive delete also removes whatever the player wrote under persistent, such
            // as MusicData.json.
            Directory.Delete(root, true);
        }

        private PlayerRun Play(params string[] commands)
        {
            // Passes null for the harness's two middle arguments, so every test here varies only
            // the commands.
            return PlayerHarness.Play(persistent, null, null, commands);
        }

        [Fact]
        public void StartsIntoBeginPanelAndEndButtonQuits()
        {
            // The screen is captured after the waits, and clicking endButton must end the run with
            // exit code 0.
            PlayerRun run = Play("wait 5", "screen", "click endButton");

            Assert.Equal(0, run.ExitCode);
            Assert.Single(run.Screens);
            Assert.Contains("scene BeginScene", run.Screens[0]);
            // The trailing newline makes the match end right after the panel name, so a longer
            // name containing BeginPanel would not pass.
            Assert.Contains("panel BeginPanel(Clone)\n", run.Screens[0]);
            Assert.Contains("button startButton", run.Screens[0]);
            Assert.Contains("button endButton", run.Screens[0]);
        }

        [Fact]
        public void MenusLeadToLocalModeSelectAndTutorialListAndBack()
        {
            // The six screens in order are ChoosePanel, LevelPanel, LevelPanel with
            // LocalModeSelectPanel open, ChoosePanel again after closing both, TutorialPanel, and
            // BeginPanel after closing and going back.
            PlayerRun run = Play(
                "wait 3", "click startButton", "wait 15", "screen",
                "click btnChoose", "wait 15", "screen",
                "click btnLevel1", "wait 10", "screen",
                "click closeButton", "wait 15", "click btnClose", "wait 15", "screen",
                "click btnTeach", "wait 15", "screen",
                "click btnClose", "wait 15", "click btnBack", "wait 15", "screen",
                "click endButton");

            Assert.Equal(0, run.ExitCode);
            Assert.Equal(6, run.Screens.Count);
            Assert.Contains("panel ChoosePanel(Clone)\n", run.Screens[0]);
            Assert.DoesNotContain("BeginPanel", run.Screens[0]);
            Assert.Contains("panel LevelPanel(Clone)\n", run.Screens[1]);
            Assert.DoesNotContain("ChoosePanel", run.Screens[1]);
            Assert.Contains("panel LevelPanel(Clone)\n", run.Screens[2]);
            // Title must be the first line under the panel header, indented two spaces.
            Assert.Contains("panel LocalModeSelectPanel(Clone)\n  text Title", run.Screens[2]);
            Assert.Contains("button aiButton", run.Screens[2]);
            Assert.Contains("button hotseatButton", run.Screens[2]);
            Assert.Contains("panel ChoosePanel(Clone)\n", run.Screens[3]);
            Assert.DoesNotContain("LevelPanel", run.Screens[3]);
            Assert.DoesNotContain("LocalModeSelectPanel", run.Screens[3]);
            Assert.Contains("panel TutorialPanel(Clone)\n", run.Screens[4]);
            Assert.Contains("button TutorialLevelButton(Clone) \"落子\"", run.Screens[4]);
            Assert.Contains("panel BeginPanel(Clone)\n", run.Screens[5]);
            Assert.DoesNotContain("ChoosePanel", run.Screens[5]);
            Assert.DoesNotContain("TutorialPanel", run.Screens[5]);
        }

        [Fact]
        public void SettingsTakeEffectAndSavedMusicDataLoadsOnRestart()
        {
            // The first run turns music and sound off and sets their volumes to 0.2 and 0.8 before
            // saving.
            PlayerRun first = Play(
                "wait 3", "click setButton", "wait 10",
                "click toggleMusic", "slider sliderMusic 0.2", "click toggleSound", "slider sliderSound 0.8", "screen",
                "click buttonSaveAndClose", "wait 15", "screen", "click endButton");

            Assert.Equal(0, first.ExitCode);
            Assert.Contains("toggle toggleMusic off", first.Screens[0]);
            Assert.Contains("slider sliderMusic 0.2\n", first.Screens[0]);
            // This status line shows the settings are already in effect before buttonSaveAndClose
            // is pressed.
            Assert.Contains("music off, volume 0.2; sound off, volume 0.8", first.Screens[0]);
            Assert.DoesNotContain("SetPanel", first.Screens[1]);
            using (JsonDocument saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(persistent, "MusicData.json"))))
            {
                Assert.False(saved.RootElement.GetProperty("isMusicOn").GetBoolean());
                Assert.False(saved.RootElement.GetProperty("isSoundOn").GetBoolean());
                // The volumes are compared to three decimal places, so small rounding in the saved
                // JSON still passes.
                Assert.Equal(0.2, saved.RootElement.GetProperty("musicVolume").GetDouble(), 3);
                Assert.Equal(0.8, saved.RootElement.GetProperty("soundVolume").GetDouble(), 3);
            }

            // After a restart the saved values play at once and fill SetPanel, opened from ChoosePanel and LevelPanel.
            PlayerRun second = Play(
                "wait 3", "screen", "click startButton", "wait 15", "click btnSet", "wait 10", "click toggleMusic", "screen",
                "click buttonSaveAndClose", "wait 15", "click btnChoose", "wait 15", "click btnSet", "wait 10", "screen",
                "click buttonSaveAndClose", "wait 15", "quit");

            // This run ends with quit instead of endButton and must still exit with 0.
            Assert.Equal(0, second.ExitCode);
            Assert.Contains("music off, volume 0.2; sound off, volume 0.8", second.Screens[0]);
            Assert.Contains("panel ChoosePanel(Clone)\n", second.Screens[1]);
            // The saved music flag was off, so clicking toggleMusic here turns it on while the
            // saved 0.2 volume stays.
            Assert.Contains("toggle toggleMusic on", second.Screens[1]);
            Assert.Contains("slider sliderSound 0.8\n", second.Screens[1]);
            Assert.Contains("music on, volume 0.2", second.Screens[1]);
            Assert.Contains("panel LevelPanel(Clone)\n", second.Screens[2]);
            Assert.Contains("toggle toggleMusic on", second.Screens[2]);
            // Sound stays off in the LevelPanel copy of SetPanel because only music was toggled in
            // this run.
            Assert.Contains("toggle toggleSound off", second.Screens[2]);
        }
    }
}
