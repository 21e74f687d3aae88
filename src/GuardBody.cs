using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppPuppetMasta;
using MelonLoader;
using UnityEngine;

namespace PelvaBex
{
    /// <summary>
    /// One job: make a guard who is down stop lying there.
    ///
    /// So check the floor, and when somebody is lying there first nudge
    /// the game into its own get up: clear his get up counters and his
    /// balance timer and switch his loco state to getting up. The cast to
    /// BehaviourPowerLegs is guarded; if it is missing nothing is nudged.
    /// If he is still down after TeleportAfter seconds, put him on his feet.
    ///
    /// Healthy guards already stand. This forces nothing on a guard who
    /// is up. Only a guard who is down.
    /// </summary>
    public static partial class GuardBody
    {
        // Multipliers put on a guard we own while he is up, and taken off
        // again by Restore.
        public const float KnockOutMult = 3f;

        // On BehaviourPuppet as collisionResistance, a Weight. Raising it
        // makes it harder for a hit to topple him.
        public const float CollisionResistanceMult = 3f;

        // PuppetMaster.muscleSpring, how hard his muscles pull to the pose.
        public const float MuscleSpringMult = 1.5f;

        // BehaviourPuppet.getUpDelay, shortened.
        public const float GetUpDelayMult = 0.25f;

        // BehaviourPuppet.minGetUpDuration, halved.
        public const float MinGetUpMult = 0.5f;

        // BehaviourPuppet.regainPinSpeed.
        public const float RegainPinMult = 3f;

        // Passed to BoostImmunity every update while we own him.
        public const float Immunity = 0.5f;

        // Seconds down before the first nudge.
        public const float ForceStandAfter = 0.5f;

        // Seconds between nudges, before escalating.
        public const float NudgeEvery = 1.5f;

        // Seconds down before he is put with his feet on the floor.
        public const float TeleportAfter = 6f;
        public const float GetUpStuckAfter = 6f;

        // After a force, leave him StandGrace seconds to settle. More than
        // ForceStandMax forces within ForceWindow seconds pauses forcing for
        // ForcePause seconds.
        public const float StandGrace = 2.5f;
        public const int ForceStandMax = 3;
        public const float ForceWindow = 20f;
        public const float ForcePause = 8f;

        // Chest closer than this to the floor counts as lying. No floor
        // within range reads as infinity, so not lying.
        public const float LyingChestHeight = 0.6f;

        // Verbose logging.
        public const bool Verbose = false;

        // Multiplier on his head, spine and limb impact thresholds.
        public const float ImpactThresholdMult = 3f;

        /// <summary>
        /// Distance from the chest to what is under him. Measured against the
        /// chest, not the root. Infinity when there is no floor within reach.
        /// </summary>
        static float ChestHeight(AIBrain brain)
        {
            try
            {
                Vector3 from = PositionOf(brain);
                // The ray starts 0.05 m above the chest, so a chest pressed into the floor still
                // hits it. It reaches 3 m, so a chest more than about 2.95 m up reads as infinity.
                // The height is taken from the chest itself, not from where the ray starts.
                if (Physics.Raycast(from + Vector3.up * 0.05f, Vector3.down,
                    out RaycastHit hit, 3f, (1 << 0) | (1 << 6) | (1 << 25)))
                    return from.y - hit.point.y;
            }
            catch { }
            // Reached on a miss or on an exception. Infinity is never below LyingChestHeight, so
            // either case counts as not lying.
            return float.PositiveInfinity;
        }

