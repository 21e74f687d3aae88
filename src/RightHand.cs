using MelonLoader;

namespace PelvaBex
{
    /// <summary>
    /// The local player's right hand, the one the Medi-Gun sits on. Polled by Main on its mount
    /// check, so a new rig's hand is picked up within CheckInterval.
    /// </summary>
    public static class RightHand
    {
        /// <summary>Null while there is no local rig.</summary>
        public static Il2CppSLZ.Marrow.Hand Hand { get; private set; }

        /// <summary>True while the hand holds something. A failed read counts as empty.</summary>
        public static bool IsHolding
        {
            get
            {
                try { return Hand != null && Hand.AttachedReceiver != null; }
                catch { return false; }
            }
        }

        public static void Poll(MelonLogger.Instance log)
        {
            // A read that throws leaves no hand, so nothing is locked or gated on a stale one.
            try { Hand = global::BoneLib.Player.RightHand; }
            catch { Hand = null; }
        }
    }
}
