// Job 3: wearing the Dell avatar - detected, its team, the gun animator and the controllers bound;
// taking it off unbinds everything, and another instance counts as new.
using System.Linq;
using PelvaBex.Example;
using UnityEngine;
using Xunit;

namespace PelvaBex.Tests
{
    [Collection(Collections.Solo)]
    public class EquipTests
    {
        [Fact]
        public void WearingDellBindsTheAvatar()
        {
            using var game = new TestGame();
            game.Frames(1);

            Assert.Contains("[PelvaBex] Dell equipped: Dell BLU", game.Log);
            Assert.Equal("Blu", game.ModStatic("DellHandMount", "Team").ToString());
            // The animator and the right controller are bound: a double tap of B deploys.
            game.Deploy();
            Assert.Equal(DellRig.DeployingState, game.GunState);
        }

        [Fact]
        public void TheTeamComesFromTheNearestName()
        {
            using var game = new TestGame();
            string Team(string avatar)
            {
                game.Player.Wear(avatar);
                game.Run(0.6f);
                return game.ModStatic("DellHandMount", "Team").ToString();
            }

            Assert.Equal("Red", Team("Dell RED"));
            Assert.Equal("Blu", Team("Dell RED BLU"));   // within one name, BLU is tested first
            Assert.Equal("Unknown", Team("Dell"));
            Assert.Equal(3, game.Log.Count(l => l.Contains("Dell equipped")));   // each new instance counts
        }

        [Fact]
        public void MissingGunMeshAndLeftControllerAreWarned()
        {
            using var game = new TestGame(start: false);
            Object.Destroy(game.Player.Rig.gameObject);
            game.World.ReplacePlayer(DellRig.Build(gunMesh: false, leftController: false));
            game.Start();
            game.Run(0.6f);

            Assert.Contains("[PelvaBex] [WARNING] Could not find an object named Body.Mech.001", game.Log);
            Assert.Contains("[PelvaBex] [WARNING] Left controller not found - left-hand deploy shortcuts won't work.", game.Log);
            Assert.Equal("Unknown", game.ModStatic("MediGunCore", "State").ToString());
        }

        [Fact]
        public void TakingTheAvatarOffUnbindsEverything()
        {
            using var game = new TestGame();
            game.Deploy();
            game.Player.Right.TriggerDown = true;
            game.Frames(5);
            Assert.True(game.Player.Beam.isPlaying);

            game.Player.Muzzle.gameObject.SetActive(false);
            game.Run(0.6f);

            Assert.False(game.Player.Beam.isPlaying);
            Assert.False(game.Player.RightHand.GrabLock);
            Assert.Equal(0f, Shader.GetGlobalFloat("_DellMG_Deployed"));
            Assert.Equal(0f, Shader.GetGlobalFloat("_DellMG_Healing"));
            Assert.Equal("Unknown", game.ModStatic("MediGunCore", "State").ToString());

            // A new instance of the avatar is bound afresh and deploys with its own animator.
            game.Player.Right.TriggerDown = false;
            game.Player.Wear("Dell BLU");
            game.Deploy();
            Assert.Equal(2, game.Log.Count(l => l.Contains("Dell equipped")));
            Assert.Equal(DellRig.DeployingState, game.GunState);
        }
    }
}
