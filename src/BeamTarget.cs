using UnityEngine;

namespace PelvaBex
{
    // ONE position to draw the beam at this frame - whichever thing the player is on.
    //
    // There are two sources: TargetFinder (NPCs) and PlayerFinder (players). This picks one
    // of them, so the beam and everything that reads it agree on the same target.
    //
    // Once something is held, it stays held until its finder loses it.
    public static class BeamTarget
    {
        public const bool Verbose = false;

        public enum Kind { None, Npc, Player }

        public static Kind Held { get; private set; } = Kind.None;
        public static bool HasTarget => Held != Kind.None;
        public static bool IsPlayer => Held == Kind.Player;
        public static bool IsNpc => Held == Kind.Npc;

        // The position to aim at. Valid only while HasTarget.
        public static Vector3 AimPoint { get; private set; }

        // True while the held finder reports its aim point as a frozen last-known position.
        public static bool InGrace { get; private set; }

        public static void Tick(MelonLoader.MelonLogger.Instance log)
        {
            // A held target is dropped only when its own finder loses it. A closer target of the
            // other kind never takes over while one is held.
            if (Held == Kind.Npc && !TargetFinder.HasTarget)
            {
                Held = Kind.None;
            }
            if (Held == Kind.Player && !PlayerFinder.HasTarget)
            {
                Held = Kind.None;
            }

            // A lost target can be replaced in the same tick it was dropped.
            if (Held == Kind.None)
            {
                Held = Choose();
            }

            switch (Held)
            {
                case Kind.Npc:
                    AimPoint = TargetFinder.AimPoint;
                    InGrace = TargetFinder.InGrace;
                    break;
                case Kind.Player:
                    AimPoint = PlayerFinder.AimPoint;
                    InGrace = PlayerFinder.InGrace;
                    break;
                default:
                    // With nothing held, AimPoint keeps its last value and must not be read.
                    InGrace = false;
                    break;
            }
        }

        // If both are in sight, take the one closer to where the gun is pointed. If neither is
        // in sight, None, and BeamController turns the effect off.
        private static Kind Choose()
        {
            bool npc = TargetFinder.HasTarget;
            bool player = PlayerFinder.HasTarget;

            if (!npc && !player)
            {
                return Kind.None;
            }

            if (npc && !player)
            {
                return Kind.Npc;
            }

            if (player && !npc)
            {
                return Kind.Player;
            }

            // Ties go to the player: with no muzzle, or when both angles are equal.
            Transform muzzle = DellHandMount.Muzzle;
            if (muzzle == null)
            {
                return Kind.Player;
            }

            float toNpc = AngleTo(muzzle, TargetFinder.AimPoint);
            float toPlayer = AngleTo(muzzle, PlayerFinder.AimPoint);

            return toPlayer <= toNpc ? Kind.Player : Kind.Npc;
        }

        private static float AngleTo(Transform muzzle, Vector3 point)
        {
            return Vector3.Angle(muzzle.forward, point - muzzle.position);
        }

        /// <summary>
        /// AimPoint is left unchanged. The next Tick rechooses from the finders.
        /// </summary>
        public static void Clear()
        {
            Held = Kind.None;
            InGrace = false;
        }
    }
}
