// Job 15: the owner's private gestures - a crash save to the hub with all six buttons held, and a
// respawn at the checkpoint with a double tap of left B while the left grip and trigger are held -
// for the owner's avatar only; with LabFusion, leaving the server first and using its helpers.
using System.Linq;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.SceneStreaming;
using LabFusion.Network;
using LabFusion.Player;
using PelvaBex.Example;
using UnityEngine;
using Xunit;

namespace PelvaBex.Tests
{
    [Collection(Collections.Solo)]
    public class PrivateToolsTests
    {
        internal const string CrashSaveLine = "[PelvaBex] [private] Crash Save", RespawnLine = "[PelvaBex] [private] Respawn";
        internal static readonly (string, string) HubLoad =
            ("c2534c5a-6b79-40ec-8e98-e58c5363656e", "fa534c5a83ee4ec6bd641fec424c4142.Level.DefaultLoad");

        /// <summary>Grip, trigger and B held, or let go, on every controller the rig has.</summary>
        internal static void HoldChord(DellRig player, bool down)
        {
            foreach (OpenController c in new[] { player.Right, player.Left })
                if (c != null) c.GripDown = c.TriggerDown = c.BButtonDown = down;
        }

        /// <summary>The left grip and trigger held, then two taps of left B 0.1 s apart.</summary>
        internal static void RespawnGesture(TestGame game)
        {
            game.Player.Left.GripDown = game.Player.Left.TriggerDown = true;
            game.Press(d => game.Player.Left.BButtonDown = d);
            game.Press(d => game.Player.Left.BButtonDown = d);
        }

        private static int Count(TestGame game, string line) => game.Log.Count(l => l == line);

        [Fact]
        public void TheOwnerCrashSavesToTheHubAndRespawnsAtTheCheckpoint()
        {
            using var game = new TestGame();
            DellRig player = game.Player;
            game.Run(0.6f);

            HoldChord(player, true);
            game.Run(0.5f);
            Assert.Equal(1, Count(game, CrashSaveLine));
            Assert.Equal(new[] { HubLoad }, SceneStreamer.Loads);
            HoldChord(player, false);
            game.Frames(1);

            player.RightHand.AttachObject(new GameObject("Crate").AddComponent<Grip>());
            player.Physics.shutdown = player.Physics.ragdolled = true;
            player.Health.TakeDamage(8f);
            player.Health.checkpoint = new Vector3(4f, 0f, -6f);
            RespawnGesture(game);

            Assert.Equal(1, Count(game, RespawnLine));
            Assert.Null(player.RightHand.AttachedReceiver);
            Assert.Equal(1, player.LeftHand.Detaches);
            Assert.True(player.Constraint.Deleted);
            Assert.False(player.Physics.shutdown);
            Assert.False(player.Physics.ragdolled);
            Assert.Equal(10f, player.Health.curr_Health);
            Assert.Equal(1, player.Health.VignetteResets);
            Assert.Equal(1, player.Health.StoppedCoroutines);
            Assert.Equal(new Vector3(4f, 0f, -6f), player.Rig.transform.position);
        }

        [Fact]
        public void NeitherGestureWorksForAnotherAvatarNorWithoutTheLeftController()
        {
            TestGame Started(string barcode, bool leftController)
            {
                var game = new TestGame(start: false);
                Object.Destroy(game.Player.Rig.gameObject);
                game.World.ReplacePlayer(DellRig.Build(leftController: leftController, barcode: barcode));
                game.Start();
                game.Run(0.6f);
                return game;
            }

            // The owner's barcode in another case is another avatar's.
            using (TestGame game = Started("QuaneVio.AlneVan.Avatar.DELL", true))
            {
                HoldChord(game.Player, true);
                game.Frames(2);
                HoldChord(game.Player, false);
                game.Frames(1);
                RespawnGesture(game);

                Assert.DoesNotContain(game.Log, l => l.Contains("[private]"));
                Assert.Empty(SceneStreamer.Loads);
                Assert.Equal(0, game.Player.Health.Teleports);
            }
            using (TestGame game = Started(DellRig.OwnerBarcode, false))
            {
                HoldChord(game.Player, true);
                game.Frames(2);

                Assert.DoesNotContain(game.Log, l => l.Contains("[private]"));
                Assert.Empty(SceneStreamer.Loads);
            }
        }

