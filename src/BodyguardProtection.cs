/*
 * Harmony patches that feed crablet and damage events into Bodyguard and ThreatBook. One prefix
 * can cancel BehaviourCrablet.DetachFromFace, and two others hand a crablet to Bodyguard.Forsake
 * when it is de-initialized by its pool or starts dying. Two postfixes on ReceiveAttack, one for
 * the player's damage receiver and one for NPC muscles, act only while DellHandMount.IsEquipped.
 * They skip attacks with no positive damage or no proxy, and sort each hit by whether the
 * attacking proxy lies under the player's rig. Every hook catches its own exceptions, so a failure
 * never propagates into the game's method.
 */
using HarmonyLib;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.PuppetMasta;

namespace PelvaBex
{
    [HarmonyPatch(typeof(BehaviourCrablet), nameof(BehaviourCrablet.DetachFromFace))]
    internal static class CrabletPatches
    {
        /// <summary>
        /// Returning false makes Harmony skip the original DetachFromFace, so the crablet stays
        /// attached whenever Bodyguard.ShouldHoldOn is true; on an exception it returns true and
        /// the detach proceeds as normal.
        /// </summary>
        private static bool Prefix(BehaviourCrablet __instance)
        {
            try { return !Bodyguard.ShouldHoldOn(__instance); }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(BehaviourCrablet), nameof(BehaviourCrablet.OnPoolDeInitialize))]
    internal static class CrabletDespawnPatch
    {
        /// <summary>
        /// As a prefix, Forsake sees the crablet before the pool's de-initialization runs.
        /// </summary>
        private static void Prefix(BehaviourCrablet __instance)
        {
            try { Bodyguard.Forsake(__instance); }
            catch { }
        }
    }

    [HarmonyPatch(typeof(BehaviourCrablet), nameof(BehaviourCrablet.KillStart))]
    internal static class CrabletDeathPatch
    {
        private static void Prefix(BehaviourCrablet __instance)
        {
            try { Bodyguard.Forsake(__instance); }
            catch { }
        }
    }

    // Damage hooks: record who hits the player, the guard, or is hit by the player.
    internal static class DamagePatches
    {
        // A proxy without a brain counts as an attacker; an AI only while it is aggressive.
        private static bool RealAttacker(TriggerRefProxy by)
        {
            // Any exception while reading the brain counts the proxy as an attacker, the same as
            // having no brain; a brain with no behaviour never counts.
            try
            {
                AIBrain b = by.GetComponentInParent<AIBrain>();
                if (b == null)
                    return true;
                BehaviourBaseNav nav = b.behaviour;
                if (nav == null)
                    return false;
                BehaviourBaseNav.MentalState m = nav.mentalState;
                return m == BehaviourBaseNav.MentalState.Agroed
                    || m == BehaviourBaseNav.MentalState.Engaged;
            }
            catch { return true; }
        }

        [HarmonyPatch(typeof(PlayerDamageReceiver), nameof(PlayerDamageReceiver.ReceiveAttack))]
        private static class PlayerHit
        {
            private static void Postfix(PlayerDamageReceiver __instance, Attack __0)
            {
                if (!DellHandMount.IsEquipped)
                    return;
                try
                {
                    Attack atk = __0;
                    if (atk == null || atk.damage <= 0f)
                        return;

                    TriggerRefProxy by = atk.proxy;
                    if (by == null)
                        return;

                    RigManager player = BoneLib.Player.RigManager;
                    RigManager owner  = __instance.GetComponentInParent<RigManager>();
                    if (player == null || owner == null)
                        return;

                    // IsChildOf is also true for the rig root itself, so any proxy anywhere in the
                    // player's own hierarchy counts as the player's.
                    bool fromPlayer = by.transform.IsChildOf(player.transform);

                    if (owner == player)
                    {
                        // A hit on the player counts only if it comes from outside the player's
                        // rig, not from the guard's own proxy, and from a proxy RealAttacker
                        // accepts; an ally that passes is reported to Bodyguard.Betrayed before
                        // being registered.
                        if (!fromPlayer && by != Bodyguard.GuardTrp && DamagePatches.RealAttacker(by))
                        {
                            if (Bodyguard.IsAlly(by))
                                Bodyguard.Betrayed(by);
                            ThreatBook.Register(by, "hit Dell");
                        }
                    }
                    else if (fromPlayer)
                    {
                        // Another rig was hit by the player; the first TriggerRefProxy under it,
                        // inactive ones included, stands for that rig in ThreatBook.
                        TriggerRefProxy victim = owner.GetComponentInChildren<TriggerRefProxy>(true);
                        if (victim != null)
                            ThreatBook.Register(victim, "Dell hit them");
                    }
                }
                catch { }
            }
        }

        [HarmonyPatch(typeof(MuscleCollisionBroadcaster), nameof(MuscleCollisionBroadcaster.ReceiveAttack))]
        private static class NpcHit
        {
            private static void Postfix(MuscleCollisionBroadcaster __instance, Attack __0)
            {
                if (!DellHandMount.IsEquipped)
                    return;
                try
                {
                    Attack atk = __0;
                    if (atk == null || atk.damage <= 0f)
                        return;

                    TriggerRefProxy by = atk.proxy;
                    if (by == null)
                        return;

                    RigManager player = BoneLib.Player.RigManager;
                    if (player == null)
                        return;

                    AIBrain owner = __instance.GetComponentInParent<AIBrain>();
                    if (owner == null)
                        return;

                    bool fromPlayer = by.transform.IsChildOf(player.transform);

                    // A GuardId of 0 is treated as no guard. The checks run in this order so that
                    // a hit on the guard by someone else is handled and returns before the
                    // player-hit branch below.
                    if (!fromPlayer && Bodyguard.GuardId != 0
                        && owner.GetInstanceID() == Bodyguard.GuardId)
                    {
                        if (DamagePatches.RealAttacker(by))
                            ThreatBook.Register(by, "hit Dell's guard");
                        return;
                    }

                    // The guard's own proxy landed a hit on this NPC; it goes to GuardLanded
                    // instead of ThreatBook.
                    if (!fromPlayer && Bodyguard.GuardId != 0 && by == Bodyguard.GuardTrp)
                    {
                        Bodyguard.GuardLanded(owner);
                        return;
                    }

                    // From here on only hits by the player on an NPC with sensors remain; hits on
                    // the guard or on an ally are then skipped, so the player's own blows never
                    // mark them as threats.
                    if (!fromPlayer || owner.behaviour == null || owner.behaviour.sensors == null)
                        return;

                    if (Bodyguard.GuardId != 0 && owner.GetInstanceID() == Bodyguard.GuardId)
                        return;

                    if (Bodyguard.IsAlly(owner))
                        return;

                    TriggerRefProxy victim = owner.behaviour.sensors.selfTrp;
                    if (victim != null)
                        ThreatBook.Register(victim, "Dell hit it");
                }
                catch { }
            }
        }
    }
}
