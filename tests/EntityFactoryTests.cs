/*
 * Checks entity-factory registration through EntityTestPlugin, which the chainloader loads beside
 * the library. Its Awake tries each registration once and stores the exception, or null on
 * success, in static fields. The test class only reads those fields, so every outcome is settled
 * before any test runs.
 */
using System;
using BepInEx;
using JALLETIX.Library;
using UnityEngine;
using Xunit;

namespace JALLETIX.Tests;

/// <summary>
/// Another mod's plug-in whose Awake registers an entity factory, as plug-in entity zones and hazards name it, and
/// tries the registrations that must be refused.
/// </summary>
[BepInPlugin(Guid, "JALLETIX entity test plug-in", "1.0.0")]
public sealed class EntityTestPlugin : BaseUnityPlugin
{
    public const string Guid = "jalletix.tests.entities";
    /// <summary>
    /// Null means the registration was accepted; otherwise the field holds what the registry threw.
    /// </summary>
    public static Exception Registered, Twice, PathId, SpacedRevision, NoFactory, NotLoaded;

    private void Awake()
    {
        var factory = new Factory();
        Registered = LayoutTestPlugin.Record(() => PrireVel.RegisterEntityFactory(this, "walker", "1", factory));
        // A second registration of "walker" is refused even with a new revision, so an id is owned
        // once per provider whatever the revision.
        Twice = LayoutTestPlugin.Record(() => PrireVel.RegisterEntityFactory(this, "walker", "2", factory));
        PathId = LayoutTestPlugin.Record(() => PrireVel.RegisterEntityFactory(this, "walkers/small", "1", factory));
        SpacedRevision = LayoutTestPlugin.Record(() => PrireVel.RegisterEntityFactory(this, "runner", "1 b", factory));
        NoFactory = LayoutTestPlugin.Record(() => PrireVel.RegisterEntityFactory(this, "runner", "1", null));
        // The chainloader skipped this plug-in (its version is no version), so it is no installed plug-in.
        var skipped = new GameObject(UnversionedPlugin.Guid).AddComponent<UnversionedPlugin>();
        NotLoaded = LayoutTestPlugin.Record(() => PrireVel.RegisterEntityFactory(skipped, "runner", "1", factory));
        UnityEngine.Object.DestroyImmediate(skipped.gameObject);
    }

    private sealed class Factory : IJalletixPluginEntityFactory
    {
        public void ConfigurePrototype(GameObject Prototype) { }
        /// <summary>
        /// Bind returns null; this factory only has to satisfy the interface so registration can be
        /// tested.
        /// </summary>
        public IJalletixPluginEntityInstance Bind(GameObject Entity, JalletixPluginEntitySpawn Spawn) => null;
    }
}

/// <summary>
/// Its version string "one" is not a version, which is what keeps this plug-in from loading.
/// </summary>
[BepInPlugin(Guid, "JALLETIX unversioned test plug-in", "one")]
public sealed class UnversionedPlugin : BaseUnityPlugin
{
    public const string Guid = "jalletix.tests.unversioned";
}

[Collection("Host")]
public sealed class EntityFactoryTests
{
    public EntityFactoryTests(HostFixture host) { }

    [Fact]
    public void ALoadedPluginRegistersItsFactoryFromAwake()
    {
        Assert.Null(EntityTestPlugin.Registered);
        Assert.Contains("already registered", Assert.IsType<InvalidOperationException>(EntityTestPlugin.Twice).Message);
    }

    [Fact]
    public void BadIdsAMissingFactoryAndAProviderThatIsNotLoadedAreRefused()
    {
        Assert.IsType<ArgumentException>(EntityTestPlugin.PathId);
        Assert.IsType<ArgumentException>(EntityTestPlugin.SpacedRevision);
        Assert.IsType<ArgumentNullException>(EntityTestPlugin.NoFactory);
        Assert.Contains("installed plugin", Assert.IsType<ArgumentException>(EntityTestPlugin.NotLoaded).Message);
    }
}
