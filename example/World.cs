// The host's world: a fresh start of the game built from the stand-ins - a level with a floor, the
// local player wearing the Dell avatar, NPCs, with LabFusion a server and a networked player, with
// HighAlert its minds - and the mod started in it through the MelonLoader stand-in. The example program and the tests
// both build their worlds here.
using System;
using System.IO;
using System.Reflection;
using Il2CppSLZ.Marrow.AI;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PelvaBex.Example
{
    public sealed class World
    {
        /// <summary>Layers of the level: the floor and walls block sight; bodies don't.</summary>
        public const int LevelLayer = 0, PlayerLayer = 8, NpcLayer = 12;

        /// <summary>Where the mod's assembly lies: beside the host's own.</summary>
        public static string ModPath => Path.Combine(AppContext.BaseDirectory, "PelvaBex.dll");

        private World(bool highAlert)
        {
            HighAlert = highAlert;
        }

        public bool HighAlert { get; }
        public DellRig Player { get; private set; }

        /// <summary>The NPC standing in front of the player, 3 m ahead.</summary>
        public Npc Patient { get; private set; }

        /// <summary>The networked player, with fusion.</summary>
        public RemotePlayer Remote { get; internal set; }

        public MelonMod Mod { get; private set; }

        /// <summary>
        /// A fresh world: the engine, the menu and the player reset, a level with a floor, the
        /// player at the origin facing +z wearing Dell, and the patient ahead. With fusion,
        /// LabFusion is loaded and a server opened before the mod starts; with highAlert, HighAlert
        /// is started.
        /// </summary>
        public static World Build(bool fusion = false, bool highAlert = false, bool patient = true)
        {
            PlayerLoop.Reset();
            BoneLib.BoneMenu.Page.ResetRoot();
            BoneLib.Player.RigManager = null;
            BoneLib.Player.LeftHand = BoneLib.Player.RightHand = null;
            MelonLogger.ClearLines();
            // LabFusion stays loaded once a world has used it, so its state is reset whenever it is.
            if (IsLoaded("LabFusion")) FusionWorld.Reset();

            var world = new World(highAlert);
            SceneManager.CreateScene("Level");
            Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(100f, 1f, 100f));
            world.Player = DellRig.Build();
            if (patient) world.Patient = Npc.Spawn("Null Body", new Vector3(0f, 0f, 3f), 180f);
            if (fusion) FusionWorld.Open(world);
            if (highAlert) HighAlertWorld.Start();
            return world;
        }

        /// <summary>Another local rig in place of the first, e.g. one built without some parts.</summary>
        public void ReplacePlayer(DellRig rig) => Player = rig;

        /// <summary>A box of the level on the level layer, e.g. a wall.</summary>
        public static GameObject Box(string name, Vector3 center, Vector3 size)
        {
            var go = new GameObject(name) { layer = LevelLayer };
            go.transform.position = center;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        /// <summary>Starts the game with the mod installed.</summary>
        public MelonMod Start()
        {
            Mod = MelonStartup.Start(ModPath);
            return Mod;
        }

        /// <summary>Quits the game: the mod's OnDeinitializeMelon, preferences saved, patches gone.</summary>
        public void Quit() => MelonStartup.Quit();

        public void Run(float seconds) => PlayerLoop.Run(seconds);

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++) PlayerLoop.Step();
        }

        /// <summary>Frames until the condition holds, for at most the given seconds; true if it did.</summary>
        public bool RunUntil(Func<bool> condition, float seconds)
        {
            for (int i = 0; i < seconds * PlayerLoop.FramesPerSecond; i++)
            {
                if (condition()) return true;
                PlayerLoop.Step();
            }
            return condition();
        }

        public static bool IsLoaded(string assemblyName)
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                if (a.GetName().Name == assemblyName) return true;
            return false;
        }

        /// <summary>The proxy of the local player, as NPCs see him.</summary>
        public TriggerRefProxy PlayerProxy => Player.Proxy;
    }
}
