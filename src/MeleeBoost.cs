/*
 * Halves the melee cooldown, or the jump cooldown for Crablets, of NPC behaviours being healed and
 * keeps the original value so it can be put back. Touch records each heal in a fixed table of
 * eight slots holding brain, instance ID, behaviour kind, original cooldown and last heal time.
 * Tick restores slots whose last heal is older than the current profile's grace period and drops
 * slots whose brain is gone. A full table restores and reuses its least recently healed slot.
 * Reset restores every tracked NPC.
 */
using Il2CppPuppetMasta;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow.AI;
using MelonLoader;
using UnityEngine;

namespace PelvaBex;

/// <summary>
/// Halves the melee/jump cooldown of NPCs being healed and restores it when healing stops.
/// </summary>
public static class MeleeBoost
{
    public const float Multiplier = 2.0f;
    public const bool Verbose = false;

    private const int MaxTracked = 8;

    private static MelonLogger.Instance _log;

    /// <summary>
    /// Records a heal on the brain and keeps its cooldown at half the original value.
    /// </summary>
    public static void Touch(AIBrain brain, MelonLogger.Instance log)
    {
        _log = log;
        if (brain == null) return;

        int id;
        try { id = brain.GetInstanceID(); }
        catch { return; }

        int slot = Find(id);

        // The cooldown read on the first heal is kept as the original, so a later Touch never
        // takes the halved value as original.
        if (slot < 0)
        {
            if (!Read(brain, out Kind kind, out float value)) return;   // unknown — nothing to touch
            slot = Claim();
            _brain[slot] = brain;
            _id[slot] = id;
            _kind[slot] = kind;
            _original[slot] = value;
        }

        _lastHeal[slot] = Time.time;

        // E.g. original 1.0 s with Multiplier 2 gives 0.5 s; it is rewritten only when the live
        // value differs by more than 0.001 or cannot be read.
        float target = _original[slot] / Multiplier;

        // Compare within a small epsilon.
        if (!Read(_brain[slot], out _, out float current)
            || Mathf.Abs(current - target) > 0.001f)
        {
            Write(_brain[slot], _kind[slot], target);
        }
    }

    /// <summary>
    /// True when the brain has a boostable cooldown or is a Crablet.
    /// </summary>
    public static bool CanMelee(AIBrain brain)
    {
        if (brain == null) return false;

        // Crablets pass even when their jump cooldown is not positive, which Read rejects.
        if (Read(brain, out _, out _)) return true;

        try
        {
            return brain.behaviour != null
                && brain.behaviour.TryCast<BehaviourCrablet>() != null;
        }
        catch { return false; }
    }

    public static void Tick()
    {
        float grace = MediGunProfile.Current.GraceSeconds;
        float now = Time.time;

        for (int i = 0; i < MaxTracked; i++)
        {
            // ID 0 marks a free slot.
            if (_id[i] == 0) continue;

            if (_brain[i] == null)
            {
                Drop(i);                 // died / despawned while boosted — nothing to restore, nothing left to mis-cast onto
                continue;
            }

            // E.g. with Standard's 3 s grace, a brain last healed at t=10 is restored on the first
            // tick at or after t=13.
            if (now - _lastHeal[i] >= grace)
                Restore(i, "expired");
        }
    }

    /// <summary>
    /// Restores every boosted NPC.
    /// </summary>
    public static void Reset()
    {
        for (int i = 0; i < MaxTracked; i++)
            if (_id[i] != 0) Restore(i, null);
    }

    private static void Restore(int i, string why)
    {
        AIBrain b = _brain[i];
        if (b != null) Write(b, _kind[i], _original[i]);                // restore ONLY the value we halved
        Drop(i);
    }

    private static bool Read(AIBrain brain, out Kind kind, out float value)
    {
        kind = Kind.None;
        value = 0f;
        try
        {
            Il2CppSLZ.Marrow.PuppetMasta.BehaviourBaseNav b = brain.behaviour;
            if (b == null) return false;

            // The three behaviour types are tried in order; a zero or negative cooldown counts as
            // not boostable.
            BehaviourPowerLegs legs = b.TryCast<BehaviourPowerLegs>();
            if (legs != null)
            {
                kind = Kind.PowerLegs;
                value = legs.meleeCooldown;
                return value > 0f;
            }

            BehaviourOmniwheel wheel = b.TryCast<BehaviourOmniwheel>();
            if (wheel != null)
            {
                kind = Kind.Omniwheel;
                value = wheel.meleeCooldown;
                return value > 0f;
            }

            BehaviourCrablet crab = b.TryCast<BehaviourCrablet>();
            if (crab != null)
            {
                kind = Kind.Crablet;
                value = crab.jumpCooldown;
                return value > 0f;
            }
        }
        catch { /* Stale Il2Cpp wrap */ }
        return false;
    }

    private static void Write(AIBrain brain, Kind kind, float value)
    {
        try
        {
            Il2CppSLZ.Marrow.PuppetMasta.BehaviourBaseNav b = brain.behaviour;
            if (b == null) return;

            // Kind.None matches no case and writes nothing.
            switch (kind)
            {
                case Kind.PowerLegs:  b.Cast<BehaviourPowerLegs>().meleeCooldown  = value; break;
                case Kind.Omniwheel:  b.Cast<BehaviourOmniwheel>().meleeCooldown  = value; break;
                case Kind.Crablet:    b.Cast<BehaviourCrablet>().jumpCooldown     = value; break;
            }
        }
        catch { /* Stale Il2Cpp wrap */ }
    }

    private static int Find(int id)
    {
        for (int i = 0; i < MaxTracked; i++)
            if (_id[i] == id) return i;
        return -1;
    }

    private static int Claim()
    {
        // Evict the least recently healed, restoring it so the bot isn't left permanently weakened
        int oldest = 0;
        // Returns the first free slot; only a full table evicts, choosing the smallest last-heal
        // time, with ties kept at the lowest index.
        for (int i = 0; i < MaxTracked; i++)
        {
            if (_id[i] == 0) return i;
            if (_lastHeal[i] < _lastHeal[oldest]) oldest = i;
        }
        Restore(oldest, "evicted");
        return oldest;
    }

    private static void Drop(int i)
    {
        _brain[i] = null;
        _id[i] = 0;
        _kind[i] = Kind.None;
        _original[i] = 0f;
        _lastHeal[i] = 0f;
    }

    /// <summary>
    /// Parallel arrays indexed by slot; a slot is live while its _id is nonzero.
    /// </summary>
    private static readonly AIBrain[] _brain = new AIBrain[MaxTracked];
    private static readonly int[] _id = new int[MaxTracked];
    private static readonly Kind[] _kind = new Kind[MaxTracked];
    private static readonly float[] _original = new float[MaxTracked];
    private static readonly float[] _lastHeal = new float[MaxTracked];

    private enum Kind { None, PowerLegs, Omniwheel, Crablet }
}
