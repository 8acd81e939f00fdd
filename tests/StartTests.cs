/*
 * Checks that the plug-in starts cleanly inside the shared host, that it applies every patch class
 * it should, and that destroying its object removes those patches before a fresh component
 * restores them for later tests. A second test starts a separate host process on its own temporary
 * game folder, whose settings file names schema 99. It then checks that the resulting startup
 * error reaches LogOutput.log.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using JALLETIX.Library;
using UnityEngine;
using Xunit;

namespace JALLETIX.Tests;

[Collection("Host")]
public sealed class StartTests
{
    private readonly HostFixture host;
    public StartTests(HostFixture host) => this.host = host;

    /// <summary>
    /// Gathers the declaring classes of every prefix, postfix, transpiler and finalizer owned by
    /// the plug-in's GUID across all patched methods, so an empty set means nothing of the
    /// plug-in's is patched.
    /// </summary>
    private static HashSet<System.Type> AppliedPatchClasses()
    {
        var applied = new HashSet<System.Type>();
        foreach (MethodBase original in Harmony.GetAllPatchedMethods())
        {
            Patches info = Harmony.GetPatchInfo(original);
            foreach (Patch patch in info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
                if (patch.owner == PrireVel.PluginGuid)
                    applied.Add(patch.PatchMethod.DeclaringType);
        }
        return applied;
    }

    [Fact]
    public void PluginLoadsAppliesEveryPatchAndTeardownUnpatches()
    {
        BepInEx.BaseUnityPlugin plugin = HostFixture.Plugin;
        Assert.True(plugin.enabled);
        Assert.Contains("Chainloader startup complete", System.IO.File.ReadAllText(System.IO.Path.Combine(host.GameFolder, "BepInEx", "LogOutput.log")));

        HashSet<System.Type> applied = AppliedPatchClasses();
        // A class is expected to be applied when it carries HarmonyPatch, has no reverse-patch
        // method, and either has no HarmonyPrepare method or that method, invoked statically with
        // no arguments, returns true; unapplied ones are reported by full name.
        List<string> missing = typeof(Plugin).Assembly.GetTypes()
            .Where(type => type.GetCustomAttributes<HarmonyPatch>(false).Any())
            .Where(type => !type.GetMethods(AccessTools.all).Any(method => method.IsDefined(typeof(HarmonyReversePatch))))
            .Where(type => type.GetMethods(AccessTools.all).FirstOrDefault(method => method.IsDefined(typeof(HarmonyPrepare))) is not { } prepare
                || (bool)prepare.Invoke(null, null))
            .Where(type => !applied.Contains(type))
            .Select(type => type.FullName).ToList();
        Assert.Empty(missing);

        // The game's exit destroys the plug-in's object: teardown unpatches everything it applied.
        GameObject owner = plugin.gameObject;
        // DestroyImmediate removes the object at once, so the check below sees teardown without
        // waiting for the end of a frame.
        Object.DestroyImmediate(owner);
        Assert.Empty(AppliedPatchClasses());

        // The plug-in comes back as the chainloader made it, for the other tests.
        var again = new GameObject(PrireVel.PluginGuid);
        Object.DontDestroyOnLoad(again);
        again.AddComponent<Plugin>();
        Host.Program.RunFrames(1);
        Assert.NotEmpty(AppliedPatchClasses());
    }

    [Fact]
    public void TheAwakeFailureOnAnUnsupportedSettingsSchemaIsInLogOutput()
    {
        // A game folder of its own, whose settings file names a schema this version does not read, started as the README does.
        string game = Path.Combine(Path.GetTempPath(), "jalletix-schema-" + System.Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(game, "BepInEx", "plugins"));
        Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
        File.Copy(typeof(Plugin).Assembly.Location, Path.Combine(game, "BepInEx", "plugins", "JALLETIX.Library.dll"));
        File.WriteAllText(Path.Combine(game, "BepInEx", "config", PrireVel.PluginGuid + ".cfg"), "[Version]\nSchemaRevision = 99\n");
        // Standard input is redirected so "quit" can be sent, and the 60-second wait fails the
        // test rather than letting a stuck process hang it.
        using (Process started = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { typeof(Host.Program).Assembly.Location, game }, RedirectStandardInput = true }))
        {
            started.StandardInput.WriteLine("quit");
            Assert.True(started.WaitForExit(60000));
        }
        Assert.Contains("[Error  :Unity Log] System.IO.InvalidDataException: Configuration schema '99' is unsupported",
            File.ReadAllText(Path.Combine(game, "BepInEx", "LogOutput.log")));
        // Reached only when the assertions pass, so a failing run leaves its folder in the temp
        // directory.
        Directory.Delete(game, true);
    }
}
