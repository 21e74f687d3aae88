// Job 9, with LabFusion: healing a networked player - pulses on his chest up to the player ceiling
// and keep-alive tokens, the patient effect, the grace windows, and the revive through the
// avatar's SDK entity.
using System.Collections.Generic;
using LabFusion.Marrow.Integration;
using PelvaBex.Example;
using UnityEngine;
using Xunit;

namespace PelvaBex.Tests
{
    [Collection(Collections.Fusion)]
    public class PlayerHealTests
    {
        /// <summary>Deployed and facing the networked player; without the patient NPC, who would take the beam.</summary>
        private static TestGame Aimed()
        {
            var game = new TestGame(fusion: true, patient: false);
            game.Deploy();
            game.Player.Face(game.World.Remote.Chest.transform.position);
            return game;
        }

        [Fact]
        public void TheBeamHealsANetworkedPlayerInPulsesUpToThePlayerCeiling()
        {
            using var game = Aimed();
            var health = game.World.Remote.Health;
            game.Player.Right.TriggerDown = true;

            var steps = new HashSet<float>();
            for (int i = 0; i < 90; i++) { game.Frames(1); steps.Add(health.curr_Health); }
            Assert.InRange(steps.Count, 10, 11);                  // ten pulses a second
            Assert.InRange(health.curr_Health, 8.8f, 9.4f);       // 0.48 of max a second
            Assert.True(game.Player.PatientFx.gameObject.activeSelf);

            game.Run(4f);
            Assert.InRange(health.curr_Health, 25f, 25.011f);     // PlayerCeiling 2.5 x max
            float token = health.curr_Health;
            while (health.curr_Health == token) game.Frames(1);
            token = health.curr_Health;
            game.Run(2.5f);
            Assert.Equal(token + 0.02f, health.curr_Health, 4);   // then a 0.01 token a second
            Assert.Equal(health.curr_Health - 4f, (float)game.ModStatic("PlayerHealer", "GivenToCurrent"), 2);

            game.Player.Right.TriggerDown = false;
            game.Frames(1);
            Assert.False(game.Player.Beam.isPlaying);
            Assert.False(game.Player.PatientFx.gameObject.activeSelf);   // back home under the anchor
            Assert.Equal(Vector3.zero, game.Player.PatientFx.localPosition);
        }

        [Fact]
        public void OutOfRangeIsKeptAThirdOfASecondAndOutOfSightTwo()
        {
            using var game = Aimed();
            var remote = game.World.Remote;
            game.Player.Right.TriggerDown = true;
            game.Frames(2);

            remote.Rig.transform.position = new Vector3(3f, 0f, 6f);
            game.Run(0.3f);
            Assert.True(game.Player.Beam.isPlaying);
            game.Run(0.1f);
            Assert.False(game.Player.Beam.isPlaying);

            remote.Rig.transform.position = new Vector3(1.5f, 0f, 3f);
            game.Frames(2);
            Assert.True(game.Player.Beam.isPlaying);
            World.Box("Wall", new Vector3(0.9f, 1f, 1.7f), new Vector3(1f, 2f, 0.2f));
            game.Run(1.9f);
            Assert.True(game.Player.Beam.isPlaying);
            game.Run(0.2f);
            Assert.False(game.Player.Beam.isPlaying);
        }

        [Fact]
        public void ADownedPlayerIsRevivedThroughTheSdkEntity()
        {
            using var game = Aimed();
            var remote = game.World.Remote;
            RPCEvent revive = FusionWorld.Event(game.Player, "MediGunReviveTest");
            remote.Health.curr_Health = 0.04f;                    // at or below 0.05 counts as down
            game.Player.Right.TriggerDown = true;
            game.Frames(2);

            Assert.Equal(1, revive.Invocations);                  // nobody healed him: at once
            Assert.Equal(remote.Chest.transform.position, FusionWorld.Target(game.Player).Value);
            Assert.Equal(0.04f, remote.Health.curr_Health);       // not healed

            // Healed, then down again: a 6 s channel this time.
            remote.Health.curr_Health = 5f;
            game.Run(0.5f);
            remote.Health.alive = false;
            game.Run(5.8f);
            Assert.Equal(1, revive.Invocations);
            game.Run(0.4f);
            Assert.Equal(2, revive.Invocations);

            // Up again under the beam: one pulse's worth, not the 6 s he lay there.
            float revived = remote.Health.curr_Health;
            remote.Health.alive = true;
            game.Run(0.12f);
            Assert.InRange(remote.Health.curr_Health - revived, 0.4f, 0.6f);
        }

        [Fact]
        public void WithoutTheReviveEntityNothingFires()
        {
            using var game = new TestGame(fusion: true, start: false, patient: false);
            game.Player.Wear("Dell BLU");
            FusionWorld.AddSdkEntities(game.Player, true, "MediGunBeamStart", "MediGunBeamStop");
            game.Start();
            game.Deploy();
            game.Player.Face(game.World.Remote.Chest.transform.position);
            game.World.Remote.Physics.shutdown = true;   // a shut-down rig counts as down

            game.Player.Right.TriggerDown = true;
            game.Run(1f);

            Assert.True(game.Player.Beam.isPlaying);
            Assert.Equal(1, FusionWorld.Target(game.Player).Sets);   // the beam's first point only
            Assert.Equal(4f, game.World.Remote.Health.curr_Health);
        }

        [Fact]
        public void TheOpProfileRevivesAPlayerAtOnceEvenAfterAHeal()
        {
            using var game = new TestGame(fusion: true, start: false, patient: false);
            game.Settings(hand: 0, shortcut: 0, op: true);
            game.Start();
            game.Deploy();
            game.Player.Face(game.World.Remote.Chest.transform.position);
            game.Player.Right.TriggerDown = true;
            game.Frames(5);

            game.World.Remote.Health.alive = false;
            game.Frames(2);

            Assert.Equal(1, FusionWorld.Event(game.Player, "MediGunReviveTest").Invocations);
            game.Run(1.05f);                                      // still down: again after the 1 s cooldown
            Assert.Equal(2, FusionWorld.Event(game.Player, "MediGunReviveTest").Invocations);
        }

        [Fact]
        public void AHeldNpcStaysHeldWhenAPlayerIsCloserToTheAim()
        {
            using var game = new TestGame(fusion: true);
            game.Deploy();
            game.Player.Face(new Vector3(-1f, 0f, 3f));   // the patient off-centre, the player farther off
            game.Player.Right.TriggerDown = true;
            game.Frames(2);
            float hp = game.Patient.Health.cur_hp;

            game.Player.Face(game.World.Remote.Chest.transform.position);
            game.Run(0.5f);

            Assert.Equal(4f, game.World.Remote.Health.curr_Health);
            Assert.True(game.Patient.Health.cur_hp > hp);
        }
    }
}
