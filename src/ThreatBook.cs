using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using MelonLoader;
using UnityEngine;

namespace PelvaBex
{
    /// <summary>
    /// The attackers the guard remembers: NPCs and players who hit Dell or the guard, and those
    /// Dell hit. An entry lasts MemorySeconds from its last registration.
    /// </summary>
    public static class ThreatBook
    {
        /// <summary>
        /// How long a hit is remembered. Every new hit by the same attacker starts it again.
        /// </summary>
        public const float MemorySeconds = 30f;

        sealed class Entry
        {
            public TriggerRefProxy Proxy;
            public float Until;
        }

        static readonly List<Entry> _entries = new List<Entry>();
        /// <summary>
        /// Shared buffer handed out by Live, refilled on every call.
        /// </summary>
        static readonly List<TriggerRefProxy> _live = new List<TriggerRefProxy>();
        static MelonLogger.Instance _log;

        public static void SetLog(MelonLogger.Instance log)
        {
            _log = log;
        }

        /// <summary>
        /// Remembers the attacker, or refreshes its memory time. Only a new entry is logged.
        /// </summary>
        public static void Register(TriggerRefProxy t, string why)
        {
            if (t == null) return;
            Prune();
            Entry e = Find(t);
            if (e == null)
            {
                e = new Entry { Proxy = t };
                _entries.Add(e);
                if (_log != null) _log.Msg("[threat] " + NameOf(t) + " - " + why);
            }
            e.Until = Time.time + MemorySeconds;
        }

        /// <summary>A null proxy does nothing.</summary>
        public static void Forget(TriggerRefProxy t)
        {
            if (t is null) return;
            _entries.RemoveAll(e => ReferenceEquals(e.Proxy, t));
        }

        /// <summary>Remembered and not yet expired, gone or not.</summary>
        public static bool Contains(TriggerRefProxy t)
        {
            if (t == null) return false;
            Prune();
            return Find(t) != null;
        }

        /// <summary>
        /// The remembered attackers that are neither expired nor gone. The list is a shared buffer,
        /// valid until the next call.
        /// </summary>
        public static List<TriggerRefProxy> Live()
        {
            Prune();
            _live.Clear();
            for (int i = 0; i < _entries.Count; i++)
                if (!IsGonePublic(_entries[i].Proxy)) _live.Add(_entries[i].Proxy);
            return _live;
        }

        /// <summary>
        /// Gone means destroyed or inactive, an NPC that is down, or a player who is dead. Any
        /// failure reading it counts as gone.
        /// </summary>
        public static bool IsGonePublic(TriggerRefProxy t)
        {
            try
            {
                if (t == null || !t.gameObject.activeInHierarchy) return true;
                AIBrain brain = t.GetComponentInParent<AIBrain>();
                if (brain != null) return Reviver.IsDown(brain);
                RigManager rig = t.GetComponentInParent<RigManager>();
                Player_Health health = rig != null && rig.health != null ? rig.health.TryCast<Player_Health>() : null;
                return health != null && !health.alive;
            }
            catch { return true; }
        }

        /// <summary>
        /// The chest when the proxy has one, otherwise the proxy itself. Never throws: a proxy that
        /// can't be read gives Vector3.zero.
        /// </summary>
        public static Vector3 PositionOf(TriggerRefProxy t)
        {
            try
            {
                if (t == null) return Vector3.zero;
                if (t.chestTran != null) return t.chestTran.position;
                return t.transform.position;
            }
            catch { return Vector3.zero; }
        }

        /// <summary>The NPC's or the player's name, for the log.</summary>
        public static string NameOf(TriggerRefProxy t)
        {
            try
            {
                if (t == null) return "<gone>";
                AIBrain brain = t.GetComponentInParent<AIBrain>();
                if (brain != null) return brain.name;
                RigManager rig = t.GetComponentInParent<RigManager>();
                return rig != null ? rig.name : t.name;
            }
            catch { return "<gone>"; }
        }

        public static void Clear()
        {
            _entries.Clear();
            _live.Clear();
        }

        static Entry Find(TriggerRefProxy t)
        {
            for (int i = 0; i < _entries.Count; i++)
                if (ReferenceEquals(_entries[i].Proxy, t)) return _entries[i];
            return null;
        }

        /// <summary>
        /// Drops expired entries. The bound is exclusive: an entry registered at t = 10 lasts
        /// until t = 40.
        /// </summary>
        static void Prune()
        {
            float now = Time.time;
            _entries.RemoveAll(e => now >= e.Until);
        }
    }
}
