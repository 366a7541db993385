/*
 * Runs a command-line driven performance pass in a Development Player. When the enable flag is
 * present, a persistent host object is created after the first scene loads, and its Start
 * coroutine drives RunValidation. RunValidation loads the game scene, waits for the player and
 * core session to initialize, then runs a fixed series of scenarios through RecordScenario. Each
 * scenario gets thirty unmeasured warm-up frames; per-frame timing, profiler counters and marker
 * create/destroy deltas are then folded into one result appended to a shared report. The report is
 * written as JSON to the result path or a default file under persistent data, and the process
 * quits with code 0 on success or 1 after any exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ChessMelee.AI;
using ChessMelee.Core;
using ChessMelee.RuntimeRules;
using UnityEngine;
using UnityEngine.SceneManagement;
using Unity.Profiling;

namespace ChessMelee.Performance
{
    public sealed class PerformanceValidationBootstrap : MonoBehaviour
    {
        /// <summary>
        /// Flags match only whole command-line arguments, ignoring case; the result flag takes its
        /// path from the argument that follows it.
        /// </summary>
        private const string EnableArgument = "-chessMeleePerformance";
        private const string ResultArgument = "-chessMeleePerformanceResult";
        private const string IncludeAiArgument = "-chessMeleePerformanceIncludeAi";
        /// <summary>
        /// Upper bound on frames polled in RunValidation while waiting for the player and core
        /// session to become ready.
        /// </summary>
        private const int InitializationFrameLimit = 600;

        /// <summary>
        /// Unity calls this once after the first scene loads; without the enable flag no host is
        /// created and nothing else here runs.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void InstallWhenRequested()
        {
            if (!HasArgument(EnableArgument))
            {
                return;
            }

            GameObject host = new GameObject("PerformanceValidationBootstrap");
            // The host must survive the scene loads that RunValidation triggers, otherwise its
            // coroutine would be stopped along with the destroyed object.
            DontDestroyOnLoad(host);
            host.AddComponent<PerformanceValidationBootstrap>();
        }

        /// <summary>
        /// Declared as IEnumerator, so Unity runs Start as a coroutine on the host object.
        /// </summary>
        private IEnumerator Start()
        {
            // A missing flag, or a flag given as the last argument, yields null, which falls back
            // to the persistent data path.
            string resultPath = GetArgumentValue(ResultArgument);
            if (string.IsNullOrWhiteSpace(resultPath))
            {
                resultPath = Path.Combine(Application.persistentDataPath, "chess-melee-performance.json");
            }

            // boardSize starts at 19 and is overwritten with GameMgr.SIZE once the game scene is
            // ready; scenarios accumulate here, so a failed run still reports the ones that
            // finished.
            PerformanceReport report = new PerformanceReport
            {
                schemaVersion = 2,
                generatedUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                unityVersion = Application.unityVersion,
                developmentBuild = Debug.isDebugBuild,
                boardSize = 19,
                scenarios = new List<PerformanceScenarioResult>()
            };

            Exception failure = null;
            bool includeAi = HasArgument(IncludeAiArgument);
            // C# forbids yield return inside a try block that has a catch, so nested coroutines
            // are stepped by hand. The stack holds the active chain, a yielded IEnumerator is
            // pushed and run inline, and anything else, such as null or a scene-load
            // AsyncOperation, is passed to Unity. This lets an exception from any depth be caught
            // and turned into a failed report.
            Stack<IEnumerator> workflow = new Stack<IEnumerator>();
            workflow.Push(RunValidation(report, includeAi));
            while (workflow.Count > 0)
            {
                bool hasNext;
                object current;
                try
                {
                    // Only MoveNext and Current sit inside the try; an exception at any nesting
                    // depth ends the loop with the failure recorded.
                    hasNext = workflow.Peek().MoveNext();
                    current = hasNext ? workflow.Peek().Current : null;
                }
                catch (Exception exception)
                {
                    failure = exception;
                    break;
                }

                // A finished enumerator is popped so its parent resumes on the next iteration,
                // within the same frame.
                if (!hasNext)
                {
                    workflow.Pop();
                    continue;
                }

                IEnumerator child = current as IEnumerator;
                if (child != null)
                {
                    workflow.Push(child);
                    continue;
                }

                yield return current;
            }

            // The report is written before logging and quitting, so the result file exists even
            // when the process exits with code 1.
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
            Debug.Log("[PerformanceValidation] PASS " + Path.GetFullPath(resultPath));
            Application.Quit(0);
        }

        /// <summary>
        /// Scenarios run in this fixed order and share marker state: the late-game activation
        /// scenario leaves markers in place for the steady and release scenarios that follow.
        /// Throws outside a Development Player and when initialization times out.
        /// </summary>
        private static IEnumerator RunValidation(PerformanceReport report, bool includeAi)
        {
            if (!Debug.isDebugBuild)
            {
                throw new InvalidOperationException("Performance validation requires a Development Player.");
            }

            yield return null;

            // Goes through BeginScene first when started from another scene. It then sets LocalAI
            // mode and clears any tutorial config before GameScene loads, so the game scene starts
            // from those settings.
            if (SceneManager.GetActiveScene().name != "BeginScene")
            {
                yield return SceneManager.LoadSceneAsync("BeginScene");
            }

            GameMgr.Instance.CurrentMode = GameMgr.GameMode.LocalAI;
            GameMgr.Instance.pendingTutorialConfig = null;
            yield return SceneManager.LoadSceneAsync("GameScene");

            Player player = null;
            // Polls once per frame for up to InitializationFrameLimit frames; being ready requires
            // the player, its marker resources and the core session.
            for (int frame = 0; frame < InitializationFrameLimit; frame++)
            {
                player = FindFirstObjectByType<Player>();
                if (player != null && player.IsMarkerPerformanceReady && CoreGameSession.Instance.IsInitialized)
                {
                    break;
                }

                yield return null;
            }

            // The two conditions are rechecked separately after the loop, so the exception names
            // which part failed to initialize.
            if (player == null || !player.IsMarkerPerformanceReady)
            {
                throw new InvalidOperationException("Player marker resources did not initialize within the frame limit.");
            }

            if (!CoreGameSession.Instance.IsInitialized)
            {
                throw new InvalidOperationException("CoreGameSession did not initialize within the frame limit.");
            }

            report.boardSize = GameMgr.SIZE;
            // Each yielded RecordScenario is pushed onto Start's stack and runs to completion
            // before the next one begins.
            yield return RecordScenario(report, "idle_19x19", 180, null);
            // Over 90 frames this populates on frames 0, 6, 12 and so on, then clears on each
            // following frame, giving 15 populate/clear cycles.
            yield return RecordScenario(report, "normal_piece_selection", 90, frame =>
            {
                if (frame % 6 == 0)
                {
                    player.PerformancePopulateMarkers(12, 2, 0, false);
                }
                else if (frame % 6 == 1)
                {
                    player.ClearAllMarkers();
                }
            });
            // With SIZE 19 the populate call receives 76 and 38; the 15-frame cycle gives 6
            // populate/clear cycles in 90 frames.
            yield return RecordScenario(report, "maximum_move_range", 90, frame =>
            {
                if (frame % 15 == 0)
                {
                    player.PerformancePopulateMarkers(GameMgr.SIZE * 4, GameMgr.SIZE * 2, 0, false);
                }
                else if (frame % 15 == 1)
                {
                    player.ClearAllMarkers();
                }
            });
            // With SIZE 19, (19*19+1)/2 = 181 is passed once on frame 0; the markers stay for the
            // whole scenario and are cleared on its last frame, 119.
            yield return RecordScenario(report, "four_chain_selection", 120, frame =>
            {
                if (frame == 0)
                {
                    player.PerformancePopulateMarkers(0, 0, (GameMgr.SIZE * GameMgr.SIZE + 1) / 2, true);
                }
                else if (frame == 119)
                {
                    player.ClearAllMarkers();
                }
            });
            // Three combo hints start at frames 0, 45 and 90, and the frames after each one
            // capture its effects.
            yield return RecordScenario(report, "combo_effects", 180, frame =>
            {
                if (frame == 0)
                {
                    ComboHintController.Instance.ShowCombo(ComboHintType.TwoEliminate, player.color);
                }
                else if (frame == 45)
                {
                    ComboHintController.Instance.ShowCombo(ComboHintType.ThreeSummon, player.color);
                }
                else if (frame == 90)
                {
                    ComboHintController.Instance.ShowCombo(ComboHintType.FiveAscend, player.color);
                }
            });

            if (includeAi)
            {
                // The search runs once, on frame 5, against a cloned state. A null decision or
                // action leaves the scenario as plain frames; otherwise the move is applied to the
                // live session through GameMgr's transition callback.
                yield return RecordScenario(report, "ai_think_and_move", 120, frame =>
                {
                    if (frame != 5)
                    {
                        return;
                    }

                    GameState snapshot = CoreGameSession.Instance.State.Clone();
                    Team team = snapshot.CurrentTeam;
                    AiDecision decision = new CoreAiSearch().FindBestMove(
                        snapshot,
                        team,
                        AiSearchProfiles.CreateEmergency());
                    if (decision == null || decision.Action == null)
                    {
                        return;
                    }

                    CoreGameSession.Instance.ApplyWithProjection(
                        decision.Action,
                        GameMgr.Instance.ApplyAuthoritativeTransition);
                });
            }

            // Populates all three counts at once on frame 0 and leaves the markers in place for
            // the steady scenario.
            yield return RecordScenario(report, "late_game_19x19_marker_activation", 30, frame =>
            {
                if (frame == 0)
                {
                    player.PerformancePopulateMarkers(
                        GameMgr.SIZE * 4,
                        GameMgr.SIZE * 2,
                        (GameMgr.SIZE * GameMgr.SIZE + 1) / 2,
                        true);
                }
            });
            // Has no frame action, so it measures 300 frames with the late-game markers still
            // active.
            yield return RecordScenario(report, "late_game_19x19_marker_steady", 300, null);
            // Clears on frame 0, so the release cost lands inside this scenario's measured frames.
            yield return RecordScenario(report, "late_game_19x19_marker_release", 30, frame =>
            {
                if (frame == 0)
                {
                    player.ClearAllMarkers();
                }
            });
        }

        /// <summary>
        /// Skips 30 unmeasured frames, then measures frameCount frames and appends one result to
        /// report.scenarios. frameCount must be positive, because Average on an empty array throws.
        /// </summary>
        private static IEnumerator RecordScenario(
            PerformanceReport report,
            string name,
            int frameCount,
            Action<int> frameAction)
        {
            for (int frame = 0; frame < 30; frame++)
            {
                yield return null;
            }

            using ProfilerRecorder mainThread = StartRecorder(ProfilerCategory.Internal, "Main Thread");
            using ProfilerRecorder gcAllocated = StartRecorder(ProfilerCategory.Memory, "GC Allocated In Frame");
            using ProfilerRecorder totalMemory = StartRecorder(ProfilerCategory.Memory, "Total Used Memory");
            using ProfilerRecorder textureMemory = StartRecorder(ProfilerCategory.Memory, "Texture Memory");

            // Per-frame durations are kept for the percentiles; every other metric is a running
            // total or peak.
            double[] frameMilliseconds = new double[frameCount];
            long mainThreadTotalNanoseconds = 0;
            long gcTotalBytes = 0;
            long maxGcBytes = 0;
            long peakTotalMemory = 0;
            long peakTextureMemory = 0;
            long maxInstantiatedInFrame = 0;
            long maxDestroyedInFrame = 0;

            for (int frame = 0; frame < frameCount; frame++)
            {
                // Lifecycle counters are read before the action and after the yielded frame, so
                // the difference covers markers created or destroyed by the action and by that
                // frame's updates.
                MarkerLifecycleSnapshot lifecycleBefore = MarkerLifecycleMetrics.Capture();
                frameAction?.Invoke(frame);
                yield return null;
                MarkerLifecycleSnapshot lifecycleAfter = MarkerLifecycleMetrics.Capture();
                long instantiatedInFrame = lifecycleAfter.Instantiated - lifecycleBefore.Instantiated;
                long destroyedInFrame = lifecycleAfter.Destroyed - lifecycleBefore.Destroyed;
                maxInstantiatedInFrame = Math.Max(maxInstantiatedInFrame, instantiatedInFrame);
                maxDestroyedInFrame = Math.Max(maxDestroyedInFrame, destroyedInFrame);

                // Read after the yield, so unscaledDeltaTime is the duration of the frame just
                // completed; the unscaled value is unaffected by time-scale changes.
                double currentFrameMilliseconds = Time.unscaledDeltaTime * 1000.0;
                frameMilliseconds[frame] = currentFrameMilliseconds;
                if (mainThread.Valid)
                {
                    // The main-thread value is in nanoseconds and is converted to milliseconds per
                    // frame when the result is built.
                    mainThreadTotalNanoseconds += mainThread.LastValue;
                }

                if (gcAllocated.Valid)
                {
                    // Negative samples are clamped to zero before summing.
                    long bytes = Math.Max(0, gcAllocated.LastValue);
                    gcTotalBytes += bytes;
                    maxGcBytes = Math.Max(maxGcBytes, bytes);
                }

                if (totalMemory.Valid)
                {
                    peakTotalMemory = Math.Max(peakTotalMemory, totalMemory.LastValue);
                }

                if (textureMemory.Valid)
                {
                    peakTextureMemory = Math.Max(peakTextureMemory, textureMemory.LastValue);
                }
            }

            // The sorted copy feeds the percentiles; the average uses the unsorted samples.
            double[] ordered = frameMilliseconds.OrderBy(value => value).ToArray();
            // A metric whose recorder is invalid is reported as -1 rather than zero. Example: 90
            // frames totalling 1,350,000,000 ns of main-thread time give 1350 ms / 90 = 15 ms
            // average.
            report.scenarios.Add(new PerformanceScenarioResult
            {
                name = name,
                frameCount = frameCount,
                averageFrameMs = frameMilliseconds.Average(),
                p95FrameMs = Percentile(ordered, 0.95d),
                p99FrameMs = Percentile(ordered, 0.99d),
                averageMainThreadMs = mainThread.Valid
                    ? mainThreadTotalNanoseconds / 1000000.0 / frameCount
                    : -1.0,
                averageGcAllocBytes = gcAllocated.Valid
                    ? gcTotalBytes / (double)frameCount
                    : -1.0,
                maxGcAllocBytes = gcAllocated.Valid ? maxGcBytes : -1L,
                maxMarkerInstantiateInFrame = maxInstantiatedInFrame,
                maxMarkerDestroyInFrame = maxDestroyedInFrame,
                peakTotalMemoryBytes = totalMemory.Valid ? peakTotalMemory : -1L,
                peakTextureMemoryBytes = textureMemory.Valid ? peakTextureMemory : -1L
            });
        }

        /// <summary>
        /// Returns a default recorder when the counter can't be started; its Valid is false, so
        /// RecordScenario reports that metric as -1.
        /// </summary>
        private static ProfilerRecorder StartRecorder(ProfilerCategory category, string markerName)
        {
            try
            {
                return ProfilerRecorder.StartNew(category, markerName, 1, ProfilerRecorderOptions.Default);
            }
            catch
            {
                return default(ProfilerRecorder);
            }
        }

        /// <summary>
        /// Nearest-rank percentile on an already sorted array: index = ceil(n*p) - 1, clamped to
        /// the array bounds. For 90 frames at 0.95, ceil(85.5) = 86 gives index 85; at 0.99,
        /// ceil(89.1) = 90 gives the last, largest sample. Null or empty input returns 0.
        /// </summary>
        private static double Percentile(double[] ordered, double percentile)
        {
            if (ordered == null || ordered.Length == 0)
            {
                return 0d;
            }

            int index = Mathf.Clamp(Mathf.CeilToInt((float)(ordered.Length * percentile)) - 1, 0, ordered.Length - 1);
            return ordered[index];
        }

        /// <summary>
        /// Resolves the path to an absolute one, creates its directory if needed, and overwrites
        /// any existing file with indented JsonUtility output plus a trailing newline.
        /// </summary>
        private static void WriteReport(string path, PerformanceReport report)
        {
            string fullPath = Path.GetFullPath(path);
            string directory = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(fullPath, JsonUtility.ToJson(report, true) + "\n");
        }

        private static bool HasArgument(string expected)
        {
            // True when any argument equals expected, ignoring case; an argument that only starts
            // with the flag does not match.
            return Environment.GetCommandLineArgs().Any(argument => string.Equals(argument, expected, StringComparison.OrdinalIgnoreCase));
        }

        private static string GetArgumentValue(string name)
        {
            string[] args = Environment.GetCommandLineArgs();
            // Stops one short of the end so args[index + 1] always exists; the first match wins.
            for (int index = 0; index < args.Length - 1; index++)
            {
                if (string.Equals(args[index], name, StringComparison.OrdinalIgnoreCase))
                {
                    return args[index + 1];
                }
            }

            return null;
        }

        /// <summary>
        /// JsonUtility serializes these public fields; status is "Passed" or "Failed", and failure
        /// holds the exception text only on failure.
        /// </summary>
        [Serializable]
        private sealed class PerformanceReport
        {
            public int schemaVersion;
            public string generatedUtc;
            public string unityVersion;
            public bool developmentBuild;
            public int boardSize;
            public string status;
            public string failure;
            public List<PerformanceScenarioResult> scenarios;
        }

        /// <summary>
        /// Fields from unavailable profiler counters hold -1; the marker counts are maxima of
        /// per-frame deltas.
        /// </summary>
        [Serializable]
        private sealed class PerformanceScenarioResult
        {
            public string name;
            public int frameCount;
            public double averageFrameMs;
            public double p95FrameMs;
            public double p99FrameMs;
            public double averageMainThreadMs;
            public double averageGcAllocBytes;
            public long maxGcAllocBytes;
            public long maxMarkerInstantiateInFrame;
            public long maxMarkerDestroyInFrame;
            public long peakTotalMemoryBytes;
            public long peakTextureMemoryBytes;
        }
    }
}
