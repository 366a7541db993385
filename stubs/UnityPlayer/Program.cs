// Stands in for the Unity player: starts the game (RuntimeInitializeOnLoadMethod, BeginScene), runs its frames
// until Application.Quit and exits with its code; standard input plays the mouse and the screen.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine;

namespace UnityPlayer
{
    public static class Program
    {
        private static readonly ConcurrentQueue<string> commands = new ConcurrentQueue<string>();
        private static int waitFrames;
        private static bool releasePending;

        public static int Main(string[] args)
        {
            ApplySettings();
            EngineHost.SceneBuilder = Scenes.Build;

            Assembly game = typeof(global::Main).Assembly;
            // Only methods in the game's own assembly with the BeforeSceneLoad or AfterSceneLoad
            // load type run here; Unity also scans the other loaded assemblies and runs the
            // SubsystemRegistration, AfterAssembliesLoaded and BeforeSplashScreen load types,
            // which this stub never calls.
            RunInitializers(game, RuntimeInitializeLoadType.BeforeSceneLoad);
            EngineHost.LoadSceneNow("BeginScene");
            RunInitializers(game, RuntimeInitializeLoadType.AfterSceneLoad);

            Thread reader = new Thread(ReadCommands);
            reader.IsBackground = true;
            reader.Start();

            Stopwatch clock = Stopwatch.StartNew();
            double nextFrame = 0;
            while (!EngineHost.HasQuit)
            {
                RunCommands();
                try
                {
                    EngineHost.Step();
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                }
                // When targetFrameRate is unset, this stub paces frames at 60 per second, whereas
                // a desktop Unity player with vSync off runs as fast as it can.
                int rate = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
                nextFrame = Math.Max(nextFrame + 1.0 / rate, clock.Elapsed.TotalSeconds - 0.25);
                double sleep = nextFrame - clock.Elapsed.TotalSeconds;
                if (sleep > 0) Thread.Sleep(TimeSpan.FromSeconds(sleep));
            }
            Console.Out.Flush();
            return EngineHost.ExitCode;
        }

        // Player settings come from the environment (see the README), so each test or player can use folders of its own.
        private static void ApplySettings()
        {
            EngineHost.PersistentDataPath = Path.GetFullPath(Setting("CHESSMELEE_PERSISTENT_DATA")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ChessMelee"));
            EngineHost.StreamingAssetsPath = Path.GetFullPath(Setting("CHESSMELEE_STREAMING_ASSETS") ?? FindGameFolder("StreamingAssets"));
            EngineHost.ResourcesPath = Path.GetFullPath(Setting("CHESSMELEE_RESOURCES") ?? FindGameFolder("Resources"));
            string debug = Setting("CHESSMELEE_DEBUG_BUILD");
            EngineHost.IsDebugBuild = debug == "1" || string.Equals(debug, "true", StringComparison.OrdinalIgnoreCase);
            string size = Setting("CHESSMELEE_SCREEN");
            if (size != null)
            {
                string[] parts = size.ToLowerInvariant().Split('x');
                EngineHost.ScreenWidth = int.Parse(parts[0], CultureInfo.InvariantCulture);
                EngineHost.ScreenHeight = int.Parse(parts[1], CultureInfo.InvariantCulture);
            }
            Directory.CreateDirectory(EngineHost.PersistentDataPath);
        }

        private static string Setting(string name)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        // ChessMelee/<folder>, looked for above the working directory, then above the program.
        private static string FindGameFolder(string folder)
        {
            foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
            {
                for (DirectoryInfo dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    string candidate = Path.Combine(dir.FullName, "ChessMelee", folder);
                    if (Directory.Exists(candidate)) return candidate;
                }
            }
            return Path.GetFullPath(Path.Combine("ChessMelee", folder));
        }

        private static void RunInitializers(Assembly game, RuntimeInitializeLoadType when)
        {
            foreach (Type type in game.GetTypes())
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    RuntimeInitializeOnLoadMethodAttribute attribute = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (attribute == null || attribute.loadType != when) continue;
                    try
                    {
                        method.Invoke(null, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        UnityEngine.Debug.LogException(e.InnerException ?? e);
                    }
                }
            }
        }

        private static void ReadCommands()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim().Length > 0) commands.Enqueue(line.Trim());
            }
        }

        // Runs the queued commands up to the first that takes frames (wait, tap).
        private static void RunCommands()
        {
            if (waitFrames > 0)
            {
                waitFrames--;
                return;
            }
            if (releasePending)
            {
                releasePending = false;
                EngineHost.ReleaseMouse(0);
                return;
            }
            string line;
            while (commands.TryDequeue(out line))
            {
                if (!Run(line)) return;
            }
        }

        // Returns false when the command takes the coming frame(s).
        private static bool Run(string line)
        {
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            string verb = words[0].ToLowerInvariant();
            string rest = line.Substring(words[0].Length).Trim();
            try
            {
                switch (verb)
                {
                    case "click":
                        if (!Controls.Click(rest)) Say("click: no active button or toggle named " + rest);
                        return true;
                    case "slider":
                        int cut = rest.LastIndexOf(' ');
                        if (cut < 0 || !Controls.SetSlider(rest.Substring(0, cut).Trim(), Number(rest.Substring(cut + 1))))
                            Say("slider: no active slider named " + (cut < 0 ? rest : rest.Substring(0, cut).Trim()));
                        return true;
                    case "tap":
                        Vector3 world = new Vector3(Number(words[1]), Number(words[2]), 0f);
                        Camera cam = Camera.main;
                        Vector3 screen = cam != null ? cam.WorldToScreenPoint(world) : world;
                        EngineHost.SetMousePosition(screen.x, screen.y);
                        EngineHost.PressMouse(0);
                        releasePending = true;
                        return false;
                    case "wait":
                        waitFrames = Math.Max(0, int.Parse(words[1], CultureInfo.InvariantCulture) - 1);
                        return false;
                    case "screen":
                        Say(ScreenReport.Describe());
                        return true;
                    case "quit":
                        Application.Quit();
                        return true;
                }
                Say("unknown command: " + line + " (click NAME, slider NAME VALUE, tap X Y, wait N, screen, quit)");
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is OverflowException)
            {
                Say("bad command: " + line);
            }
            return true;
        }

        private static float Number(string text)
        {
            return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static void Say(string text)
        {
            Console.Out.WriteLine(text);
            Console.Out.Flush();
        }
    }
}