        /// <summary>
        /// One guard's values as they were before we changed them. They are recorded once, on his
        /// first owned Tick. They serve both as the base for every multiplier and as what Restore
        /// writes back, so applying the multipliers every update never compounds.
        /// </summary>
        sealed class Saved
        {
            public float KnockOut;
            public float Resist;
            public float Spring;
            public float GetUpDelay;
            public float MinGetUp;
            public float RegainPin;
            public SubBehaviourHealth Health;  // read off the nav, for restore
            /// <summary>
            /// NaN means the thresholds were never read. All three are set together, and Steady
            /// checks only MinLimb.
            /// </summary>
            public float MinHead = float.NaN, MinSpine = float.NaN, MinLimb = float.NaN;
            public int Nudges;
            public int ForcedInWindow; // feet-on-floor forces in the current window
            public bool Logged;
            public float LyingSince = -1f;  // when the floor check first said "down", -1 if not
            public float NudgedAt = -1f;
            public float GraceUntil = -1f;  // no forcing before this, after a force
            /// <summary>
            /// Far enough in the past that the first force always opens a new window, since now
            /// minus -999 exceeds ForceWindow.
            /// </summary>
            public float ForceWindowStart = -999f;
            public float PauseUntil = -1f;
        }

        /// <summary>
        /// Both are keyed by GetInstanceID. _brains keeps the brain itself so RestoreAll can reach
        /// every guard we changed.
        /// </summary>
        static readonly Dictionary<int, Saved> _saved = new Dictionary<int, Saved>();
        static readonly Dictionary<int, AIBrain> _brains = new Dictionary<int, AIBrain>();

        // Holds off the force-stand for one guard for a few seconds.
        static float _holdUntil = -1f;
        /// <summary>
        /// One hold slot for all guards. A second HoldStand replaces the first guard's hold, and
        /// ReleaseStand ends it whichever guard it was for.
        /// </summary>
        static int _holdId;
        public static void HoldStand(AIBrain brain, float seconds)
        {
            // If GetInstanceID throws, nothing is set and the previous hold stands.
            try { _holdId = brain.GetInstanceID(); _holdUntil = Time.time + seconds; }
            catch { }
        }
        public static void ReleaseStand() { _holdUntil = -1f; }

        public static bool IsLying(AIBrain brain)
        {
            // The same chest test ForceStandWatch uses. False for a null brain.
            return brain != null && ChestHeight(brain) < LyingChestHeight;
        }

        // His hand rigidbodies: the muscles whose rigidbody name contains
        // "hand". Cached per guard.
        static readonly Dictionary<int, Rigidbody[]> _hands = new Dictionary<int, Rigidbody[]>();
        // Per-guard caches, emptied with RestoreAll.
        static readonly Dictionary<int, PuppetMaster> _pmCache = new Dictionary<int, PuppetMaster>();
        static readonly Dictionary<int, BehaviourPuppet> _puppetCache = new Dictionary<int, BehaviourPuppet>();
        static readonly HashSet<int> _reportedMissing = new HashSet<int>();

        /// <summary>
        /// Returns null, not an empty array, when the parts are missing or no hand muscle is found.
        /// Nothing is cached then, so the search runs again on the next call.
        /// </summary>
        public static Rigidbody[] Hands(AIBrain brain)
        {
            if (brain == null) { return null; }
            try
            {
                int id = brain.GetInstanceID();
                // A cached entry is reused only while its first rigidbody is alive. A destroyed
                // Unity object compares equal to null, so a gone guard's hands are searched again.
                if (_hands.TryGetValue(id, out Rigidbody[] cached)
                    && cached != null && cached.Length > 0 && cached[0] != null) { return cached; }
                if (!Parts(brain, out _, out _, out PuppetMaster pm) || pm.muscles == null) { return null; }
                var found = new List<Rigidbody>();
                for (int i = 0; i < pm.muscles.Length; i++)
                {
                    Transform t = pm.muscles[i] != null ? pm.muscles[i].transform : null;
                    var rb = t != null ? t.GetComponent<Rigidbody>() : null;
                    // A case-insensitive substring match on the rigidbody's name.
                    if (rb != null && rb.name.ToLowerInvariant().Contains("hand")) { found.Add(rb); }
                }
                if (found.Count == 0) { return null; }
                // Bounds the cache: past 8 guards it is emptied whole rather than trimmed.
                if (_hands.Count > 8) { _hands.Clear(); }
                cached = found.ToArray();
                _hands[id] = cached;
                return cached;
            }
            catch { return null; }
        }

