// The HighAlert part of the world: HighAlert started with the game, and weapons - a pistol or a
// crowbar - put in an NPC's hands or left lying about. Every method here is kept out of line, so a
// world without HighAlert never loads its assembly.
using System.Runtime.CompilerServices;
using HighAlert;
using HighAlert.Data;
using HighAlert.Interaction;
using HighAlert.MonoBehaviours;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;

namespace PelvaBex.Example
{
    public static class HighAlertWorld
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Start() => HighAlertMod.Start();

        /// <summary>The NPC's mind, made now if HighAlert hasn't yet.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static VoidMind MindOf(Npc npc) => VoidMind.For(npc.Nav);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static NPCHand Hand(Npc npc, bool right) =>
            right ? ((VoidMindPowerLegs)MindOf(npc)).InteractionController.RightHand
                  : ((VoidMindPowerLegs)MindOf(npc)).InteractionController.LeftHand;

        /// <summary>A loaded pistol in the NPC's hand, its fire point facing where he faces.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Gun GiveGun(Npc npc, bool right = true)
        {
            EntityComponents weapon = Weapon("Pistol", WeaponType.Gun, (right ? npc.RightHand : npc.LeftHand).position);
            weapon.transform.rotation = npc.Root.transform.rotation;
            weapon.Gun.rounds = weapon.Gun.magazineSize;
            Hand(npc, right).Attach(weapon);
            return weapon.Gun;
        }

        /// <summary>A crowbar in the NPC's left hand.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void GiveMelee(Npc npc)
        {
            Hand(npc, false).Attach(Weapon("Crowbar", WeaponType.Melee, npc.LeftHand.position));
        }

        /// <summary>A weapon entity: two bodies, and for a gun a fire point ahead of it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static EntityComponents Weapon(string name, WeaponType type, Vector3 at)
        {
            var root = new GameObject(name);
            root.transform.position = at;
            var entity = root.AddComponent<MarrowEntity>();
            entity.Bodies = new Il2CppReferenceArray<MarrowBody>(new[]
            {
                DellRig.Child(root.transform, "Grip", Vector3.zero).gameObject.AddComponent<MarrowBody>(),
                DellRig.Child(root.transform, "Head", new Vector3(0f, 0f, 0.3f)).gameObject.AddComponent<MarrowBody>(),
            });
            var weapon = root.AddComponent<EntityComponents>();
            weapon.WeaponType = type;
            weapon.MarrowEntity = entity;
            if (type == WeaponType.Gun)
            {
                weapon.Gun = root.AddComponent<Gun>();
                weapon.Gun.firePointTransform = DellRig.Child(root.transform, "FirePoint", new Vector3(0f, 0f, 0.2f));
            }
            return weapon;
        }
    }
}
