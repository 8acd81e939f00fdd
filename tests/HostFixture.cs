using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using JALLETIX.Library;
using Xunit;

namespace JALLETIX.Tests;

/// <summary>
/// Starts the host once for the whole run, as the README's start command does: a fresh game folder whose
/// BepInEx/plugins holds the built plug-in, the chainloader, the first scene and its first frame.
/// </summary>
public sealed class HostFixture : IDisposable
{
    public string GameFolder { get; }

    public HostFixture()
    {
        GameFolder = Path.Combine(Path.GetTempPath(), "jalletix-tests-" + Guid.NewGuid().ToString("N"));
        string plugins = Path.Combine(GameFolder, "BepInEx", "plugins");
        Directory.CreateDirectory(plugins);
        File.Copy(typeof(Plugin).Assembly.Location, Path.Combine(plugins, "JALLETIX.Library.dll"));
        // The test plug-ins of this assembly load beside the library (from a file whose name sorts before the library's);
        // the test biome bundles, and a biome configuration file left from before, lie where the library looks for them at its start.
        File.Copy(typeof(HostFixture).Assembly.Location, Path.Combine(plugins, "Addons.JALLETIX.Tests.dll"));
        string data = Path.Combine(AppContext.BaseDirectory, "Data");
        CopyAll(data, "*.jalletix", Path.Combine(plugins, "JALLETIX_Biomes"));
        CopyAll(data, "*.cfg", Path.Combine(GameFolder, "BepInEx", "config", "JALLETIX_Biomes"));
        // The player has turned the loading progress line and the layout label on in the library's own settings file.
        File.WriteAllText(Path.Combine(GameFolder, "BepInEx", "config", PrireVel.PluginGuid + ".cfg"),
            "[Version]\nSchemaRevision = 29\n\n[JALLETIX]\nDisplay Progress = true\nAdvertise Layout = true\n");
        Host.Program.Start(GameFolder);
    }

    private static void CopyAll(string from, string pattern, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from, pattern))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
    }

    public static BaseUnityPlugin Plugin => Chainloader.PluginInfos[PrireVel.PluginGuid].Instance;

    public void Dispose()
    {
        Host.Program.Quit();
        try { Directory.Delete(GameFolder, true); } catch (IOException) { }
    }
}

[CollectionDefinition("Host")]
public sealed class HostCollection : ICollectionFixture<HostFixture> { }
