/*
 * Captures a screenshot of BeginScene from a release player when the enable flag is on the command
 * line. A host object is installed before the first scene loads and kept across scene changes. Its
 * Start coroutine steps Capture through a stack of enumerators so exceptions can be caught.
 * Capture loads BeginScene if needed, waits three real seconds, requests a screenshot and polls
 * for a non-empty file. Start then writes a JSON report, marked Captured with screen size and file
 * length or Failed with the exception, and quits with 0 or 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ChessMelee.Performance
{
    public sealed class ReleaseVisualCaptureBootstrap : MonoBehaviour
    {
        private const string EnableArgument = "-chessMeleeReleaseVisualCapture";
        private const string ScreenshotArgument = "-chessMeleeReleaseVisualScreenshot";
        private const string ResultArgument = "-chessMeleeReleaseVisualResult";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void InstallWhenRequested()
        {
            if (!HasArgument(EnableArgument))
            {
                return;
            }

            var hostObject = new GameObject("ReleaseVisualCaptureBootstrap");
            // Kept across loads because Capture may load BeginScene in Single mode.
            DontDestroyOnLoad(hostObject);
            hostObject.AddComponent<ReleaseVisualCaptureBootstrap>();
        }

        private IEnumerator Start()
        {
            // Both paths are read before the guarded workflow, so a missing one throws from Start
            // itself and no report is written and no quit is requested.
            string screenshotPath = GetRequiredPath(ScreenshotArgument);
            string resultPath = GetRequiredPath(ResultArgument);
            ReleaseVisualCaptureReport report = new ReleaseVisualCaptureReport
            {
                schemaVersion = 1,
                generatedUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                unityVersion = Application.unityVersion,
                companyName = Application.companyName,
                productName = Application.productName,
                applicationIdentifier = Application.identifier,
                bundleVersion = Application.version,
                developmentBuild = Debug.isDebugBuild,
                scene = "BeginScene",
                screenshotPath = screenshotPath,
            };

            Exception? failure = null;
            var workflow = new Stack<IEnumerator>();
            // MoveNext runs inside the try because C# forbids yield return in a try with a catch;
            // nested IEnumerators run to completion first, and other values go to Unity to wait
            // on.
            workflow.Push(Capture(screenshotPath));
            while (workflow.Count > 0)
            {
                bool moved;
                object? value = null;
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
                    break;
                }

                if (!moved)
                {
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

            if (failure != null)
            {
                report.status = "Failed";
                report.failure = failure.ToString();
                WriteReport(resultPath, report);
                Debug.LogException(failure);
                Application.Quit(1);
                yield break;
            }

            report.status = "Captured";
            report.screenWidth = Screen.width;
            report.screenHeight = Screen.height;
            // Read only after Capture confirmed the file exists and is non-empty.
            report.screenshotBytes = new FileInfo(screenshotPath).Length;
            WriteReport(resultPath, report);
            Application.Quit(0);
        }

        private static IEnumerator Capture(string screenshotPath)
        {
            // Throws first, so a Development Player always ends in a Failed report.
            if (Debug.isDebugBuild)
            {
                throw new InvalidOperationException("Release visual capture requires a non-Development Player.");
            }

            if (SceneManager.GetActiveScene().name != "BeginScene")
            {
                yield return SceneManager.LoadSceneAsync("BeginScene", LoadSceneMode.Single);
            }

            double readyAt = Time.realtimeSinceStartupAsDouble + 3.0;
            while (Time.realtimeSinceStartupAsDouble < readyAt)
            {
                yield return null;
            }

            // Resumes after the frame has rendered, so the capture is requested at the end of a
            // drawn frame.
            yield return new WaitForEndOfFrame();
            // The path came from GetFullPath, so a directory part is expected; a null one throws
            // instead of writing to an unresolved location.
            Directory.CreateDirectory(
                Path.GetDirectoryName(screenshotPath) ??
                throw new InvalidOperationException("Screenshot directory could not be resolved."));
            // The file is written later rather than during this call, which is why the loop below
            // polls for it.
            ScreenCapture.CaptureScreenshot(screenshotPath);

            // Polls up to 600 frames for the file to appear with a nonzero length, exiting as soon
            // as it does.
            for (int frame = 0; frame < 600; frame++)
            {
                if (File.Exists(screenshotPath) && new FileInfo(screenshotPath).Length > 0)
                {
                    break;
                }

                yield return null;
            }

            // Checked again because the loop also ends when the frame limit runs out.
            if (!File.Exists(screenshotPath) || new FileInfo(screenshotPath).Length <= 0)
            {
                throw new IOException("Release visual screenshot was not written.");
            }
        }

        /// <summary>
        /// A missing or blank value throws; otherwise the path is made absolute against the current
        /// working directory.
        /// </summary>
        private static string GetRequiredPath(string argument)
        {
            string? value = GetArgumentValue(argument);
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException("Missing required command-line argument " + argument + ".");
            }
            return Path.GetFullPath(value);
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
            // Stops one short of the end, so a flag in the last position returns null, which
            // GetRequiredPath turns into an error.
            for (int index = 0; index < args.Length - 1; index++)
            {
                if (string.Equals(args[index], name, StringComparison.OrdinalIgnoreCase))
                {
                    return args[index + 1];
                }
            }
            return null;
        }

        private static void WriteReport(string path, ReleaseVisualCaptureReport report)
        {
            string? directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }
            File.WriteAllText(path, JsonUtility.ToJson(report, prettyPrint: true) + "\n");
        }

        /// <summary>
        /// JsonUtility writes public fields by name; screen size and screenshotBytes stay 0 in a
        /// Failed report.
        /// </summary>
        [Serializable]
        private sealed class ReleaseVisualCaptureReport
        {
            public int schemaVersion;
            public string generatedUtc;
            public string status;
            public string failure;
            public string unityVersion;
            public string companyName;
            public string productName;
            public string applicationIdentifier;
            public string bundleVersion;
            public bool developmentBuild;
            public string scene;
            public int screenWidth;
            public int screenHeight;
            public string screenshotPath;
            public long screenshotBytes;
        }
    }
}
