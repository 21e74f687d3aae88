// Job 13, the guard's body: a crablet guard that holds on to a threat's face and bites, and a guard
// on the ground who is nudged, put back on his feet, or punches from the floor.
using Il2CppPuppetMasta;
using Il2CppSLZ.Marrow.PuppetMasta;
using PelvaBex.Example;
using UnityEngine;
using Xunit;

namespace PelvaBex.Tests
{
    [Collection(Collections.Solo)]
    public class GuardBodyTests
    {
        /// <summary>A crablet guard 1.5 m ahead, with an enemy agroed at Dell off to the side.</summary>
        private static (TestGame, Npc Crab, Npc Enemy) CrabGuard()
        {
            // patient: false leaves out the default patient, so the spawned crablet is the one
            // picked up as guard. The enemy is agroed at Dell's proxy so it counts as a threat.
            var game = new TestGame(start: false, patient: false);
            Npc crab = Npc.Spawn("Crab", new Vector3(0.25f, 0f, 2f), 180f, NpcKind.Crablet);
            Npc enemy = Npc.Spawn("Enemy", new Vector3(2.5f, 0f, 2.5f), 180f);
            enemy.AgroAt(game.World.PlayerProxy);
            game.Start();
            // After the deploy, the trigger is held for 0.5 s. The trigger is left down when the
            // game is returned, so the guard stays active in the callers.
            game.Deploy();
            game.Player.Right.TriggerDown = true;
            game.Run(0.5f);
            return (game, crab, enemy);
        }

        [Fact]
        public void ACrabletGuardHoldsOnToItsThreatsFaceBitesAndLetsGoOfDell()
        {
            var (game, crab, enemy) = CrabGuard();
            // The caller owns the returned TestGame and disposes it through this using block.
            using (game)
            {
                crab.Crablet.AttachToFace(enemy.Proxy);
                game.Frames(1);
                // One frame after latching on, the enemy has lost 0.08 from a full 1.0.
                Assert.Equal(0.92f, enemy.Health.cur_hp, 3);            // 8 % of his max hit points
                game.Run(0.5f);
                // Half a second later a second bite of the same size brings him to 0.84.
                Assert.Equal(0.84f, enemy.Health.cur_hp, 3);            // every half second

                // While he is guarding, a detach request is refused and the crablet stays mounted.
                crab.Crablet.DetachFromFace();                           // the game would let go: refused
                Assert.True(crab.Crablet._headMounted);

                // Attaching to the player's own face is undone within a frame. The crablet ends up
                // neither mounted nor grappling anything.
                crab.Crablet.AttachToFace(game.World.PlayerProxy);
                game.Frames(1);
                Assert.False(crab.Crablet._headMounted);
                Assert.Null(crab.Crablet._grappleTarget);
            }
        }

        [Fact]
        public void ACrabletGuardIsReleasedWhenItDespawnsOrDies()
        {
            var (game, crab, enemy) = CrabGuard();
            using (game)
            {
                crab.Crablet.AttachToFace(enemy.Proxy);
                // Bodyguard.GuardId holds the instance ID of the crab's Brain while the crab is
                // the guard. Zero means no guard.
                Assert.Equal(crab.Brain.GetInstanceID(), (int)game.ModStatic("Bodyguard", "GuardId"));

                // A pool despawn clears GuardId at once and drops the face mount.
                crab.Crablet.OnPoolDeInitialize();
                Assert.Equal(0, (int)game.ModStatic("Bodyguard", "GuardId"));
                Assert.False(crab.Crablet._headMounted);
                // The enemy is moved behind Dell and the trigger is still held. For five frames
                // the despawned crab is not taken back, and nothing else becomes the guard.
                enemy.MoveTo(new Vector3(2.5f, 0f, -2.5f));              // behind Dell: nothing else to aim at
                game.Frames(5);                                          // the trigger is still held
                Assert.Equal(0, (int)game.ModStatic("Bodyguard", "GuardId"));

                // Reactivating the crab's root with the trigger down lets the beam make it the
                // guard again within two frames.
                crab.Root.SetActive(true);
                game.Frames(2);
                Assert.Equal(crab.Brain.GetInstanceID(), (int)game.ModStatic("Bodyguard", "GuardId"));
                // KillStart clears GuardId immediately. Two frames later it is still clear, even
                // though the trigger is held and the crab is in reach.
                crab.Crablet.KillStart();
                Assert.Equal(0, (int)game.ModStatic("Bodyguard", "GuardId"));
                game.Frames(2);
                Assert.Equal(0, (int)game.ModStatic("Bodyguard", "GuardId"));
            }
        }

