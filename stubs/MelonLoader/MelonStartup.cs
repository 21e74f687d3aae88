// Stand-in for MelonLoader's loader: one start of the game with a mod installed. It loads the mod
// assembly as a fresh process would, finds the mod by its MelonInfo and MelonGame attributes,
// patches the mod's Harmony patches, runs its callbacks from the engine's frame loop, and quits.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Runtime.Loader;
using UnityEngine;

namespace MelonLoader
{
    public static class MelonStartup
    {
        /// <summary>The running game, matched against the mods' MelonGame attributes.</summary>
        public static string GameDeveloper = "Stress Level Zero", GameName = "BONELAB";

        private static readonly List<MelonMod> _mods = new List<MelonMod>();
        private static readonly List<Action> _updateHooks = new List<Action>();

        /// <summary>The mods started and not yet quit, in start order.</summary>
        public static IReadOnlyList<MelonMod> Mods => _mods.ToArray();

        /// <summary>
        /// Starts the game with the mod at modAssemblyPath installed. Returns the started mod, or null
        /// when the assembly holds no MelonInfo or is made for another game.
        /// </summary>
        public static MelonMod Start(string modAssemblyPath)
        {
            string path = Path.GetFullPath(modAssemblyPath);
            Assembly assembly = new ModLoadContext(Path.GetFileNameWithoutExtension(path)).LoadFromStream(new MemoryStream(FreshCopy(path)));

            MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            if (info == null)
            {
                MelonLogger.Write("MelonLoader", "ERROR", "No MelonInfo attribute in " + Path.GetFileName(path) + "; nothing loaded");
                return null;
            }
            List<MelonGameAttribute> games = new List<MelonGameAttribute>(assembly.GetCustomAttributes<MelonGameAttribute>());
            if (games.Count > 0 && !games.Exists(g => g.IsCompatible(GameDeveloper, GameName)))
            {
                MelonLogger.Write("MelonLoader", "ERROR", info.Name + " is incompatible with " + GameDeveloper + " " + GameName + "; not loaded");
                return null;
            }

            MelonMod mod;
            try
            {
                mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            }
            catch (Exception e)
            {
                if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                MelonLogger.Write("MelonLoader", "ERROR", "Couldn't create " + info.SystemType + " of " + info.Name + ": " + e.GetType().FullName + ": " + e.Message);
                return null;
            }
            mod.Info = info;
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            _mods.Add(mod);

            Run(mod, "Harmony patching", () => new HarmonyLib.Harmony(info.Author + "." + info.Name).PatchAll(assembly));
            Run(mod, nameof(MelonMod.OnInitializeMelon), mod.OnInitializeMelon);
            SavePreferences();

            Action update = () => Run(mod, nameof(MelonMod.OnUpdate), mod.OnUpdate);
            _updateHooks.Add(update);
            PlayerLoop.Update += update;
            return mod;
        }

        /// <summary>
        /// Quits the game: every mod's OnDeinitializeMelon, the preferences saved, every Harmony patch
        /// removed, the mods and preference categories forgotten, as when the process ends.
        /// </summary>
        public static void Quit()
        {
            foreach (Action update in _updateHooks) PlayerLoop.Update -= update;
            _updateHooks.Clear();
            foreach (MelonMod mod in _mods.ToArray())
                Run(mod, nameof(MelonMod.OnDeinitializeMelon), mod.OnDeinitializeMelon);
            SavePreferences();
            new HarmonyLib.Harmony("MelonLoader").UnpatchAll();
            _mods.Clear();
            MelonPreferences.Forget();
        }

        /// <summary>
        /// The assembly's bytes with a new module version id. Harmony finds a patch method again by
        /// its module's version id, and every start loads another copy of the same file: without
        /// this, a patch could call an earlier start's copy, as no fresh process would.
        /// </summary>
        private static byte[] FreshCopy(string path)
        {
            byte[] image = File.ReadAllBytes(path);
            using (var pe = new PEReader(new MemoryStream(image)))
            {
                MetadataReader metadata = pe.GetMetadataReader();
                int at = pe.PEHeaders.MetadataStartOffset + metadata.GetHeapMetadataOffset(HeapIndex.Guid)
                    + (MetadataTokens.GetHeapOffset(metadata.GetModuleDefinition().Mvid) - 1) * 16;
                Guid.NewGuid().ToByteArray().CopyTo(image, at);
            }
            return image;
        }

        /// <summary>The started mod loaded from this assembly, or null.</summary>
        internal static MelonMod ModOf(Assembly assembly) => _mods.Find(m => m.GetType().Assembly == assembly);

        /// <summary>Runs one of the mod's steps; an exception is logged under the mod's name.</summary>
        private static void Run(MelonMod mod, string step, Action action)
        {
            try { action(); }
            catch (Exception e)
            {
                mod.LoggerInstance.Error(step + " failed: " + e.GetType().FullName + ": " + e.Message);
            }
        }

        private static void SavePreferences()
        {
            try { MelonPreferences.Save(); }
            catch (Exception e)
            {
                MelonLogger.Write("MelonLoader", "ERROR", "Couldn't save the preferences: " + e.GetType().FullName + ": " + e.Message);
            }
        }

        /// <summary>
        /// A mod's own load context: its static state is new at every start, and every assembly it
        /// references comes from the default context, shared with the host.
        /// </summary>
        private sealed class ModLoadContext : AssemblyLoadContext
        {
            public ModLoadContext(string name) : base(name, isCollectible: false) { }

            protected override Assembly Load(AssemblyName assemblyName) => null;
        }
    }
}
