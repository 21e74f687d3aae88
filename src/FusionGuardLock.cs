// Refuses other players' ownership requests for the guard entity, so it stays with the local client.
// A Harmony prefix on EntityOwnershipRequestMessage.OnHandleMessage rejects requests for that entity only.
namespace PelvaBex
{
    using System;
    using System.Reflection;
    using HarmonyLib;
    using LabFusion.Network;
    using LabFusion.Player;
    using MelonLoader;

    public static class FusionGuardLock
    {
        // Live guard entity id only (0 = none).
        public static int GuardEntityId;

        private static bool _hooked;
        private static int _rejected;

        public static void EnsureHooked(MelonLogger.Instance log)
        {
            // Set before patching, so a failed or partial patch is never retried.
            if (_hooked) return;
            _hooked = true;
            try
            {
                MethodInfo target = AccessTools.Method(typeof(EntityOwnershipRequestMessage), "OnHandleMessage");
                MethodInfo prefix = typeof(FusionGuardLock).GetMethod("RequestPrefix", BindingFlags.Static | BindingFlags.NonPublic);
                if (target == null || prefix == null)
                {
                    Say(log, "[own] guard lock MISSING (LabFusion changed) - the guard can still be taken by players' hits"); return;
                }
                new Harmony("medic.medigun.fusionlock").Patch(target, prefix: new HarmonyMethod(prefix));
            }
            catch (Exception e)
            {
                Say(log, "[own] guard lock failed (" + e.GetType().Name + ") - the guard can still be taken by players' hits");
            }
        }

        private static void Say(MelonLogger.Instance log, string msg)
        {
            if (log != null) log.Msg(msg); else MelonLogger.Msg(msg);
        }

        // prefix return false = skip original = no response is ever sent.
        // Any surprise fails OPEN (original runs) - never a crash.
        private static bool RequestPrefix(ReceivedMessage received)
        {
            int guard = GuardEntityId;
            // With no guard set, every ownership request takes the normal path.
            if (guard == 0) return true;
            try
            {
                // If reading the payload throws, the catch below lets the request through.
                EntityPlayerData data = received.ReadData<EntityPlayerData>();
                if (data == null || data.Entity.ID != guard) return true;
                // The local player's own requests are never refused.
                if (data.PlayerID == PlayerIDManager.LocalSmallID) return true;
                _rejected++;
                return false;
            }
            catch
            {
                return true;
            }
        }
    }
}
