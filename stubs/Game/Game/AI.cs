// Stand-in for the game's NPC types (Il2CppSLZ.Marrow.AI, Il2CppSLZ.Marrow.PuppetMasta,
// Il2CppPuppetMasta, Il2CppSLZ.Bonelab and the turrets): brains, their behaviours with health and
// sensors, the puppet and its muscles. Nothing thinks or walks here: setters store, and methods
// change the state their names say (a path or a home is recorded, a velocity is kept, an attack is
// counted). Methods the mod patches with Harmony are never inlined.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace UnityEngine
{
    /// <summary>
    /// This ConfigurableJoint is a bare component with no settings that joins nothing, unlike
    /// Unity's, which derives from Joint and constrains its rigidbody to a connected body.
    /// </summary>
    public class ConfigurableJoint : Component { }
}

namespace Il2CppSLZ.Marrow.AI
{
    public class AIBrain : MonoBehaviour
    {
        public BehaviourBaseNav behaviour { get; set; }
        public bool isDead { get; set; }
        public Vector3 Velocity { get; private set; }

        public void SetVelocity(Vector3 velocity) { Velocity = velocity; }

        /// <summary>Health ran out: the brain is dead and its puppet goes limp.</summary>
        public void Die()
        {
            isDead = true;
            PuppetMaster pm = transform.root.GetComponentInChildren<PuppetMaster>(true);
            if (pm != null) pm.state = PuppetMaster.State.Dead;
        }
    }

    /// <summary>What senses and targets see of a player or an NPC.</summary>
    public class TriggerRefProxy : MonoBehaviour
    {
        public enum TriggerType { PLAYER, NPC }
        public enum NpcType { NONE, NULL_RAT, NULL_BODY, FORD, OMNIWHEEL, CRABLET }

        public TriggerType triggerType { get; set; }
        public NpcType npcType { get; set; }
        public Transform chestTran { get; set; }
        public Transform targetHead { get; set; }
    }
}

namespace Il2CppSLZ.Marrow.PuppetMasta
{
    public class BehaviourBaseNav : MonoBehaviour
    {
        public enum MentalState { Rest, Roam, Investigate, Agroed, Engaged }
        public enum LocoState { NONE, UP, GET_UP, Walking, Standing }

        public MentalState mentalState { get; set; } = MentalState.Roam;
        public LocoState locoState { get; set; } = LocoState.Standing;
        public SubBehaviourHealth health { get; set; }
        public SubBehaviourSensors sensors { get; set; }
        public SubBehaviourSfx sfx { get; set; }
        public Transform eyeTran { get; set; }

        public Vector3 homePosition { get; set; }
        public bool homeIsPost { get; set; }
        public bool enableThrowAttack { get; set; }
        public float throwMinRange { get; set; }
        public float throwMaxRange { get; set; }
        public float desiredGunDistance { get; set; } = 8f;
        public float agroedSpeed { get; set; } = 2f;
        public float agroedAngSpeed { get; set; } = 180f;
        public float roamSpeed { get; set; } = 1f;
        public float roamAngSpeed { get; set; } = 120f;

        /// <summary>Where the last SetPath sends it; null once the path is cleared.</summary>
        public Vector3? PathTarget { get; private set; }

        protected internal override void Awake()
        {
            health = new SubBehaviourHealth();
            sensors = new SubBehaviourSensors(this);
            sfx = new SubBehaviourSfx();
        }

        public void SwitchMentalState(MentalState state) { mentalState = state; }
        public void SetPath(Vector3 destination) { PathTarget = destination; }
        public void ClearPath() { PathTarget = null; }

        public void SetHomePosition(Vector3 position, bool moveThere, bool isPost)
        {
            homePosition = position;
            homeIsPost = isPost;
            if (moveThere) PathTarget = position;
        }

        /// <summary>Turns on the given proxy: it becomes the target and the NPC is agroed.</summary>
        public void SetAgro(TriggerRefProxy target) { sensors?.SetAgro(target); }
    }

    public class SubBehaviourHealth
    {
        public float cur_hp { get; set; } = 1f;
        public float cur_arm_lf { get; set; } = 1f;
        public float cur_arm_rt { get; set; } = 1f;
        public float cur_leg_lf { get; set; } = 1f;
        public float cur_leg_rt { get; set; } = 1f;
        public float minHeadImpact { get; set; } = 4f;
        public float minSpineImpact { get; set; } = 6f;
        public float minLimbImpact { get; set; } = 3f;
        public float stun_spine { get; set; }
        public float stun_leg_lf { get; set; }
        public float stun_leg_rt { get; set; }
        public float stun_arm_lf { get; set; }
        public float stun_arm_rt { get; set; }
        public float aggression { get; set; } = 1f;
        public float maxHitPoints { get; set; } = 100f;
    }

    public class SubBehaviourSensors
    {
        private readonly BehaviourBaseNav _nav;

        public SubBehaviourSensors(BehaviourBaseNav nav) { _nav = nav; }

        public TriggerRefProxy selfTrp { get; set; }
        public TriggerRefProxy target { get; set; }
        public List<TriggerRefProxy> TrpList { get; } = new List<TriggerRefProxy>();
        public bool isGrounded { get; set; } = true;

        public Vector3 HipsForwardWorld() => _nav.transform.forward;

