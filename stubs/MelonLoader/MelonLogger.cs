// Stand-in for MelonLoader.MelonLogger: the console log every mod writes to. Each message is one
// line "[Name] text"; the host reads the lines back through Lines.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace MelonLoader
{
    public static class MelonLogger
    {
        private static readonly List<string> _lines = new List<string>();

        /// <summary>Every line logged since the last ClearLines, oldest first.</summary>
        public static IReadOnlyList<string> Lines
        {
            get { lock (_lines) return _lines.ToArray(); }
        }

        /// <summary>Whether lines are also written to Console.Out.</summary>
        public static bool Echo { get; set; } = true;

        public static void ClearLines()
        {
            lock (_lines) _lines.Clear();
        }

        public static void Msg(string txt) => Write(CallerName(), null, txt);
        public static void Warning(string txt) => Write(CallerName(), "WARNING", txt);

        internal static void Write(string name, string level, string text)
        {
            string line = "[" + name + "] " + (level == null ? "" : "[" + level + "] ") + text;
            lock (_lines) _lines.Add(line);
            if (Echo) Console.Out.WriteLine(line);
        }

        /// <summary>
        /// The name of the started mod whose code is the nearest caller on the stack, else
        /// "MelonLoader".
        /// </summary>
        private static string CallerName()
        {
            foreach (StackFrame frame in new StackTrace().GetFrames())
            {
                MethodBase method = frame.GetMethod();
                if (method == null) continue;
                MelonMod mod = MelonStartup.ModOf(method.Module.Assembly);
                if (mod != null) return mod.Info.Name;
            }
            return "MelonLoader";
        }

        public sealed class Instance
        {
            private readonly string _name;

            public Instance(string name) { _name = name; }

            public void Msg(string txt) => Write(_name, null, txt);
            public void Warning(string txt) => Write(_name, "WARNING", txt);
            public void Error(string txt) => Write(_name, "ERROR", txt);
        }
    }
}
