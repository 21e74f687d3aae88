// Job 11, with LabFusion: the healed NPC's network entity taken, the guard lock refusing other
// players' requests for the guard, and players who hit Dell remembered as threats.
using System.Linq;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using PelvaBex.Example;
using UnityEngine;
using Xunit;

namespace PelvaBex.Tests
{
    /// <summary>
    /// Tests in the Fusion collection share FusionWorld and static flags such as
    /// LocalControls.DisableInteraction, and xUnit runs the tests of one collection one at a time,
    /// so no two tests change that state at once.
    /// </summary>
    [Collection(Collections.Fusion)]
    public class OwnershipTests
    {
        [Fact]
        public void HealingAnNpcTakesItsEntityAndKeepsAskingWhileAnotherOwnsIt()
        {
            using var game = new TestGame(fusion: true);
            NetworkEntity entity = FusionWorld.EntityOf(game.Patient);
            game.Deploy();
            // The entity is looked up before deploying and starts out owned by the remote player,
            // so an IsOwner of true after the trigger can only come from the heal taking it.
            Assert.Equal(FusionWorld.RemoteId, entity.OwnerSmallID);

            game.Player.Right.TriggerDown = true;
            game.Frames(1);
            Assert.True(entity.IsOwner);

            entity.OwnerSmallID = FusionWorld.RemoteId;   // the other player takes it back
            // The remote player took the entity back, and half a second of healing makes the local
            // player its owner again, so the heal keeps asking while it runs and does not ask only
            // once.
            game.Run(0.5f);
            Assert.True(entity.IsOwner);
        }

        [Fact]
        public void AnOwnerLockedEntityOrDisabledInteractionIsNotTaken()
        {
            using var game = new TestGame(fusion: true);
            NetworkEntity entity = FusionWorld.EntityOf(game.Patient);
            entity.IsOwnerLocked = true;
            game.Deploy();
            game.Player.Right.TriggerDown = true;
            game.Run(1f);
            // While the owner lock is set, a full second of healing leaves the remote player as
            // the owner.
            Assert.Equal(FusionWorld.RemoteId, entity.OwnerSmallID);

            entity.IsOwnerLocked = false;
            LocalControls.DisableInteraction = true;
            game.Run(1f);

            Assert.Equal(FusionWorld.RemoteId, entity.OwnerSmallID);
            // Disabled interaction is the second case; a request count of zero shows that neither
            // case sent a request at all.
            Assert.Equal(0, NetworkEntityManager.OwnershipRequests);
        }

        [Fact]
        public void TheGuardLockRefusesOtherPlayersRequestsForTheGuardOnly()
        {
            // The game is built unstarted so the bystander can be spawned and registered before
            // Start runs.
            using var game = new TestGame(fusion: true, start: false);
            Npc bystander = Npc.Spawn("Bystander", new Vector3(-3f, 0f, -3f));
            NetworkEntity other = FusionWorld.Register(bystander, 101, 0);
            NetworkEntity guard = FusionWorld.EntityOf(game.Patient);
            game.Start();
            game.Deploy();
            game.Player.Right.TriggerDown = true;
            game.Frames(2);

            EntityOwnershipRequestMessage.Receive(FusionWorld.RemoteId, guard);
            EntityOwnershipRequestMessage.Receive(FusionWorld.RemoteId, other);
            Assert.True(guard.IsOwner);
            // While the local player heals the guard, the remote request for the guard is refused,
            // but the same request for the bystander is granted, so the lock covers only the
            // guard.
            Assert.Equal(FusionWorld.RemoteId, other.OwnerSmallID);
            guard.OwnerSmallID = 2;
            EntityOwnershipRequestMessage.Receive(PlayerIDManager.LocalSmallID, guard);
            // The lock does not refuse the local player's own request: with the guard handed to
            // player 2, a request from the local id takes it back.
            Assert.True(guard.IsOwner);

            game.Player.Right.TriggerDown = false;   // released with no threat: the lock is lifted
            game.Frames(2);
            EntityOwnershipRequestMessage.Receive(FusionWorld.RemoteId, guard);
            Assert.Equal(FusionWorld.RemoteId, guard.OwnerSmallID);
        }

        [Fact]
        public void APlayerWhoHitsDellBecomesAThreat()
        {
            using var game = new TestGame(fusion: true);
            game.Frames(1);

            FusionWorld.PunchDell(game.World, damage: 0f);
            FusionWorld.PunchDell(game.World, by: PlayerIDManager.LocalSmallID);
            Assert.DoesNotContain(game.Log, l => l.Contains("[threat]"));
            FusionWorld.PunchDell(game.World);

            // A zero-damage hit and a hit by the local player are both ignored, so the log holds
            // exactly one threat line, and it comes from the third punch.
            Assert.Equal(new[] { "[PelvaBex] [threat] RigManager (Networked) - hit Medic" }, game.Log.Where(l => l.Contains("[threat]")));
        }
    }
}
