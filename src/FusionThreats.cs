/*
 * Watches for other players hitting the local player and adds each attacker's rig proxy to
 * ThreatBook with the reason "hit Medic". EnsureHooked and Unhook add or remove one handler on
 * LocalHealth.OnAttackedByPlayer, and the _hooked flag makes repeated calls do nothing.
 */
using System;
using HarmonyLib;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using MelonLoader;
using UnityEngine;

namespace PelvaBex
{
    // Records players who actually damaged the local player in the threat book.
    public static class FusionThreats
    {
        private static bool _hooked;

        public static void EnsureHooked()
        {
            if (_hooked) return;
            _hooked = true;
            LocalHealth.OnAttackedByPlayer += new Action<Attack, PlayerDamageReceiver.BodyPart, PlayerID>(OnAttacked);
        }

        public static void Unhook()
        {
            if (!_hooked) return;
            _hooked = false;
            // A new delegate still removes the handler, because delegates to the same static
            // method compare equal.
            LocalHealth.OnAttackedByPlayer -= new Action<Attack, PlayerDamageReceiver.BodyPart, PlayerID>(OnAttacked);
        }

        private static void OnAttacked(Attack attack, PlayerDamageReceiver.BodyPart part, PlayerID id)
        {
            // Any exception is swallowed so that it never reaches the code that raised the event.
            try
            {
                if (attack == null || attack.damage <= 0f) return; // only actual hits record
                if (id == null || id.IsMe)       return; // never ourselves
                NetworkPlayer np = null;
                // A hit from a player who is not in the player manager, or who has no rig proxy,
                // is not recorded.
                if (!NetworkPlayerManager.TryGetPlayer(id.SmallID, out np) || np == null) return;
                TriggerRefProxy p = np.RigRefs?.Proxy;
                if (p != null) ThreatBook.Register(p, "hit Medic");
            }
            catch { }
        }
    }
}
