// Stand-in for MelonLoader's MelonInfo and MelonGame assembly attributes: how a mod assembly names
// its mod type and the games it runs on.
using System;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type;
            Name = name;
            Author = author;
        }

        /// <summary>The MelonMod type the loader creates.</summary>
        public Type SystemType { get; }
        public string Name { get; }
        public string Author { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer = null, string name = null)
        {
            Developer = developer;
            Name = name;
        }

        public string Developer { get; }
        public string Name { get; }

        /// <summary>A null part matches any game.</summary>
        internal bool IsCompatible(string developer, string name) =>
            (Developer == null || Developer == developer) && (Name == null || Name == name);
    }
}
