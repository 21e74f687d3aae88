using System;
using Il2CppInterop.Runtime;
using MelonLoader;

namespace PelvaBex
{
    /// <summary>
    /// Dev-only diagnostic for Hand's attach/hover/lock surface. Tick does
    /// nothing in this build; Matches and IsNoise pick out the methods worth
    /// recording.
    ///
    /// Default off. Flip Enabled to true in a dev build only.
    /// </summary>
    public static class HandProbe
    {
        // Dev-only, off for product builds. Flip by hand and rebuild.
        public const bool Enabled = false;

        static string _last = "";
        static float _nextWatch;

        // Method name substrings worth recording. Matched case-insensitively.
        static readonly string[] WatchKeywords = { "attach", "grabLock", "hover" };

        public static void Tick(MelonLogger.Instance log)
        {
        }

        static bool Matches(string name)
        {
            // Precondition: name is not null.
            string low = name.ToLowerInvariant();
            for (int i = 0; i < WatchKeywords.Length; i++)
            { if (low.Contains(WatchKeywords[i].ToLowerInvariant())) { return true; } }
            return false;
        }

        static bool IsNoise(Type declaring)
        {
            // A method with no declaring type counts as noise.
            if (declaring == null) { return true; }
            string ns = declaring.Namespace ?? "";
            // These are prefix matches, so sub-namespaces of these count as noise too.
            return ns.StartsWith("UnityEngine")
                || ns.StartsWith("System")
                || ns.StartsWith("Il2CppSystem")
                || ns.StartsWith("Il2CppInterop");
        }
    }
}
