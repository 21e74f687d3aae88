// Job 2: the settings - the BoneMenu elements, the .cfg, the label, the fallbacks, and the profile
// that follows the worn avatar.
using System.IO;
using BoneLib.BoneMenu;
using PelvaBex.Example;
using Xunit;

namespace PelvaBex.Tests
{
    /// <summary>
    /// Solo tests run one at a time, apart from the Fusion tests' shared state.
    /// </summary>
    [Collection(Collections.Solo)]
    public class SettingsTests
    {
        [Fact]
        public void MenuPressesChangeSaveAndLogTheSettings()
        {
            using var game = new TestGame();
            Page page = Page.Root.FindPage("Medi-Gun");

            page.Find("Hand").Press();
            page.Find("Shortcut").Press();

            Assert.Contains("[PelvaBex] Deploy shortcut changed: Double-tap Y (left hand)", game.Log);
            Assert.Contains("[PelvaBex] Deploy shortcut changed: Hold Y (left hand)", game.Log);
            Assert.Equal("Deploy: Hold Y (left hand)", page.Elements[0].ElementName);
            string cfg = File.ReadAllText(game.ConfigPath);
            Assert.Contains("DeployHand = 1", cfg);
            // Pressing Hand moves the shortcut from B on the right to Y on the left, and pressing
            // Shortcut turns double-tap into hold; each change is logged, relabels the first menu
            // element and is saved to the cfg as 1.
            Assert.Contains("DeployShortcut = 1", cfg);

            // The new shortcut works at once: holding Y on the left controller deploys.
            game.Player.Left.BButtonDown = true;
            game.Run(0.8f);
            // Holding for 0.8 s reaches DeployingState, with no restart needed.
            Assert.Equal(DellRig.DeployingState, game.GunState);

            page.Find("OP Medi-Gun").Press();
            Assert.Contains("OpMediGun = true", File.ReadAllText(game.ConfigPath));
            page.Find("OP Medi-Gun").Press();
            Assert.Contains("[PelvaBex] Medi-Gun changed: OP", game.Log);
            // Pressing OP twice saves true after the first press and logs both the change to OP
            // and the change back to Standard.
            Assert.Contains("[PelvaBex] Medi-Gun changed: Standard", game.Log);
        }

        [Fact]
        public void StoredValuesOutsideTheEnumsFallBack()
        {
            using var game = new TestGame(start: false);
            // Hand 5 and shortcut 9 lie outside their enums, yet the start still logs and labels a
            // valid shortcut.
            game.Settings(hand: 5, shortcut: 9);

            game.Start();

            Assert.Contains("[PelvaBex] Deploy shortcut: Double-tap Y (left hand)", game.Log);
            Assert.Equal("Deploy: Double-tap Y (left hand)", Page.Root.FindPage("Medi-Gun").Elements[0].ElementName);
        }

        [Fact]
        public void TheProfileFollowsTheWornAvatarUnlessOpIsOn()
        {
            using var game = new TestGame(start: false);
            game.Player.Wear("Dell Quick Fix BLU");
            game.Start();
            game.Deploy();

            game.Player.Right.TriggerDown = true;
            game.Run(2f);

            // Two seconds of healing stop at the Quick Fix ceiling, so the worn avatar chose the
            // profile.
            Assert.Equal(1.25f, game.Patient.Health.cur_hp, 3);   // Quick Fix's ceiling; Standard's is 5
            Page page = Page.Root.FindPage("Medi-Gun");
            page.Find("OP Medi-Gun").Press();
            page.Find("OP Medi-Gun").Press();
            Assert.Contains("[PelvaBex] Medi-Gun changed: OP", game.Log);
            // Turning OP off returns to Quick Fix, not Standard, because the profile follows the
            // worn avatar.
            Assert.Contains("[PelvaBex] Medi-Gun changed: Quick Fix", game.Log);
        }
    }
}
