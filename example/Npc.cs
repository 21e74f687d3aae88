// An NPC as the game builds one: the brain and its behaviour (power legs, omniwheel or crablet)
// with health and sensors, the puppet and its PuppetMaster, the marrow entity, a proxy, and body
// parts (Pelvis, Spine, Chest, Head, two hands) with rigidbodies, colliders and collision
// broadcasters.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppPuppetMasta;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace PelvaBex.Example
{
    public enum NpcKind { PowerLegs, Omniwheel, Crablet }

    public sealed class Npc
    {
        public GameObject Root { get; private set; }
        public AIBrain Brain { get; private set; }
        public BehaviourBaseNav Nav { get; private set; }
        public SubBehaviourHealth Health => Nav.health;
        public SubBehaviourSensors Sensors => Nav.sensors;
        public TriggerRefProxy Proxy { get; private set; }
        public PuppetMaster PuppetMaster { get; private set; }
        public BehaviourPuppet Puppet { get; private set; }
        public MarrowEntity Entity { get; private set; }
        public Transform Chest { get; private set; }
        public Transform Head { get; private set; }
        public Rigidbody LeftHand { get; private set; }
        public Rigidbody RightHand { get; private set; }
        public MuscleCollisionBroadcaster ChestBroadcaster { get; private set; }

        public BehaviourPowerLegs Legs => Nav as BehaviourPowerLegs;
        public BehaviourOmniwheel Omniwheel => Nav as BehaviourOmniwheel;
        public BehaviourCrablet Crablet => Nav as BehaviourCrablet;

        /// <summary>
        /// An NPC standing with its feet at the point, turned yaw degrees about y (0 faces +z).
        /// </summary>
        public static Npc Spawn(string name, Vector3 feet, float yaw = 0f, NpcKind kind = NpcKind.PowerLegs,
            TriggerRefProxy.NpcType type = TriggerRefProxy.NpcType.NULL_BODY)
        {
            var n = new Npc();
            n.Root = new GameObject(name);
            n.Root.transform.position = feet;
            n.Root.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            n.Brain = n.Root.AddComponent<AIBrain>();
            n.Entity = n.Root.AddComponent<MarrowEntity>();
            n.Nav = kind == NpcKind.Omniwheel ? n.Root.AddComponent<BehaviourOmniwheel>()
                  : kind == NpcKind.Crablet ? n.Root.AddComponent<BehaviourCrablet>()
                  : (BehaviourBaseNav)n.Root.AddComponent<BehaviourPowerLegs>();
            n.Brain.behaviour = n.Nav;
            n.Puppet = n.Root.AddComponent<BehaviourPuppet>();
            n.PuppetMaster = n.Root.AddComponent<PuppetMaster>();

            float scale = kind == NpcKind.Crablet ? 0.25f : 1f;
            var muscles = new List<PuppetMaster.Muscle>();
            var bodies = new List<MarrowBody>();
            Transform Part(string part, Vector3 at, float radius)
            {
                Transform t = DellRig.Child(n.Root.transform, part, at * scale);
                t.gameObject.layer = World.NpcLayer;
                t.gameObject.AddComponent<Rigidbody>();
                t.gameObject.AddComponent<SphereCollider>().radius = radius * scale;
                t.gameObject.AddComponent<MuscleCollisionBroadcaster>();
                bodies.Add(t.gameObject.AddComponent<MarrowBody>());
                muscles.Add(new PuppetMaster.Muscle { transform = t });
                return t;
            }
            Part("Pelvis", new Vector3(0f, 0.95f, 0f), 0.15f);
            Part("Spine", new Vector3(0f, 1.15f, 0f), 0.15f);
            n.Chest = Part("Chest", new Vector3(0f, 1.35f, 0f), 0.18f);
            n.Head = Part("Head", new Vector3(0f, 1.65f, 0f), 0.12f);
            n.LeftHand = Part("Hand_L", new Vector3(-0.35f, 1.0f, 0.1f), 0.06f).GetComponent<Rigidbody>();
            n.RightHand = Part("Hand_R", new Vector3(0.35f, 1.0f, 0.1f), 0.06f).GetComponent<Rigidbody>();
            n.ChestBroadcaster = n.Chest.GetComponent<MuscleCollisionBroadcaster>();
            n.PuppetMaster.muscles = new Il2CppReferenceArray<PuppetMaster.Muscle>(muscles.ToArray());
            n.Entity.Bodies = new Il2CppReferenceArray<MarrowBody>(bodies.ToArray());
            n.Nav.eyeTran = DellRig.Child(n.Root.transform, "Eyes", new Vector3(0f, 1.7f, 0.1f) * scale);

            n.Proxy = DellRig.Child(n.Root.transform, "TriggerRef", Vector3.zero).gameObject.AddComponent<TriggerRefProxy>();
            n.Proxy.triggerType = TriggerRefProxy.TriggerType.NPC;
            n.Proxy.npcType = kind == NpcKind.Crablet ? TriggerRefProxy.NpcType.CRABLET : type;
            n.Proxy.chestTran = n.Chest;
            n.Proxy.targetHead = n.Head;
            n.Sensors.selfTrp = n.Proxy;
            n.Nav.homePosition = feet;
            return n;
        }

        /// <summary>Turns on a target: it becomes the target and the NPC is agroed.</summary>
        public void AgroAt(TriggerRefProxy target) => Nav.SetAgro(target);

        /// <summary>Moves the whole NPC so its feet stand at the point.</summary>
        public void MoveTo(Vector3 feet) => Root.transform.position = feet;

        /// <summary>Knocked over onto its back, its chest at the point.</summary>
        public void LieDown(Vector3 chestAt)
        {
            Root.transform.rotation = Root.transform.rotation * Quaternion.Euler(-90f, 0f, 0f);
            Root.transform.position += chestAt - Chest.position;
        }

        /// <summary>Health run out, as a fatal hit leaves it.</summary>
        public void Down()
        {
            Health.cur_hp = 0f;
            Brain.Die();
        }

        /// <summary>A hit from an attacker through the chest's collision broadcaster.</summary>
        public void Hit(float damage, TriggerRefProxy by) =>
            ChestBroadcaster.ReceiveAttack(new Attack { damage = damage, proxy = by, collider = Chest.GetComponent<Collider>() });
    }
}
