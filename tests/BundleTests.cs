using System;
using System.IO;
using System.Security.Cryptography;
using BepInEx.Configuration;
using JALLETIX.Library;
using Xunit;

namespace JALLETIX.Tests;

/// <summary>
/// The fixture put tests/Data/*.jalletix into BepInEx/plugins/JALLETIX_Biomes before the host started: meadow, a
/// whole biome; broken, whose segment lacks its Exit port and which is tried first; and marsh, a whole biome whose
/// configuration file (tests/Data/*.cfg) was already there and belongs to another biome (ridge, of RunContentTests, is
/// another whole biome).
/// </summary>
[Collection("Host")]
public sealed class BundleTests
{
    private readonly HostFixture host;
    public BundleTests(HostFixture host) => this.host = host;

    private string Bundle(string name) => Path.Combine(host.GameFolder, "BepInEx", "plugins", "JALLETIX_Biomes", name + ".jalletix");

    private string Result(string name) =>
        "bundle-result/v1 bundleSha256=" + Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Bundle(name))));

    [Fact]
    public void BundlesAreDiscoveredAtStartAndABadOneIsRejectedAlone()
    {
        string log = File.ReadAllText(Path.Combine(host.GameFolder, "BepInEx", "LogOutput.log"));
        Assert.Contains(Result("broken") + " ", log);
        Assert.Contains("Rejected JALLETIX content bundle '" + Bundle("broken") + "'", log);
        Assert.DoesNotContain("Rejected JALLETIX content bundle '" + Bundle("meadow") + "'", log);

        // The bad bundle's registration was rolled back: it left no configuration behind.
        Assert.Null(PrireVel.GetConfig("tests/broken"));
        Assert.Equal(3, Directory.GetFiles(Path.Combine(host.GameFolder, "BepInEx", "config", "JALLETIX_Biomes")).Length);

        // The good one's biome has its configuration, seeded from the bundle's definition.
        ConfigFile config = PrireVel.GetConfig("tests/meadow");
        Assert.Equal("tests/meadow", config["Biome", "ID"].BoxedValue);
        Assert.Equal("Meadow", config["Biome", "Name"].BoxedValue);
        Assert.Equal("1", config["Version", "Content Revision"].BoxedValue);
        Assert.Equal("peak/beach", config["Generative Map", "After"].BoxedValue);
        Assert.Equal("", config["Generative Map", "Favorites"].BoxedValue);
    }

    [Fact]
    public void ABiomeWhoseConfigFileBelongsToAnotherIsRejectedAloneAndTheFileKept()
    {
        string log = File.ReadAllText(Path.Combine(host.GameFolder, "BepInEx", "LogOutput.log"));
        Assert.Contains(Result("marsh") + " ", log);
        Assert.Contains("does not belong to biome 'tests/marsh'", log);
        Assert.Null(PrireVel.GetConfig("tests/marsh"));
        string file = Path.Combine(host.GameFolder, "BepInEx", "config", "JALLETIX_Biomes", "tests-marsh-440D97FC3B871A95.cfg");
        Assert.Contains("ID = tests/other", File.ReadAllText(file));
    }
}
