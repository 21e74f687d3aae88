using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using UnityEngine;

namespace PelvaBex
{
    /// <summary>
    /// Adds health while the beam is firing on an NPC, up to the profile's
    /// ceiling, and after they stop decays the over the limit health back
    /// down to full.
    ///
    /// This sets the HP and four limbs straight instead of writing
    /// damageLimbs/damageReceived, so none of the damage path runs.
    /// </summary>
    public static class Healer
    {
        public const bool HealLimbs = true;

        // Limbs are healed up to this, never above.
        public const float LimbCeiling = 1f;

        // Verbose logging.
        public const bool Verbose = false;

        const float ProgressInterval = 0.5f;

        // Overhealed brains, with when we last touched them. When full, the
        // least recently touched slot is recycled.
        const int MaxTracked = 12;
        /// <summary>
        /// Parallel arrays indexed by slot. A slot is free when its id is 0.
        /// </summary>
        static readonly AIBrain[] _obrain = new AIBrain[MaxTracked];
        static readonly int[] _oid = new int[MaxTracked];
        static readonly float[] _otouch = new float[MaxTracked];

        static int _targetId;
        static float _startedAt;
        static float _startLowest;
        static float _nextProgress;
        static bool _reportedFull;
        static bool _reportedOver;

        /// <summary>
        /// Health ceiling for healing, from the current profile.
        /// </summary>
        public static float Ceiling
        {
            get { return MediGunProfile.Current.Ceiling; }
        }


        // Per frame. Decay always runs; healing needs the beam firing on an
        // NPC target; a downed guard goes to the reviver.
        public static void Tick(MelonLogger.Instance log)
        {
            // Decay runs first, whether or not the beam fires, so guards healed earlier keep
            // draining while the gun is idle.
            DecayTick(log);

            AIBrain brain = TargetFinder.Current;
            if (!MediGunCore.IsFiring || brain == null || !BeamTarget.IsNpc)
            {
                // Cleared so that coming back to the same guard starts a fresh Begin.
                _targetId = 0;
                return;
            }

            SubBehaviourHealth h = HealthOf(brain);
            if (h == null) { _targetId = 0; return; }
            // A downed guard goes to the reviver instead of being healed. No contact or overheal
            // tracking is done for him here.
            if (Reviver.IsDown(brain))
            {
                // Down: the reviver has him.
                Reviver.Tick(brain, log);
                _targetId = 0;
                return;
            }

            int id = brain.GetInstanceID();
            // Begin runs only on a change of target.
            if (id != _targetId) { Begin(id, h, log); }
            HealContact.Touch(id);      // a heal counts as contact

            // Straight onto cur_hp and the limbs. No damage events.
            Apply(h, MediGunProfile.Current.HealFraction * Time.deltaTime);

            MeleeBoost.Touch(brain, log);

            // Over full: track him for the decay.
            if (Read(h) > 1f) { Touch(brain, id); }

            Report(h, log);
        }


        /// <summary>
        /// Straight onto cur_hp. No damage events, no marrowbody derefs.
        /// </summary>
        static void Apply(SubBehaviourHealth h, float step)
        {
            try
            {
                // The step is HealFraction times frame time, so a HealFraction of 0.5 lifts hp
                // from 0.2 to 1.0 in 1.6 s at any frame rate. hp stops at the profile ceiling, and
                // limbs stop at LimbCeiling.
                h.cur_hp = Raise(h.cur_hp, step, MediGunProfile.Current.Ceiling);
                h.cur_arm_lf = Raise(h.cur_arm_lf, step, LimbCeiling);
                h.cur_arm_rt = Raise(h.cur_arm_rt, step, LimbCeiling);
                h.cur_leg_lf = Raise(h.cur_leg_lf, step, LimbCeiling);
                h.cur_leg_rt = Raise(h.cur_leg_rt, step, LimbCeiling);
            }
            catch { }
        }

        /// <summary>Adds step, up to the ceiling. Never lowers a value that is
        /// already at or above it.</summary>
        static float Raise(float value, float step, float ceiling)
        {
            // A value already at or above the ceiling is returned as is, so healing never pulls a
            // guard down.
            if (value >= ceiling) { return value; }
            float next = value + step;
            // For example, 0.98 plus a step of 0.05 against a ceiling of 1 gives 1, not 1.03.
            return next > ceiling ? ceiling : next;
        }