        [Fact]
        public void AGuardWithoutAPuppetMasterIsReportedOnceAndStillEscorts()
        {
            using var game = new TestGame();
            // The patient's PuppetMaster is destroyed before the deploy, so every guard tick meets
            // a body without one.
            Object.Destroy(game.Patient.PuppetMaster);
            game.Deploy();
            game.Player.Right.TriggerDown = true;
            game.Run(1f);

            // Assert.Single requires exactly one such warning across a full second of guard ticks,
            // not one per tick.
            Assert.Single(game.Log, l => l == "[PelvaBex] [WARNING] [guard] Null Body has no PuppetMaster - his body is left to the game");
            // knockOutDistance is expected to be left at 1, and the navigation path still points
            // at the player's chest. The escort carries on without the body handling.
            Assert.Equal(1f, game.Patient.Puppet.knockOutDistance);
            Assert.Equal(game.Player.Chest.position, game.Patient.Nav.PathTarget);
        }

        [Fact]
        public void AGuardOnTheGroundIsNudgedToGetUpThenPutBackOnHisFeet()
        {
            using var game = new TestGame();
            Npc guard = game.Patient;
            guard.LieDown(new Vector3(0f, 0.2f, 3f));
            // Locomotion is NONE, the get-up count is 3 and the unbalanced timer is 1. These start
            // values let the assertions see the nudge set GET_UP and reset both counters to zero.
            guard.Nav.locoState = BehaviourBaseNav.LocoState.NONE;
            guard.Legs._getUpCount = 3;
            guard.Legs._unbalancedTimer = 1f;
            game.Deploy();
            game.Player.Right.TriggerDown = true;

            game.Run(0.4f);
            Assert.Equal(BehaviourBaseNav.LocoState.NONE, guard.Nav.locoState);
            // The guard's locomotion is still NONE at 0.4 s and has become GET_UP at 0.6 s.
            game.Run(0.2f);                                             // down 0.5 s: the first nudge
            Assert.Equal(BehaviourBaseNav.LocoState.GET_UP, guard.Nav.locoState);
            Assert.Equal(0, guard.Legs._getUpCount);
            Assert.Equal(0f, guard.Legs._unbalancedTimer);

            // Setting NONE again acts like a failed get-up. The next nudge must wait 1.5 s, so it
            // has not come at 1.3 s and has come at 1.5 s.
            guard.Nav.locoState = BehaviourBaseNav.LocoState.NONE;      // his get-up failed
            game.Run(1.3f);
            Assert.Equal(BehaviourBaseNav.LocoState.NONE, guard.Nav.locoState);
            game.Run(0.2f);                                             // 1.5 s later: the next one
            Assert.Equal(BehaviourBaseNav.LocoState.GET_UP, guard.Nav.locoState);

            // After 3.8 s more there has still been no teleport. After a further 0.2 s there is
            // exactly one: his Puppet state is Puppet, his chest is at 1.35 m and his locomotion
            // is back to NONE.
            game.Run(3.8f);
            Assert.Equal(0, guard.PuppetMaster.Teleports);
            game.Run(0.2f);                                             // down 6 s: on his feet
            Assert.Equal(1, guard.PuppetMaster.Teleports);
            Assert.Equal(BehaviourPuppet.State.Puppet, guard.Puppet.state);
            Assert.Equal(1.35f, guard.Chest.position.y, 2);
            Assert.Equal(BehaviourBaseNav.LocoState.NONE, guard.Nav.locoState);
        }

