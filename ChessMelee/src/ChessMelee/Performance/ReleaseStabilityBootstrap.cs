/*
 * Runs an unattended soak test of a release player when the enable flag is on the command line. A
 * host object is installed before the first scene loads and kept across scene changes. Its Start
 * coroutine drives RunValidation, which loads GameScene in local AI mode, waits for the player and
 * the core session, and warms up for 30 seconds. For the requested time it then records frame
 * times, samples memory every 30 seconds and populates and clears markers every 15 seconds. A
 * counted error log, a refused duration or any exception makes the JSON report Failed and quits
 * with 1; otherwise Passed and 0.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ChessMelee.Core;
using ChessMelee.RuntimeRules;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.SceneManagement;

namespace ChessMelee.Performance
{
    public sealed class ReleaseStabilityBootstrap : MonoBehaviour
    {
        private const string EnableArgument = "-chessMeleeReleaseStability";
        private const string DurationArgument = "-chessMeleeReleaseStabilitySeconds";
        private const string ResultArgument = "-chessMeleeReleaseStabilityResult";
        /// <summary>
        /// Upper bound on frames spent polling for the player and session after GameScene loads; at
        /// the 60 fps target set in RunValidation that is about 15 seconds, and longer when frames
        /// are slower.
        /// </summary>
        private const int InitializationFrameLimit = 900;
        /// <summary>
        /// Real-time seconds waited after initialization before the baseline memory sample, so
        /// growth is measured from a settled scene rather than from the load.
        /// </summary>
        private const double WarmupSeconds = 30.0;
        private const double MemorySampleIntervalSeconds = 30.0;
        private const double MarkerExerciseIntervalSeconds = 15.0;
        /// <summary>
        /// Collects one sample per measured frame and is never reset, so one component instance
        /// supports one run.
        /// </summary>
        private readonly BoundedFrameTimeHistogram _frameTimes = new BoundedFrameTimeHistogram();
        private int _errorCount;
        private string _lastError = string.Empty;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void InstallWhenRequested()
        {
            // Without the flag nothing is created, so normal launches are unaffected.
            if (!HasArgument(EnableArgument))
            {
                return;
            }

            var hostObject = new GameObject("ReleaseStabilityBootstrap");
            // Kept across loads because RunValidation loads scenes in Single mode, which would
            // otherwise destroy the host and stop this coroutine.
            DontDestroyOnLoad(hostObject);
            hostObject.AddComponent<ReleaseStabilityBootstrap>();
        }

        private IEnumerator Start()
        {
            // Subscribed first so errors raised during scene loads and initialization are counted
            // too.
            Application.logMessageReceived += OnLogMessage;
            string resultPath = GetArgumentValue(ResultArgument);
            if (string.IsNullOrWhiteSpace(resultPath))
            {
                // A missing or blank result value falls back to a file in the persistent data
                // folder.
                resultPath = Path.Combine(Application.persistentDataPath, "chess-melee-release-stability.json");
            }

            Exception failure = null;
            int durationSeconds = 0;
            try
            {
                durationSeconds = ParseDurationSeconds();
            }
            catch (ArgumentOutOfRangeException exception)
            {
                // A refused duration still ends in a Failed report and a quit, like the workflow.
                failure = exception;
            }

            // The report is built even after a refused duration, in which case it records a
            // requested duration of 0.
            ReleaseStabilityReport report = CreateReport(durationSeconds);
            // C# forbids yield return inside a try block that has a catch, so the workflow is
            // stepped by hand: MoveNext runs inside the try and the yield happens outside it. A
            // yielded IEnumerator is pushed and run to completion before its parent resumes; any
            // other value, such as null or a scene-load operation, is passed on to Unity to wait
            // on.
            var workflow = new Stack<IEnumerator>();
            // With nothing pushed the loop is skipped and the refused-duration exception becomes
            // the failure.
            if (failure == null)
            {
                workflow.Push(RunValidation(report));
            }
            while (workflow.Count > 0)
            {
                bool moved;
                object value = null;
                try
                {
                    moved = workflow.Peek().MoveNext();
                    if (moved)
                    {
                        value = workflow.Peek().Current;
                    }
                }
                catch (Exception exception)
                {
                    failure = exception;
                    // The first exception ends the whole stack; enumerators still on it are left
                    // unfinished.
                    break;
                }

                if (!moved)
                {
                    // A finished enumerator is popped so the parent's next MoveNext continues
                    // after its nested yield.
                    workflow.Pop();
                    continue;
                }

                if (value is IEnumerator nestedWorkflow)
                {
                    workflow.Push(nestedWorkflow);
                    continue;
                }

                yield return value;
            }

            // Unsubscribed before the totals are copied, so the LogException call below is not
            // counted in the report.
            Application.logMessageReceived -= OnLogMessage;
            report.errorCount = _errorCount;
            report.lastError = _lastError;

            if (failure != null)
            {
                report.status = "Failed";
                report.failure = failure.ToString();
                WriteReport(resultPath, report);
                Debug.LogException(failure);
                Application.Quit(1);
                yield break;
            }

            report.status = "Passed";
            WriteReport(resultPath, report);
            Debug.Log("[ReleaseStability] PASS " + Path.GetFullPath(resultPath));
            Application.Quit(0);
        }

        /// <summary>
        /// Yields null to wait one frame and scene-load operations to wait for loads; each failed
        /// check throws, and Start turns the exception into a Failed report.
        /// </summary>
        private IEnumerator RunValidation(ReleaseStabilityReport report)
        {
            // Throws before any scene work, so a Development Player always ends in a Failed
            // report.
            if (Debug.isDebugBuild)
            {
                throw new InvalidOperationException("Release stability validation requires a non-Development Player.");
            }

            // Unity ignores targetFrameRate while vSync is on, so vSync is turned off to leave 60
            // fps as the pacing target.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = 60;

            // BeginScene is loaded only when another scene is active, so a player already in it
            // skips one load.
            if (SceneManager.GetActiveScene().name != "BeginScene")
            {
                yield return SceneManager.LoadSceneAsync("BeginScene", LoadSceneMode.Single);
            }

            GameMgr.Instance.CurrentMode = GameMgr.GameMode.LocalAI;
            GameMgr.Instance.pendingTutorialConfig = null;
            yield return SceneManager.LoadSceneAsync("GameScene", LoadSceneMode.Single);

            Player? player = null;
            // The player is looked up again each frame because it may not exist yet right after
            // the load; the loop exits early once the player reports marker readiness and the
            // session is initialized.
            for (int frame = 0; frame < InitializationFrameLimit; frame++)
            {
                player = FindFirstObjectByType<Player>();
                if (player != null && player.IsMarkerPerformanceReady && CoreGameSession.Instance.IsInitialized)
                {
                    break;
                }

                yield return null;
            }
            // Checked again after the loop because the loop also ends when the frame limit runs
            // out.
            if (player == null || !player.IsMarkerPerformanceReady)
            {
                throw new InvalidOperationException("Player marker resources did not initialize.");
            }
            if (!CoreGameSession.Instance.IsInitialized)
            {
                throw new InvalidOperationException("Core game session did not initialize.");
            }

            // Real time is used so the warm-up does not depend on Time.timeScale.
            double warmupDeadline = Time.realtimeSinceStartupAsDouble + WarmupSeconds;
            while (Time.realtimeSinceStartupAsDouble < warmupDeadline)
            {
                yield return null;
            }

            SampleMemory(report, baseline: true);
            // Collection counts are read after warm-up so the reported GC counts cover only the
            // measured window.
            int baselineGen0Collections = GC.CollectionCount(0);
            int baselineGen1Collections = GC.CollectionCount(1);
            int baselineGen2Collections = GC.CollectionCount(2);
            double started = Time.realtimeSinceStartupAsDouble;
            double deadline = started + report.requestedDurationSeconds;
            // Both schedules start at the window's start, so the first iteration samples memory
            // and exercises markers immediately.
            double nextMemorySample = started;
            double nextMarkerExercise = started;

            while (Time.realtimeSinceStartupAsDouble < deadline)
            {
                // Each iteration is one frame; unscaledDeltaTime in seconds becomes milliseconds,
                // e.g. 0.0167 s gives 16.7 ms, and negative values are clamped to 0.
                _frameTimes.Add(Math.Max(0.0, Time.unscaledDeltaTime * 1000.0));
                double now = Time.realtimeSinceStartupAsDouble;
                if (now >= nextMemorySample)
                {
                    SampleMemory(report);
                    // Each next sample is scheduled from the current time, so a 600-second run
                    // takes about 20 samples here, plus the baseline and final ones.
                    nextMemorySample = now + MemorySampleIntervalSeconds;
                }

                if (now >= nextMarkerExercise)
                {
                    // With the 15-second step a 600-second run exercises markers about 40 times;
                    // markers stay populated for one frame before ClearAllMarkers runs on the
                    // following frame.
                    player.PerformancePopulateMarkers(12, 2, 0, enhanceFourChainMarkers: false);
                    yield return null;
                    player.ClearAllMarkers();
                    report.markerExerciseCount++;
                    nextMarkerExercise = now + MarkerExerciseIntervalSeconds;
                }

                yield return null;
            }

            SampleMemory(report);
            // Measured from the window's start, so warm-up and initialization are excluded.
            report.actualDurationSeconds = Time.realtimeSinceStartupAsDouble - started;
            report.sampledFrameCount = _frameTimes.Count;
            report.averageFrameMilliseconds = _frameTimes.AverageMilliseconds;
            report.p95FrameMilliseconds = _frameTimes.Percentile(0.95);
            report.p99FrameMilliseconds = _frameTimes.Percentile(0.99);
            report.maximumFrameMilliseconds = _frameTimes.MaximumMilliseconds;
            report.framesOver16Milliseconds = _frameTimes.FramesOver16Milliseconds;
            report.framesOver33Milliseconds = _frameTimes.FramesOver33Milliseconds;
            report.framesOver50Milliseconds = _frameTimes.FramesOver50Milliseconds;
            report.framesOver100Milliseconds = _frameTimes.FramesOver100Milliseconds;
            report.longestConsecutiveFramesOver33Milliseconds =
                _frameTimes.LongestConsecutiveFramesOver33Milliseconds;
            report.gen0Collections = GC.CollectionCount(0) - baselineGen0Collections;
            report.gen1Collections = GC.CollectionCount(1) - baselineGen1Collections;
            report.gen2Collections = GC.CollectionCount(2) - baselineGen2Collections;
            // Final readings are taken fresh rather than reused from the last sample; growth is
            // final minus baseline and is negative if memory was freed.
            report.finalManagedMemoryBytes = Profiler.GetTotalAllocatedMemoryLong();
            report.finalTextureMemoryBytes = MeasureTextureMemory();
            report.managedGrowthBytes = report.finalManagedMemoryBytes - report.baselineManagedMemoryBytes;
            report.textureGrowthBytes = report.finalTextureMemoryBytes - report.baselineTextureMemoryBytes;
            unchecked
            {
                // Formatted with the invariant culture so the hash text does not depend on the
                // machine's locale.
                report.finalStateHash = GameStateHasher.Compute(CoreGameSession.Instance.State)
                    .ToString(CultureInfo.InvariantCulture);
            }

            // Checks run after every metric is filled, so a failing report still carries them.
            if (_errorCount != 0)
            {
                throw new InvalidOperationException(
                    "Release player logged " + _errorCount.ToString(CultureInfo.InvariantCulture) +
                    " error/assert/exception messages. Last=" + _lastError);
            }
            // Half a second of slack: with 600 requested, 599.6 s passes and 599.4 s fails.
            if (report.actualDurationSeconds + 0.5 < report.requestedDurationSeconds)
            {
                throw new InvalidOperationException("Stability duration was shorter than requested.");
            }
        }

        /// <summary>
        /// Only values known at start are filled, so generatedUtc records the start time in
        /// round-trip ISO 8601 form.
        /// </summary>
        private static ReleaseStabilityReport CreateReport(int durationSeconds)
        {
            return new ReleaseStabilityReport
            {
                schemaVersion = 2,
                generatedUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                unityVersion = Application.unityVersion,
                companyName = Application.companyName,
                productName = Application.productName,
                applicationIdentifier = Application.identifier,
                bundleVersion = Application.version,
                developmentBuild = Debug.isDebugBuild,
                requestedDurationSeconds = durationSeconds,
                graphicsDevice = SystemInfo.graphicsDeviceName,
                graphicsMemoryMegabytes = SystemInfo.graphicsMemorySize,
            };
        }

        /// <summary>
        /// Peaks start at the field default of 0 and only grow through Math.Max; the baseline flag
        /// sets the managed and texture baselines but not reserved memory.
        /// </summary>
        private static void SampleMemory(ReleaseStabilityReport report, bool baseline = false)
        {
            long managed = Profiler.GetTotalAllocatedMemoryLong();
            long reserved = Profiler.GetTotalReservedMemoryLong();
            long texture = MeasureTextureMemory();
            if (baseline)
            {
                report.baselineManagedMemoryBytes = managed;
                report.baselineTextureMemoryBytes = texture;
            }
            report.peakManagedMemoryBytes = Math.Max(report.peakManagedMemoryBytes, managed);
            report.peakReservedMemoryBytes = Math.Max(report.peakReservedMemoryBytes, reserved);
            report.peakTextureMemoryBytes = Math.Max(report.peakTextureMemoryBytes, texture);
            report.memorySampleCount++;
        }

        /// <summary>
        /// Sums the runtime size of every loaded Texture object, including ones the active scene
        /// does not use, so each call walks the full texture list.
        /// </summary>
        private static long MeasureTextureMemory()
        {
            long total = 0L;
            Texture[] textures = Resources.FindObjectsOfTypeAll<Texture>();
            for (int index = 0; index < textures.Length; index++)
            {
                // Unity's overloaded equality treats destroyed textures as null, so they are
                // skipped.
                if (textures[index] != null)
                {
                    total += Profiler.GetRuntimeMemorySizeLong(textures[index]);
                }
            }
            return total;
        }

        private void OnLogMessage(string condition, string stackTrace, LogType type)
        {
            // Only errors, asserts and exceptions count; plain logs and warnings are ignored.
            if (type != LogType.Error && type != LogType.Assert && type != LogType.Exception)
            {
                return;
            }
            _errorCount++;
            // Only the most recent error is kept, as message plus stack trace.
            _lastError = (condition ?? string.Empty) + " " + (stackTrace ?? string.Empty);
        }

        /// <summary>
        /// A missing or non-integer value falls back to 600, and the result must lie in 60 to 1800
        /// inclusive, so 30 throws while a non-number gives 600.
        /// </summary>
        private static int ParseDurationSeconds()
        {
            string? raw = GetArgumentValue(DurationArgument);
            if (!int.TryParse(
                    raw,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out int duration))
            {
                duration = 600;
            }
            if (duration < 60 || duration > 1800)
            {
                throw new ArgumentOutOfRangeException(
                    DurationArgument,
                    "Duration must be between 60 and 1800 seconds.");
            }
            return duration;
        }

        private static bool HasArgument(string expected)
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int index = 0; index < args.Length; index++)
            {
                if (string.Equals(args[index], expected, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static string? GetArgumentValue(string name)
        {
            string[] args = Environment.GetCommandLineArgs();
            // The scan stops one short of the end, so a flag given as the last token returns null;
            // the next token is returned even if it is another flag.
            for (int index = 0; index < args.Length - 1; index++)
            {
                if (string.Equals(args[index], name, StringComparison.OrdinalIgnoreCase))
                {
                    return args[index + 1];
                }
            }
            return null;
        }

        private static void WriteReport(string path, ReleaseStabilityReport report)
        {
            // A relative path is resolved against the current working directory, and missing
            // directories are created before the write replaces any existing file.
            string fullPath = Path.GetFullPath(path);
            string? directory = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }
            File.WriteAllText(fullPath, JsonUtility.ToJson(report, prettyPrint: true) + "\n");
        }

        /// <summary>
        /// JsonUtility writes each public field under its own name, so renaming or reordering
        /// fields changes the report file.
        /// </summary>
        [Serializable]
        private sealed class ReleaseStabilityReport
        {
            public int schemaVersion;
            public string generatedUtc;
            public string unityVersion;
            public string companyName;
            public string productName;
            public string applicationIdentifier;
            public string bundleVersion;
            public bool developmentBuild;
            public string status;
            public string failure;
            public int requestedDurationSeconds;
            public double actualDurationSeconds;
            public long sampledFrameCount;
            public double averageFrameMilliseconds;
            public double p95FrameMilliseconds;
            public double p99FrameMilliseconds;
            public double maximumFrameMilliseconds;
            public long framesOver16Milliseconds;
            public long framesOver33Milliseconds;
            public long framesOver50Milliseconds;
            public long framesOver100Milliseconds;
            public int longestConsecutiveFramesOver33Milliseconds;
            public int gen0Collections;
            public int gen1Collections;
            public int gen2Collections;
            public int markerExerciseCount;
            public int memorySampleCount;
            public long baselineManagedMemoryBytes;
            public long finalManagedMemoryBytes;
            public long peakManagedMemoryBytes;
            public long peakReservedMemoryBytes;
            public long managedGrowthBytes;
            public long baselineTextureMemoryBytes;
            public long finalTextureMemoryBytes;
            public long peakTextureMemoryBytes;
            public long textureGrowthBytes;
            public string finalStateHash;
            public string graphicsDevice;
            public int graphicsMemoryMegabytes;
            public int errorCount;
            public string lastError;
        }
    }
}
