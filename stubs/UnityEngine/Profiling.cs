// Stands in for the Unity engine: UnityEngine.Profiling.Profiler and Unity.Profiling's ProfilerRecorder, read
// from the .NET runtime and the stand-in's own frame measurements.
using System;

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        // Blank placeholders hold no native memory.
        public static long GetRuntimeMemorySizeLong(Object o) { return 0L; }

        public static long GetTotalAllocatedMemoryLong() { return GC.GetTotalMemory(false); }

        public static long GetTotalReservedMemoryLong() { return GC.GetGCMemoryInfo().TotalCommittedBytes; }
    }
}

namespace Unity.Profiling
{
    public enum ProfilerCategory { Internal = 0, Memory = 1 }

    public enum ProfilerRecorderOptions { Default = 0 }

    public struct ProfilerRecorder : IDisposable
    {
        private string stat;

        // Known counters: "Main Thread" (ns of the last frame's work), "GC Allocated In Frame" (bytes),
        // "Total Used Memory" (bytes), "Texture Memory" (bytes; nothing is drawn, so 0).
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
        {
            ProfilerRecorder r = new ProfilerRecorder();
            if (statName == "Main Thread" || statName == "GC Allocated In Frame" || statName == "Total Used Memory" || statName == "Texture Memory") r.stat = statName;
            return r;
        }

        public bool Valid => stat != null;

        public long LastValue
        {
            get
            {
                switch (stat)
                {
                    case "Main Thread": return UnityEngine.EngineStats.FrameNanoseconds;
                    case "GC Allocated In Frame": return UnityEngine.EngineStats.FrameAllocatedBytes;
                    case "Total Used Memory": return GC.GetTotalMemory(false);
                    default: return 0L;
                }
            }
        }

        public void Dispose() { stat = null; }
    }
}
