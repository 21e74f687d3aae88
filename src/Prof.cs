using System.Diagnostics;
using MelonLoader;
using UnityEngine;

namespace PelvaBex
{
    /// <summary>
    /// Dev-only frame profiler for the slots Main brackets with Begin and End. Frame logs each
    /// slot's average cost every ReportInterval seconds.
    ///
    /// Default off. Flip Enabled to true in a dev build only.
    /// </summary>
    public static class Prof
    {
        // Dev-only, off for product builds. Flip by hand and rebuild.
        public const bool Enabled = false;

        public const int Slots = 7;
        public const float ReportInterval = 5f;

        static readonly long[] _started = new long[Slots];
        static readonly long[] _total = new long[Slots];
        static int _frames;
        static float _nextReport;

        public static void Begin(int slot)
        {
            if (!Enabled) { return; }
            _started[slot] = Stopwatch.GetTimestamp();
        }

        public static void End(int slot)
        {
            if (!Enabled) { return; }
            // Times add up, so a slot bracketed twice in one frame counts both.
            _total[slot] += Stopwatch.GetTimestamp() - _started[slot];
        }

        public static void Frame(MelonLogger.Instance log)
        {
            if (!Enabled) { return; }
            _frames++;
            if (Time.time < _nextReport) { return; }
            _nextReport = Time.time + ReportInterval;

            // Averages per frame in microseconds, slot by slot.
            string line = "[prof] " + _frames + " frames:";
            for (int i = 0; i < Slots; i++)
            {
                double us = _total[i] * 1000000.0 / Stopwatch.Frequency / _frames;
                line += " " + i + "=" + us.ToString("0.0") + "us";
                _total[i] = 0;
            }
            _frames = 0;
            if (log != null) { log.Msg(line); }
        }
    }
}
