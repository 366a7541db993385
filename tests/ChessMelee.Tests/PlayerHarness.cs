/*
 * Launches the built player as a child `dotnet` process, with redirected streams and a per-test
 * folder that serves as both working directory and persistent data path. `PlayerHarness.Play`
 * pipes every command in at once, closes input and lets `Finish` collect the result.
 * `PlayerSession` keeps input open instead: it gathers output on event threads under locks and
 * counts finished `screen` reports, so the test can ask for a report and wait for it. Both paths
 * end in `Finish`, which fails the test on a hung game or on logged errors and cuts standard
 * output into `Screens`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ChessMelee.Tests
{
    // What a run of the game printed: its exit code, standard output (the `screen` reports) and log.
    internal sealed class PlayerRun
    {
        internal int ExitCode;
        internal string Output;
        internal string Log;
        /// <summary>
        /// Each entry starts at its "screen (" line and stops before the "end of screen" marker.
        /// </summary>
        internal List<string> Screens = new List<string>();
    }

    // Starts the built stubs/UnityPlayer as a user starts it, with its own persistentDataPath.
    internal static class PlayerHarness
    {
        internal static string RepoRoot()
        {
            // Walks up from the folder of the test binaries to the first ancestor that holds
            // ChessMelee.sln.
            DirectoryInfo repo = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(repo.FullName, "ChessMelee.sln"))) repo = repo.Parent;
            return repo.FullName;
        }

        internal static string Dll(string project)
        {
            string dir = AppContext.BaseDirectory;
            // Picks the player build that matches the tests' own configuration: a test path such
            // as …/bin/Release/net10.0/ selects Release, and anything else selects Debug.
            string config = dir.Contains(Path.DirectorySeparatorChar + "Release" + Path.DirectorySeparatorChar) ? "Release" : "Debug";
            return Path.Combine(RepoRoot(), "stubs", project, "bin", config, "net10.0", project + ".dll");
        }

        // Starts the player; the caller writes commands to StandardInput and ends with Finish.
        internal static Process Start(string persistent, IDictionary<string, string> environment, params string[] gameArguments)
        {
            // UseShellExecute must be false for the three streams to be redirected.
            ProcessStartInfo info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                WorkingDirectory = persistent,
            };
            info.ArgumentList.Add(Dll("UnityPlayer"));
            foreach (string argument in gameArguments) info.ArgumentList.Add(argument);
            // The caller's environment is applied after this line, so it can override the
            // persistent path.
            info.Environment["CHESSMELEE_PERSISTENT_DATA"] = persistent;
            if (environment != null)
                foreach (KeyValuePair<string, string> pair in environment) info.Environment[pair.Key] = pair.Value;
            return Process.Start(info);
        }

        // Waits for the game to quit and collects what it printed; a game that logged an error fails
        // unless allowErrors.
        internal static PlayerRun Finish(Process p, Task<string> output, Task<string> log, int timeoutMilliseconds = 60000, bool allowErrors = false)
        {
            // On timeout, the whole process tree is killed and reaped before the test fails, so
            // log.Result can complete once stderr closes.
            if (!p.WaitForExit(timeoutMilliseconds))
            {
                p.Kill(true);
                p.WaitForExit();
                Assert.Fail("the game did not quit; log:\n" + log.Result);
            }
            PlayerRun run = new PlayerRun { ExitCode = p.ExitCode, Output = output.Result, Log = log.Result };
            // For "screen (A)…end of screen\nscreen (B)…end of screen\n", this yields A and B.
            // Text before "screen (" in a part is cut off, and the tail after the last marker has
            // no "screen (" and is dropped.
            foreach (string part in run.Output.Split("end of screen"))
            {
                int at = part.IndexOf("screen (", StringComparison.Ordinal);
                if (at >= 0) run.Screens.Add(part.Substring(at));
            }
            if (!allowErrors)
            {
                Assert.DoesNotContain("[Error]", run.Log);
                Assert.DoesNotContain("[Exception]", run.Log);
            }
            return run;
        }

        // Runs the game with all the commands piped in at once, until it quits.
        internal static PlayerRun Play(string persistent, string[] gameArguments, IDictionary<string, string> environment, params string[] commands)
        {
            // A null argument list becomes an empty one.
            using (Process p = Start(persistent, environment, gameArguments ?? new string[0]))
            {
                // Both readers start before input is written, so the child cannot block on a full
                // output pipe while the test writes.
                Task<string> output = p.StandardOutput.ReadToEndAsync();
                Task<string> log = p.StandardError.ReadToEndAsync();
                p.StandardInput.Write(string.Join("\n", commands) + "\n");
                // Closing input gives the game end-of-input after the last command.
                p.StandardInput.Close();
                return Finish(p, output, log);
            }
        }
    }

    // A game run interactively: commands are written as the test goes, each `screen` is read back, and the
    // log can be watched while the game runs.
    internal class PlayerSession
    {
        internal readonly Process Process;
        private readonly StringBuilder output = new StringBuilder();
        private readonly StringBuilder log = new StringBuilder();
        /// <summary>
        /// Number of complete reports received so far; it is read and written only under the output
        /// lock.
        /// </summary>
        private int screens;

        internal PlayerSession(string persistent, params string[] gameArguments)
        {
            Process = PlayerHarness.Start(persistent, null, gameArguments);
            Process.OutputDataReceived += (s, e) =>
            {
                // Null data marks the end of the stream.
                if (e.Data == null) return;
                lock (output)
                {
                    output.Append(e.Data).Append('\n');
                    if (e.Data == "end of screen") screens++;
                }
            };
            Process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (log) log.Append(e.Data).Append('\n'); };
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
        }

        internal string Log { get { lock (log) return log.ToString(); } }

        internal void Send(params string[] commands)
        {
            Process.StandardInput.Write(string.Join("\n", commands) + "\n");
            Process.StandardInput.Flush();
        }

        // Asks for the screen and returns the report once it is printed.
        internal string Screen(int timeoutMilliseconds = 60000)
        {
            int before;
            // The count is taken before "screen" is sent, so only a report finished after this
            // request ends the loop.
            lock (output) before = screens;
            Send("screen");
            Stopwatch clock = Stopwatch.StartNew();
            while (true)
            {
                lock (output)
                {
                    if (screens > before)
                    {
                        string text = output.ToString();
                        int end = text.LastIndexOf("end of screen", StringComparison.Ordinal);
                        // Searching backward from the newest marker finds the start of that same
                        // report; the returned text excludes the marker.
                        int start = text.LastIndexOf("screen (", end, StringComparison.Ordinal);
                        return text.Substring(start, end - start);
                    }
                }
                // Fails once the timeout passes or the game has exited without answering.
                Assert.True(clock.ElapsedMilliseconds < timeoutMilliseconds && !Process.HasExited, "no screen came back; log:\n" + Log);
                Thread.Sleep(20);
            }
        }

        // Lets frames run until the screen shows what the test waits for.
        internal string WaitFor(Func<string, bool> condition, int timeoutMilliseconds = 60000)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (true)
            {
                string screen = Screen(timeoutMilliseconds);
                if (condition(screen)) return screen;
                // The timeout bounds the whole loop, and each Screen call also gets the full
                // timeout.
                Assert.True(clock.ElapsedMilliseconds < timeoutMilliseconds, "waited in vain; last screen:\n" + screen + "\nlog:\n" + Log);
                // Lets the game run ten more frames before the next check.
                Send("wait 10");
            }
        }

        internal void WaitLog(string text, int timeoutMilliseconds = 30000)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!Log.Contains(text) && clock.ElapsedMilliseconds < timeoutMilliseconds) Thread.Sleep(50);
            Assert.True(Log.Contains(text), "log never showed '" + text + "':\n" + Log);
        }

        // Quits the game and collects what it printed, as PlayerHarness.Finish does.
        internal PlayerRun Quit()
        {
            Send("quit");
            Process.StandardInput.Close();
            // The parameterless WaitForExit also waits for the redirected-output events to drain,
            // so the text read here is complete.
            Task<string> ended = Task.Run(() =>
            {
                Process.WaitForExit();
                lock (output) return output.ToString();
            });
            // The log task is a continuation of the output task, so Log is read only after the
            // game has exited.
            return PlayerHarness.Finish(Process, ended, ended.ContinueWith(t => Log));
        }
    }
}
