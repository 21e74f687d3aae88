using MelonLoader;
using UnityEngine;

namespace PelvaBex
{
    /// <summary>
    /// Revives a downed player through the avatar's Fusion SDK entity: the patient's position goes
    /// out on the beam target entity, then MediGunReviveTest fires. Needs LabFusion.
    /// </summary>
    public static class SdkRevive
    {
        /// <summary>Seconds after a fire before the next one may go out.</summary>
        public const float CooldownSeconds = 1f;

        static float _readyAt;

        /// <summary>
        /// Fusion is checked first, so without it nothing below touches a Fusion type.
        /// </summary>
        public static bool CanFire => FusionDetect.IsPresent && ReviveBound() && Time.time >= _readyAt;

        public static bool Fire(Vector3 worldPos, MelonLogger.Instance log)
        {
            FusionBridge.BroadcastReviveTest(worldPos);
            _readyAt = Time.time + CooldownSeconds;
            return true;
        }

        /// <summary>Clears the cooldown, so a new avatar can fire at once.</summary>
        public static void Reset()
        {
            _readyAt = 0f;
        }

        /// <summary>
        /// NoInlining keeps the bridge's Fusion field out of CanFire, so it is only resolved once
        /// Fusion is known to be present.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static bool ReviveBound() => FusionBridge.IsReviveTestBound;
    }
}
