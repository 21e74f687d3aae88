using System;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;

namespace PelvaBex
{
    /// <summary>
    /// Heals the player body the beam is touching, a fixed fraction of their
    /// maximum per second, by sending a negative attack to their chest.
    /// A downed patient is handed to <see cref="PlayerReviver"/> instead.
    /// </summary>
    public static class PlayerHealer
    {
        public const float ChestMultiplier = 0.6f;   // chestReceiver.damageMultiplier
        public const float PulseRate = 10f;          // pulses per second
        public const AttackType AttackKind = AttackType.Stabbing;
        public const float FullEpsilon = 0.01f;
        public const float KeepAliveInterval = 1f; // one token every second while "full"
        public const float KeepAliveHeal = 0.01f;
        public const bool Verbose = false;
        public static float GivenToCurrent => _given;
        static int _patientId;
        static float _lastPulse;
        static float _lastKeepAlive;
        static Collider _collider;
        static float _nextStatus;
        public const bool OverhealStatus = false;
        static float _given;
        public const float DownHealth = 0.05f;
        static Il2CppSLZ.Marrow.AI.TriggerRefProxy _proxy;
        public static void Tick(MelonLogger.Instance log)
        {
            // Leaving a player target clears the patient, so the next patient starts with a fresh
            // count and pulse timer.
            if (!MediGunCore.IsFiring || !BeamTarget.IsPlayer)
            {
                Reset();
                return;
            }

            var rig = PlayerFinder.Current;
            var chest = PlayerFinder.Chest;
            var health = PlayerFinder.Health;
            if (rig == null || chest == null || health == null)
            {
                Reset();
                return;
            }

            int id = rig.GetInstanceID();
            // Patient id 0 is reserved for "none", and Reset relies on it.
            if (id != _patientId) Begin(id, chest, health, log);

            // A downed patient gets no heal pulses, and the reviver handles them instead. The pulse
            // clock moves on, so the first pulse after a revive covers one period, not the downtime.
            if (IsDown(rig, health))
            {
                _lastPulse = Time.time;
                PlayerReviver.Tick(id, chest.transform, log);
                return;
            }

            // The reviver is reset while the patient is up, so a half-finished channel does not
            // carry into a later downing.
            PlayerReviver.Reset();
            // This contact record decides later whether a revive on this patient is channelled or
            // instant.
            HealContact.Touch(id);

            float now = Time.time;
            float elapsed = now - _lastPulse;
            // The elapsed time is passed on, so healing per second does not depend on frame rate.
            // Example: with max 100, a HealFraction of 0.05 and elapsed 0.1, the pulse gives 0.5.
            if (elapsed < 1f / PulseRate) return;   // nothing due yet
            _lastPulse = now;
            Pulse(chest, health, elapsed, log);
        }

        static void Pulse(PlayerDamageReceiver chest, Player_Health health, float elapsed, MelonLogger.Instance log)
        {
            float max, now;
            try { max = health.max_Health; now = health.curr_Health; }
            catch { return; }
            if (max <= 0f || float.IsNaN(now)) return;

            float give = max * MediGunProfile.Current.HealFraction * elapsed;
            // Example: with max 100, a ceiling of 1.0 and current health 99.8, room is 0.2, so the
            // pulse is clamped to 0.2.
            float room = max * MediGunProfile.Current.PlayerCeiling - now;
            // At or near the ceiling, only a KeepAliveHeal token is sent, at most once per
            // KeepAliveInterval.
            if (room <= FullEpsilon)
            {
                if (Time.time - _lastKeepAlive < KeepAliveInterval) return;
                _lastKeepAlive = Time.time;
                give = KeepAliveHeal;
            }
            else if (give > room) give = room;

            // Example: a give of 0.3 becomes damage of -0.5, and -0.5 × 0.6 = -0.3, which restores
            // 0.3.
            float damage = -give / ChestMultiplier;   // so the receiver yields exactly `give`
            try
            {
                var muzzle = DellHandMount.Muzzle;
                var point = muzzle != null ? muzzle.position : chest.transform.position;
                var forward = muzzle != null ? muzzle.forward : Vector3.forward;
                var attack = new Attack
                {
                    damage = damage,
                    attackType = AttackKind,
                    origin = point, direction = forward, normal = -forward,
                    backFacing = false,
                    proxy = _proxy,
                    collider = _collider
                };
                chest.ReceiveAttack(attack);
            }
            catch (Exception)
            {
                return;
            }
            // Only attacks that did not throw are added to the total.
            _given += give;
        }

