// Job 4: deploying and retracting with each shortcut and hand, the sounds, the timing rules of the
// shortcuts, and the gates: nothing in the right hand, nothing mid-clip.
using PelvaBex.Example;
using UnityEngine;
using Xunit;

namespace PelvaBex.Tests
{
    /// <summary>
    /// Tests in the Solo collection never run in parallel with each other under xUnit. This matters
    /// here because they read Unity's static Time.frameCount and drive one shared world through
    /// TestGame.
    /// </summary>
    [Collection(Collections.Solo)]
    public class DeployTests
    {
        [Fact]
        public void DoubleTapBDeploysChargesAndRetracts()
        {
            // The using declaration disposes the TestGame when the test method returns, including
            // when an assertion fails.
            using var game = new TestGame();
            game.Run(0.6f);
            Session.DoubleTapB(game.World, game.Player.Right);
            Assert.Equal(DellRig.DeployingState, game.GunState);
            Assert.Equal(1, game.Player.Sound("SFX_Deploy").PlayCount);

            // Not charged before a second of the deploy clip, so the trigger does nothing yet.
            game.Player.Right.TriggerDown = true;
            // The trigger is held from the double tap onward. After 0.6 s the beam must still be
            // silent, and once the next 0.4 s brings the total to a full second it must be
            // playing.
            game.Run(0.6f);
            Assert.False(game.Player.Beam.isPlaying);
            game.Run(0.4f);
            Assert.True(game.Player.Beam.isPlaying);
            game.Player.Right.TriggerDown = false;

            // The trigger is released before this second double tap, so the retract starts with no
            // beam running.
            Session.DoubleTapB(game.World, game.Player.Right);
            Assert.Equal(DellRig.RetractingState, game.GunState);
            Assert.Equal(1, game.Player.Sound("SFX_Retract").PlayCount);
            // 0.5 s into the 0.8 s retract clip the state is unchanged. The further 0.3 s reaches
            // exactly 0.8 s and the gun is Idle.
            game.Run(0.5f);
            Assert.Equal(DellRig.RetractingState, game.GunState);   // RetractDone waits for the 0.8 s clip
            game.Run(0.3f);
            Assert.Equal(DellRig.IdleState, game.GunState);
        }

        [Theory]
        [InlineData(3, 1)]   // left grip + Y
        [InlineData(4, 0)]   // double-click the right thumbstick
        [InlineData(5, 0)]   // B + Y together
        public void EachShortcutDeploysOnItsHand(int shortcut, int hand)
        {
            // With start: false, the hand and shortcut from Settings are already in force when
            // Start runs.
            using var game = new TestGame(start: false);
            game.Settings(hand, shortcut);
            game.Start();
            game.Run(0.6f);
            // Hand 0 picks the right controller and any other value the left. This matches the
            // InlineData, which pairs left grip + Y with hand 1.
            var c = hand == 0 ? game.Player.Right : game.Player.Left;

            switch (shortcut)
            {
                // Grip is set down first and left held. The Press on that controller's BButtonDown
                // is what the data comment calls Y, so the grip is already down when the button
                // rises.
                case 3: c.GripDown = true; game.Press(d => c.BButtonDown = d); break;
                case 4: game.Press(d => c.ThumbStickDown = d); game.Press(d => c.ThumbStickDown = d); break;
                // A single Press sets the right B and the left button together. Both rise on the
                // same frame, which is what the B + Y shortcut needs.
                case 5: game.Press(d => c.BButtonDown = game.Player.Left.BButtonDown = d); break;
            }

            Assert.Equal(DellRig.DeployingState, game.GunState);
        }

        [Fact]
        public void DoubleTapWindowIsInclusiveAndAThirdPressStartsANewPair()
        {
            using var game = new TestGame();
            game.Run(0.6f);
            var b = game.Player.Right;
            // The button is held for one frame and then the helper idles frames - 1 more. This
            // puts the next press exactly `frames` frames after this one, so 36 frames means 36/90
            // = 0.4 s.
            void PressThenWait(int frames) { b.BButtonDown = true; game.Frames(1); b.BButtonDown = false; game.Frames(frames - 1); }
            // Start where 36 frames apart read as no more than 0.4 s on the float clock.
            while ((Time.frameCount + 37) / 90f - (Time.frameCount + 1) / 90f > 0.4f) game.Frames(1);

            PressThenWait(36);
            PressThenWait(18);      // 36 frames, 0.4 s, after the first: fires
            Assert.Equal(DellRig.DeployingState, game.GunState);
            // This press comes 18 frames (0.2 s) after the pair that fired. The expected Deploying
            // state shows it did not combine with that pair's second press into a retract.
            PressThenWait(37);      // 0.2 s after a fired pair: the start of a new pair, no retract
            Assert.Equal(DellRig.DeployingState, game.GunState);
            // The next press comes 37 frames later, 0.411 s, which is past the 0.4 s window. It
            // starts a fresh pair instead of firing.
            PressThenWait(9);       // 0.41 s after that one: too late, it starts another pair
            Assert.Equal(DellRig.DeployingState, game.GunState);
            PressThenWait(9);       // 0.1 s later: fires
            Assert.Equal(DellRig.RetractingState, game.GunState);
        }

