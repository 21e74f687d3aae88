using System;
using System.Collections.Generic;
using MelonLoader;
using Il2CppSLZ.Marrow.AI;
using UnityEngine;

namespace PelvaBex
{
    /// <summary>
    /// Picks the NPC the beam aims at - and drops them again when the
    /// trigger is released. The NPC twin of PlayerFinder.
    ///
    /// Lost-target grace: a held target that goes out of sight is kept for
    /// a short window, and one that goes out of range for the bodyguard's
    /// leash window, before it is dropped. Downed NPCs stay targets: the
    /// beam revives them.
    /// </summary>
    public static class TargetFinder
    {
        /// <summary>
        /// These are the reasons a candidate is rejected. Only Range and Los get a grace period,
        /// and Gone and Arc drop at once.
        /// </summary>
        enum Fail { None, Gone, Range, Arc, Los }

        public const float RosterInterval = 1f;
        public const float MaxRange = 5f;
        public const float MaxArc = 90f;
        public const float LosGrace = 2f;
        public static AIBrain Current { get; private set; }
        public static bool HasTarget => Current != null;
        /// <summary>Where on the body to aim, and therefore where the beam projects.</summary>
        public static Vector3 AimPoint { get; private set; }
        /// <summary>The lost-target grace window is open.</summary>
        public static bool InGrace { get; private set; }
        /// <summary>The held target is out of range and the range grace is running.</summary>
        public static bool InRangeGrace { get; private set; }

        static float _lostSince = -1f;
        static float _nextRoster;
        static readonly List<AIBrain> _brains = new List<AIBrain>();

        public static void Tick(MelonLogger.Instance log)
        {
            // Letting go of the trigger or unequipping drops the target at once, with no grace.
            if (!DellHandMount.IsEquipped || DellHandMount.Muzzle == null
             || !MediGunCore.IsFiring)
            {
                Drop();
                return;
            }
            var muzzle = DellHandMount.Muzzle;
            RefreshRoster();

            if (Current != null)
            {
                Vector3 p;
                // A held target skips the arc test, so it stays even when it moves behind the
                // muzzle, as long as it is in range and in sight.
                var f = Check(Current, muzzle, out p, checkArc: false);
                if (f == Fail.None)
                {
                    AimPoint = p;
                    _lostSince = -1f;
                    InGrace = false;
                    InRangeGrace = false;
                    return;
                }

                // The aim point stays where it was last seen while the grace runs. The window
                // counts from the first failed tick, whichever reason fails later on.
                if (_lostSince < 0f) _lostSince = Time.time;
                InGrace = true;
                InRangeGrace = f == Fail.Range;
                if (Time.time - _lostSince < GraceFor(f)) return;
                // After a drop, the code goes on to search for a new target in the same tick.
                Drop();
            }

            InGrace = false;
            InRangeGrace = false;
            int best = FindBest(muzzle);
            if (best < 0) return;

            Current = _brains[best];
            _lostSince = -1f;
        }

        static float GraceFor(Fail f)
            => f == Fail.Range ? Bodyguard.LeashGrace : f == Fail.Los ? LosGrace : 0f;

        static void Drop()
        {
            _lostSince = -1f;
            InGrace = false;
            InRangeGrace = false;
            Current = null;
        }

        // The best candidate is the one nearest the centre of the gun's aim.
        static int FindBest(Transform muzzle)
        {
            int best = -1;
            // 999 sits above any possible angle and any accepted distance, so the first passing
            // candidate always wins.
            float bestAngle = 999f, bestDist = 999f;
            Vector3 bestPoint = Vector3.zero;
            for (int i = 0; i < _brains.Count; i++)
            {
                Vector3 p;
                if (Check(_brains[i], muzzle, out p, checkArc: true) != Fail.None)
                    continue;
                var d = p - muzzle.position;
                float a = Vector3.Angle(muzzle.forward, d);
                float dist = d.magnitude;
                // Within 0.5 degrees of the best, the nearer one wins, as in PlayerFinder.
                if (PlayerFinder.NearerTheAim(a, dist, bestAngle, bestDist))
                {
                    best = i; bestAngle = a; bestDist = dist; bestPoint = p;
                }
            }
            if (best < 0) return -1;
            AimPoint = bestPoint;
            return best;
        }

        /// Acquire checks. The arc test applies only when adopting a NEW target,
        /// so a held target is kept while it stays in range and in sight.
        static Fail Check(AIBrain brain, Transform muzzle, out Vector3 point, bool checkArc)
        {
            point = Vector3.zero;
            if (brain == null || !brain.gameObject.activeInHierarchy) return Fail.Gone;
            try { point = AimOf(brain); }
            catch { return Fail.Gone; }

            var d = point - muzzle.position;
            if (d.magnitude > MaxRange) return Fail.Range;
            if (checkArc && Vector3.Angle(muzzle.forward, d) > MaxArc) return Fail.Arc;
            return PlayerFinder.HasLineOfSight(muzzle.position, point) ? Fail.None : Fail.Los;
        }

        /// <summary>The chest when one is found, otherwise the brain itself.</summary>
        static Vector3 AimOf(AIBrain brain)
        {
            Transform chest = ChestFinder.Of(brain);
            return chest != null ? chest.position : brain.transform.position;
        }

        static void RefreshRoster()
        {
            // The roster is rebuilt at most once per RosterInterval. Between rebuilds a listed
            // brain may already be destroyed, and Check then reports it as Gone.
            if (Time.time < _nextRoster) return;
            _nextRoster = Time.time + RosterInterval;
            _brains.Clear();
            try
            {
                var all = UnityEngine.Object.FindObjectsOfType<AIBrain>();
                if (all == null) return;
                for (int i = 0; i < all.Length; i++)
                    if (all[i] != null) _brains.Add(all[i]);
            }
            catch (Exception ex)
            {
                Log.WarnOnce("tfRoster", "[tf] roster rebuild threw: " + ex.Message);
            }
        }
    }
}
