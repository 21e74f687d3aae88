using System;
using System.Collections.Generic;
using MelonLoader;
using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using UnityEngine;

namespace PelvaBex
{
    /// <summary>
    /// Picks the networked player the beam aims at - and drops them again
    /// when the trigger is released.
    ///
    /// Lost-target grace: a held target that goes out of range or out of
    /// sight is kept for a short window before it is dropped, so the pulse
    /// does not flicker.
    /// </summary>
    public static class PlayerFinder
    {
        /// <summary>
        /// These are the reasons a candidate is rejected. Only Range and Los get a grace period,
        /// and Gone and Arc drop at once.
        /// </summary>
        enum Fail { None, Gone, Range, Arc, Los }

        public const string NetworkedRigMarker = "(Networked)";
        public const float RosterInterval = 1f;
        public const bool Verbose = false;
        public static RigManager Current { get; private set; }
        public static PlayerDamageReceiver Chest { get; private set; }
        public static Player_Health Health { get; private set; }
        /// <summary>Where on the torso to aim, and therefore where the beam projects.</summary>
        public static Vector3 AimPoint { get; private set; }
        public static bool HasTarget
            => Current != null && Chest != null;
        /// <summary>The lost-target grace window is open.</summary>
        public static bool InGrace { get; private set; }
        public static float Angle { get; private set; }
        public static float Distance { get; private set; }

        static float _lostSince = -1f;
        static string _lastMiss = "";
        static float _nextRoster;
        static readonly List<RigManager> _rigs = new List<RigManager>();
        static readonly List<PlayerDamageReceiver> _chests = new List<PlayerDamageReceiver>();
        static readonly List<Player_Health> _healths = new List<Player_Health>();

        public static void Tick(MelonLogger.Instance log)
        {
            // Letting go of the trigger or unequipping drops the target at once, with no grace.
            if (!DellHandMount.IsEquipped || DellHandMount.Muzzle == null
             || !MediGunCore.IsFiring)
            {
                Drop("trigger released", log);
                return;
            }
            var muzzle = DellHandMount.Muzzle;
            RefreshRoster();

            if (Current != null)
            {
                Vector3 p;
                // A held target skips the arc test, so it stays even when it moves behind the
                // muzzle, as long as it is in range and in sight.
                var f = Check(Current, Chest, muzzle, out p, checkArc: false);
                if (f == Fail.None)
                {
                    AimPoint = p;
                    _lostSince = -1f;
                    InGrace = false;
                    return;
                }

                // A line of sight failure is allowed to be temporary, so the
                // player can step into the beam and have an unbroken pulse.
                if (_lostSince < 0f) _lostSince = Time.time;
                InGrace = true;
                // Example: if sight is lost at t=10.0, a held Los target is dropped on the first
                // tick at or after t=12.0. If it comes back in sight before then, it is kept.
                if (Time.time - _lostSince < GraceFor(f)) return;
                // After a drop, the code goes on to search for a new target in the same tick.
                Drop(Describe(f), log);
            }

            InGrace = false;
            int best = FindBest(muzzle);
            if (best < 0) { ReportMiss(log); return; }

            Current = _rigs[best];
            Chest = _chests[best];
            Health = _healths[best];
            _lostSince = -1f;
            _lastMiss = "";
        }

        static float GraceFor(Fail f)
            => f == Fail.Range ? 0.35f : f == Fail.Los ? 2.0f : 0f;

        static void Drop(string reason, MelonLogger.Instance log)
        {
            _lostSince = -1f;
            _lastMiss = "";
            InGrace = false;
            if (Current != null) { Current = null; Chest = null; Health = null; }
            else { Chest = null; Health = null; }
        }

        /// <summary>A candidate at this angle and distance beats the best so far.</summary>
        internal static bool NearerTheAim(float angle, float dist, float bestAngle, float bestDist)
            => angle < bestAngle - 0.5f || (Mathf.Abs(angle - bestAngle) <= 0.5f && dist < bestDist);

        // The best candidate is the one nearest the centre of the gun's aim.
        static int FindBest(Transform muzzle)
        {
            int best = -1;
            // 999 sits above any possible angle (at most 180) and any accepted distance (at most
            // 5), so the first passing candidate always wins.
            float bestAngle = 999f, bestDist = 999f;
            Vector3 bestPoint = Vector3.zero;
            for (int i = 0; i < _rigs.Count; i++)
            {
                Vector3 p;
                if (Check(_rigs[i], _chests[i], muzzle, out p, checkArc: true) != Fail.None)
                    continue;
                var d = p - muzzle.position;
                float a = Vector3.Angle(muzzle.forward, d);
                float dist = d.magnitude;
                // The 0.5 degree band gives a tie-break on distance, so a
                // target exactly in line is not decided by list order.
                if (NearerTheAim(a, dist, bestAngle, bestDist))
                {
                    // Example: with a best of 10.0° at 4 m, a candidate at 10.4° and 3 m replaces
                    // it, while one at 9.3° replaces it whatever its distance.
                    best = i; bestAngle = a; bestDist = dist; bestPoint = p;
                }
            }
            if (best < 0) return -1;
            // Angle and Distance change only when a new target is adopted. A held target updates
            // AimPoint alone.
            Angle = bestAngle; Distance = bestDist; AimPoint = bestPoint;
            return best;
        }