        [Fact]
        public void HoldFiresOnceAtSixTenthsUntilReleased()
        {
            using var game = new TestGame(start: false);
            // Per the test name, shortcut 1 is a hold on the right B button.
            game.Settings(hand: 0, shortcut: 1);
            game.Start();
            game.Run(0.6f);

            game.Player.Right.BButtonDown = true;
            // After 0.5 s of holding nothing has fired. After 1.5 s more, at 2.0 s total, exactly
            // one deploy has happened. A repeat fire during the same hold would have toggled the
            // gun to Retracting.
            game.Run(0.5f);
            Assert.Equal(DellRig.IdleState, game.GunState);
            game.Run(1.5f);
            Assert.Equal(DellRig.DeployingState, game.GunState);   // a second fire would have retracted
            Assert.Equal(1, game.Player.Sound("SFX_Deploy").PlayCount);

            game.Player.Right.BButtonDown = false;
            // Two released frames let the release register. The fresh hold that follows then fires
            // again, which retracts.
            game.Frames(2);
            game.Press(d => game.Player.Right.BButtonDown = d, 60);
            Assert.Equal(DellRig.RetractingState, game.GunState);
        }

        [Fact]
        public void CombinationsFireOnTheRisingEdgeOnly()
        {
            using var game = new TestGame(start: false);
            // Shortcut 2 is the combination under test: trigger plus B on the right hand.
            game.Settings(hand: 0, shortcut: 2);
            game.Start();
            game.Run(0.6f);
            var c = game.Player.Right;

            c.TriggerDown = true;
            c.BButtonDown = true;
            // Both buttons stay down for 2 s. The single Deploying result shows the combination
            // fired once on its rising edge, not on every frame it stayed held.
            game.Run(2f);
            Assert.Equal(DellRig.DeployingState, game.GunState);

            c.BButtonDown = false;
            game.Frames(2);
            // With the trigger still held, B alone is released and pressed again. This new rising
            // edge of the combination retracts.
            game.Press(d => c.BButtonDown = d);
            Assert.Equal(DellRig.RetractingState, game.GunState);
        }

        [Fact]
        public void BothMenuButtonsNeedTheLeftController()
        {
            using var game = new TestGame(start: false);
            // The default rig is destroyed and replaced by one built without a left controller.
            // With only the right controller present, the B + Y shortcut can never be completed.
            Object.Destroy(game.Player.Rig.gameObject);
            game.World.ReplacePlayer(DellRig.Build(leftController: false));
            game.Settings(hand: 0, shortcut: 5);
            game.Start();
            game.Run(0.6f);

            game.Press(d => game.Player.Right.BButtonDown = d);

            Assert.Equal(DellRig.IdleState, game.GunState);
        }

        [Fact]
        public void NoDeployWhileTheRightHandHoldsSomethingNorMidClip()
        {
            using var game = new TestGame();
            game.Run(0.6f);
            // A Grip on a fresh GameObject is attached to the right hand. As long as it stays
            // attached, a double tap must leave the gun Idle.
            var grip = new GameObject("Crate").AddComponent<Il2CppSLZ.Marrow.Grip>();
            game.Player.RightHand.AttachObject(grip);

            Session.DoubleTapB(game.World, game.Player.Right);
            Assert.Equal(DellRig.IdleState, game.GunState);

            game.Player.RightHand.DetachObject();
            // Once the hand is empty, the first pair deploys and the second immediately retracts,
            // cutting the deploy short.
            Session.DoubleTapB(game.World, game.Player.Right);
            Session.DoubleTapB(game.World, game.Player.Right);
            Assert.Equal(DellRig.RetractingState, game.GunState);
            Session.DoubleTapB(game.World, game.Player.Right);   // mid-retract: ignored
            // One second covers the 0.8 s retract clip. Ending in Idle rather than Deploying shows
            // the third pair was not taken during the retract.
            game.Run(1f);
            Assert.Equal(DellRig.IdleState, game.GunState);
        }
    }
}
