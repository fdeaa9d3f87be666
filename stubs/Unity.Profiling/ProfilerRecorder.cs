// Stand-in for Unity's Unity.Profiling.ProfilerRecorder: there is no engine profiler here, so a recorder is never valid ("n/a").
using System;

namespace Unity.Profiling
{
    public enum ProfilerCategory { Render, Scripts, Memory }

    public struct ProfilerRecorder : IDisposable
    {
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1) => default;
        public bool Valid => false;
        public long LastValue => 0;
        public void Dispose() { }
    }
}
