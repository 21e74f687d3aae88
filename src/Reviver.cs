using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using UnityEngine;

namespace PelvaBex
{
    /// <summary>
    /// Revives a downed NPC under the beam, either at once or after a channel of
    /// <see cref="ChannelSeconds"/> of continuous beam. The NPC twin of PlayerReviver.
    /// </summary>
    public static class Reviver
    {
        public const float ChannelSeconds = 6f;
        const float BreakGrace = 0.5f;   // a gap longer than this means the beam came off
        static int _id;                  // the NPC being channelled on
        static float _progress;          // seconds of channel so far
        static float _lastTick;

        /// <summary>
        /// Down means the brain is dead or its health is at or below zero. A brain that can't be
        /// read is not down.
        /// </summary>
        public static bool IsDown(AIBrain brain)
        {
            if (brain == null) return false;
            try
            {
                if (brain.isDead) return true;
                BehaviourBaseNav nav = brain.behaviour;
                return nav != null && nav.health != null && nav.health.cur_hp <= 0f;
            }
            catch { return false; }
        }

        public static void Tick(AIBrain brain, MelonLogger.Instance log)
        {
            if (brain == null) return;
            int id;
            try { id = brain.GetInstanceID(); }
            catch { return; }

            // Instant revive: no channel.
            if (MediGunProfile.Current.InstantRevive)
            {
                _id = 0;
                _progress = 0f;
                Revive(brain, log);
                return;
            }

            // A gap longer than BreakGrace since the last channel tick restarts progress.
            // _lastTick moves only while channelling.
            bool fresh = Time.time - _lastTick > BreakGrace;
            if (id != _id || fresh)
            {
                _id = id;
                _progress = 0f;
            }
            // Nobody healed him recently: revive straight away instead of channelling.
            if (_progress == 0f && !HealContact.IsRecent(id))
            {
                _id = 0;
                Revive(brain, log);
                return;
            }

            _lastTick = Time.time;
            _progress += Time.deltaTime;
            if (_progress < ChannelSeconds) return;

            // Cleared before reviving, so an NPC that goes down again starts a new channel.
            _progress = 0f;
            _id = 0;
            Revive(brain, log);
        }

        /// <summary>
        /// Health and limbs back to full, the brain no longer dead and its puppet alive again.
        /// </summary>
        static void Revive(AIBrain brain, MelonLogger.Instance log)
        {
            try
            {
                SubBehaviourHealth h = brain.behaviour != null ? brain.behaviour.health : null;
                if (h != null)
                {
                    h.cur_hp = 1f;
                    h.cur_arm_lf = h.cur_arm_rt = 1f;
                    h.cur_leg_lf = h.cur_leg_rt = 1f;
                }
                brain.isDead = false;
                PuppetMaster pm = brain.transform.root.GetComponentInChildren<PuppetMaster>(true);
                if (pm != null) pm.state = PuppetMaster.State.Alive;
            }
            catch (System.Exception ex)
            {
                if (log is not null) log.Msg("[revive] threw " + ex.GetType().Name);
            }
        }
    }
}
