// Test helpers: every test plays fresh starts of the game, each in a fresh world, in its own empty
// working directory (where UserData/MelonPreferences.cfg lives). The mod's state is static, so the
// tests run one at a time; the solo collection runs first, because LabFusion and HighAlert can't
// be unloaded once a world has loaded them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MelonLoader;
using PelvaBex.Example;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("PelvaBex.Tests.CollectionsByName", "Tests")]

namespace PelvaBex.Tests
{
    public static class Collections
    {
        public const string Solo = "1 solo", Fusion = "2 fusion", HighAlert = "3 highalert";
    }

    public sealed class CollectionsByName : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
            collections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);
    }

    public sealed class TestGame : IDisposable
    {
        private readonly string _previousDirectory = Directory.GetCurrentDirectory();

        /// <summary>A fresh world in a fresh directory; the mod is started unless start is false.</summary>
        public TestGame(bool fusion = false, bool start = true, bool patient = true, bool highAlert = false)
        {
            Folder = Path.Combine(Path.GetTempPath(), "pelvabex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Directory.SetCurrentDirectory(Folder);
            MelonLogger.Echo = false;
            World = World.Build(fusion, highAlert, patient);
            if (start) Start();
        }

        public World World { get; }
        public string Folder { get; }
        public DellRig Player => World.Player;
        public Npc Patient => World.Patient;
        public string ConfigPath => Path.Combine(Folder, "UserData", "MelonPreferences.cfg");
        public IReadOnlyList<string> Log => MelonLogger.Lines;

        /// <summary>Starts the game; one start at a time, as one game process runs one copy of the mod.</summary>
        public void Start()
        {
            Assert.Empty(MelonStartup.Mods);
            Assert.NotNull(World.Start());
        }
        public void Quit() => World.Quit();
        public void Run(float seconds) => World.Run(seconds);
        public void Frames(int count) => World.Frames(count);

        /// <summary>Writes the mod's settings to the .cfg, as a user would before starting.</summary>
        public void Settings(int hand, int shortcut, bool op = false)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, "[PelvaBex]\nDeployHand = " + hand + "\nDeployShortcut = " + shortcut
                + "\nOpMediGun = " + (op ? "true" : "false") + "\n");
        }

        /// <summary>The gun animator's current state.</summary>
        public string GunState => Player.Gun.CurrentState;

        /// <summary>Holds a button for the given frames, then lets go for the given frames.</summary>
        public void Press(Action<bool> button, int downFrames = 3, int upFrames = 6)
        {
            button(true);
            Frames(downFrames);
            button(false);
            Frames(upFrames);
        }

        /// <summary>A static property or field of the running mod (it lives in its own load context).</summary>
        public object ModStatic(string type, string member)
        {
            Type t = ModType(type);
            PropertyInfo p = t.GetProperty(member, AllStatic);
            return p != null ? p.GetValue(null) : t.GetField(member, AllStatic).GetValue(null);
        }

        /// <summary>Calls a static method of the running mod.</summary>
        public object ModCall(string type, string method, params object[] args) =>
            ModType(type).GetMethod(method, AllStatic, null, Array.ConvertAll(args, a => a.GetType()), null).Invoke(null, args);

        private const BindingFlags AllStatic = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

        private Type ModType(string type) => World.Mod.GetType().Assembly.GetType("PelvaBex." + type, true);

        /// <summary>Deployed and charged: a double tap of B, then a second of the deploy clip.</summary>
        public void Deploy()
        {
            Run(0.6f);
            Session.DoubleTapB(World, Player.Right);
            Assert.True(World.RunUntil(() => Session.GunReady(World), 3f));
            Frames(2);
        }

        public void Dispose()
        {
            if (MelonStartup.Mods.Count > 0) World.Quit();
            Directory.SetCurrentDirectory(_previousDirectory);
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
