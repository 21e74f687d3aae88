// Stand-in for LabFusion's networking (LabFusion.Network): whether a server is open, leaving it,
// and the ownership request message with its payload. Nothing goes over a wire: a request is
// handed straight to EntityOwnershipRequestMessage.OnHandleMessage, as the receiving side would
// handle it, so a Harmony prefix on that method can refuse it.
using System.Runtime.CompilerServices;
using LabFusion.Entities;
using LabFusion.Player;

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        /// <summary>The host opens a server by setting this; NetworkHelper.Disconnect clears it.</summary>
        public static bool HasServer { get; set; }

        /// <summary>
        /// A fresh world: resets every LabFusion static. No server, no disconnect recorded, local
        /// small id 0, no players, an empty entity cache, interaction enabled, not blind, no
        /// subscribers to LocalHealth.OnAttackedByPlayer, and every counter back to 0.
        /// </summary>
        public static void Reset()
        {
            HasServer = false;
            NetworkHelper.Reset();
            PlayerIDManager.LocalSmallID = 0;
            NetworkPlayerManager.Reset();
            IMarrowEntityExtender.Cache.Clear();
            NetworkEntityManager.Reset();
            LocalControls.DisableInteraction = false;
            LocalVision.Blind = false;
            LocalHealth.Reset();
            LocalPlayer.Reset();
            LocalRagdoll.Reset();
        }
    }

    public static class NetworkHelper
    {
        /// <summary>The reason given to the last Disconnect; null when none was made.</summary>
        public static string LastDisconnectReason { get; private set; }

        /// <summary>Leaves the server.</summary>
        public static void Disconnect(string reason)
        {
            NetworkInfo.HasServer = false;
            LastDisconnectReason = reason;
        }

        internal static void Reset()
        {
            LastDisconnectReason = null;
        }
    }

    /// <summary>A message as it arrives, carrying its payload.</summary>
    public sealed class ReceivedMessage
    {
        private readonly object _data;

        public ReceivedMessage(object data) { _data = data; }

        /// <summary>The payload; throws InvalidCastException when it is not a T.</summary>
        public T ReadData<T>() => (T)_data;
    }

    /// <summary>Which player a message is about, for which entity.</summary>
    public sealed class EntityPlayerData
    {
        public EntityPlayerData(byte playerId, NetworkEntity entity)
        {
            PlayerID = playerId;
            Entity = entity;
        }

        public byte PlayerID { get; }
        public NetworkEntity Entity { get; }
    }

    /// <summary>A player asks to own an entity.</summary>
    public sealed class EntityOwnershipRequestMessage
    {
        /// <summary>
        /// A request from the player with this small id arrives and is handled, from the local
        /// player or from another one.
        /// </summary>
        public static void Receive(byte playerId, NetworkEntity entity)
        {
            var message = new EntityOwnershipRequestMessage();
            message.OnHandleMessage(new ReceivedMessage(new EntityPlayerData(playerId, entity)));
        }

        /// <summary>
        /// The requester becomes the owner, unless the entity is gone, unregistered or
        /// owner-locked. The mod patches this with a Harmony prefix.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnHandleMessage(ReceivedMessage received)
        {
            EntityPlayerData data = received.ReadData<EntityPlayerData>();
            if (data == null) return;
            NetworkEntity entity = data.Entity;
            if (entity == null || !entity.IsRegistered || entity.IsDestroyed || entity.IsOwnerLocked) return;
            entity.OwnerSmallID = data.PlayerID;
        }
    }
}
