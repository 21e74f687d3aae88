// Job 6: the beam on an NPC - who is taken and held, the particle, the Healing bool and the sounds,
// the anchor on the chest, and the grace windows.
using PelvaBex.Example;
using UnityEngine;
using Xunit;

namespace PelvaBex.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one at a time, so these tests, which read the mod's
    /// static state through ModStatic, never overlap with other tests in the same collection.
    /// </summary>
    [Collection(Collections.Solo)]
    public class BeamTests
    {
        [Fact]
        public void FiringAtAnNpcPutsTheBeamOnItsChest()
        {
            using var game = new TestGame();
            game.Deploy();

            game.Player.Right.TriggerDown = true;
            game.Frames(1);
            Assert.True(game.Player.Beam.isPlaying);
            Assert.True(game.Player.BeamAnimator.GetBool("Healing"));
            Assert.True(game.Player.Glow.isPlaying);
            Assert.Equal(1, game.Player.Sound("SFX_BeamStart").PlayCount);
            // The anchor must sit exactly on the chest from the first frame the beam is on, not
            // ease toward it.
            Assert.Equal(game.Patient.Chest.position, game.Player.Anchor.position);

            game.Patient.MoveTo(new Vector3(1f, 0f, 3.5f));   // the anchor follows the chest
            game.Frames(1);
            Assert.Equal(game.Patient.Chest.position, game.Player.Anchor.position);

            game.Player.Right.TriggerDown = false;
            game.Frames(1);
            Assert.False(game.Player.Beam.isPlaying);
            Assert.False(game.Player.BeamAnimator.GetBool("Healing"));
            Assert.Equal(1, game.Player.Sound("SFX_BeamStop").PlayCount);
            // A held target means the no-target sound must never have played during this pull.
            Assert.Equal(0, game.Player.Sound("SFX_NoTarget").PlayCount);

            // The particle destroyed mid-beam: the start sound stops with it.
            game.Player.Right.TriggerDown = true;
            game.Frames(1);
            // The particle is destroyed while the trigger is still held. The next frame must stop
            // the start sound and play the stop sound a second time: once for the earlier release,
            // once for the destruction.
            Object.Destroy(game.Player.Beam);
            game.Frames(1);
            Assert.False(game.Player.Sound("SFX_BeamStart").isPlaying);
            Assert.Equal(2, game.Player.Sound("SFX_BeamStop").PlayCount);
        }

        [Fact]
        public void FiringAtNothingPlaysTheNoTargetSoundOnce()
        {
            using var game = new TestGame();
            game.Deploy();
            // Turned toward -z so the aim finds no NPC.
            game.Player.Face(new Vector3(0f, 0f, -5f));

            game.Player.Right.TriggerDown = true;
            // After 0.1 s the sound has not played; after 1.1 s in all it has played exactly once,
            // so it waits somewhere in that span and does not repeat while the trigger stays down.
            game.Run(0.1f);
            Assert.Equal(0, game.Player.Sound("SFX_NoTarget").PlayCount);
            game.Run(1f);

            Assert.Equal(1, game.Player.Sound("SFX_NoTarget").PlayCount);
            Assert.False(game.Player.Beam.isPlaying);
        }

        [Fact]
        public void AWallBlocksAcquiringAndAHeldTargetOutOfSightIsKeptTwoSeconds()
        {
            using var game = new TestGame();
            game.Deploy();
            // A box 3 m wide, 2 m tall and 0.2 m thick, centred at z 1.5, standing between the
            // muzzle and the patient.
            GameObject wall = World.Box("Wall", new Vector3(0f, 1f, 1.5f), new Vector3(3f, 2f, 0.2f));

            game.Player.Right.TriggerDown = true;
            game.Run(0.5f);
            Assert.False(game.Player.Beam.isPlaying);

            Object.Destroy(wall);
            game.Frames(1);
            Assert.True(game.Player.Beam.isPlaying);
            Vector3 seen = game.Patient.Chest.position;

            // Behind a new wall and moved: the aim point stays where he was last seen, and the
            // anchor, riding on his chest, lags no more than 5 cm behind it.
            World.Box("Wall", new Vector3(0f, 1f, 1.5f), new Vector3(3f, 2f, 0.2f));
            game.Patient.MoveTo(new Vector3(0.5f, 0f, 3f));
            game.Frames(1);
            Assert.True(game.Player.Beam.isPlaying);
            // The anchor must be between 4 cm and just over 5 cm from the last seen chest
            // position.
            Assert.InRange((game.Player.Anchor.position - seen).magnitude, 0.04f, 0.0501f);
            // 1.8 s still holds and 2.1 s drops, so the out-of-sight grace ends near 2 s.
            game.Run(1.8f);
            Assert.True(game.Player.Beam.isPlaying);
            game.Run(0.3f);
            Assert.False(game.Player.Beam.isPlaying);
        }

        [Fact]
        public void AHeldTargetOutOfRangeIsKeptForTheLeashGrace()
        {
            using var game = new TestGame();
            game.Deploy();
            game.Player.Right.TriggerDown = true;
            game.Frames(1);

            game.Patient.MoveTo(new Vector3(0f, 0f, 7f));
            game.Frames(1);
            // A target past the range sets InRangeGrace instead of dropping at once.
            Assert.True((bool)game.ModStatic("TargetFinder", "InRangeGrace"));
            // 4.8 s still holds and 5.1 s drops, so the leash grace ends near 5 s.
            game.Run(4.8f);
            Assert.True(game.Player.Beam.isPlaying);
            game.Run(0.3f);
            Assert.False(game.Player.Beam.isPlaying);
            Assert.False((bool)game.ModStatic("TargetFinder", "InRangeGrace"));
        }

        [Fact]
        public void TheNpcNearestTheAimWinsAndDistanceDecidesWithinHalfADegree()
        {
            // Built without starting and without the default patient, so the two NPCs below exist
            // before the mod starts.
            using var game = new TestGame(start: false, patient: false);
            // Chests at the muzzle's height, so the angles are flat: the far one dead ahead.
            Npc far = Npc.Spawn("Far", new Vector3(0.25f, -0.05f, 4.45f), 180f);
            // 2·tan(0.4°) ≈ 0.014 m sideways, 2 m out, puts the near chest 0.4 degrees off the
            // aim.
            Npc near = Npc.Spawn("Near", new Vector3(0.25f + 2f * System.MathF.Tan(0.4f * Mathf.Deg2Rad), -0.05f, 2.45f), 180f);
            // Both start at half health, so a rise in cur_hp shows which one the beam healed.
            far.Health.cur_hp = near.Health.cur_hp = 0.5f;
            game.Start();
            game.Deploy();

            game.Player.Right.TriggerDown = true;
            game.Run(0.5f);
            Assert.True(near.Health.cur_hp > 0.6f);   // 0.4 degrees off, but nearer
            Assert.Equal(0.5f, far.Health.cur_hp);

            game.Player.Right.TriggerDown = false;
            // The trigger stays up for two frames, so the next pull acquires afresh instead of
            // keeping the held target.
            game.Frames(2);
            // At 0.8 degrees, past the half-degree window, the angle decides and the far NPC ahead
            // wins.
            near.MoveTo(new Vector3(0.25f + 2f * System.MathF.Tan(0.8f * Mathf.Deg2Rad), -0.05f, 2.45f));
            game.Player.Right.TriggerDown = true;
            game.Run(0.5f);
            Assert.True(far.Health.cur_hp > 0.6f);    // 0.8 degrees off loses to the one ahead
        }
    }
}