        public void AddThreat(TriggerRefProxy threat, float amount)
        {
            if (threat != null && !TrpList.Contains(threat)) TrpList.Add(threat);
        }

        public void RemoveTarget(TriggerRefProxy threat) { TrpList.Remove(threat); }

        public void SetAgro(TriggerRefProxy threat)
        {
            AddThreat(threat, 0f);
            target = threat;
            _nav.mentalState = BehaviourBaseNav.MentalState.Agroed;
        }
    }

    public class SubBehaviourSfx : Il2CppObjectBase { }

    public class PuppetMaster : MonoBehaviour
    {
        public enum State { Alive, Dead, Frozen }

        /// <summary>One body part the puppet drives.</summary>
        public class Muscle
        {
            public Transform transform { get; set; }
        }

        public State state { get; set; }
        public float muscleSpring { get; set; } = 100f;
        public Il2CppReferenceArray<Muscle> muscles { get; set; }
        public int Teleports { get; private set; }

        /// <summary>Puts the whole NPC at the position, turned to the rotation.</summary>
        public void Teleport(Vector3 position, Quaternion rotation, bool moveToTarget)
        {
            Teleports++;
            Transform root = transform.root;
            root.position = position;
            root.rotation = rotation;
        }
    }
}

namespace Il2CppPuppetMasta
{
    /// <summary>A tunable weight.</summary>
    public class Weight
    {
        public float floatValue { get; set; }
    }

    public class BehaviourPuppet : MonoBehaviour
    {
        public enum State { Puppet, Unpinned, GetUp }

        public State state { get; private set; }
        public float immunity { get; private set; }
        public float knockOutDistance { get; set; } = 1f;
        public float getUpDelay { get; set; } = 2f;
        public float minGetUpDuration { get; set; } = 1f;
        public float regainPinSpeed { get; set; } = 1f;
        public Weight collisionResistance { get; set; } = new Weight { floatValue = 1f };

        public void SetState(State next) { state = next; }
        public void BoostImmunity(float amount) { immunity = amount; }
    }

    public class BehaviourPowerLegs : BehaviourBaseNav
    {
        public enum EngagedMode { Walking, GroundDistanceShoot }

        public EngagedMode engagedMode { get; set; }
        public float meleeCooldown { get; set; } = 2f;
        public float meleeRange { get; set; } = 1f;
        public float breakEngagedTargetDistance { get; set; } = 10f;
        public float breakEngagedHomeDistance { get; set; } = 20f;
        public float desiredDistance { get; set; } = 1.5f;
        public float desiredMeleeDistance { get; set; } = 0.8f;
        public float engagedSpeed { get; set; } = 2.5f;
        public float _meleeActiveUntilTime { get; set; }
        public float _cooldownMelee { get; set; }
        public float _unbalancedTimer { get; set; }
        public int _getUpCount { get; set; }
        public int _lifetimeGetups { get; set; }
        public int Attacks { get; private set; }

        public void SwitchEngagedState(EngagedMode mode, bool force) { engagedMode = mode; }
        public void SwitchLocoState(LocoState state, float blend, bool force) { locoState = state; }
        public void ContextAttack() { }
        public void StopContextAttack() { }

        /// <summary>A melee swing: counted, and the swing stays active for half a second.</summary>
        public void TriggerAttack()
        {
            Attacks++;
            _meleeActiveUntilTime = Time.time + 0.5f;
        }
    }
}

namespace Il2CppSLZ.Bonelab
{
    public class BehaviourCrablet : BehaviourBaseNav
    {
        public enum JumpType { Hop, Attack }

        public float jumpCooldown { get; set; } = 1f;
        public JumpType jumpType { get; set; }
        public bool _jumpAttacking { get; set; }
        public bool _headMounted { get; private set; }
        public ConfigurableJoint _faceJoint { get; private set; }
        public TriggerRefProxy _grappleTarget { get; private set; }
        public void Jump(JumpType type) { jumpType = type; }

        /// <summary>Grabs the target's face and holds on.</summary>
        public void AttachToFace(TriggerRefProxy target)
        {
            _headMounted = true;
            _faceJoint = gameObject.AddComponent<ConfigurableJoint>();
            _grappleTarget = target;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DetachFromFace()
        {
            if (_faceJoint != null) Object.Destroy(_faceJoint);
            _faceJoint = null;
            _headMounted = false;
            _grappleTarget = null;
        }

        /// <summary>Back to the pool: the crablet is switched off.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPoolDeInitialize() { transform.root.gameObject.SetActive(false); }

        /// <summary>Starts dying.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillStart()
        {
            AIBrain brain = GetComponentInParent<AIBrain>();
            if (brain != null) brain.Die();
        }
    }

    public class BehaviourOmniwheel : BehaviourBaseNav
    {
        public enum EngagedMode { GroundCharge, GroundDistanceShoot }

        public EngagedMode engagedMode { get; set; }
        public float followDistance { get; set; } = 4f;
        public float meleeCooldown { get; set; } = 1.5f;
        public Gun gun { get; set; }
    }
}

namespace Il2CppSLZ.MLAgents
{
    public class BehaviourBaseTurret : BehaviourBaseNav { }

    public class BehaviourStationaryTurret : BehaviourBaseTurret { }
}

namespace Il2Cpp
{
    public class BehaviourSecurityCam : BehaviourBaseNav { }
}
