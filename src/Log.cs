/*
 * Offers a debug logger compiled out unless DELL_VERBOSE is defined, plus once-per-key warnings.
 */
using System.Collections.Generic;
using System.Diagnostics;
using MelonLoader;

namespace PelvaBex;

/// <summary>One-shot warnings and cost-free debug logging.</summary>
internal static class Log
{
    [Conditional("DELL_VERBOSE")]
    public static void Dbg(MelonLogger.Instance log, string msg)
    {
        if (log != null) log.Msg(msg);
        else MelonLogger.Msg(msg);
    }

    public static void WarnOnce(string key, string msg)
    {
        // HashSet.Add returns false for a key already seen, so repeats of a key stay silent.
        if (_warned.Add(key)) MelonLogger.Warning(msg);
    }

    private static readonly HashSet<string> _warned = new();
}
