using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace PelvaBex
{
    /// <summary>
    /// When each guard was last hit or healed, by instance id, so code can
    /// ask whether a guard was in contact recently.
    /// </summary>
    public static class HealContact
    {
        /// <summary>
        /// How long counts as "just hit them".
        /// </summary>
        public const float CombatWindow = 7f;

        /// <summary>
        /// Gone this long they are forgotten.
        /// </summary>
        const float Forget = 28f;

        /// <summary>
        /// Prune runs at most this often, from Touch, so entries do not pile
        /// up for the rest of the session.
        /// </summary>
        const float PruneInterval = 10f;

        static readonly Dictionary<int, float> _seen = new Dictionary<int, float>();
        static float _nextPrune;

        /// <remarks>
        /// Cheap enough to call every frame: one dictionary entry per guard.
        /// </remarks>
        public static void Touch(int id)
        {
            // Zero means no id everywhere. It is ignored here, gives infinity from SecondsSince
            // and does nothing in Clear.
            if (id == 0) { return; }   // no id
            float now = Time.time;
            _seen[id] = now;
            // Pruning is driven only by Touch, at most once per PruneInterval. With no Touch
            // calls, old entries stay.
            if (now < _nextPrune) { return; }
            _nextPrune = now + PruneInterval;
            Prune(now);
        }

        static void Prune(float now)
        {
            List<int> stale = null;
            // Keys are gathered first, because removing from a Dictionary while enumerating it
            // throws.
            foreach (var kv in _seen)
            {
                // An entry is kept while younger than Forget. Seen at t = 100, it is dropped by
                // the first prune at or after t = 128.
                if (now - kv.Value < Forget) { continue; }
                if (stale == null) { stale = new List<int>(); }
                stale.Add(kv.Key);
            }
            if (stale == null) { return; }
            for (int i = 0; i < stale.Count; i++) { _seen.Remove(stale[i]); }
        }

        public static bool IsRecent(int id)
        {
            // The bound is inclusive, so exactly 7 s still counts. An unknown id gives infinity,
            // so false.
            return SecondsSince(id) <= CombatWindow;
        }

        public static float SecondsSince(int id)
        {
            if (id == 0 || !_seen.TryGetValue(id, out float t)) { return float.PositiveInfinity; }
            return Time.time - t;
        }

        /// <summary>
        /// Forget one.
        /// </summary>
        public static void Clear(int id)
        {
            if (id != 0) { _seen.Remove(id); }
        }

        /// <summary>
        /// For scene load.
        /// </summary>
        public static void Reset()
        {
            _seen.Clear();
            // Zero makes the next Touch prune straight away.
            _nextPrune = 0f;
        }
    }
}
