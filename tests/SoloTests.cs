// Without LabFusion the mod works solo and none of its Fusion code runs: the session plays through,
// and LabFusion's assembly is never even loaded. (The solo collection runs before any world loads
// LabFusion.)
using System.IO;
using PelvaBex.Example;
using Xunit;

namespace PelvaBex.Tests
{
    [Collection(Collections.Solo)]
    public class SoloTests
    {
        [Fact]
        public void TheSessionPlaysSoloWithoutTouchingLabFusion()
        {
            using var game = new TestGame();
            var output = new StringWriter();

            Session.Play(game.World, output);

            Assert.False((bool)game.ModStatic("FusionDetect", "IsPresent"));
            Assert.False(World.IsLoaded("LabFusion"));
        }
    }
}
