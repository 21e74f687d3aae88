// Job 1: the start through the loader - the loaded message, the settings created and saved, the
// BoneMenu page and the profile.
using System.IO;
using System.Linq;
using BoneLib.BoneMenu;
using Xunit;

namespace PelvaBex.Tests
{
    /// <summary>
    /// Solo tests run one at a time.
    /// </summary>
    [Collection(Collections.Solo)]
    public class StartTests
    {
        [Fact]
        public void StartLogsSavesSettingsAndBuildsTheMenu()
        {
            using var game = new TestGame();

            // The first three log lines come in this order and show the defaults: double-tap B on
            // the right hand and the Standard Medi-Gun.
            Assert.Equal(new[] { "[PelvaBex] PelvaBex loaded", "[PelvaBex] Deploy shortcut: Double-tap B (right hand)", "[PelvaBex] Medi-Gun: Standard" },
                game.Log.Take(3));
            string cfg = File.ReadAllText(game.ConfigPath);
            // The settings are written under their own section.
            Assert.Contains("[PelvaBex]", cfg);
            Assert.Contains("DeployHand = 0", cfg);
            Assert.Contains("DeployShortcut = 0", cfg);
            // Each number in the description is the value that selects the shortcut it names.
            Assert.Contains("# 0 double-tap menu button (B/Y), 1 hold menu button, 2 trigger + menu button, 3 grip + menu button, 4 double-click thumbstick, 5 both menu buttons (B+Y)", cfg);
            Assert.Contains("OpMediGun = false", cfg);
            Page page = Page.Root.FindPage("Medi-Gun");
            // The label comes first, so the settings tests can read the current shortcut from
            // Elements[0].
            Assert.Equal(new[] { "Deploy: Double-tap B (right hand)", "Hand", "Shortcut", "OP Medi-Gun" },
                page.Elements.Select(e => e.ElementName));
        }

        [Fact]
        public void AStoredValueWinsAtTheNextStart()
        {
            using var game = new TestGame();
            // Quitting first lets the edited file be read by the next Start and not overwritten by
            // the running game.
            game.Quit();
            File.WriteAllText(game.ConfigPath, File.ReadAllText(game.ConfigPath).Replace("DeployHand = 0", "DeployHand = 1").Replace("OpMediGun = false", "OpMediGun = true"));

            game.Start();

            Assert.Contains("[PelvaBex] Deploy shortcut: Double-tap Y (left hand)", game.Log);
            // Both stored values replace the defaults at the start.
            Assert.Contains("[PelvaBex] Medi-Gun: OP", game.Log);
        }
    }
}
