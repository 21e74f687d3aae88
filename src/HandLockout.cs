using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace PelvaBex
{
    /// <summary>
    /// Stops the weapon hand from grabbing or attaching anything while Dell
    /// is equipped and the gun is deployed: GrabLock on, hover sphere radius
    /// 0 and far hover off, re-applied every frame while locked.
    ///
    /// Armed only in the conjunction, and released the frame that goes, so
    /// nothing else - holster, stow, plain possession - is affected.
    /// </summary>
    public static class HandLockout
    {
        // The levers Apply pulls.
        public const bool UseGrabLock = true;
        public const bool UseHoverRadius = true;
        public const bool UseFarHover = true;

        static Il2CppSLZ.Marrow.Hand _locked;
        static float _savedHoverRadius;
        static bool _savedFarHover;

        /// <summary>True while the lock is up. Other files key off this.</summary>
        public static bool IsLocked { get; private set; }

        public static void Tick(MelonLogger.Instance log)
        {
            // All three must hold. Losing any one, such as the gun leaving Deployed, unlocks on
            // the next Tick.
            bool shouldLock = DellHandMount.IsEquipped
                && MediGunCore.State == GunState.Deployed
                && RightHand.Hand != null;
            // Lock and Unlock run only on a change. In between, Apply keeps the settings pinned.
            if (shouldLock && !IsLocked) { Lock(RightHand.Hand, log); }
            else if (!shouldLock && IsLocked) { Unlock(log); }

            // The hand captured at Lock stays the one kept locked, even if RightHand.Hand changes,
            // until the lock is released.
            if (IsLocked && _locked != null) { Apply(_locked); }
        }

        /// <summary>Scene teardown - put the Hand back.</summary>
        public static void ForceRestore(MelonLogger.Instance log)
        {
            if (IsLocked) { Unlock(log); }
        }

        static void Lock(Il2CppSLZ.Marrow.Hand hand, MelonLogger.Instance log)
        {
            _locked = hand;
            // Saved before Apply zeroes them. GrabLock is not saved, and Unlock always sets it
            // false.
            _savedHoverRadius = hand.HoverSphereRadius;
            _savedFarHover = hand.farHoverEnabled;

            // Anything held is dropped first, so the lock starts with an empty hand.
            if (hand.AttachedReceiver != null) { hand.DetachObject(); }
            Apply(hand);
            IsLocked = true;
        }

        static void Apply(Il2CppSLZ.Marrow.Hand hand)
        {
            if (!hand.GrabLock) { hand.GrabLock = true; }
            if (hand.HoverSphereRadius != 0f) { hand.HoverSphereRadius = 0f; }
            if (hand.farHoverEnabled) { hand.farHoverEnabled = false; }
        }

        static void Unlock(MelonLogger.Instance log)
        {
            // Cleared first, so the lock ends even when no hand was recorded.
            IsLocked = false;
            if (_locked == null) { return; }
            _locked.GrabLock = false;
            _locked.HoverSphereRadius = _savedHoverRadius;
            _locked.farHoverEnabled = _savedFarHover;
            _locked = null;
        }
    }
}
