/*
 * Keeps a registry of entity factories, keyed by plugin GUID and factory ID, which installed
 * BepInEx plugins register. It also holds the zone recipe that uses them. Registration stays open
 * until Seal, and Require works only after that. Require checks the revision and that the plugin
 * finished loading. Provider.Bind records each instance a factory returns, so only the provider
 * that bound it can release it, and only once. PluginEntityRecipe stores the source identity and a
 * prefab fingerprint, resolves a prototype through Require, builds populations from it, writes its
 * manifest and disposes the prototype in ClearExternal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace JALLETIX.Library
{
    // Revisioned export/instantiation contract for installed plugin code.
    internal static class PluginEntityFactoryRegistry
    {
        /// <summary>
        /// Register rejects a duplicate key, so each plugin GUID and factory ID pair has exactly
        /// one provider.
        /// </summary>
        private static readonly Dictionary<(string Plugin, string Factory), Provider> Providers = new Dictionary<(string, string), Provider>();
        /// <summary>
        /// ConditionalWeakTable compares keys by reference and does not keep instances alive. Its
        /// Add throws ArgumentException when the key is already there, which Bind uses to catch a
        /// reused instance.
        /// </summary>
        private static readonly ConditionalWeakTable<IJalletixPluginEntityInstance, LeaseOwnership> Instances = new ConditionalWeakTable<IJalletixPluginEntityInstance, LeaseOwnership>();
        /// <summary>
        /// Set by Seal and never cleared. From then on Register throws and Require can succeed.
        /// </summary>
        private static bool Sealed;

        internal sealed class Provider
        {
            private readonly BaseUnityPlugin Plugin;
            private readonly PluginInfo Info;
            private readonly string FactoryType;
            private readonly Guid PluginModule;
            private readonly Guid FactoryModule;
            /// <summary>
            /// Set by the first successful ConfirmInstallation, so the load check runs once per
            /// provider.
            /// </summary>
            private bool InstallationConfirmed;

            internal Provider(
                BaseUnityPlugin Plugin,
                PluginInfo Info,
                string Revision,
                IJalletixPluginEntityFactory Factory)
            {
                this.Plugin = Plugin;
                this.Info = Info;
                this.Revision = Revision;
                this.Factory = Factory;
                var type = Factory.GetType();
                // ModuleVersionId changes with each build of an assembly, so the manifest records
                // the exact builds of the plugin and the factory. The factory may live in a
                // different assembly from the plugin.
                FactoryType = DeterministicObjectIdentity.StableTypeName(type);
                PluginModule = Plugin.GetType().Assembly.ManifestModule.ModuleVersionId;
                FactoryModule = type.Assembly.ManifestModule.ModuleVersionId;
            }

            internal string Revision { get; }
            internal IJalletixPluginEntityFactory Factory { get; }
            internal Transform Root { get { return Plugin.transform; } }

            internal IJalletixPluginEntityInstance Bind(GameObject Entity, JalletixPluginEntitySpawn Spawn)
            {
                // A null lifetime from the factory is rejected before anything is recorded.
                var instance = Factory.Bind(Entity, Spawn) ?? throw new InvalidOperationException("Entity factory returned no instance lifetime.");
                try
                {
                    Instances.Add(instance, new LeaseOwnership(this));
                }
                catch (ArgumentException exception)
                {
                    throw new InvalidOperationException("Entity factory reused an instance lifetime.", exception);
                }
                return instance;
            }

            internal void Release(IJalletixPluginEntityInstance Instance)
            {
                // The instance must have been bound by this same provider and not already
                // released, so a second Release throws.
                if (!Instances.TryGetValue(Instance, out var ownership) || ownership.Owner != this || ownership.Released)
                {
                    throw new InvalidOperationException("Entity factory lifetime has no release owner.");
                }
                // Marked released before Dispose, so if Dispose throws, a retry still fails rather
                // than disposing twice.
                ownership.Released = true;
                Instance.Dispose();
            }

            internal void ConfirmInstallation()
            {
                if (InstallationConfirmed)
                {
                    return;
                }
                // The plugin must still exist and be the instance the loader recorded in its
                // PluginInfo.
                if (!Plugin || !ReferenceEquals(Info.Instance, Plugin))
                {
                    throw new InvalidOperationException("Entity factory provider '" + Info.Metadata.GUID + "' did not finish loading.");
                }
                InstallationConfirmed = true;
            }

            internal void WriteManifest(BinaryWriter Writer)
            {
                Writer.Write(FactoryType);
                Writer.Write(PluginModule.ToByteArray());
                Writer.Write(FactoryModule.ToByteArray());
            }
        }

        private sealed class LeaseOwnership
        {
            internal LeaseOwnership(Provider Owner)
            {
                this.Owner = Owner;
            }

            internal Provider Owner { get; }
            internal bool Released;
        }

        internal static void Register(
            BaseUnityPlugin Plugin,
            string FactoryId,
            string Revision,
            IJalletixPluginEntityFactory Factory)
        {
            // Checks run in order: sealed state, plugin, id syntax, factory, installed plugin,
            // duplicate key. The registry changes only when all of them pass.
            if (Sealed)
            {
                throw new InvalidOperationException("Entity factory registration is sealed.");
            }
            if (!Plugin)
            {
                throw new ArgumentNullException(nameof(Plugin));
            }
            if (!JalletixAuthoringValueContract.IsLocalId(FactoryId) || !JalletixAuthoringValueContract.IsLocalId(Revision))
            {
                throw new ArgumentException("Entity factory and revision must be stable local IDs.");
            }
            if (Factory == null)
            {
                throw new ArgumentNullException(nameof(Factory));
            }
            var info = Plugin.Info;
            var pluginGuid = info.Metadata.GUID;
            // The plugin's PluginInfo must be the very object the Chainloader lists under that
            // GUID, not just an equal one.
            if (!JalletixAuthoringValueContract.IsLocalId(pluginGuid) || !Chainloader.PluginInfos.TryGetValue(pluginGuid, out var loadedPlugin) || !ReferenceEquals(loadedPlugin, info))
            {
                throw new ArgumentException("Entity factory provider must be an installed plugin.", nameof(Plugin));
            }
            var key = (pluginGuid, FactoryId);
            if (Providers.ContainsKey(key))
            {
                throw new InvalidOperationException("Entity factory '" + pluginGuid + "/" + FactoryId + "' is already registered.");
            }
            Providers.Add(key, new Provider(Plugin, info, Revision, Factory));
        }

        internal static void Seal()
        {
            Sealed = true;
        }

        internal static Provider Require(string PluginGuid, string FactoryId, string Revision)
        {
            // Lookups before Seal fail, so a recipe cannot resolve while other plugins may still
            // register.
            if (!Sealed)
            {
                throw new InvalidOperationException("Entity factory registration is not sealed.");
            }
            if (!Providers.TryGetValue((PluginGuid, FactoryId), out var provider))
            {
                throw new InvalidOperationException("Entity factory '" + PluginGuid + "/" + FactoryId + "' is unavailable.");
            }
            // The revision must match exactly as an ordinal string; a newer or older revision is
            // refused, not accepted as compatible.
            if (provider.Revision != Revision)
            {
                throw new InvalidOperationException("Entity factory '" + PluginGuid + "/" + FactoryId + "' revision '" + provider.Revision + "' does not match '" + Revision + "'.");
            }
            provider.ConfirmInstallation();
            return provider;
        }
    }

    internal sealed class PluginEntityRecipe : EntityZoneContract.GroundRecipe
    {
        private readonly string PluginGuid;
        private readonly string FactoryId;
        private readonly string Revision;
        private readonly GameObject Prefab;
        private readonly byte[] SourceFingerprint;
        private PluginEntityPrototype Prototype;

        internal PluginEntityRecipe(JalletixPluginEntityZoneSource Source)
            : base(Source.MaximumInitialCount, Source.SpawnChance, Source.MaximumSlope, Source.MinimumSpacing)
        {
            var prefabFailure = JalletixPluginEntityZoneValueContract.PrefabFailure(Source.Prefab);
            if (prefabFailure != null)
            {
                throw new ArgumentException(prefabFailure, nameof(Source));
            }
            PluginGuid = Source.PluginGuid;
            FactoryId = Source.FactoryId;
            Revision = Source.Revision;
            Prefab = Source.Prefab;
            // Hashes the prefab hierarchy under a fixed domain string, so this hash does not
            // collide with other hashes made by the same helper.
            SourceFingerprint = DeterministicObjectIdentity.HashObjectHierarchy(Prefab.transform, "JALLETIX/PluginEntitySource/v1");
        }

        internal void Resolve()
        {
            // A disabled recipe never touches the registry, and Bind then returns Empty for it.
            if (!Enabled)
            {
                return;
            }
            var provider = PluginEntityFactoryRegistry.Require(PluginGuid, FactoryId, Revision);
            // The model root comes from the entity authoring if present, otherwise from the hazard
            // authoring, otherwise the prefab itself.
            var modelRoot = Prefab.TryGetComponent<JalletixEntityAuthoring>(out var entity)
                ? entity.ModelRoot
                : Prefab.TryGetComponent<JalletixHazardAuthoring>(out var hazard) ? hazard.ModelRoot : Prefab;
            Prototype = PluginEntityPrototype.Create(provider, modelRoot, Count);
        }

        internal override bool Matches(JalletixEntityZoneSource Source)
        {
            return Source is JalletixPluginEntityZoneSource plugin
                && plugin.PluginGuid == PluginGuid
                && plugin.FactoryId == FactoryId
                && plugin.Revision == Revision
                && plugin.Prefab == Prefab
                && Matches(plugin.MaximumInitialCount, plugin.SpawnChance, plugin.MaximumSlope, plugin.MinimumSpacing);
        }

        internal override EntityZoneBinding Bind(JalletixEntityZoneAuthoring Zone, Transform Output, JalletixZoneVolume Volume)
        {
            if (!Enabled)
            {
                return EntityZoneBinding.Empty;
            }
            // Resolve must have run first for an enabled recipe; otherwise the missing prototype
            // throws here.
            return new PluginEntityPopulation(Zone, Output, Volume, Prototype ?? throw new InvalidOperationException("The plugin Entity Zone has no prepared prototype."), Count, Chance, Slope, Spacing);
        }

        internal override void WriteManifest(BinaryWriter Writer, bool External)
        {
            // The leading byte 3 marks this kind of recipe. The fingerprint is written with its
            // length first, so a reader can skip it.
            Writer.Write((byte)3);
            WriteGround(Writer);
            Writer.Write(PluginGuid);
            Writer.Write(FactoryId);
            Writer.Write(Revision);
            Writer.Write(SourceFingerprint.Length);
            Writer.Write(SourceFingerprint);
            // Prototype details go in only for external, enabled manifests, and they need a live
            // prototype.
            if (External && Enabled)
            {
                (Prototype ?? throw new InvalidOperationException("The plugin Entity Zone has no live prototype.")).WriteManifest(Writer);
            }
        }

        internal override void ClearExternal()
        {
            // The field is cleared before Dispose, so a failing Dispose still leaves no prototype
            // behind, and a second call does nothing.
            var prototype = Prototype;
            Prototype = null;
            prototype?.Dispose();
        }
    }
}
