/*
 * Requests LabFusion network ownership of the NPC the beam currently targets and offers per-brain
 * ownership helpers to other classes. With no server or no NPC target, Tick clears its tracking.
 * On a new target it resolves the NetworkEntity and requests ownership; later ticks retry every
 * RetryInterval until the entity reports local ownership or is destroyed or unregistered.
 */
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using MelonLoader;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;

namespace PelvaBex;

/// <summary>
/// Takes Fusion ownership of the NPC being healed.
/// </summary>
public static class NpcOwnership
{
    public const float RetryInterval = 0.5f;

    public const bool Verbose = false;

    public static bool OwnsTarget { get; private set; }

    private static int _trackedId;
    private static NetworkEntity _entity;
    private static float _nextRequest;
    private static bool _warned;

    private static float _nextRetake;

    public static void Tick(MelonLogger.Instance log)
    {
        if (!NetworkInfo.HasServer) { Clear(); return; }

        AIBrain target = TargetFinder.Current;
        // Tracking resets unless a target exists, TargetFinder reports one and the beam target is
        // an NPC.
        if (target == null || !TargetFinder.HasTarget || !BeamTarget.IsNpc) { Clear(); return; }

        int id = target.GetInstanceID();

        if (id != _trackedId)
        {
            Clear();
            _trackedId = id;
            _entity = EntityOf(target);

            // When no entity resolves, the ID stays tracked, so the lookup is not retried until
            // the target changes.
            if (_entity == null)
            {
                if (!_warned) _warned = true;
                return;
            }

            Request(log);
            return;
        }

        if (_entity == null) return;

        if (_entity.IsDestroyed || !_entity.IsRegistered)
        {
            Clear();
            return;
        }

        if (_entity.IsOwner)
        {
            if (!OwnsTarget) OwnsTarget = true;
            return;
        }

        OwnsTarget = false;
        // E.g. a request at t=5.0 means the next retry comes no earlier than 5.5 while still not
        // owner.
        if (Time.time >= _nextRequest) Request(log);
    }

    private static void Request(MelonLogger.Instance log)
    {
        // The timer advances before any check, so blocked requests are throttled too.
        _nextRequest = Time.time + RetryInterval;
        if (_entity == null || !_entity.IsRegistered || _entity.IsDestroyed) return;

        if (_entity.IsOwnerLocked)
        {
            if (!_warned) { _warned = true; }
            return;
        }

        if (_entity.IsOwner) { OwnsTarget = true; return; }

        if (LocalControls.DisableInteraction)
        {
            if (!_warned) { _warned = true; }
            return;
        }

        NetworkEntityManager.TakeOwnership(_entity);
    }

    /// <summary>
    /// Requests ownership of the brain's entity; true if it is already owned or there is no server.
    /// </summary>
    public static bool RequestFor(AIBrain brain)
    {
        // With no server the local game counts as owner; otherwise this returns IsOwner read right
        // after the request.
        if (!LabFusion.Network.NetworkInfo.HasServer) return true;

        LabFusion.Entities.NetworkEntity e = EntityOf(brain);
        if (e == null) return false;

        if (e.IsOwner) return true;

        if (e.IsOwnerLocked) return false;

        if (LabFusion.Player.LocalControls.DisableInteraction) return false;

        LabFusion.Entities.NetworkEntityManager.TakeOwnership(e);
        return e.IsOwner;
    }

    /// <summary>The network id of this brain's entity, or 0.</summary>
    public static int EntityIdOf(AIBrain brain)
    {
        LabFusion.Entities.NetworkEntity e = EntityOf(brain);
        return e?.ID ?? 0;
    }

    /// <summary>
    /// Throttled ownership request that reports nothing.
    /// </summary>
    public static void RetakeQuiet(AIBrain brain)
    {
        if (!LabFusion.Network.NetworkInfo.HasServer) return;
        if (Time.time < _nextRetake) return;
        // Its own 0.1 s throttle, separate from Tick's timer, is shared by all brains.
        _nextRetake = Time.time + 0.1f;

        LabFusion.Entities.NetworkEntity e = EntityOf(brain);
        if (e == null || e.IsOwner || e.IsOwnerLocked
            || LabFusion.Player.LocalControls.DisableInteraction) return;

        LabFusion.Entities.NetworkEntityManager.TakeOwnership(e);
    }

    public static bool Owns(AIBrain brain)
    {
        if (!LabFusion.Network.NetworkInfo.HasServer) return true;   // nobody to race
        LabFusion.Entities.NetworkEntity e = EntityOf(brain);
        return e != null && e.IsOwner;
    }

    private static NetworkEntity EntityOf(AIBrain brain)
    {
        if (brain == null) return null;

        // Searches upward first, then descendants including inactive ones, and maps the
        // MarrowEntity through Fusion's extender cache.
        MarrowEntity me = brain.GetComponentInParent<MarrowEntity>();
        if (me == null) me = brain.GetComponentInChildren<MarrowEntity>(true);
        if (me == null) return null;

        if (!IMarrowEntityExtender.Cache.TryGet(me, out NetworkEntity entity)) return null;
        if (entity == null || !entity.IsRegistered) return null;       // defensive — TryGet can hand back null/stale

        return entity;
    }

    private static void Clear()
    {
        _trackedId = 0;
        _entity = null;
        _nextRequest = 0f;
        _warned = false;
        OwnsTarget = false;
    }

    public static void Unbind() => Clear();
}
