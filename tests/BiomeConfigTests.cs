/*
 * Checks, within the shared Host collection, that PrireVel.GetConfig gives a registered biome the
 * same ConfigFile a test plugin read in its Awake. That file lives on its own under the
 * JALLETIX_Biomes config folder, and a changed value is written to it on disk. An unregistered id,
 * or a registered one spelled with other capitals, gives null.
 */
using System.IO;
using BepInEx.Configuration;
using JALLETIX.Library;
using Xunit;

namespace JALLETIX.Tests;

[Collection("Host")]
public sealed class BiomeConfigTests
{
    private readonly HostFixture host;
    public BiomeConfigTests(HostFixture host) => this.host = host;

    [Fact]
    public void ABiomesConfigIsItsOwnFileAndSavesAsUsual()
    {
        ConfigFile config = PrireVel.GetConfig("tests/meadow");
        // A mod reads it from its Awake too: the chainloader ran the library's Awake first (by GUID, not by file name).
        Assert.Same(config, LayoutTestPlugin.MeadowConfig);
        Assert.Equal(Path.Combine(host.GameFolder, "BepInEx", "config", "JALLETIX_Biomes", "tests-meadow-2322E337F0CDD5A0.cfg"), config.ConfigFilePath);
        var chance = (ConfigEntry<int>)config["Generative Map", "Spawn Chance"];
        Assert.Equal(40, chance.Value);
        // The finally puts Spawn Chance back to 40, so the saved file ends as it began even when
        // an assertion fails.
        try
        {
            chance.Value = 70;
            Assert.Contains("Spawn Chance = 70", File.ReadAllText(config.ConfigFilePath));
        }
        finally { chance.Value = 40; }
    }

    [Fact]
    public void AnIdThatIsNoRegisteredBiomeHasNoConfig()
    {
        Assert.Null(PrireVel.GetConfig("tests/unknown"));
        Assert.Null(PrireVel.GetConfig("Tests/Meadow"));
    }
}
