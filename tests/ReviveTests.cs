// Job 8: reviving a downed NPC - at once when nobody healed him lately or with the OP profile,
// otherwise after a channel of beam that a break restarts.
using PelvaBex.Example;
using Il2CppSLZ.Marrow.PuppetMasta;
using Xunit;

namespace PelvaBex.Tests
{
    [Collection(Collections.Solo)]
    public class ReviveTests
    {
        [Fact]
        public void ADownedNpcNobodyHealedIsRevivedAtOnce()
        {
            using var game = new TestGame();
            game.Patient.Down();
            game.Deploy();

            game.Player.Right.TriggerDown = true;
            game.Frames(1);

            Assert.False(game.Patient.Brain.isDead);
            Assert.Equal(PuppetMaster.State.Alive, game.Patient.PuppetMaster.state);
            Assert.Equal(1f, game.Patient.Health.cur_hp);
        }

        [Fact]
        public void AfterARecentHealTheReviveIsAChannelThatABreakRestarts()
        {
            using var game = new TestGame();
            game.Deploy();
            game.Player.Right.TriggerDown = true;
            game.Frames(5);
            game.Patient.Down();

            game.Run(3f);
            Assert.True(game.Patient.Brain.isDead);
            game.Player.Right.TriggerDown = false;   // a break of a second
            game.Run(1f);
            game.Player.Right.TriggerDown = true;
            game.Run(5.8f);
            Assert.True(game.Patient.Brain.isDead);   // 3 + 5.8 s of beam, but the channel restarted
            game.Run(0.3f);
            Assert.False(game.Patient.Brain.isDead);
            Assert.Equal(1f, game.Patient.Health.cur_arm_lf);
        }

        [Fact]
        public void TheOpProfileRevivesAtOnceEvenAfterARecentHeal()
        {
            using var game = new TestGame(start: false);
            game.Settings(hand: 0, shortcut: 0, op: true);
            game.Start();
            game.Deploy();
            game.Player.Right.TriggerDown = true;
            game.Frames(5);

            game.Patient.Down();
            game.Frames(2);

            Assert.False(game.Patient.Brain.isDead);
        }
    }
}
