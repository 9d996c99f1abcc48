using Xunit;

namespace GradingOptimization.Tests
{
    public class LoadTests
    {
        [Fact]
        public void PluginLoadsAndClassifiesPolylinesAsBuildingPads()
        {
            string output = HostScript.Run(
                "PLINE 0,0 10,0 10,10 0,10 C",
                "PLINE 20,0 30,0 30,10 20,10 C",
                "AeccGradingOptSetType", "BuildingPad", "17 18", "",
                "(gf-items)");
            Assert.Contains("2 objects set as", output);
        }
    }
}
