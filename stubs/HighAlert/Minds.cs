// Stand-in for HighAlert's minds (HighAlert, HighAlert.MonoBehaviours): HighAlert gives every NPC
// a mind, cached by the nav it drives, with a behaviour tree and a muscle controller; power legs get
// the humanoid mind with hands that can look for weapons. Each frame every mind thinks once: its
// blackboard learns the nav's target, and a mind whose flee check says so flees. Calming,
// investigating, hearing a broadcast and finding a friend act on the nav when called.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HighAlert.AI;
using HighAlert.Behavior;
using HighAlert.Data;
using HighAlert.Interaction;
using HighAlert.MonoBehaviours;
using Il2CppPuppetMasta;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace HighAlert
{
    public static class HighAlertMod
    {
        public const string Version = "2.4.0";

        /// <summary>
        /// The game starts with HighAlert installed: minds are made anew, and thinking is hooked on
        /// the frame loop.
        /// </summary>
        public static void Start()
        {
            VoidMind.Cache.Clear();
            PlayerLoop.Update += Update;
        }

        private static void Update()
        {
            foreach (AIBrain brain in Object.FindObjectsOfType<AIBrain>())
                if (brain.behaviour != null) VoidMind.For(brain.behaviour);
            foreach (VoidMind mind in VoidMind.Cache.Values)
                if (mind != null && mind.BaseNav != null && mind.BaseNav.health != null && mind.BaseNav.health.cur_hp > 0f)
                    mind.Think();
        }
    }

    public static class PuppetMasterHelper
    {
        /// <summary>The nearest other NPC of the same kind within the radius that is up.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool FindClosestFriend(BehaviourBaseNav nav, float radius, out BehaviourBaseNav friend)
        {
            friend = null;
            TriggerRefProxy self = nav.sensors?.selfTrp;
            float best = radius;
            foreach (AIBrain brain in Object.FindObjectsOfType<AIBrain>())
            {
                BehaviourBaseNav other = brain.behaviour;
                if (other == null || other == nav || brain.isDead || other.sensors?.selfTrp == null) continue;
                if (self != null && other.sensors.selfTrp.npcType != self.npcType) continue;
                float d = Vector3.Distance(other.transform.position, nav.transform.position);
                if (d > best) continue;
                best = d;
                friend = other;
            }
            return friend != null;
        }
    }
}

namespace HighAlert.MonoBehaviours
{
    /// <summary>Values by a key object.</summary>
    public sealed class MindCache<TKey, TValue> where TKey : class
    {
        private readonly Dictionary<TKey, TValue> _items = new Dictionary<TKey, TValue>();

        public IEnumerable<TValue> Values => new List<TValue>(_items.Values);

        public bool TryGet(TKey key, out TValue value) => _items.TryGetValue(key, out value);

        public void Add(TKey key, TValue value) { _items[key] = value; }

        public void Clear() { _items.Clear(); }
    }

    public class MuscleController
    {
        /// <summary>Where the NPC looks; null leaves it to the game.</summary>
        public Vector3? TargetLookDirection { get; set; }
    }

    public class VoidMind : MonoBehaviour
    {
        public const float FleeHealth = 0.35f;
        public const string TargetKey = "Target";

        public static MindCache<BehaviourBaseNav, VoidMind> Cache = new MindCache<BehaviourBaseNav, VoidMind>();

        public BehaviourBaseNav BaseNav { get; private set; }
        public BehaviorTree BehaviorTree { get; } = new BehaviorTree();
        public MuscleController MuscleController { get; } = new MuscleController();
        public bool Fleeing { get; private set; }

        /// <summary>The nav's mind, made the first time: power legs get the humanoid one.</summary>
        public static VoidMind For(BehaviourBaseNav nav)
        {
            if (Cache.TryGet(nav, out VoidMind mind)) return mind;
            mind = nav is BehaviourPowerLegs ? nav.gameObject.AddComponent<VoidMindPowerLegs>() : nav.gameObject.AddComponent<VoidMind>();
            mind.BaseNav = nav;
            mind.BehaviorTree.Blackboard.SetVariable(CommonAIPorts.BehaviourBaseNavPort.Key, nav);
            Cache.Add(nav, mind);
            return mind;
        }

        public void Think()
        {
            BehaviorTree.Blackboard.SetVariable(TargetKey, BaseNav.sensors?.target);
            Fleeing = CheckFleeCondition();
            if (Fleeing) Flee();
        }

        /// <summary>Badly hurt: wants to run.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool CheckFleeCondition() => BaseNav.health != null && BaseNav.health.cur_hp < FleeHealth;

        /// <summary>Drops its target, stops fighting and makes off away from it.</summary>
        private void Flee()
        {
            SubBehaviourSensors sensors = BaseNav.sensors;
            TriggerRefProxy from = sensors?.target;
            if (sensors != null) sensors.target = null;
            BaseNav.SwitchMentalState(BehaviourBaseNav.MentalState.Roam);
            if (from == null) return;
            Vector3 away = BaseNav.transform.position - from.transform.position;
            away.y = 0f;
            BaseNav.SetPath(BaseNav.transform.position + away.normalized * 10f);
        }

        /// <summary>Calms down: no target, back to roaming.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CalmAggression()
        {
            if (BaseNav.sensors != null) BaseNav.sensors.target = null;
            BaseNav.SwitchMentalState(BehaviourBaseNav.MentalState.Roam);
        }

        /// <summary>Goes to look at the point.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Investigate(Vector3 point)
        {
            BaseNav.SwitchMentalState(BehaviourBaseNav.MentalState.Investigate);
            BaseNav.SetPath(point);
        }

        /// <summary>Hears a noise at the point, and goes to look.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveBroadcast(Vector3 point) => Investigate(point);
    }

    /// <summary>The humanoid mind: two hands, and it can look for a weapon to pick up.</summary>
    public class VoidMindPowerLegs : VoidMind
    {
        public const string WantsGripKey = "WantsGrip", TargetGripKey = "TargetGrip";

        public InteractionController InteractionController { get; } = new InteractionController();
        public int GunSearches { get; private set; }
        public int MeleeSearches { get; private set; }

        /// <summary>A humanoid also runs when both its arms are broken.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool CheckFleeCondition() =>
            base.CheckFleeCondition() || (BaseNav.health != null && BaseNav.health.cur_arm_lf <= 0f && BaseNav.health.cur_arm_rt <= 0f);

        public void FindGun()
        {
            GunSearches++;
            WantNearest(WeaponType.Gun);
        }

        public void FindMeleeWeapon()
        {
            MeleeSearches++;
            WantNearest(WeaponType.Melee);
        }

        public void CancelGettingGrip()
        {
            BehaviorTree.Blackboard.SetVariable(WantsGripKey, false);
            BehaviorTree.Blackboard.SetVariable(TargetGripKey, null);
        }

        /// <summary>The nearest free weapon of the kind becomes the grip it wants, if there is one.</summary>
        private void WantNearest(WeaponType kind)
        {
            EntityComponents best = null;
            float bestDistance = float.PositiveInfinity;
            foreach (EntityComponents weapon in Object.FindObjectsOfType<EntityComponents>())
            {
                if (weapon.WeaponType != kind || weapon.Holder != null) continue;
                float d = Vector3.Distance(weapon.transform.position, BaseNav.transform.position);
                if (d >= bestDistance) continue;
                bestDistance = d;
                best = weapon;
            }
            if (best == null) return;
            BehaviorTree.Blackboard.SetVariable(WantsGripKey, true);
            BehaviorTree.Blackboard.SetVariable(TargetGripKey, best);
        }
    }
}