        static void Begin(int id, PlayerDamageReceiver chest, Player_Health health, MelonLogger.Instance log)
        {
            _patientId = id;
            _given = 0f;
            // Backdating by one period makes the first pulse fire on the first tick, with elapsed
            // about 0.1.
            _lastPulse = Time.time - (1f / PulseRate);
            _collider = ColliderOf(chest);
            _proxy = LocalProxy();
            if (_proxy == null) Log.WarnOnce("noProxy", "[pheal] no TriggerRefProxy on the local rig. The heal will apply on this machine and NOT reach the patient. See the pass-4 note in PlayerHealer.");
        }

        static void Reset()
        {
            // Resetting with no patient does nothing.
            if (_patientId == 0) return;
            _patientId = 0; _given = 0f; _collider = null; _proxy = null;
        }

        /// Treat the patient as down once the physics rig is shut down, they
        /// are not alive, or their health reads near zero.
        static bool IsDown(RigManager rig, Player_Health health)
        {
            try
            {
                if (rig != null && rig.physicsRig != null && rig.physicsRig.shutdown)
                    return true;
            }
            catch { }
            try
            {
                if (!health.alive) return true;
                // DownHealth is an absolute health value, not a fraction of max.
                return health.curr_Health <= DownHealth;
            }
            catch { return false; }
        }

        static Collider ColliderOf(PlayerDamageReceiver chest)
        {
            try { return chest.GetComponent<Collider>(); }
            catch { return null; }
        }

        static TriggerRefProxy LocalProxy()
        {
            try
            {
                var rig = global::BoneLib.Player.RigManager;
                return rig == null ? null : rig.GetComponentInChildren<TriggerRefProxy>(true);
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// Revives a downed patient, either at once or after a channel of
    /// <see cref="ChannelSeconds"/> of continuous beam.
    /// </summary>
    public static class PlayerReviver
    {
        public const float ChannelSeconds = 6f;
        public const bool ChannelEnabled = true;
        public const bool Verbose = false;
        const float BreakGrace = 0.5f;   // a gap longer than this means the beam came off
        static int _id;                  // the patient being channelled on
        static float _progress;          // seconds of channel so far
        static float _lastTick;
        static float _nextLog;
        /// <summary>0..1 of the channel, for the haptic pulse.</summary>
        public static float Progress => Mathf.Clamp01(_progress / ChannelSeconds);

        public static void Tick(int id, Transform chest, MelonLogger.Instance log)
        {
            if (chest == null) return;

            // Instant revive: no channel.
            if (MediGunProfile.Current.InstantRevive)
            {
                _id = 0;
                _progress = 0f;
                Fire(chest, log);
                return;
            }

            // A gap longer than BreakGrace since the last channel tick restarts progress.
            // _lastTick moves only while channelling.
            bool fresh = UnityEngine.Time.time - _lastTick > BreakGrace;
            if (id != _id || fresh)
            {
                _id = id;
                _progress = 0f;
                _nextLog = 0f;
            }
            // No recent heal contact with this patient: revive straight away
            // instead of channelling.
            if (_progress == 0f && !HealContact.IsRecent(id))
            {
                _id = 0; _progress = 0f;
                Fire(chest, log);
                return;
            }

            _lastTick = UnityEngine.Time.time;
            // Progress adds the frame time of each tick, so the revive fires once ChannelSeconds
            // of ticks have built up.
            _progress += UnityEngine.Time.deltaTime;
            if (_progress < ChannelSeconds) return;

            // Progress and id are cleared before firing, so a patient who goes down again starts a
            // new channel.
            _progress = 0f;
            _id = 0;
            Fire(chest, log);
        }

        public static void Reset()
        {
            _id = 0;
            _progress = 0f;
        }

        static void Fire(Transform chest, MelonLogger.Instance log)
        {
            // When firing is not possible, nothing is revived. The instant paths try again on
            // every tick.
            if (!SdkRevive.CanFire) return;
            try { SdkRevive.Fire(chest.position, log); } catch (Exception ex) { if (log is not null) log.Msg("[previve] threw " + ex.GetType().Name); }
        }
    }
}
