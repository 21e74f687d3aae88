// Stand-in for the game's player-side types (Il2CppSLZ.Marrow and its Warehouse, SceneStreaming,
// Interaction, Combat and Data namespaces): the rig, its health and hands, the controllers, damage
// receivers, guns, constraints, barcodes and the level loader. Setters store; methods change the
// state their names say. Methods the mod patches with Harmony are never inlined.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class RigManager : MonoBehaviour
    {
        public Health health { get; set; }
        public PhysicsRig physicsRig { get; set; }
        public AvatarCrateReference AvatarCrate { get; set; }
    }

    public class PhysicsRig : MonoBehaviour
    {
        public bool shutdown { get; set; }
        public bool ragdolled { get; set; }

        public void TurnOnRig() { shutdown = false; }
        public void UnRagdollRig() { ragdolled = false; }
    }

    public class Health : MonoBehaviour
    {
        /// <summary>Where TeleportToCheckpoint puts the rig.</summary>
        public Vector3 checkpoint { get; set; }
        public int Teleports { get; private set; }

        public virtual void SetFullHealth() { }

        public void TeleportToCheckpoint()
        {
            Teleports++;
            RigManager rig = GetComponentInParent<RigManager>();
            if (rig != null) rig.transform.position = checkpoint;
        }
    }

    public class Player_Health : Health
    {
        public float max_Health { get; set; } = 10f;
        public float curr_Health { get; set; } = 10f;
        public bool alive { get; set; } = true;
        public int VignetteResets { get; private set; }

        public override void SetFullHealth()
        {
            curr_Health = max_Health;
            alive = true;
        }

        public void ResetVigMaterial() { VignetteResets++; }

        /// <summary>Negative damage heals, with no upper clamp; reaching 0 kills.</summary>
        public void TakeDamage(float damage)
        {
            curr_Health -= damage;
            if (curr_Health > 0f) return;
            curr_Health = 0f;
            alive = false;
        }
    }

    /// <summary>What a hand holds on to.</summary>
    public class Grip : MonoBehaviour { }

    public class Hand : MonoBehaviour
    {
        public float HoverSphereRadius { get; set; } = 0.2f;
        public bool farHoverEnabled { get; set; } = true;
        public bool GrabLock { get; set; }
        public Grip AttachedReceiver { get; private set; }
        public int Detaches { get; private set; }

        /// <summary>Takes hold of a grip, unless grabbing is locked.</summary>
        public bool AttachObject(Grip grip)
        {
            if (GrabLock) return false;
            AttachedReceiver = grip;
            return true;
        }

        public void DetachObject()
        {
            Detaches++;
            AttachedReceiver = null;
        }
    }

    /// <summary>A tracked controller; the host sets the button states.</summary>
    public class OpenController : MonoBehaviour
    {
        public bool BButtonDown;
        public bool TriggerDown;
        public bool GripDown;
        public bool ThumbStickDown;

        public bool GetBButton() => BButtonDown;
        public bool GetPrimaryInteractionButton() => TriggerDown;
        public bool GetSecondaryInteractionButton() => GripDown;
        public bool GetThumbStick() => ThumbStickDown;
    }

    public class PlayerDamageReceiver : MonoBehaviour
    {
        public enum BodyPart { Head, Chest, Pelvis, ArmLeft, ArmRight, LegLeft, LegRight }

        public BodyPart bodyPart { get; set; }
        public float damageMultiplier { get; set; } = 1f;

        /// <summary>The rig's health changes by the damage times this part's multiplier.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveAttack(Attack attack)
        {
            if (attack == null) return;
            RigManager rig = GetComponentInParent<RigManager>();
            if (rig != null && rig.health is Player_Health health)
                health.TakeDamage(attack.damage * damageMultiplier);
        }
    }

    public class Gun : MonoBehaviour
    {
        public Transform firePointTransform { get; set; }
        public int magazineSize { get; set; } = 12;
        /// <summary>Rounds left in the magazine.</summary>
        public int rounds { get; set; }
        public bool TriggerHeld { get; private set; }
        public int ShotsFired { get; private set; }

        /// <summary>Pulls the trigger: a round goes out if there is one.</summary>
        public void Fire()
        {
            TriggerHeld = true;
            if (rounds <= 0) return;
            rounds--;
            ShotsFired++;
        }

        public void CeaseFire() { TriggerHeld = false; }
    }

    public class ConstraintTracker : MonoBehaviour
    {
        public bool Deleted { get; private set; }

        public void DeleteConstraint() { Deleted = true; }
    }
}

namespace Il2CppSLZ.Marrow.Warehouse
{
    public class Barcode
    {
        public Barcode(string id) { ID = id; }

        public string ID { get; }
    }

    public class AvatarCrateReference
    {
        public AvatarCrateReference(string barcode) { Barcode = new Barcode(barcode); }

        public Barcode Barcode { get; }
    }
}

namespace Il2CppSLZ.Marrow.SceneStreaming
{
    public static class SceneStreamer
    {
        private static readonly List<(string Level, string LoadScreen)> _loads = new List<(string, string)>();

        /// <summary>Every level load asked for in this world, oldest first.</summary>
        public static IReadOnlyList<(string Level, string LoadScreen)> Loads => _loads;

        public static void Load(Barcode level, Barcode loadScreen) { _loads.Add((level?.ID, loadScreen?.ID)); }

        internal static void Clear() { _loads.Clear(); }
    }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    public class MarrowBody : MonoBehaviour { }

    public class MarrowEntity : MonoBehaviour
    {
        public Il2CppReferenceArray<MarrowBody> Bodies { get; set; }
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    public enum AttackType { Blunt, Piercing, Stabbing, Slicing }
}

namespace Il2CppSLZ.Marrow.Combat
{
    public class Attack
    {
        public float damage { get; set; }
        public TriggerRefProxy proxy { get; set; }
        public AttackType attackType { get; set; }
        public Vector3 origin { get; set; }
        public Vector3 direction { get; set; }
        public Vector3 normal { get; set; }
        public bool backFacing { get; set; }
        public Collider collider { get; set; }
    }

    /// <summary>Passes hits on a body part to its NPC.</summary>
    public class MuscleCollisionBroadcaster : MonoBehaviour
    {
        public float damageMultiplier { get; set; } = 1f;

        /// <summary>
        /// The NPC's health falls by the damage (times this part's multiplier) as a share of its
        /// max hit points; negative damage heals with no upper clamp, and reaching 0 downs it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveAttack(Attack attack)
        {
            if (attack == null) return;
            AIBrain brain = GetComponentInParent<AIBrain>();
            if (brain == null || brain.behaviour == null || brain.behaviour.health == null) return;
            var health = brain.behaviour.health;
            health.cur_hp -= attack.damage * damageMultiplier / Mathf.Max(health.maxHitPoints, 0.01f);
            if (health.cur_hp > 0f) return;
            health.cur_hp = 0f;
            brain.Die();
        }
    }
}
