// The multiplayer part of the world, with LabFusion loaded: a server open, the avatar's Fusion SDK
// entities, NPCs registered as network entities, and a networked player. Every method here is
// kept out of line, so a world without LabFusion never loads its assembly.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Combat;
using LabFusion.Entities;
using LabFusion.Marrow.Integration;
using LabFusion.Network;
using LabFusion.Player;
using UnityEngine;

namespace PelvaBex.Example
{
    public static class FusionWorld
    {
        public static readonly string[] EventNames =
            { "MediGunBeamStart", "MediGunBeamStop", "MediGunDeploy", "MediGunRetract", "MediGunDeployState", "MediGunReviveTest" };
        public const string TargetName = "MediGunBeamTarget";

        /// <summary>The small id of the networked player; the local player is 0.</summary>
        public const byte RemoteId = 1;

        /// <summary>
        /// Opens the server: the local player is player 0, the avatar gets its SDK entities, the
        /// patient is registered as a network entity owned by the networked player, who stands
        /// ahead to the right.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Open(World world)
        {
            NetworkInfo.HasServer = true;
            PlayerIDManager.LocalSmallID = 0;
            NetworkPlayerManager.AddPlayer(new NetworkPlayer(new PlayerID(0), world.Player.Rig));
            AddSdkEntities(world.Player, true);
            if (world.Patient != null) Register(world.Patient, 100, RemoteId);
            world.Remote = RemotePlayer.Spawn(RemoteId, new Vector3(1.5f, 0f, 3f));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Reset() => NetworkInfo.Reset();

        /// <summary>
        /// The RPC entities under the worn avatar, each on its own named object; withTarget false
        /// leaves out MediGunBeamTarget, and names lists the events to add (all by default).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddSdkEntities(DellRig rig, bool withTarget, params string[] names)
        {
            Transform avatar = rig.Avatar.transform;
            foreach (string name in names.Length > 0 ? names : EventNames)
                DellRig.Child(avatar, name, Vector3.zero).gameObject.AddComponent<RPCEvent>();
            if (withTarget) DellRig.Child(avatar, TargetName, Vector3.zero).gameObject.AddComponent<RPCVector3>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static RPCEvent Event(DellRig rig, string name) => rig.Avatar.transform.Find(name)?.GetComponent<RPCEvent>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static RPCVector3 Target(DellRig rig) => rig.Avatar.transform.Find(TargetName)?.GetComponent<RPCVector3>();

        /// <summary>The NPC's marrow entity as a registered network entity with the given owner.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static NetworkEntity Register(Npc npc, ushort id, byte? owner)
        {
            var entity = new NetworkEntity(id) { IsRegistered = true, OwnerSmallID = owner };
            IMarrowEntityExtender.Cache.Add(npc.Entity, entity);
            return entity;
        }

        /// <summary>The networked player hits the local one, as LabFusion reports it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PunchDell(World world, float damage = 1f, byte by = RemoteId) =>
            LocalHealth.RaiseAttackedByPlayer(new Attack { damage = damage }, PlayerDamageReceiver.BodyPart.Chest, new PlayerID(by));

        /// <summary>What went out over the avatar's RPC entities, and who owns the patient.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Describe(World world)
        {
            var parts = new List<string>();
            foreach (string name in EventNames)
            {
                RPCEvent e = Event(world.Player, name);
                if (e != null) parts.Add(name + " " + e.Invocations + "x");
            }
            RPCVector3 target = Target(world.Player);
            if (target != null) parts.Add(TargetName + " " + target.Sets + "x, last " + target.Value);
            NetworkEntity patient = world.Patient != null ? EntityOf(world.Patient) : null;
            if (patient != null) parts.Add("patient owned by " + (patient.IsOwner ? "Dell" : "player " + patient.OwnerSmallID));
            return string.Join("; ", parts);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static NetworkEntity EntityOf(Npc npc) =>
            IMarrowEntityExtender.Cache.TryGet(npc.Entity, out NetworkEntity e) ? e : null;
    }

    /// <summary>Another player on the server, as the local game sees him: "RigManager (Networked)".</summary>
    public sealed class RemotePlayer
    {
        public RigManager Rig { get; private set; }
        public TriggerRefProxy Proxy { get; private set; }
        public Player_Health Health { get; private set; }
        public PhysicsRig Physics { get; private set; }
        public PlayerDamageReceiver Chest { get; private set; }
        public PlayerDamageReceiver Head { get; private set; }

        /// <summary>A rig standing at the point facing -z, registered as a Fusion player, at 40 % health.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static RemotePlayer Spawn(byte smallId, Vector3 feet)
        {
            var p = new RemotePlayer();
            var root = new GameObject("RigManager (Networked)");
            root.transform.position = feet;
            root.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            p.Rig = root.AddComponent<RigManager>();
            p.Proxy = root.AddComponent<TriggerRefProxy>();
            p.Proxy.triggerType = TriggerRefProxy.TriggerType.PLAYER;
            Transform physics = DellRig.Child(root.transform, "PhysicsRig", Vector3.zero);
            p.Physics = physics.gameObject.AddComponent<PhysicsRig>();
            p.Rig.physicsRig = p.Physics;
            p.Chest = DellRig.Receiver(DellRig.Child(physics, "Chest", new Vector3(0f, 1.3f, 0f)), PlayerDamageReceiver.BodyPart.Chest, 0.6f, 0.15f);
            p.Head = DellRig.Receiver(DellRig.Child(physics, "Head", new Vector3(0f, 1.65f, 0f)), PlayerDamageReceiver.BodyPart.Head, 1f, 0.12f);
            p.Proxy.chestTran = p.Chest.transform;
            p.Proxy.targetHead = p.Head.transform;
            p.Health = DellRig.Child(root.transform, "Health", Vector3.zero).gameObject.AddComponent<Player_Health>();
            p.Health.curr_Health = 0.4f * p.Health.max_Health;
            p.Rig.health = p.Health;
            NetworkPlayerManager.AddPlayer(new NetworkPlayer(new PlayerID(smallId), p.Rig));
            return p;
        }
    }
}