        /// <summary>
        /// Runs per update for one guard. A guard the reviver holds, or one we do not own, is left
        /// untouched. Otherwise his originals are recorded once, then the multipliers, immunity and
        /// the floor watch are applied.
        /// </summary>
        public static void Tick(AIBrain brain, MelonLogger.Instance log)
        {
            if (brain == null || Reviver.IsDown(brain)) { return; }   // the reviver has him, don't touch his posing
            if (!Bodyguard.DellOwns(brain)) { return; }   // not Dell's - leave him to the game

            if (!Parts(brain, out BehaviourBaseNav nav, out BehaviourPuppet puppet, out PuppetMaster pm)) { return; }

            int id = brain.GetInstanceID();
            if (!_saved.TryGetValue(id, out Saved s))
            {
                // Null when his muscle spring is not above zero. Nothing is stored, and the read
                // is tried again on the next Tick.
                s = Read(puppet, pm);
                if (s == null) { return; }
                _saved[id] = s;
                _brains[id] = brain;

                try
                {
                    // Without a health object the thresholds stay NaN, and Steady leaves them
                    // alone.
                    var h = nav.health;
                    if (h != null)
                    {
                        s.Health = h;  // the SubBehaviourHealth instance, for restore
                        s.MinHead = h.minHeadImpact;
                        s.MinSpine = h.minSpineImpact;
                        s.MinLimb = h.minLimbImpact;
                    }
                }
                catch { }
            }

            // Computed from the recorded originals each time, so a spring of 100 becomes 150 every
            // update, never 225. Writing every update also re-applies any value the game has
            // changed back.
            Write(puppet, pm, s, true);   // driven here every Melon update once we own him
            Steady(nav, s, true);
            if (puppet != null) { try { puppet.BoostImmunity(Immunity); } catch { } }
            ForceStandWatch(brain, nav, puppet, pm, s, log);
        }

        // Puts one guard back the way we found him.
        public static void Restore(AIBrain brain)
        {
            if (brain == null) { return; }
            // GetInstanceID can throw for a guard whose object is gone, and then there is no key
            // to look up.
            int id; try { id = brain.GetInstanceID(); } catch { return; }
            if (!_saved.TryGetValue(id, out Saved s)) { return; }

            // If the parts cannot be found, the puppet values are not put back. The thresholds
            // still are, through the saved health reference, and the entry is dropped either way.
            if (Parts(brain, out BehaviourBaseNav nav, out BehaviourPuppet puppet, out PuppetMaster pm))
            {
                Write(puppet, pm, s, false);
            }
            Steady(nav, s, false);
            _saved.Remove(id);
            _brains.Remove(id);
        }

        /// <summary>
        /// On the way out, put them back the way we found them.
        /// </summary>
        public static void RestoreAll()
        {
            // Copied first, because Restore removes from _brains and changing a Dictionary while
            // enumerating it throws.
            var brains = new List<AIBrain>(_brains.Values);
            for (int i = 0; i < brains.Count; i++)
            {
                try { Restore(brains[i]); } catch { }
            }
            // Cleared again here in case a Restore threw before removing its own entry.
            _saved.Clear();
            _brains.Clear();
            _pmCache.Clear();
            _puppetCache.Clear();
            _reportedMissing.Clear();
        }