        /// Acquire checks. The arc test applies only when adopting a NEW target,
        /// so a held target is kept while it stays in range and in sight.
        static Fail Check(RigManager rig, PlayerDamageReceiver chest,
                          Transform muzzle, out Vector3 point, bool checkArc)
        {
            point = Vector3.zero;
            if (rig == null || chest == null) return Fail.Gone;
            try { point = chest.transform.position; }
            catch { return Fail.Gone; }

            var d = point - muzzle.position;
            // The 5-unit range applies to held targets as well as new ones.
            if (d.magnitude > 5f) return Fail.Range;
            // A 90° limit accepts anything in the front hemisphere of the muzzle.
            if (checkArc && Vector3.Angle(muzzle.forward, d) > 90f) return Fail.Arc;
            return HasLineOfSight(muzzle.position, point) ? Fail.None : Fail.Los;
        }

        /// True if the segment muzzle->chest is clear.
        internal static bool HasLineOfSight(Vector3 from, Vector3 to)
        {
            var d = to - from;
            float len = d.magnitude;
            // Under 1 cm the path is counted as clear, which also avoids normalising a near-zero
            // vector.
            if (len < 0.01f) return true;
            // Any hit on the masked layers anywhere along the segment counts as blocked.
            return !Physics.Raycast(from, d.normalized, len, 33554497);
        }

        static void RefreshRoster()
        {
            // The roster is rebuilt at most once per RosterInterval. Between rebuilds a listed rig
            // may already be destroyed, and Check then reports it as Gone.
            if (Time.time < _nextRoster) return;
            _nextRoster = Time.time + RosterInterval;
            // The lists are cleared before the try, so a throw leaves an empty or partial roster
            // until the next interval.
            _rigs.Clear(); _chests.Clear(); _healths.Clear();
            try
            {
                var self = global::BoneLib.Player.RigManager;
                var all = UnityEngine.Object.FindObjectsOfType<RigManager>();
                if (all == null) return;
                for (int i = 0; i < all.Length; i++)
                {
                    var rig = all[i];
                    if (rig == null) continue;
                    // The local player's own rig is never a candidate.
                    if (self != null && rig.GetInstanceID() == self.GetInstanceID()) continue;
                    // Only other players' rigs carry the networked marker.
                    if (!rig.gameObject.name.Contains(NetworkedRigMarker)) continue;
                    var chest = ChestOf(rig);
                    if (chest == null) continue;
                    var health = HealthOf(rig);
                    if (health == null) continue;
                    // The three lists are filled together and only when chest and health both
                    // exist, so index i names the same player in each.
                    _rigs.Add(rig); _chests.Add(chest); _healths.Add(health);
                }
            }
            catch (Exception ex)
            {
                Log.WarnOnce("pfRoster", "[pf] roster rebuild threw: " + ex.Message);
            }
        }

        static PlayerDamageReceiver ChestOf(RigManager rig)
        {
            try
            {
                var receivers = rig.GetComponentsInChildren<PlayerDamageReceiver>(true);
                if (receivers == null) return null;
                for (int i = 0; i < receivers.Length; i++)
                {
                    // The body part is matched by its enum name as text.
                    if (receivers[i] != null && receivers[i].bodyPart.ToString() == "Chest")
                        return receivers[i];
                }
            }
            catch { }
            return null;
        }

        static Player_Health HealthOf(RigManager rig)
        {
            // TryCast gives null when the health component is not a Player_Health, so that rig is
            // left out of the roster.
            try { return rig.health == null ? null : rig.health.TryCast<Player_Health>(); }
            catch { return null; }
        }

        static string Describe(Fail f)
        {
            switch (f)
            {
                case Fail.Range:
                    return "out of range (waited " + 0.35f.ToString("0.00") + "s)";
                case Fail.Los:
                    return "line of sight blocked (waited " + 2f.ToString("0.0") + "s)";
                default:
                    return "gone";
            }
        }

        static void ReportMiss(MelonLogger.Instance log)
        {
        }

        static string Label(RigManager rig)
        {
            try { return rig.gameObject.name; } catch { return "<gone>"; }
        }
    }

}