        /// <summary>
        /// Brings overhealed guards back down to full at the profile's rate,
        /// once the grace period since they were last healed has passed.
        /// </summary>
        static void DecayTick(MelonLogger.Instance log)
        {
            var p = MediGunProfile.Current;
            float now = Time.time;
            float rate = p.DecayPerSecond;
            float grace = p.GraceSeconds;

            for (int i = 0; i < MaxTracked; i++)
            {
                int id = _oid[i];
                if (id == 0) { continue; }

                AIBrain b = _obrain[i];
                if (b == null) { Drop(i); continue; }

                SubBehaviourHealth h = HealthOf(b);
                if (h == null) { Drop(i); continue; }

                float v = Read(h);
                // At or below full, or unreadable (NaN), there is nothing to drain, and the slot
                // is freed.
                if (v <= 1f || float.IsNaN(v)) { Drop(i); continue; }

                // Grace counts from the last heal frame that found him over full.
                if (now - _otouch[i] < grace) { continue; }   // just healed
                // The slot is kept, so the overheal holds until the slot is dropped or recycled.
                if (rate <= 0f) { continue; }     // decay switched off - hold till the target dies

                // For example, a rate of 0.1 per second brings 1.5 down to full in 5 s.
                float next = v - rate * Time.deltaTime;
                // The last step lands exactly on 1, never below full.
                if (next <= 1f)
                {
                    Write(h, 1f);
                    Drop(i);
                }
                else if (!Write(h, next))
                {
                    // A failed write frees the slot rather than retrying.
                    Drop(i);
                }
            }
        }

        /// <summary>
        /// Called on every heal frame that finds him over full, which restarts his decay grace.
        /// </summary>
        static void Touch(AIBrain brain, int id)
        {
            // Refreshes an existing entry. Otherwise it takes the first free slot, and failing
            // that the slot touched longest ago.
            int oldest = 0, free = -1;
            for (int i = 0; i < MaxTracked; i++)
            {
                if (_oid[i] == id) { _otouch[i] = Time.time; _obrain[i] = brain; return; }
                if (_oid[i] == 0 && free < 0) { free = i; }
                if (_otouch[i] < _otouch[oldest]) { oldest = i; }
            }
            int slot = free >= 0 ? free : oldest;    // recycle the least recently touched
            _oid[slot] = id;
            _obrain[slot] = brain;
            _otouch[slot] = Time.time;
        }

        static void Drop(int i) { _oid[i] = 0; _obrain[i] = null; _otouch[i] = 0f; }

        /// <summary>
        /// Forget every tracked overheal.
        /// </summary>
        public static void ClearOverheals()
        {
            for (int i = 0; i < MaxTracked; i++) { Drop(i); }
        }

        /// <summary>
        /// Resets the per-target fields. _startLowest holds the lowest of hp and the limbs when
        /// this target began.
        /// </summary>
        static void Begin(int id, SubBehaviourHealth h, MelonLogger.Instance log)
        {
            _targetId = id;
            _startedAt = Time.time;
            _startLowest = Lowest(h);
            _nextProgress = 0f;
            _reportedFull = false;
            _reportedOver = false;
        }

        static void Report(SubBehaviourHealth h, MelonLogger.Instance log)
        {
        }

        /// <summary>
        /// Null when there is no behaviour or the read throws. Callers treat that as nothing to
        /// heal or drain.
        /// </summary>
        static SubBehaviourHealth HealthOf(AIBrain brain)
        {
            try
            {
                var puppet = brain.behaviour;
                return puppet != null ? puppet.health : null;
            }
            catch { return null; }
        }

        // The model health is SubBehaviourHealth, on BehaviourBaseNav.health,
        // which AIBrain.behaviour exposes.
        // No marrowbody anywhere in this chain.

        /// <summary>
        /// The one cheap read the whole system is built on: cur_hp on the
        /// model health, where 1 is full.
        /// </summary>
        static float Read(SubBehaviourHealth h)
        {
            // NaN on failure. Tick then does not track him, and the decay drops him.
            try { return h.cur_hp; } catch { return float.NaN; }
        }

        /// <summary>
        /// For the decay. False if the write failed.
        /// </summary>
        static bool Write(SubBehaviourHealth h, float value)
        {
            try { h.cur_hp = value; return true; }
            catch { return false; }
        }

        /// <summary>
        /// The smallest of hp and the four limbs, or 1 if any read throws.
        /// </summary>
        static float Lowest(SubBehaviourHealth h)
        {
            try
            {
                float low = h.cur_hp;
                if (h.cur_arm_lf < low) { low = h.cur_arm_lf; }
                if (h.cur_arm_rt < low) { low = h.cur_arm_rt; }
                if (h.cur_leg_lf < low) { low = h.cur_leg_lf; }
                if (h.cur_leg_rt < low) { low = h.cur_leg_rt; }
                return low;
            }
            catch { return 1f; }
        }

        static string Values(SubBehaviourHealth h)
        {
            try
            {
                return "hp=" + h.cur_hp.ToString("0.000")
                    + "  aL=" + h.cur_arm_lf.ToString("0.00")
                    + " aR=" + h.cur_arm_rt.ToString("0.00")
                    + " lL=" + h.cur_leg_lf.ToString("0.00")
                    + " lR=" + h.cur_leg_rt.ToString("0.00");
            }
            catch { return "<unreadable>"; }
        }

    }
}