        /// <summary>
        /// On raises his impact thresholds and clears his stun and balance
        /// timers; off puts the thresholds back to the exact values we
        /// recorded.
        /// </summary>
        static void Steady(BehaviourBaseNav nav, Saved s, bool on)
        {
            SubBehaviourHealth h = s.Health;
            try
            {
                if (h != null && !float.IsNaN(s.MinLimb))
                {
                    float head = on ? s.MinHead * ImpactThresholdMult : s.MinHead;
                    float spine = on ? s.MinSpine * ImpactThresholdMult : s.MinSpine;
                    float limb = on ? s.MinLimb * ImpactThresholdMult : s.MinLimb;
                    if (h.minHeadImpact != head) { h.minHeadImpact = head; }
                    if (h.minSpineImpact != spine) { h.minSpineImpact = spine; }
                    if (h.minLimbImpact != limb) { h.minLimbImpact = limb; }
                }
            }
            catch { }
            if (!on || nav == null) { return; } // On putting him back, leave the timers alone

            // Clear his stun.
            try
            {
                if (h != null)
                {
                    if (h.stun_spine > 0f) { h.stun_spine = 0f; }
                    if (h.stun_leg_lf > 0f) { h.stun_leg_lf = 0f; }
                    if (h.stun_leg_rt > 0f) { h.stun_leg_rt = 0f; }
                    if (h.stun_arm_lf > 0f) { h.stun_arm_lf = 0f; }
                    if (h.stun_arm_rt > 0f) { h.stun_arm_rt = 0f; }
                }
            }
            catch { }

            // And the balance timer on BehaviourPowerLegs, only while he is standing.
            try
            {
                var st = nav.locoState;
                // The timer is cleared only while his loco state is NONE or UP. In any other state
                // it is left running.
                if (st == BehaviourBaseNav.LocoState.NONE || st == BehaviourBaseNav.LocoState.UP)
                {
                    // TryCast yields null when the nav is not BehaviourPowerLegs, and then there
                    // is no timer to clear.
                    var power = nav.TryCast<BehaviourPowerLegs>();
                    if (power != null && power._unbalancedTimer != 0f) { power._unbalancedTimer = 0f; }
                }
            }
            catch { }
        }


        // If a guard is down, get him back on his feet.
        //
        // How down is decided: not by his loco state and not by his health
        // state, but by where his body is - a ray down from the chest, and a
        // chest closer than LyingChestHeight to the floor is down.
        //
        // Down for ForceStandAfter seconds: nudge him every NudgeEvery
        // seconds. Still down after TeleportAfter seconds: put him on his
        // feet, with a cap on how often that happens.

