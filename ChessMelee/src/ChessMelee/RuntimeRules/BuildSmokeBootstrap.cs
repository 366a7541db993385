/*
 * Runs a smoke test of a player build when launched with a command-line flag, and does nothing
 * otherwise. A load hook attaches a persistent component before the first scene loads. Its Start
 * coroutine follows the normal Begin-to-Game flow in local AI mode and waits a bounded number of
 * frames for the Core session. It then checks Core invariants and the Core/Unity projection,
 * writes PASS with a state hash or FAIL with the exception text to a result file, and quits with
 * code 0 or 1.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using ChessMelee.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ChessMelee.RuntimeRules
{
    /// <summary>
    /// Starts the existing BeginScene, starts the normal local-AI flow, enters
    /// GameScene, and validates real Core/Unity initialization.
    /// It is inert unless launched with -chessMeleeBuildSmoke.
    /// </summary>
    public sealed class BuildSmokeBootstrap : MonoBehaviour
    {
        private const string EnableArgument = "-chessMeleeBuildSmoke";
        private const string ResultArgument = "-chessMeleeSmokeResult";
        private const int InitializationFrameLimit = 600;

        /// <summary>
        /// DontDestroyOnLoad keeps the holder and its Start coroutine alive across the scene loads
        /// made below.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void InstallWhenRequested()
        {
            if (!HasArgument(EnableArgument))
            {
                return;
            }

            var holder = new GameObject("BuildSmokeBootstrap");
            DontDestroyOnLoad(holder);
            holder.AddComponent<BuildSmokeBootstrap>();
        }

        /// <summary>
        /// Yields stay outside the try blocks because C# forbids yield return inside a try that has
        /// a catch; each failure path writes FAIL and ends the coroutine with yield break.
        /// </summary>
        private IEnumerator Start()
        {
            string resultPath = GetArgumentValue(ResultArgument);
            if (string.IsNullOrWhiteSpace(resultPath))
            {
                resultPath = Path.Combine(Application.persistentDataPath, "chess-melee-smoke-result.txt");
            }

            // Waits two frames before inspecting the active scene.
            yield return null;
            yield return null;

            // The GameMgr singleton is created by BeginScene, so move back to
            // the normal entry scene first so initialization follows the
            // shipping Begin -> Game flow.
            if (SceneManager.GetActiveScene().name != "BeginScene")
            {
                yield return SceneManager.LoadSceneAsync("BeginScene", LoadSceneMode.Single);
            }

            // One more frame after BeginScene is active, so its objects can create the GameMgr
            // singleton.
            yield return null;
            if (GameMgr.Instance == null)
            {
                Fail(resultPath, new InvalidOperationException("GameMgr was not initialized in BeginScene."));
                yield break;
            }

            try
            {
                GameMgr.Instance.CurrentMode = GameMgr.GameMode.LocalAI;
                GameMgr.Instance.pendingTutorialConfig = null;
            }
            catch (Exception exception)
            {
                Fail(resultPath, exception);
                yield break;
            }

            yield return SceneManager.LoadSceneAsync("GameScene", LoadSceneMode.Single);
            // Polls once per frame and leaves as soon as the session reports initialized; 600
            // frames is about ten seconds at 60 frames per second.
            for (int frame = 0; frame < InitializationFrameLimit; frame++)
            {
                if (CoreGameSession.Instance != null && CoreGameSession.Instance.IsInitialized)
                {
                    break;
                }

                yield return null;
            }

            // Rechecked here because running out of frames and breaking early both leave the loop
            // the same way.
            if (CoreGameSession.Instance == null || !CoreGameSession.Instance.IsInitialized)
            {
                Fail(resultPath, new InvalidOperationException(
                    "CoreGameSession did not initialize within the smoke-test limit."));
                yield break;
            }

            try
            {
                GameState core = CoreGameSession.Instance.State;
                System.Collections.Generic.List<string> invariants = GameStateInvariantValidator.Validate(core);
                if (invariants.Count > 0)
                {
                    throw new InvalidOperationException("Core invariant failure: " + string.Join(" | ", invariants.ToArray()));
                }

                // Passing true also compares the current team and turn number.
                var projectionDifferences = LegacyGameStateProjection.CompareToLegacy(
                    core,
                    GameMgr.Instance,
                    true);
                if (projectionDifferences.Count > 0)
                {
                    throw new InvalidOperationException("Core/Unity projection mismatch: " + string.Join(" | ", projectionDifferences.ToArray()));
                }

                // The PASS file holds three lines: PASS, the scene name and the Core state hash.
                WriteResult(resultPath, "PASS\nscene=GameScene\nhash=" +
                    GameStateHasher.Compute(core));
                Debug.Log("[BuildSmoke] PASS " + resultPath);
                Application.Quit(0);
            }
            catch (Exception exception)
            {
                Fail(resultPath, exception);
            }
        }

        private static void Fail(string resultPath, Exception exception)
        {
            WriteResult(resultPath, "FAIL\n" + exception);
            Debug.LogException(exception);
            Application.Quit(1);
        }

        /// <summary>
        /// Relative paths resolve against the working directory; missing parent folders are
        /// created, and an existing file is overwritten.
        /// </summary>
        private static void WriteResult(string path, string content)
        {
            string fullPath = Path.GetFullPath(path);
            string directory = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(fullPath, content);
        }

        /// <summary>
        /// Matches whole tokens only, ignoring case.
        /// </summary>
        private static bool HasArgument(string expected)
        {
            string[] arguments = Environment.GetCommandLineArgs();
            for (int i = 0; i < arguments.Length; i++)
            {
                if (string.Equals(arguments[i], expected, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the token after the flag. The loop stops one short of the end, so a flag given
        /// last with no value returns null and Start falls back to the persistent data path.
        /// </summary>
        private static string GetArgumentValue(string name)
        {
            string[] arguments = Environment.GetCommandLineArgs();
            for (int i = 0; i < arguments.Length - 1; i++)
            {
                if (string.Equals(arguments[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    return arguments[i + 1];
                }
            }

            return null;
        }
    }
}
