/*
 * Tests the layout registry. LayoutTestPlugin's Awake runs during chainloading, before the
 * library's Start seals the registry. It deploys "Meadow Run", an edit that inserts Tropics after
 * the meadow stop, and "Native Run", and keeps the outcome of each attempt that may fail in static
 * fields. The tests read those fields, check that registrations after Start are refused as sealed,
 * and call the constructors directly to check how ids, names, revisions, tokens and edits are
 * validated.
 */
using System;
using BepInEx;
using JALLETIX.Library;
using Xunit;

namespace JALLETIX.Tests;

/// <summary>
/// Another mod's plug-in, loaded by the chainloader beside the library: its Awake registers a named layout and an
/// edit of it, as PrireVel asks, and tries the registrations the registry must refuse.
/// </summary>
[BepInPlugin(Guid, "JALLETIX layout test plug-in", "1.0.0")]
public sealed class LayoutTestPlugin : BaseUnityPlugin
{
    public const string Guid = "jalletix.tests.layouts";
    public static readonly LayoutId MeadowRun = new("tests/meadow-run");
    public static Exception Deployed, Modified, SameId, SameNameOtherCase;
    public static BepInEx.Configuration.ConfigFile MeadowConfig;

    private void Awake()
    {
        MeadowConfig = PrireVel.GetConfig("tests/meadow");
        Deployed = Record(() => PrireVel.DeployLayout(new LayoutDefinition(MeadowRun, "Meadow Run", "1", new[] { "Beach", "tests/meadow" })));
        Modified = Record(() => PrireVel.ModifyLayout(new LayoutModification("tests/meadow-run-tropics", "1", MeadowRun,
            new[] { LayoutEdit.InsertAfter("tests/meadow", 0, new[] { "Tropics" }) })));
        // Reusing the id "tests/meadow-run" under another name must be refused.
        SameId = Record(() => PrireVel.DeployLayout(new LayoutDefinition(MeadowRun, "Other Run", "1", new[] { "Beach" })));
        // A new id whose display name differs from "Meadow Run" only in case is also refused, so
        // display names are compared without regard to case.
        SameNameOtherCase = Record(() => PrireVel.DeployLayout(new LayoutDefinition(new LayoutId("tests/other-run"), "MEADOW RUN", "1", new[] { "Beach" })));
        // This deployment is not recorded, because it is expected to succeed; if it threw, the
        // exception would escape Awake.
        PrireVel.DeployLayout(new LayoutDefinition(new LayoutId("tests/native-run"), "Native Run", "1", new[] { "Tropics", "Alpine", "Nadir" }));
    }

    /// <summary>
    /// Catches every exception type, so callers check the exact type of what comes back.
    /// </summary>
    internal static Exception Record(Action register)
    {
        try { register(); return null; }
        catch (Exception failure) { return failure; }
    }
}

[Collection("Host")]
public sealed class LayoutTests
{
    public LayoutTests(HostFixture host) { }

    [Fact]
    public void LayoutsFromAPluginAwakeRegisterAndAreSealedAtStart()
    {
        Assert.Null(LayoutTestPlugin.Deployed);
        Assert.Null(LayoutTestPlugin.Modified);
        // After the library's Start no layout gets in.
        var late = new LayoutDefinition(new LayoutId("tests/late-run"), "Late Run", "1", new[] { "Beach" });
        // Both a new layout and an edit of the default layout are refused with a message that
        // mentions "sealed".
        Assert.Contains("sealed", Assert.Throws<InvalidOperationException>(() => PrireVel.DeployLayout(late)).Message);
        var lateEdit = new LayoutModification("tests/late-edit", "1", LayoutId.Default, new[] { LayoutEdit.Remove("Beach", 0) });
        Assert.Contains("sealed", Assert.Throws<InvalidOperationException>(() => PrireVel.ModifyLayout(lateEdit)).Message);
    }

    [Fact]
    public void ALayoutIdOrDisplayNameIsOwnedOnce()
    {
        Assert.IsType<InvalidOperationException>(LayoutTestPlugin.SameId);
        Assert.IsType<InvalidOperationException>(LayoutTestPlugin.SameNameOtherCase);
    }

    [Fact]
    public void InvalidDefinitionsAreRefused()
    {
        string[] tokens = { "Beach" };
        // Refused in turn: the reserved default id, an upper-case id, a name with a leading space,
        // a revision with a space, and an empty token list.
        Assert.Throws<ArgumentException>(() => new LayoutDefinition(LayoutId.Default, "Default", "1", tokens));
        Assert.Throws<ArgumentException>(() => new LayoutId("Tests/Run"));
        Assert.Throws<ArgumentException>(() => new LayoutDefinition(new LayoutId("tests/run"), " Run", "1", tokens));
        Assert.Throws<ArgumentException>(() => new LayoutDefinition(new LayoutId("tests/run"), "Run", "1 2", tokens));
        Assert.Throws<ArgumentException>(() => new LayoutDefinition(new LayoutId("tests/run"), "Run", "1", Array.Empty<string>()));
        // Each of these tokens alone makes a definition invalid, the empty token included.
        foreach (string token in new[] { "Peak", "peak/caldera", "GLOOM", "Beach>Tropics", "" })
            Assert.Throws<ArgumentException>(() => new LayoutDefinition(new LayoutId("tests/run"), "Run", "1", new[] { token }));
        // Edits refuse the id "default", a default target id and an empty edit list. An insertion
        // refuses a negative index or no tokens.
        Assert.Throws<ArgumentException>(() => new LayoutModification("default", "1", LayoutId.Default, new[] { LayoutEdit.Remove("Beach", 0) }));
        Assert.Throws<ArgumentException>(() => new LayoutModification("tests/edit", "1", default, new[] { LayoutEdit.Remove("Beach", 0) }));
        Assert.Throws<ArgumentException>(() => new LayoutModification("tests/edit", "1", LayoutId.Default, Array.Empty<LayoutEdit>()));
        Assert.Throws<ArgumentOutOfRangeException>(() => LayoutEdit.InsertBefore("Beach", -1, tokens));
        Assert.Throws<ArgumentException>(() => LayoutEdit.InsertAfter("Beach", 0, Array.Empty<string>()));
    }
}