        static void ForceStandWatch(AIBrain brain, BehaviourBaseNav nav, BehaviourPuppet puppet,
            PuppetMaster pm, Saved s, MelonLogger.Instance log)
        {
            float now = Time.time;

            // Where his chest actually is, not where his feet are.
            string lying = null;
            float chest = ChestHeight(brain);
            if (chest < LyingChestHeight)
            {
                // The string doubles as the down flag: null means standing.
                lying = "chest " + chest.ToString("0.00") + "m off the floor";
                try
                {
                    var loco = nav.locoState;
                    if (loco != BehaviourBaseNav.LocoState.NONE && loco != BehaviourBaseNav.LocoState.UP)
                    { lying += ", " + loco.ToString(); }
                }
                catch { }
            }

            // Just forced up - let him settle.
            if (now < s.GraceUntil) { return; }

            // Standing clears the down timer and the nudge count. It does not clear the force
            // window or a pause in progress.
            if (lying == null)
            {
                s.LyingSince = -1f;
                s.NudgedAt = -1f;
                s.Nudges = 0;
                return;
            }

            // The last force reset LyingSince, and the grace return above skips this line. So the
            // down time restarts when grace ends: forced at t = 10 and still down, timing restarts
            // at 12.5, the first nudge comes at 13.0 and the next force at 18.5.
            if (s.LyingSince < 0f) { s.LyingSince = now; }
            // downFor keeps growing while HoldStand holds him, so a hold longer than TeleportAfter
            // ends straight in a force.
            float downFor = now - s.LyingSince;

            // Held off by HoldStand.
            if (now < _holdUntil && _holdId == brain.GetInstanceID()) { return; }

            // Already getting up on his own - leave him until TeleportAfter.
            bool recovering = false;
            // If locoState cannot be read, he is treated as not getting up.
            try { recovering = nav.locoState == BehaviourBaseNav.LocoState.GET_UP; } catch { }

            // Getting up by himself protects him only until TeleportAfter. Past that he is forced
            // like anyone else.
            if (recovering && downFor < TeleportAfter) { return; }

            // Not getting up by himself: every NudgeEvery seconds, clear his
            // get up counters and balance timer and tell him to get up.
            if (!recovering && downFor >= ForceStandAfter && downFor < TeleportAfter)
            {
                // At most one nudge per NudgeEvery. With steady frames they land at 0.5, 2.0, 3.5
                // and 5.0 s down, and escalation follows at 6 s.
                if (s.NudgedAt >= 0f && now - s.NudgedAt < NudgeEvery) { return; }
                s.NudgedAt = now;
                s.Nudges++;
                try
                {
                    // Without BehaviourPowerLegs nothing is nudged, but the nudge is still timed
                    // and counted.
                    var power = nav.TryCast<BehaviourPowerLegs>();
                    if (power != null)
                    {
                        // His get up counters.
                        try { power._getUpCount = 0; } catch { }
                        // Each write has its own try, so one that throws does not stop the rest or
                        // the switch to GET_UP.
                        try { power._lifetimeGetups = 0; } catch { }
                        // And the balance timer.
                        try { power._unbalancedTimer = 0f; } catch { }

                        try { power.SwitchLocoState(BehaviourBaseNav.LocoState.GET_UP, 0f, true); } catch { }
                    }
                }
                catch { }
                return;
            }

            // Still down after TeleportAfter: force it.
            if (downFor < TeleportAfter) { return; }

            // After a couple of these in a short time he is losing the
            // fight to lying there, so leave him down for now
            if (now < s.PauseUntil) { return; }

            // These resets happen before the cap check, so even a skipped force restarts the down
            // timer and the grace. The pause blocks only forcing; nudges still run during it.
            s.NudgedAt = -1f;
            s.Nudges = 0;
            s.LyingSince = -1f;
            s.GraceUntil = now + StandGrace;  // do not pull him apart while everything is still settling
            // The window is fixed, not sliding. It opens at the first force more than ForceWindow
            // seconds after the last opening. Forces 1 to 3 in it go ahead, and the 4th is skipped
            // and pauses forcing for ForcePause seconds.
            if (now - s.ForceWindowStart > ForceWindow) { s.ForceWindowStart = now; s.ForcedInWindow = 0; }
            s.ForcedInWindow++;
            if (s.ForcedInWindow > ForceStandMax)
            {
                // Too many in this window: pause forcing for a while.
                s.PauseUntil = now + ForcePause;
                s.ForcedInWindow = 0;
                s.ForceWindowStart = now;
                return;
            }
            // If anything in here throws, the force has already been counted in the window.
            try
            {
                Vector3 pos = PositionOf(brain);
                Vector3 fwd = Vector3.forward;
                // Facing comes from the hips, flattened to horizontal. If less than 0.1 m of
                // length remains (sqrMagnitude 0.01), world forward is used instead.
                try { Vector3 hb = nav.sensors.HipsForwardWorld(); hb.y = 0f; if (hb.sqrMagnitude > 0.01f) { fwd = hb.normalized; } }
                catch { }
                // Fallback when no floor is found: 0.3 m below the chest.
                Vector3 foot = pos - Vector3.up * 0.3f;
                // This ray starts 0.5 m above the chest, so it finds floor up to 2.5 m below it.
                if (Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.down, out RaycastHit g, 3f, (1 << 0) | (1 << 6) | (1 << 25)))
                {
                    foot = g.point;
                }

                // Back to the plain puppet state before moving him.
                try { puppet.SetState(BehaviourPuppet.State.Puppet); } catch { }
                // He is set upright, facing fwd, with his feet at the floor point.
                pm.Teleport(foot, Quaternion.LookRotation(fwd, Vector3.up), true);

                // And clear his balance timer and put his loco state back.
                try
                {
                    var power = nav.TryCast<BehaviourPowerLegs>();
                    if (power != null)
                    {
                        try { power._unbalancedTimer = 0f; } catch { }
                        // NONE is one of the two states Steady treats as standing.
                        try { power.SwitchLocoState(BehaviourBaseNav.LocoState.NONE, 0f, true); } catch { }
                    }
                }
                catch { }
            }
            catch { }
        }

