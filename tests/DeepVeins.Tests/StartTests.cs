using System.Linq;
using Ascent.UI;
using Xunit;

namespace DeepVeins.Tests;

[Collection("Game")]
public class StartTests
{
    [Fact]
    public void StartsThroughTheLoaderWithEveryPatchAndItsDevCommands()
    {
        string boot = Host.Boot();
        Assert.Contains("Deep Veins initialising through the RenriMex Mod Loader", boot);
        Assert.Contains("game patch(es) applied", boot);
        Assert.DoesNotContain("Init failed", boot);
        Assert.Contains("7 dev commands registered", boot);
        Assert.Contains(DevMenu.Commands, c => c.Label == "Report mining (veins, guarantees, ore mined)");
    }
}
