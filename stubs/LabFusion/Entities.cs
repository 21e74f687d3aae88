// Stand-in for LabFusion's entities (LabFusion.Entities): networked entities with their owner,
// the cache from a MarrowEntity to its networked entity, the ownership request, and the remote
// players by small id with the references into their rigs. The host registers entities and
// players; the cache and the player list are plain dictionaries.
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Interaction;
using LabFusion.Network;
using LabFusion.Player;

namespace LabFusion.Entities
{
    public class NetworkEntity
    {
        public NetworkEntity(ushort id) { ID = id; }

        public ushort ID { get; }
        public bool IsRegistered { get; set; }
        public bool IsDestroyed { get; set; }

        /// <summary>While set, ownership requests are refused.</summary>
        public bool IsOwnerLocked { get; set; }

        /// <summary>The small id of the owning player; null when nobody owns it.</summary>
        public byte? OwnerSmallID { get; set; }

        public bool IsOwner => IsRegistered && !IsDestroyed && OwnerSmallID == PlayerIDManager.LocalSmallID;
    }

    /// <summary>Finds the networked entity of a MarrowEntity.</summary>
    public sealed class MarrowEntityCache
    {
        private readonly Dictionary<MarrowEntity, NetworkEntity> _entities =
            new Dictionary<MarrowEntity, NetworkEntity>(ReferenceEqualityComparer.Instance);

        public bool TryGet(MarrowEntity key, out NetworkEntity value)
        {
            if (key is null) { value = null; return false; }
            return _entities.TryGetValue(key, out value);
        }

        public void Add(MarrowEntity key, NetworkEntity value) { _entities[key] = value; }
        public void Clear() { _entities.Clear(); }
    }

    public interface IMarrowEntityExtender
    {
        public static MarrowEntityCache Cache { get; } = new MarrowEntityCache();
    }

    public static class NetworkEntityManager
    {
        public static int OwnershipRequests { get; private set; }

        /// <summary>Sends an ownership request for the entity from the local player.</summary>
        public static void TakeOwnership(NetworkEntity entity)
        {
            OwnershipRequests++;
            EntityOwnershipRequestMessage.Receive(PlayerIDManager.LocalSmallID, entity);
        }

        internal static void Reset() { OwnershipRequests = 0; }
    }

    /// <summary>What other code needs of a player's rig.</summary>
    public class RigReferences
    {
        public RigReferences(RigManager rigManager) { RigManager = rigManager; }

        public RigManager RigManager { get; }

        /// <summary>The rig's TriggerRefProxy; null when the rig is gone or has none.</summary>
        public TriggerRefProxy Proxy => RigManager != null ? RigManager.GetComponentInChildren<TriggerRefProxy>(true) : null;
    }

    public class NetworkPlayer
    {
        public NetworkPlayer(PlayerID playerId, RigManager rigManager)
        {
            PlayerID = playerId;
            RigRefs = new RigReferences(rigManager);
        }

        public PlayerID PlayerID { get; }
        public RigReferences RigRefs { get; }
    }

    public static class NetworkPlayerManager
    {
        private static readonly Dictionary<byte, NetworkPlayer> _players = new Dictionary<byte, NetworkPlayer>();

        /// <summary>A player joins; one with the same small id is replaced.</summary>
        public static void AddPlayer(NetworkPlayer player) { _players[player.PlayerID.SmallID] = player; }

        public static bool TryGetPlayer(byte id, out NetworkPlayer player) => _players.TryGetValue(id, out player);

        internal static void Reset() { _players.Clear(); }
    }
}