        [Fact]
        public void AfterACrashSaveEveryButtonMustBeUpBeforeEitherGestureWorksAgain()
        {
            using var game = new TestGame();
            DellRig player = game.Player;
            game.Run(0.6f);
            HoldChord(player, true);
            game.Frames(2);

            // Still the same hold while the right buttons are down: the chord made again, and the
            // left ones let go and the respawn gesture made, do nothing.
            player.Left.BButtonDown = false;
            game.Frames(2);
            player.Left.BButtonDown = true;
            game.Frames(2);
            player.Left.GripDown = player.Left.TriggerDown = player.Left.BButtonDown = false;
            game.Frames(2);
            RespawnGesture(game);
            Assert.Equal(1, Count(game, CrashSaveLine));
            Assert.Equal(0, Count(game, RespawnLine));

            HoldChord(player, false);
            game.Frames(1);
            HoldChord(player, true);
            game.Frames(2);
            Assert.Equal(2, Count(game, CrashSaveLine));
            HoldChord(player, false);
            game.Frames(1);
            RespawnGesture(game);
            Assert.Equal(1, Count(game, RespawnLine));
        }

        [Fact]
        public void ReleasingTheGripOrTheTriggerCancelsAFirstTap()
        {
            using var game = new TestGame();
            OpenController left = game.Player.Left;
            void TapB() => game.Press(d => left.BButtonDown = d);
            game.Run(0.6f);
            left.GripDown = left.TriggerDown = true;

            TapB();
            left.GripDown = false;
            game.Frames(1);
            left.GripDown = true;
            TapB();
            left.TriggerDown = false;
            game.Frames(1);
            left.TriggerDown = true;
            TapB();
            Assert.Equal(0, Count(game, RespawnLine));
            TapB();
            Assert.Equal(1, Count(game, RespawnLine));
        }

        [Fact]
        public void TheSecondTapMustComeWithinFourTenthsOfASecond()
        {
            using var game = new TestGame();
            OpenController left = game.Player.Left;
            void PressThenWait(int frames) { left.BButtonDown = true; game.Frames(1); left.BButtonDown = false; game.Frames(frames - 1); }
            left.GripDown = left.TriggerDown = true;
            // The gestures are live from the second frame, once the controllers are bound. Only this
            // early does the float clock read 36 frames as exactly 0.4 s (frame 42 to frame 78).
            game.Frames(4);

            PressThenWait(37);      // frame 5
            PressThenWait(36);      // frame 42, 0.41 s after the first: too late, a new first tap
            Assert.Equal(0, Count(game, RespawnLine));
            PressThenWait(9);       // frame 78, 0.4 s after the second: respawns
            Assert.Equal(1, Count(game, RespawnLine));
        }

        [Fact]
        public void SomethingInTheLeftHandBlocksTheRespawn()
        {
            using var game = new TestGame();
            game.Run(0.6f);
            game.Player.LeftHand.AttachObject(new GameObject("Crate").AddComponent<Grip>());

            RespawnGesture(game);
            Assert.Equal(0, Count(game, RespawnLine));

            game.Player.LeftHand.DetachObject();
            RespawnGesture(game);
            Assert.Equal(1, Count(game, RespawnLine));
        }
    }

    [Collection(Collections.Fusion)]
    public class PrivateToolsOnAServerTests
    {
        [Fact]
        public void TheCrashSaveLeavesTheServerAndLoadsTheHubHalfASecondLater()
        {
            using var game = new TestGame(fusion: true);
            game.Run(0.6f);

            PrivateToolsTests.HoldChord(game.Player, true);
            game.Frames(1);
            Assert.Equal("Crash Save", NetworkHelper.LastDisconnectReason);
            Assert.False(NetworkInfo.HasServer);
            game.Run(0.4f);
            Assert.Empty(SceneStreamer.Loads);
            game.Run(0.1f);
            Assert.Equal(new[] { PrivateToolsTests.HubLoad }, SceneStreamer.Loads);
        }

        [Fact]
        public void TheRespawnReleasesFusionsHoldAndUsesItsTeleport()
        {
            using var game = new TestGame(fusion: true);
            game.Run(0.6f);
            LocalVision.Blind = true;
            game.Player.Health.checkpoint = new Vector3(4f, 0f, -6f);

            PrivateToolsTests.RespawnGesture(game);

            Assert.Equal(1, LocalPlayer.GripReleases);
            Assert.Equal(1, LocalPlayer.ConstraintClears);
            Assert.Equal(1, LocalRagdoll.Toggles);
            Assert.False(LocalVision.Blind);
            Assert.Equal(1, LocalPlayer.CheckpointTeleports);
            // Fusion's teleport goes through the health's own, so the local one adds none.
            Assert.Equal(1, game.Player.Health.Teleports);
            Assert.Equal(new Vector3(4f, 0f, -6f), game.Player.Rig.transform.position);
        }
    }
}
