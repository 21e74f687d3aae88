// Stand-in for HighAlert's AI nodes (HighAlert.AI, HighAlert.AI.Tasks, HighAlert.Combat): the
// agro condition, the blackboard port to the nav, the gun nodes - pick the hand holding a gun,
// report it loaded, turn its fire point to the blackboard's target - and the instant reload.
using System.Runtime.CompilerServices;
using HighAlert.Behavior;
using HighAlert.Interaction;
using HighAlert.MonoBehaviours;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace HighAlert.AI
{
    /// <summary>A typed blackboard variable.</summary>
    public sealed class Port<T> where T : class
    {
        public Port(string key) { Key = key; }

        public string Key { get; }

        public T GetValue(Blackboard blackboard) => blackboard?.GetVariable(Key) as T;
    }

    public static class CommonAIPorts
    {
        public static readonly Port<BehaviourBaseNav> BehaviourBaseNavPort = new Port<BehaviourBaseNav>("BaseNav");
        public static readonly Port<NPCHand> UsingHandPort = new Port<NPCHand>("UsingHand");
    }

    /// <summary>Met while the NPC is agroed at a target.</summary>
    public class AgroCondition : Node
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool EvaluateCondition(NodeInput input)
        {
            BehaviourBaseNav nav = CommonAIPorts.BehaviourBaseNavPort.GetValue(input.Blackboard);
            return nav != null && nav.mentalState == BehaviourBaseNav.MentalState.Agroed;
        }

        protected override NodeStatus OnTick(NodeInput input) => EvaluateCondition(input) ? NodeStatus.Success : NodeStatus.Failure;
    }

    /// <summary>Makes the hand that holds a gun the one in use, the right one first.</summary>
    public class SelectGunHandAsUsingTask : Node
    {
        protected override NodeStatus OnTick(NodeInput input)
        {
            BehaviourBaseNav nav = CommonAIPorts.BehaviourBaseNavPort.GetValue(input.Blackboard);
            NPCHand hand = null;
            if (nav != null && VoidMind.Cache.TryGet(nav, out VoidMind mind) && mind is VoidMindPowerLegs legs)
                hand = GunIn(legs.InteractionController.RightHand) != null ? legs.InteractionController.RightHand
                     : GunIn(legs.InteractionController.LeftHand) != null ? legs.InteractionController.LeftHand : null;
            input.Blackboard.SetVariable(CommonAIPorts.UsingHandPort.Key, hand);
            return hand != null ? NodeStatus.Success : NodeStatus.Failure;
        }

        internal static Gun GunIn(NPCHand hand) => hand?.AttachedEntityComponents?.Gun;
    }

    /// <summary>Met while the gun in the hand in use has a round in it.</summary>
    public class GunIsLoadedCondition : Node
    {
        protected override NodeStatus OnTick(NodeInput input)
        {
            Gun gun = SelectGunHandAsUsingTask.GunIn(CommonAIPorts.UsingHandPort.GetValue(input.Blackboard));
            return gun != null && gun.rounds > 0 ? NodeStatus.Success : NodeStatus.Failure;
        }
    }
}

namespace HighAlert.AI.Tasks
{
    /// <summary>Turns the fire point of the gun in use toward the target, at TurnSpeed.</summary>
    public class AimTask : Node
    {
        public const float TurnSpeed = 180f;   // degrees a second

        protected override NodeStatus OnTick(NodeInput input)
        {
            Gun gun = SelectGunHandAsUsingTask.GunIn(CommonAIPorts.UsingHandPort.GetValue(input.Blackboard));
            var target = input.Blackboard.GetVariable(VoidMind.TargetKey) as TriggerRefProxy;
            if (gun == null || gun.firePointTransform == null || target == null) return NodeStatus.Failure;

            Transform fire = gun.firePointTransform;
            Vector3 at = target.chestTran != null ? target.chestTran.position : target.transform.position;
            Vector3 want = (at - fire.position).normalized;
            float angle = Vector3.Angle(fire.forward, want);
            float step = TurnSpeed * input.DeltaTime;
            if (angle <= step)
            {
                fire.rotation = Quaternion.LookRotation(want, Vector3.up);
                return NodeStatus.Success;
            }
            fire.rotation = Quaternion.AngleAxis(step, Vector3.Cross(fire.forward, want)) * fire.rotation;
            return NodeStatus.Running;
        }
    }
}

namespace HighAlert.Combat
{
    public static class NPCGunManager
    {
        public static int Loads { get; private set; }

        /// <summary>Fills the magazine at once.</summary>
        public static void InstantLoad(Gun gun)
        {
            Loads++;
            gun.rounds = gun.magazineSize;
        }
    }
}