        // Store unclamped, so that we can restore them.

        static Saved Read(BehaviourPuppet puppet, Il2CppSLZ.Marrow.PuppetMasta.PuppetMaster pm)
        {
            try
            {
                // A muscleSpring at or below zero yields no record, so the guard is skipped until
                // it rises.
                if (pm.muscleSpring <= 0f) { return null; }  // not a live puppet
                var s = new Saved();
                s.Spring = pm.muscleSpring;
                // NaN marks fields that were not read. Write checks KnockOut alone to decide
                // whether the puppet values exist.
                s.KnockOut = s.GetUpDelay = s.MinGetUp = s.RegainPin = s.Resist = float.NaN;
                if (puppet != null)
                {
                    s.KnockOut = puppet.knockOutDistance;
                    s.GetUpDelay = puppet.getUpDelay;
                    s.MinGetUp = puppet.minGetUpDuration;
                    s.RegainPin = puppet.regainPinSpeed;
                    var w = puppet.collisionResistance;
                    // NaN when there is no Weight, and then collision resistance is never written.
                    s.Resist = w != null ? w.floatValue : float.NaN;
                }
                return s;
            }
            catch { return null; }
        }

        /// <summary>
        /// On applies the multipliers to the recorded values, off puts the
        /// recorded values back.
        /// </summary>
        static void Write(BehaviourPuppet puppet, Il2CppSLZ.Marrow.PuppetMasta.PuppetMaster pm, Saved s, bool on)
        {
            try
            {
                float spring = on ? s.Spring * MuscleSpringMult : s.Spring;
                // Written only when both the target and the current spring are above zero.
                if (spring > 0f && pm.muscleSpring > 0f && pm.muscleSpring != spring)
                {
                    pm.muscleSpring = spring;
                }

                // The getup thresholds and timers only exist on the puppet behaviour,
                // and only if it was there when we read them.
                if (puppet == null || float.IsNaN(s.KnockOut)) { return; }
                // With the multipliers, knockOutDistance 1 becomes 3, getUpDelay 2 becomes 0.5,
                // minGetUpDuration 1 becomes 0.5 and regainPinSpeed 1 becomes 3.
                float knock = on ? s.KnockOut * KnockOutMult : s.KnockOut;
                float delay = on ? s.GetUpDelay * GetUpDelayMult : s.GetUpDelay;
                float minUp = on ? s.MinGetUp * MinGetUpMult : s.MinGetUp;
                float pin = on ? s.RegainPin * RegainPinMult : s.RegainPin;
                if (puppet.knockOutDistance != knock) { puppet.knockOutDistance = knock; }
                if (puppet.getUpDelay != delay) { puppet.getUpDelay = delay; }
                if (puppet.minGetUpDuration != minUp) { puppet.minGetUpDuration = minUp; }
                if (puppet.regainPinSpeed != pin) { puppet.regainPinSpeed = pin; }
                if (pm.muscleSpring > 0f && pm.muscleSpring != spring) { pm.muscleSpring = spring; }

                // Write through the Weight object itself.
                if (!float.IsNaN(s.Resist))
                {
                    var w = puppet.collisionResistance;
                    float val = on ? s.Resist * CollisionResistanceMult : s.Resist;
                    // Skipped if the Weight object is now null.
                    if (w != null && w.floatValue != val) { w.floatValue = val; }
                }
            }
            catch { }
        }

        /// <summary>
        /// Chest if it is found, otherwise the brain's own position.
        /// </summary>
        static Vector3 PositionOf(AIBrain b)
        {
            // Both ray tests and the teleport start from this point.
            Transform chest = ChestFinder.Of(b);
            return chest != null ? chest.position : b.transform.position;
        }
    }
}
