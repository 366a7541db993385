// Stands in for the Unity engine: Application, Debug, PlayerPrefs, JsonUtility, SystemInfo, QualitySettings,
// ScreenCapture and SceneManagement.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        // Asked before quitting; any handler returning false cancels the quit.
        public static event Func<bool> wantsToQuit;

        public static string persistentDataPath => EngineHost.PersistentDataPath;
        public static string streamingAssetsPath => EngineHost.StreamingAssetsPath;
        /// <summary>
        /// These strings are fixed in this stub, whereas Unity reads company, product, identifier
        /// and version from the project's player settings.
        /// </summary>
        public static string companyName => "DefaultCompany";
        public static string productName => "ChessMelee";
        public static string identifier => "com.DefaultCompany.ChessMelee";
        public static string version => "1.0";
        public static string unityVersion => "2022.3.0f1";
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;

        public static void Quit() { Quit(0); }

        // Goes through at the end of the frame, after wantsToQuit; the player then exits with the code.
        public static void Quit(int exitCode)
        {
            Engine.quitRequested = true;
            Engine.quitCode = exitCode;
        }

        internal static Func<bool>[] WantsToQuitHandlers()
        {
            Func<bool> handlers = wantsToQuit;
            if (handlers == null) return new Func<bool>[0];
            return Array.ConvertAll(handlers.GetInvocationList(), d => (Func<bool>)d);
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            LogCallback handlers = logMessageReceived;
            if (handlers == null) return;
            foreach (LogCallback h in handlers.GetInvocationList())
            {
                try { h(condition, stackTrace, type); }
                catch (Exception e) { EngineHost.LogWriter.WriteLine("Exception in logMessageReceived: " + e); }
            }
        }
    }

    public static class Debug
    {
        public static bool isDebugBuild => EngineHost.IsDebugBuild;

        public static void Log(object message) { Write(message, LogType.Log, null); }
        /// <summary>
        /// The context object is ignored here, unlike Unity, which uses it to highlight that object
        /// in the editor when the message is selected.
        /// </summary>
        public static void Log(object message, Object context) { Write(message, LogType.Log, null); }
        public static void LogWarning(object message) { Write(message, LogType.Warning, null); }
        public static void LogError(object message) { Write(message, LogType.Error, null); }

        public static void LogException(Exception exception)
        {
            Write(exception.GetType().Name + ": " + exception.Message, LogType.Exception, exception.StackTrace ?? "");
        }

        private static readonly object gate = new object();

        private static void Write(object message, LogType type, string stackTrace)
        {
            string text = message == null ? "Null" : message.ToString();
            string trace = stackTrace ?? (type == LogType.Log ? "" : Environment.StackTrace);
            lock (gate)
            {
                string prefix = type == LogType.Log ? "" : "[" + type + "] ";
                EngineHost.LogWriter.WriteLine(prefix + text);
                if (type == LogType.Exception) EngineHost.LogWriter.WriteLine(trace);
                EngineHost.LogWriter.Flush();
            }
            Application.RaiseLog(text, trace, type);
        }
    }

    // Kept as a JSON object of strings in <persistentDataPath>/PlayerPrefs.json.
    public static class PlayerPrefs
    {
        private static Dictionary<string, string> values;
        private static string loadedFrom;

        private static string FilePath => Path.Combine(EngineHost.PersistentDataPath, "PlayerPrefs.json");

        private static Dictionary<string, string> Values
        {
            get
            {
                if (values == null || loadedFrom != FilePath)
                {
                    loadedFrom = FilePath;
                    values = File.Exists(loadedFrom)
                        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(loadedFrom)) ?? new Dictionary<string, string>()
                        : new Dictionary<string, string>();
                }
                return values;
            }
        }

        public static string GetString(string key, string defaultValue)
        {
            string v;
            return Values.TryGetValue(key, out v) ? v : defaultValue;
        }

        public static void SetString(string key, string value) { Values[key] = value ?? ""; }

        public static void DeleteKey(string key) { Values.Remove(key); }

        internal static void SaveIfLoaded()
        {
            if (values != null) Save();
        }

        public static void Save()
        {
            Directory.CreateDirectory(EngineHost.PersistentDataPath);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Values, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    // Public fields and [SerializeField] fields of [Serializable] types, as Unity's JsonUtility writes them.
    public static class JsonUtility
    {
        public static string ToJson(object obj) { return ToJson(obj, false); }

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            using (MemoryStream stream = new MemoryStream())
            {
                using (Utf8JsonWriter writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                {
                    Serialization.WriteObject(writer, obj, obj.GetType());
                }
                return System.Text.Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default(T);
            using (JsonDocument doc = JsonDocument.Parse(json))
            {
                return (T)Serialization.Read(doc.RootElement, typeof(T), null);
            }
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Both values are fixed in this stub, unlike Unity, which reports the graphics device
        /// actually in use and its memory size.
        /// </summary>
        public static string graphicsDeviceName => "Null Device";
        public static int graphicsMemorySize => 0;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; }
    }

    public static class ScreenCapture
    {
        // Writes a blank (black, opaque) PNG of the screen's size.
        public static void CaptureScreenshot(string filename)
        {
            // The file is written at once during the call, unlike Unity, which captures the
            // rendered frame at the end of the frame.
            int w = Math.Max(1, Screen.width), h = Math.Max(1, Screen.height);
            byte[] raw = new byte[(w * 3 + 1) * h];
            using (MemoryStream png = new MemoryStream())
            {
                png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
                byte[] header = new byte[13];
                WriteBE(header, 0, (uint)w);
                WriteBE(header, 4, (uint)h);
                header[8] = 8;
                header[9] = 2;
                WriteChunk(png, "IHDR", header);
                using (MemoryStream z = new MemoryStream())
                {
                    using (ZLibStream zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw, 0, raw.Length);
                    WriteChunk(png, "IDAT", z.ToArray());
                }
                WriteChunk(png, "IEND", new byte[0]);
                string dir = Path.GetDirectoryName(Path.GetFullPath(filename));
                Directory.CreateDirectory(dir);
                File.WriteAllBytes(filename, png.ToArray());
            }
        }

        private static void WriteBE(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24);
            b[at + 1] = (byte)(v >> 16);
            b[at + 2] = (byte)(v >> 8);
            b[at + 3] = (byte)v;
        }

        private static void WriteChunk(Stream s, string type, byte[] data)
        {
            byte[] len = new byte[4];
            WriteBE(len, 0, (uint)data.Length);
            s.Write(len, 0, 4);
            byte[] body = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) body[i] = (byte)type[i];
            Array.Copy(data, 0, body, 4, data.Length);
            s.Write(body, 0, body.Length);
            uint crc = 0xFFFFFFFFu;
            foreach (byte x in body)
            {
                crc ^= x;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            byte[] c = new byte[4];
            WriteBE(c, 0, crc ^ 0xFFFFFFFFu);
            s.Write(c, 0, 4);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0 }

    public struct Scene
    {
        internal Scene(string name) { this.name = name; }

        public string name { get; }
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() { return Engine.activeScene; }

        // Loads on the next frame, as Unity does.
        public static void LoadScene(string sceneName) { Engine.QueueLoad(sceneName); }

        public static AsyncOperation LoadSceneAsync(string sceneName) { return Engine.QueueLoad(sceneName); }

        /// <summary>
        /// The mode argument is ignored and only Single exists here, unlike Unity, which also
        /// supports additive loading alongside the current scene.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) { return Engine.QueueLoad(sceneName); }

        internal static void RaiseLoaded(Scene scene, LoadSceneMode mode)
        {
            UnityAction<Scene, LoadSceneMode> handlers = sceneLoaded;
            if (handlers == null) return;
            foreach (UnityAction<Scene, LoadSceneMode> h in handlers.GetInvocationList())
            {
                try { h(scene, mode); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
