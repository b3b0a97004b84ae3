// Stands in for the engine's profiler counters: recorders start and are valid, but no renderer is measured, so their value is zero.
using System;

namespace Unity.Profiling
{
    public struct ProfilerCategory
    {
        internal readonly string name;
        ProfilerCategory(string name) { this.name = name; }
        public static ProfilerCategory Render => new ProfilerCategory("Render");
        public static ProfilerCategory Memory => new ProfilerCategory("Memory");
        public static ProfilerCategory Internal => new ProfilerCategory("Internal");
    }

    public enum ProfilerRecorderOptions { }

    public struct ProfilerRecorder : IDisposable
    {
        bool started;
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = default) =>
            new ProfilerRecorder { started = true };
        public bool Valid => started;
        public long LastValue => 0;
        public void Dispose() { started = false; }
    }
}
