/*
 * Launches the game player as a child process with its own persistent folder, optional environment
 * overrides and job flags. Each test then checks the exit code, the standard-error log and the
 * files the job wrote under that folder. Run and the stability test start reading standard output
 * and standard error asynchronously, close standard input and pass both reads to
 * PlayerHarness.Finish with a timeout. The start-refusal test keeps input open instead, so it can
 * send commands after it sees the refusal in the log. Each test instance creates its own temporary
 * root, every run gets a fresh subfolder from NewFolder, and Dispose removes the whole tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace ChessMelee.Tests
{
    // The game's command-line jobs (BuildSmoke, PerformanceValidation, ReleaseVisualCapture bootstraps),
    // started through the player as a user starts them.
    public class BootstrapTests : IDisposable
    {
        /// <summary>
        /// Passed as the environment to get a Development Player. The reports echo the player kind
        /// in developmentBuild: true when this is passed and false when null is passed instead.
        /// </summary>
        private static readonly Dictionary<string, string> Development = new Dictionary<string, string> { { "CHESSMELEE_DEBUG_BUILD", "1" } };
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own root under the temp
        /// directory. The GUID keeps concurrently running tests and classes apart.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "ChessMeleeBootstrap_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // The recursive delete removes every run folder and everything the player wrote into
            // them.
            Directory.Delete(root, true);
        }

        private string NewFolder()
        {
            // A fresh subfolder per run means a file-existence check sees only what that run
            // wrote. It also keeps the parallel cases in ArgumentsRefusedInStartLeaveNoReport from
            // sharing a folder.
            return Directory.CreateDirectory(Path.Combine(root, Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// Runs one job to completion without sending it any commands. Both pipes start draining
        /// before anything waits, so the player cannot stall on a full output pipe. allowErrors is
        /// passed through for runs that are expected to log exceptions.
        /// </summary>
        private static PlayerRun Run(string persistent, IDictionary<string, string> environment, int timeoutMilliseconds, bool allowErrors, params string[] arguments)
        {
            using (Process p = PlayerHarness.Start(persistent, environment, arguments))
            {
                Task<string> output = p.StandardOutput.ReadToEndAsync();
                Task<string> log = p.StandardError.ReadToEndAsync();
                // Closing input tells the player that no commands will follow; only
                // ArgumentsRefusedInStartLeaveNoReport keeps input open to drive the game.
                p.StandardInput.Close();
                return PlayerHarness.Finish(p, output, log, timeoutMilliseconds, allowErrors);
            }
        }

        [Fact]
        public void BuildSmokePassesInGameSceneAndWritesHash()
        {
            string persistent = NewFolder();
            // The result path is relative and ends up under the persistent folder, as the read
            // below shows.
            PlayerRun run = Run(persistent, null, 60000, false, "-chessMeleeBuildSmoke", "-chessMeleeSmokeResult", "out/smoke.txt");

            Assert.Equal(0, run.ExitCode);
            // The smoke result must hold exactly three lines: the verdict, the scene it ran in and
            // a decimal state hash.
            string[] lines = File.ReadAllLines(Path.Combine(persistent, "out", "smoke.txt"));
            Assert.Equal(3, lines.Length);
            Assert.Equal("PASS", lines[0]);
            Assert.Equal("scene=GameScene", lines[1]);
            Assert.Matches("^hash=[0-9]+$", lines[2]);
            // The verdict must also reach the log, not only the result file.
            Assert.Contains("[BuildSmoke] PASS", run.Log);
        }

        [Fact]
        public void PerformanceRunsEveryScenarioInDevelopmentPlayer()
        {
            string persistent = NewFolder();
            // Runs with the development environment, which the performance job requires (the
            // refusal theory checks the plain player). It also passes
            // -chessMeleePerformanceIncludeAi, and with it the expected list includes
            // ai_think_and_move.
            PlayerRun run = Run(persistent, Development, 120000, false,
                "-chessMeleePerformance", "-chessMeleePerformanceResult", "perf.json", "-chessMeleePerformanceIncludeAi");

            Assert.Equal(0, run.ExitCode);
            using (JsonDocument report = JsonDocument.Parse(File.ReadAllText(Path.Combine(persistent, "perf.json"))))
            {
                JsonElement r = report.RootElement;
                Assert.Equal("Passed", r.GetProperty("status").GetString());
                Assert.True(r.GetProperty("developmentBuild").GetBoolean());
                // The reported board is 19x19, which matches the late_game_19x19 scenario names.
                Assert.Equal(19, r.GetProperty("boardSize").GetInt32());
                JsonElement[] scenarios = r.GetProperty("scenarios").EnumerateArray().ToArray();
                Assert.Equal(
                    new[]
                    {
                        "idle_19x19", "normal_piece_selection", "maximum_move_range", "four_chain_selection", "combo_effects",
                        "ai_think_and_move", "late_game_19x19_marker_activation", "late_game_19x19_marker_steady",
                        "late_game_19x19_marker_release"
                    },
                    scenarios.Select(s => s.GetProperty("name").GetString()).ToArray());
                // Frame counts pair with the names above by position. For example,
                // late_game_19x19_marker_steady runs 300 frames, and its activation and release
                // run 30 each.
                Assert.Equal(new[] { 180, 90, 90, 120, 180, 120, 30, 300, 30 }, scenarios.Select(s => s.GetProperty("frameCount").GetInt32()).ToArray());
                Assert.All(scenarios, s => Assert.True(s.GetProperty("averageFrameMs").GetDouble() > 0));
            }
        }

        [Fact]
        public void ReleaseVisualCaptureWritesScreenshotAndReport()
        {
            string persistent = NewFolder();
            PlayerRun run = Run(persistent, null, 60000, false,
                "-chessMeleeReleaseVisualCapture", "-chessMeleeReleaseVisualScreenshot", "shots/title.png",
                "-chessMeleeReleaseVisualResult", "visual.json");

            Assert.Equal(0, run.ExitCode);
            string png = Path.Combine(persistent, "shots", "title.png");
            // The bytes are read first so the report's screenshotBytes can be compared with the
            // real file size.
            byte[] bytes = File.ReadAllBytes(png);
            using (JsonDocument report = JsonDocument.Parse(File.ReadAllText(Path.Combine(persistent, "visual.json"))))
            {
                JsonElement r = report.RootElement;
                Assert.Equal("Captured", r.GetProperty("status").GetString());
                // No environment was passed, so the capture must report a non-Development Player,
                // the kind this job requires.
                Assert.False(r.GetProperty("developmentBuild").GetBoolean());
                Assert.Equal("BeginScene", r.GetProperty("scene").GetString());
                // The report stores the full path inside the persistent folder, not the relative
                // argument that was given.
                Assert.Equal(png, r.GetProperty("screenshotPath").GetString());
                Assert.Equal(bytes.Length, r.GetProperty("screenshotBytes").GetInt64());
            }
        }

        // Each job refuses the wrong kind of player (or, stability, an out-of-range duration) inside its
        // workflow: a Failed report, the exception logged, exit code 1.
        [Theory]
        [InlineData(false, "perf.json", "InvalidOperationException: Performance validation requires a Development Player.", "-chessMeleePerformance", "-chessMeleePerformanceResult")]
        [InlineData(true, "stability.json", "InvalidOperationException: Release stability validation requires a non-Development Player.", "-chessMeleeReleaseStability", "-chessMeleeReleaseStabilityResult")]
        [InlineData(false, "stability.json", "ArgumentOutOfRangeException: Duration must be between 60 and 1800 seconds.", "-chessMeleeReleaseStability", "-chessMeleeReleaseStabilityResult", "-chessMeleeReleaseStabilitySeconds", "59")]
        [InlineData(true, "visual.json", "InvalidOperationException: Release visual capture requires a non-Development Player.", "-chessMeleeReleaseVisualCapture", "-chessMeleeReleaseVisualResult", "-chessMeleeReleaseVisualScreenshot", "shot.png")]
        public void JobsRefuseTheWrongPlayerWithFailedReport(bool development, string result, string message, params string[] arguments)
        {
            string persistent = NewFolder();
            List<string> args = new List<string>(arguments);
            // Index 2 comes right after the result flag, so the file name becomes that flag's
            // value. For the duration row the list becomes -chessMeleeReleaseStability
            // -chessMeleeReleaseStabilityResult stability.json -chessMeleeReleaseStabilitySeconds
            // 59.
            args.Insert(2, result);
            // development selects the player kind each row must refuse, and allowErrors lets the
            // expected exception through.
            PlayerRun run = Run(persistent, development ? Development : null, 60000, true, args.ToArray());

            Assert.Equal(1, run.ExitCode);
            // The exception type and message must appear in the log after the [Exception] prefix,
            // and again inside the report's failure text.
            Assert.Contains("[Exception] " + message, run.Log);
            using (JsonDocument report = JsonDocument.Parse(File.ReadAllText(Path.Combine(persistent, result))))
            {
                Assert.Equal("Failed", report.RootElement.GetProperty("status").GetString());
                Assert.Equal(development, report.RootElement.GetProperty("developmentBuild").GetBoolean());
                Assert.Contains(message, report.RootElement.GetProperty("failure").GetString());
            }
            // Only the visual-capture row names shot.png; for that row this shows the refusal
            // comes before any screenshot, and for the other rows the check holds trivially.
            Assert.False(File.Exists(Path.Combine(persistent, "shot.png")));
        }

        // A missing required path (visual capture) throws in Start before any report: the exception is
        // logged, nothing is written, the game stays up until quit.
        [Fact]
        public void ArgumentsRefusedInStartLeaveNoReport()
        {
            // Each case omits one of the two required visual-capture paths, and Expected names the
            // missing flag.
            var cases = new[]
            {
                new { Expected = "InvalidOperationException: Missing required command-line argument -chessMeleeReleaseVisualScreenshot.",
                      Arguments = new[] { "-chessMeleeReleaseVisualCapture", "-chessMeleeReleaseVisualResult", "visual.json" } },
                new { Expected = "InvalidOperationException: Missing required command-line argument -chessMeleeReleaseVisualResult.",
                      Arguments = new[] { "-chessMeleeReleaseVisualCapture", "-chessMeleeReleaseVisualScreenshot", "shot.png" } },
            };
            // The cases run concurrently, each in its own folder, so their waits overlap instead
            // of adding up.
            Parallel.ForEach(cases, c =>
            {
                string persistent = NewFolder();
                using (Process p = PlayerHarness.Start(persistent, null, c.Arguments))
                {
                    Task<string> output = p.StandardOutput.ReadToEndAsync();
                    TaskCompletionSource<bool> refused = new TaskCompletionSource<bool>();
                    // Standard error is read line by line rather than to the end, because the
                    // player keeps running after the refusal. A read to the end would not return
                    // until the player exits. The loop completes refused as soon as the expected
                    // message appears and keeps collecting text for Finish.
                    Task<string> log = Task.Run(() =>
                    {
                        StringBuilder text = new StringBuilder();
                        string line;
                        while ((line = p.StandardError.ReadLine()) != null)
                        {
                            text.AppendLine(line);
                            if (line.Contains(c.Expected)) refused.TrySetResult(true);
                        }
                        return text.ToString();
                    });
                    // Fails the case if the refusal is not logged within 30 seconds.
                    Assert.True(refused.Task.Wait(30000), "no refusal logged: " + c.Expected);
                    // Commands go to the still-running player only after the refusal: first wait
                    // 30, then quit. Closing input afterwards lets Finish collect the exit.
                    p.StandardInput.WriteLine("wait 30");
                    p.StandardInput.WriteLine("quit");
                    p.StandardInput.Close();
                    PlayerRun run = PlayerHarness.Finish(p, output, log, 30000, true);

                    // A refusal in Start does not stop the game, so quitting gives exit code 0,
                    // unlike the workflow refusals that exit with 1.
                    Assert.Equal(0, run.ExitCode);
                    // Exactly one [Exception] or [Error] line may appear, and it must be the
                    // refusal itself.
                    string[] errors = run.Log.Split('\n').Where(l => l.StartsWith("[Exception]") || l.StartsWith("[Error]")).ToArray();
                    Assert.Single(errors);
                    Assert.Contains(c.Expected, errors[0]);
                    Assert.False(File.Exists(Path.Combine(persistent, "visual.json")));
                    Assert.False(File.Exists(Path.Combine(persistent, "shot.png")));
                }
            });
        }
    }

    // Its own class, so the one long job (30 s warmup + the 60 s minimum, real time) runs beside the others.
    public class BootstrapStabilityTests : IDisposable
    {
        /// <summary>
        /// Created in the field initializer, so each test instance owns one folder, which Dispose
        /// deletes.
        /// </summary>
        private readonly string persistent = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ChessMeleeStability_" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(persistent, true);
        }

        [Fact]
        public void ReleaseStabilityRunsMatchForDurationAndPasses()
        {
            using (Process p = PlayerHarness.Start(persistent, null,
                "-chessMeleeReleaseStability", "-chessMeleeReleaseStabilitySeconds", "60", "-chessMeleeReleaseStabilityResult", "stability.json"))
            {
                Task<string> output = p.StandardOutput.ReadToEndAsync();
                Task<string> log = p.StandardError.ReadToEndAsync();
                p.StandardInput.Close();
                // The 240-second limit covers startup plus the long run. Finish is called without
                // the allowErrors argument here.
                PlayerRun run = PlayerHarness.Finish(p, output, log, 240000);

                Assert.Equal(0, run.ExitCode);
            }
            using (JsonDocument report = JsonDocument.Parse(File.ReadAllText(Path.Combine(persistent, "stability.json"))))
            {
                JsonElement r = report.RootElement;
                Assert.Equal("Passed", r.GetProperty("status").GetString());
                Assert.False(r.GetProperty("developmentBuild").GetBoolean());
                // The requested duration echoes the 60 given on the command line, while the
                // measured duration may run up to 30 seconds over.
                Assert.Equal(60, r.GetProperty("requestedDurationSeconds").GetInt32());
                Assert.InRange(r.GetProperty("actualDurationSeconds").GetDouble(), 60.0, 90.0);
                // The run must end with no logged errors, exactly 4 marker exercises and at least
                // one sampled frame.
                Assert.Equal(0, r.GetProperty("errorCount").GetInt32());
                Assert.Equal(4, r.GetProperty("markerExerciseCount").GetInt32());
                Assert.True(r.GetProperty("sampledFrameCount").GetInt64() > 0);
                // The final hash is a decimal string, so it is checked by pattern rather than by
                // value.
                Assert.Matches("^[0-9]+$", r.GetProperty("finalStateHash").GetString());
            }
        }
    }
}