        /// <summary>The patient is the guard, then knocked down with an enemy standing over him.</summary>
        private static (TestGame, Npc Enemy) Floored()
        {
            // The default patient becomes the guard here. Deploy, trigger and three frames happen
            // before he is laid down.
            var game = new TestGame(start: false);
            Npc enemy = Npc.Spawn("Enemy", new Vector3(3f, 0f, 3f), 180f);
            enemy.AgroAt(game.World.PlayerProxy);
            game.Start();
            game.Deploy();
            game.Player.Right.TriggerDown = true;
            game.Frames(3);
            game.Patient.LieDown(new Vector3(0f, 0.2f, 3f));
            // The enemy is moved to stand 1.27 m from the lying guard's chest. The two frames that
            // follow let the guard react.
            enemy.MoveTo(new Vector3(0.5f, 0f, 3.2f));                 // 1.27 m from his chest
            game.Frames(2);
            return (game, enemy);
        }

        [Fact]
        public void AGuardOnTheGroundPunchesFromTheFloorUntilTwoMissesInARow()
        {
            var (game, enemy) = Floored();
            using (game)
            {
                Rigidbody right = game.Patient.RightHand, left = game.Patient.LeftHand;
                // A floor punch is a right-hand velocity of magnitude 7 toward the enemy.
                Assert.Equal(7f, right.velocity.magnitude, 2);          // a punch at the enemy

                // After 0.75 s with no hit, the left hand is thrown at the same speed.
                game.Run(0.75f);                                        // missed; the other hand goes
                Assert.Equal(7f, left.velocity.magnitude, 2);
                // Both velocities are captured after the second miss. Three seconds later they
                // must be unchanged, and the enemy's health must still be 1.
                Vector3 r = right.velocity, l = left.velocity;
                game.Run(3f);                                           // missed again: no more
                Assert.Equal(r, right.velocity);
                Assert.Equal(l, left.velocity);
                Assert.Equal(1f, enemy.Health.cur_hp);
            }

            (game, enemy) = Floored();
            using (game)
            {
                // The guard's right hand is placed on the enemy's chest. The hit takes 0.12, and 1
                // - 0.12 = 0.88.
                game.Patient.RightHand.transform.position = enemy.Chest.position;   // the punch lands
                game.Frames(1);
                Assert.Equal(0.88f, enemy.Health.cur_hp, 3);
            }
        }
    }

    /// <summary>
    /// Tests in the Fusion collection run apart from the Solo tests. This case needs the remote
    /// player that the fusion world provides.
    /// </summary>
    [Collection(Collections.Fusion)]
    public class CrabletBitesPlayerTests
    {
        [Fact]
        public void ACrabletGuardBitesAnotherPlayersHeadForSixPercent()
        {
            // With patient: false, the crablet spawned next is the only candidate for guard.
            using var game = new TestGame(fusion: true, start: false, patient: false);
            Npc crab = Npc.Spawn("Crab", new Vector3(0.25f, 0f, 2f), 180f, NpcKind.Crablet);
            FusionWorld.Register(crab, 102, 0);
            // The remote player's rig is moved aside before Start so the beam picks the crab and
            // not the remote player.
            game.World.Remote.Rig.transform.position = new Vector3(4f, 0f, 5f);   // aside, out of the beam's reach
            game.Start();
            game.Deploy();
            game.Player.Right.TriggerDown = true;
            game.Run(0.5f);

            crab.Crablet.AttachToFace(game.World.Remote.Proxy);
            game.Frames(1);

            // The expected 3.4 is a drop of 0.6, 6 % of 10, from the remote player's health before
            // the bite.
            Assert.Equal(3.4f, game.World.Remote.Health.curr_Health, 3);   // 6 % of 10 on the head
        }
    }
}
