// Stand-in for HighAlert's hands and weapons (HighAlert.Interaction, HighAlert.Data): a humanoid
// mind's two hands, what each holds, the collisions it ignores, and the weapon description on a
// weapon entity.
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;

namespace HighAlert.Data
{
    public enum WeaponType { None, Gun, Melee }

    /// <summary>What a weapon entity is: on the weapon's root object.</summary>
    public class EntityComponents : MonoBehaviour
    {
        public Gun Gun { get; set; }
        public WeaponType WeaponType { get; set; }
        public MarrowEntity MarrowEntity { get; set; }

        /// <summary>The hand holding it, or null.</summary>
        public Interaction.NPCHand Holder { get; internal set; }
    }
}

namespace HighAlert.Interaction
{
    using HighAlert.Data;

    public class InteractionController
    {
        public NPCHand LeftHand { get; } = new NPCHand();
        public NPCHand RightHand { get; } = new NPCHand();
    }

    public class NPCHand
    {
        private readonly HashSet<MarrowBody> _ignored = new HashSet<MarrowBody>();

        public bool HasAttachedGrip => AttachedEntityComponents != null;
        public EntityComponents AttachedEntityComponents { get; private set; }

        /// <summary>The bodies this hand doesn't collide with.</summary>
        public IReadOnlyCollection<MarrowBody> IgnoredBodies => _ignored;

        public void Attach(EntityComponents weapon)
        {
            Detach();
            AttachedEntityComponents = weapon;
            weapon.Holder = this;
        }

        public void Detach()
        {
            if (AttachedEntityComponents != null) AttachedEntityComponents.Holder = null;
            AttachedEntityComponents = null;
        }

        public void IgnoreCollision(MarrowBody body, bool ignore)
        {
            if (ignore) _ignored.Add(body);
            else _ignored.Remove(body);
        }
    }
}
