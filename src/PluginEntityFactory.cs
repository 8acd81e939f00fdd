using System;
using UnityEngine;

namespace JALLETIX.Library;

/// <summary>
/// Supplied by another plug-in through PrireVel.RegisterEntityFactory. ConfigurePrototype runs once
/// on the inactive prototype; Bind attaches the plug-in's behaviour to each inactive entity copy
/// and returns the lifetime the library admits and later disposes.
/// </summary>
public interface IJalletixPluginEntityFactory
{
    void ConfigurePrototype(GameObject Prototype);
    IJalletixPluginEntityInstance Bind(GameObject Entity, JalletixPluginEntitySpawn Spawn);
}

/// <summary>
/// One bound entity's lifetime: Admit runs once the entity is active in the published map, and
/// Dispose when the library releases it.
/// </summary>
public interface IJalletixPluginEntityInstance : IDisposable
{
    void Admit();
}
