// =============================================================================
// FusionDetect.cs - is LabFusion loaded?
//
// Checks the loaded assemblies once for one named "LabFusion" and caches the
// answer. Only reads the list of loaded assemblies: nothing here can affect
// game or network state.
// =============================================================================

using System;
using MelonLoader;

namespace PelvaBex
{
    public static class FusionDetect
    {
        private const string AssemblyName = "LabFusion";

        private static bool _checked;
        private static bool _present;

        // Cheap and idempotent; the result is cached after the first call.
        public static bool IsPresent
        {
            get
            {
                // A negative answer is cached too. If LabFusion loads later, IsPresent stays false
                // until Recheck is called.
                if (_checked) return _present;
                _checked = true;
                _present = Find();
                return _present;
            }
        }

        // Clears the cache so the next IsPresent re-detects.
        public static void Recheck()
        {
            _checked = false;
        }

        private static bool Find()
        {
            try
            {
                System.Reflection.Assembly[] list = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < list.Length; i++)
                {
                    string name;
                    // An assembly whose name cannot be read is skipped instead of ending the scan.
                    try { name = list[i].GetName().Name; } catch { continue; }

                    // Exact, case-sensitive match on the simple name.
                    if (name == AssemblyName)
                    {
                        return true;
                    }
                }
            }
            catch { }

            // Any failure while listing assemblies is reported as not present.
            return false;
        }
    }
}
