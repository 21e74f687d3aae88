// Job 5: while the gun is deployed the right hand can't grab: it drops what it holds, stays
// grab-locked with no hover reach, re-applied every frame, and gets its own settings back after.
using Il2CppSLZ.Marrow;
using PelvaBex.Example;
using UnityEngine;
using Xunit;

namespace PelvaBex.Tests
{
    [Collection(Collections.Solo)]
    public class HandLockoutTests
    {
        [Fact]
        public void TheDeployedGunLocksTheRightHandUntilRetracted()
        {
            using var game = new TestGame();
            Hand hand = game.Player.RightHand;
            hand.HoverSphereRadius = 0.35f;
            game.Deploy();

            Assert.True(hand.GrabLock);
            Assert.Equal(0f, hand.HoverSphereRadius);
            Assert.False(hand.farHoverEnabled);
            hand.HoverSphereRadius = 0.2f;   // the game puts it back; the lock is re-applied
            hand.farHoverEnabled = true;
            game.Frames(1);
            Assert.Equal(0f, hand.HoverSphereRadius);
            Assert.False(hand.farHoverEnabled);
            Assert.False(hand.AttachObject(new GameObject("Crate").AddComponent<Grip>()));

            Session.DoubleTapB(game.World, game.Player.Right);
            game.Frames(1);
            Assert.False(hand.GrabLock);
            Assert.Equal(0.35f, hand.HoverSphereRadius);
            Assert.True(hand.farHoverEnabled);
        }

        [Fact]
        public void TheLockDropsWhatTheHandHolds()
        {
            using var game = new TestGame();
            game.Run(0.6f);
            Hand hand = game.Player.RightHand;
            game.Press(d => game.Player.Right.BButtonDown = d);
            game.Player.Right.BButtonDown = true;
            game.Frames(1);                  // the second press: the deploy is asked for
            hand.AttachObject(new GameObject("Crate").AddComponent<Grip>());
            game.Frames(1);                  // deployed: locked

            Assert.True(hand.GrabLock);
            Assert.Null(hand.AttachedReceiver);
        }

        [Fact]
        public void UnloadingTheModRestoresTheHand()
        {
            using var game = new TestGame();
            Hand hand = game.Player.RightHand;
            game.Deploy();

            game.Quit();

            Assert.False(hand.GrabLock);
            Assert.Equal(0.2f, hand.HoverSphereRadius);
            Assert.True(hand.farHoverEnabled);
        }
    }
}
