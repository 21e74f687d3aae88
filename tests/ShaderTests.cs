// Job 12: the Medi-Gun's state published as global shader floats.
using UnityEngine;
using Xunit;

namespace PelvaBex.Tests
{
    /// <summary>
    /// Solo tests run one at a time, so no other test sets these global shader floats meanwhile.
    /// </summary>
    [Collection(Collections.Solo)]
    public class ShaderTests
    {
        [Fact]
        public void TheGlobalsFollowTheGunTheBeamAndTheAnchor()
        {
            using var game = new TestGame();
            game.Run(0.6f);
            Assert.Equal(0f, Shader.GetGlobalFloat("_DellMG_Deployed"));
            // Both flags are 0 after 0.6 s without deploying.
            Assert.Equal(0f, Shader.GetGlobalFloat("_DellMG_Healing"));

            game.Deploy();
            // Deploy sets the flag at once, with no extra frame needed.
            Assert.Equal(1f, Shader.GetGlobalFloat("_DellMG_Deployed"));
            game.Player.Right.TriggerDown = true;
            game.Frames(1);
            Assert.Equal(1f, Shader.GetGlobalFloat("_DellMG_Healing"));
            // The anchor, on the patient's chest, in the muzzle's space.
            Vector3 local = game.Player.Muzzle.InverseTransformPoint(game.Patient.Chest.position);
            // Each axis is compared to 4 decimal places.
            Assert.Equal(local.x, Shader.GetGlobalFloat("_DellMG_BeamX"), 4);
            Assert.Equal(local.y, Shader.GetGlobalFloat("_DellMG_BeamY"), 4);
            Assert.Equal(local.z, Shader.GetGlobalFloat("_DellMG_BeamZ"), 4);

            game.Player.Right.TriggerDown = false;
            game.Frames(1);
            // Releasing the trigger clears Healing within one frame.
            Assert.Equal(0f, Shader.GetGlobalFloat("_DellMG_Healing"));
            Assert.Equal(local.z, Shader.GetGlobalFloat("_DellMG_BeamZ"), 4);   // kept without a beam
        }
    }
}
