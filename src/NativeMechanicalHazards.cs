/*
 * Builds mechanical hazards (arrow shooters, moving saws and spike traps) from authored hazard
 * components by reusing the game's own components, configured from reference copies found in the
 * segment catalog. A Seal scans two catalog segments once, turns every matching native component
 * into a provider with a byte fingerprint, and requires all providers of one kind to match
 * exactly; Seal.Prepare then returns the providers a bitmask asks for. The static Prepare checks
 * an authoring component and returns a recipe that snapshots its profile. The recipe receives
 * providers through ResolveExternal, and its Bind creates an instance that adds native components
 * under a geometry budget. Instances move from Prepared to Published to Activated and undo
 * everything in Retire. Harmony patches block the native Awake, update, contact, RPC, explosion
 * and sound paths until an owned instance reports GameplayReady, and a static owner field reroutes
 * arrow and trail instantiation into that instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using DG.Tweening;
using HarmonyLib;
using Photon.Pun;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Splines;
using Object = UnityEngine.Object;

namespace JALLETIX.Library;

internal sealed class NativeMechanicalHazards
{
    /// <summary>
    /// Bit flags for Seal.Prepare and RequiredMechanicalMask; they combine with OR, so 3 requests
    /// the arrow and saw providers and 7 requests all three.
    /// </summary>
    internal const int ArrowMask = 1;
    internal const int SawMask = 2;
    internal const int SpikeMask = 4;

    /// <summary>
    /// Each provider is null when its bit was absent from the mask given to Seal.Prepare;
    /// WriteManifest records that absence explicitly.
    /// </summary>
    private readonly ArrowProvider Arrow;
    private readonly SawProvider Saw;
    private readonly SpikeProvider Spike;

    /// <summary>
    /// Holds the ArrowInstance whose shooter is inside Awake, FireArrowVisuals_RPC or
    /// SpawnWarningArrow, so that ArrowOutputPatch can redirect instantiations made during those
    /// calls. Each patch saves the previous value in its Harmony state and restores it in a
    /// finalizer, so nested calls unwind correctly even when one of them throws.
    /// </summary>
    private static ArrowInstance ArrowOutputOwner;

    private NativeMechanicalHazards(
        ArrowProvider Arrow,
        SawProvider Saw,
        SpikeProvider Spike)
    {
        this.Arrow = Arrow;
        this.Saw = Saw;
        this.Spike = Spike;
    }

    /// <summary>
    /// Scanning is deferred: the returned Seal reads the catalog only when a provider is first
    /// requested.
    /// </summary>
    internal static Seal BeginSeal(NativeSegmentCatalog Catalog)
    {
        return new(Catalog);
    }

    /// <summary>
    /// A presence flag precedes each fingerprint so readers can tell an absent provider from a
    /// present one; the fixed Arrow, Saw, Spike order is part of the format.
    /// </summary>
    internal void WriteManifest(BinaryWriter Writer)
    {
        Writer.Write(Arrow is not null);
        Arrow?.WriteManifest(Writer);
        Writer.Write(Saw is not null);
        Saw?.WriteManifest(Writer);
        Writer.Write(Spike is not null);
        Spike?.WriteManifest(Writer);
    }

    /// <summary>
    /// The value contract is checked first, and its message becomes an ArgumentException. A
    /// behavior that passes validation but matches none of the three recipe types throws
    /// InvalidOperationException rather than returning null.
    /// </summary>
    internal static HazardBehaviorContract Prepare(
        JalletixHazardAuthoring Source)
    {
        string Problem = JalletixMechanicalHazardValueContract.Failure(Source);
        if (Problem is not null)
        {
            throw new ArgumentException(Problem, nameof(Source));
        }

        return Source.Behavior switch
        {
            JalletixArrowShooterBehavior Value => new ArrowRecipe(Source, Value),
            JalletixMovingSawBehavior Value => new SawRecipe(Source, Value),
            JalletixSpikeTrapBehavior Value => new SpikeRecipe(Source, Value),
            _ => throw new InvalidOperationException(
                "The validated mechanical hazard profile is unsupported.")
        };
    }

    /// <summary>
    /// Searches upward through parents, inactive ones included, for the nearest authoring component
    /// and returns its binding only when that binding is a MechanicalInstance. Every patch treats a
    /// null result as a native component outside any authored hazard and leaves its behavior
    /// unchanged.
    /// </summary>
    private static MechanicalInstance Owner(
        Component Value)
    {
        return Value.GetComponentInParent<JalletixHazardAuthoring>(true)?
                .Binding as MechanicalInstance;
    }

    /// <summary>
    /// Produces providers lazily and caches them, so repeated Prepare calls with overlapping masks
    /// share the same provider objects.
    /// </summary>
    internal sealed class Seal
    {
        private readonly Lazy<ArrowProvider> Arrow;
        private readonly Lazy<SawProvider> Saw;
        private readonly Lazy<SpikeProvider> Spike;

        internal Seal(NativeSegmentCatalog Catalog)
        {
            // One Inventory is shared by all three lazies, so the catalog is scanned at most once,
            // on the first provider request. LazyThreadSafetyMode.None uses no locking and caches
            // a factory exception, so a failed scan or capture rethrows the same exception on
            // every later access.
            Lazy<Inventory> Sources = new(() => new(Catalog),
                LazyThreadSafetyMode.None);
            Arrow = new(() => Capture(Sources.Value.Arrows,
                Source => new ArrowProvider(Source)),
                LazyThreadSafetyMode.None);
            Saw = new(() => Capture(Sources.Value.Saws,
                Source => new SawProvider(Source)),
                LazyThreadSafetyMode.None);
            Spike = new(() => Capture(Sources.Value.Spikes,
                Source => new SpikeProvider(Source)),
                LazyThreadSafetyMode.None);
        }

        /// <summary>
        /// Any bit outside 7 is rejected; for example, 8 throws. A mask of 5 returns the arrow and
        /// spike providers with a null saw, and the saw lazy is never evaluated, so a catalog
        /// without saws does not fail it.
        /// </summary>
        internal NativeMechanicalHazards Prepare(int Mask)
        {
            if ((Mask & ~(ArrowMask | SawMask | SpikeMask)) != 0)
            {
                throw new ArgumentException(
                    "Mechanical hazard provider mask is unsupported.",
                    nameof(Mask));
            }

            return new(
                (Mask & ArrowMask) == 0 ? null : Arrow.Value,
                (Mask & SawMask) == 0 ? null : Saw.Value,
                (Mask & SpikeMask) == 0 ? null : Spike.Value);
        }

        /// <summary>
        /// Builds a provider for every source, because each constructor both checks its source and
        /// computes the fingerprint, so one malformed candidate throws even when an earlier one was
        /// valid. The first provider is kept, and every later one must match its fingerprint byte
        /// for byte. An empty source list throws instead of returning null.
        /// </summary>
        private static TProvider Capture<TSource, TProvider>(
            IReadOnlyList<TSource> Sources,
            Func<TSource, TProvider> Create)
            where TProvider : Provider
        {
            TProvider Selected = null;
            foreach (TSource Source in Sources)
            {
                TProvider Current = Create(Source);
                if (Selected is null)
                {
                    Selected = Current;
                }
                else if (!Selected.Fingerprint.AsSpan()
                    .SequenceEqual(Current.Fingerprint))
                {
                    throw new InvalidOperationException(
                        "Native " + typeof(TSource).Name +
                            " providers have different retained recipes.");
                }
            }

            return Selected ?? throw new InvalidOperationException(
                "The requested native mechanical hazard provider is unavailable.");
        }
    }

    /// <summary>
    /// Breadth-first walk from the two required segments through every prop a PropSpawner can
    /// place, collecting reference components of each kind.
    /// </summary>
    private sealed class Inventory
    {
        internal readonly List<ArrowShooter> Arrows = [];
        internal readonly List<Peak.MovingSawBlade> Saws = [];
        internal readonly List<Peak.SpikeTrap> Spikes = [];

        internal Inventory(NativeSegmentCatalog Catalog)
        {
            // Seen keeps a root from being queued twice. VisitedComponents keeps a component from
            // being classified twice when one queued root lies inside another root that was
            // already scanned.
            HashSet<GameObject> Seen = [];
            Queue<GameObject> Pending = new();
            HashSet<Component> VisitedComponents = [];
            // Both segments are required by name; RequireOrdinary is called for each before the
            // walk starts.
            foreach (NativeOrdinarySegmentSource Segment in new[]
                {
                    Catalog.RequireOrdinary("Gloom"),
                    Catalog.RequireOrdinary("Citadel")
                })
            {
                Enqueue(Segment.Container.gameObject, Seen, Pending);
            }

            while (Pending.Count > 0)
            {
                GameObject Root = Pending.Dequeue();
                foreach (Component Value in Root
                    .GetComponentsInChildren<Component>(true))
                {
                    if (!VisitedComponents.Add(Value))
                    {
                        continue;
                    }

                    // Each component matches at most one case, so a component is collected once
                    // even if several conditions could apply.
                    switch (Value)
                    {
                        // Arrow shooters and spike traps are taken only when the root's scene is
                        // invalid, as with a GameObject that belongs to no loaded scene. Copies
                        // placed in a scene are skipped.
                        case ArrowShooter Arrow
                            when !Root.scene.IsValid():
                            Arrows.Add(Arrow);
                            break;
                        // A saw is collected from any root, but only when it has a hit sound
                        // assigned; the saw provider fingerprints that sound.
                        case Peak.MovingSawBlade Saw when Saw.hitSound:
                            Saws.Add(Saw);
                            break;
                        case Peak.SpikeTrap Spike
                            when !Root.scene.IsValid():
                            Spikes.Add(Spike);
                            break;
                        case PropSpawner Spawner:
                            // A null prop list is treated as empty. A missing or destroyed entry
                            // throws rather than being skipped, so a broken spawner fails the
                            // whole scan.
                            foreach (GameObject Prop in NativePrefabContracts
                                .EffectiveProps(Spawner) ??
                                    Array.Empty<GameObject>())
                            {
                                if (!Prop)
                                {
                                    throw new InvalidOperationException(
                                        "Native mechanical source contains a missing candidate.");
                                }

                                Enqueue(Prop, Seen, Pending);
                            }

                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Queues a root only the first time it is seen, which also ends cycles between spawners
        /// that can place each other.
        /// </summary>
        internal static void Enqueue(GameObject Root,
            HashSet<GameObject> Seen, Queue<GameObject> Pending)
        {
            if (Seen.Add(Root))
            {
                Pending.Enqueue(Root);
            }
        }
    }

    /// <summary>
    /// Base for providers: holds the fingerprint that identifies equivalent native sources and is
    /// written into the manifest.
    /// </summary>
    private abstract class Provider
    {
        internal byte[] Fingerprint;

        /// <summary>
        /// The writer leaves the stream open and is disposed first, which flushes it before ToArray
        /// copies the bytes into Fingerprint.
        /// </summary>
        protected void Seal(Action<BinaryWriter> Write)
        {
            using MemoryStream Stream = new();
            using (BinaryWriter Writer = new(Stream, System.Text.Encoding.UTF8, true))
            {
                Write(Writer);
            }

            Fingerprint = Stream.ToArray();
        }

        /// <summary>
        /// The length prefix lets a reader split consecutive fingerprints in the manifest.
        /// </summary>
        internal void WriteManifest(BinaryWriter Writer)
        {
            Writer.Write(Fingerprint.Length);
            Writer.Write(Fingerprint);
        }

        /// <summary>
        /// The hash is salted with a fixed label, so the same asset hashed in another context
        /// produces different bytes.
        /// </summary>
        protected static void Asset(BinaryWriter Writer, Object Asset)
        {
            Writer.Write(VisualFingerprintWriter.HashSerializedObject(
                Asset, "JALLETIX/MechanicalAsset/v1"));
        }

        /// <summary>
        /// Writes the count first, then each sound. A destroyed entry, an entry with no clips or an
        /// entry with no settings throws, because instances built later copy a template's settings
        /// and clips.
        /// </summary>
        protected static void Sounds(BinaryWriter Writer,
            SFX_Instance[] Sounds)
        {
            Writer.Write(Sounds.Length);
            foreach (SFX_Instance Value in Sounds)
            {
                if (!Value || Value.clips is null || Value.clips.Length == 0 ||
                    Value.settings is null)
                {
                    throw new InvalidOperationException(
                        "Native mechanical sound has no clips or settings.");
                }

                NativeFlowProvider.WriteSfx(Writer, Value);
            }
        }

        /// <summary>
        /// Checks that a presentation prefab holds only transforms, meshes, particles and timed
        /// removal, then writes its hierarchy hash, an optional particle graph hash and every
        /// removal setting. Returns the Transform count, used for budget sizing; a root with two
        /// children returns 3. Recipes also call it to fingerprint authored prefabs and particle
        /// systems.
        /// </summary>
        internal static int Presentation(BinaryWriter Writer,
            GameObject Prefab, bool Particles)
        {
            if (!Prefab)
            {
                throw new InvalidOperationException(
                    "Native mechanical presentation is missing.");
            }

            int Nodes = 0;
            foreach (Component Value in Prefab
                .GetComponentsInChildren<Component>(true))
            {
                // Every GameObject has exactly one Transform, so this counts nodes in the
                // hierarchy, inactive ones included.
                if (Value is Transform)
                {
                    Nodes++;
                }

                if (Value is not Transform and not MeshFilter and not MeshRenderer
                    and not ParticleSystem and not ParticleSystemRenderer
                    and not RemoveAfterSeconds)
                {
                    throw new InvalidOperationException(
                        "Native arrow presentation contains an unsupported component.");
                }
            }

            byte[] Hierarchy = DeterministicObjectIdentity
                .HashObjectHierarchy(Prefab.transform,
                    "JALLETIX/MechanicalPresentation/v1");
            Writer.Write(Hierarchy.Length);
            Writer.Write(Hierarchy);
            if (Particles)
            {
                ParticleSystem[] Systems = Prefab
                    .GetComponentsInChildren<ParticleSystem>(true);
                Writer.Write(VisualFingerprintWriter.HashParticleGraph(
                    Prefab.transform, Prefab.transform, Systems, Systems));
            }

            foreach (RemoveAfterSeconds Removal in Prefab
                .GetComponentsInChildren<RemoveAfterSeconds>(true))
            {
                // A removal flagged for Photon is refused, because these presentations are
                // instantiated locally rather than through the network.
                if (Removal.photonRemove)
                {
                    throw new InvalidOperationException(
                        "Native arrow presentation cannot remove Photon entities.");
                }

                // Seconds and shrink are written for each removal component in hierarchy order, so
                // reordering those components changes the fingerprint.
                ManifestEncoding.WriteScalar(Writer, Removal.seconds);
                Writer.Write(Removal.shrink);
            }

            return Nodes;
        }
    }

    /// <summary>
    /// Captures a reference arrow shooter: its presentation assets, the pose of the warning line
    /// relative to the shooter, its shot sounds and its network and run-setting configuration.
    /// </summary>
    private sealed class ArrowProvider : Provider
    {
        internal readonly GameObject Arrow;
        internal readonly ParticleSystem Trail;
        internal readonly ParticleSystem Fired;
        internal readonly ParticleSystem Empty;
        internal readonly LineRenderer Line;
        internal readonly Vector3 LinePosition;
        internal readonly Vector3 LineScale;
        internal readonly Quaternion LineRotation;
        internal readonly Material ColorblindMaterial;
        internal readonly SFX_Instance[] ShotSounds;
        internal readonly ViewSynchronization Synchronization;
        internal readonly OwnershipOption Ownership;
        internal readonly RunSettings.SETTINGTYPE Setting;
        internal int ArrowNodes { get; private set; }
        internal int TrailNodes { get; private set; }

        internal ArrowProvider(ArrowShooter Source)
        {
            PhotonView View = Source.GetComponent<PhotonView>();
            DisableBasedOnRunSettings Disable =
                Source.GetComponent<DisableBasedOnRunSettings>();
            // The reference must have a view that observes only the shooter, a run-setting gate,
            // and a complete presentation. The trail must be a one-shot particle system that plays
            // on awake, and the line must use local space so its pose can be carried over relative
            // to a new muzzle.
            if (!View || !Disable || View.ObservedComponents.Count != 1 ||
                View.ObservedComponents[0] != Source || !Source.shooter ||
                !Source.lineRenderer || Source.lineRenderer.useWorldSpace ||
                !Source.lineRenderer.sharedMaterial ||
                !Source.colorblindLineMaterial || !Source.trailParticles ||
                Source.trailParticles.main.loop ||
                !Source.trailParticles.main.playOnAwake ||
                !Source.firedParticles || !Source.emptyParticles)
            {
                throw new InvalidOperationException(
                    "Native Arrow Shooter has an incomplete view, settings or presentation graph.");
            }

            Arrow = Source.arrowPrefab;
            Trail = Source.trailParticles;
            Fired = Source.firedParticles;
            Empty = Source.emptyParticles;
            Line = Source.lineRenderer;
            ColorblindMaterial = Source.colorblindLineMaterial;
            // The warning line is later cloned wholesale, so it may contain only transforms and
            // line renderers.
            foreach (Component Value in Line
                .GetComponentsInChildren<Component>(true))
            {
                if (Value is not Transform and not LineRenderer)
                {
                    throw new InvalidOperationException(
                        "Native Arrow warning line contains an unsupported component.");
                }
            }

            // Position and rotation are stored relative to the shooter transform, so ArrowInstance
            // can reapply them relative to an authored muzzle. Scale is kept as the line's own
            // local scale.
            LinePosition = Source.shooter.InverseTransformPoint(
                Line.transform.position);
            LineRotation = Quaternion.Inverse(Source.shooter.rotation) *
                Line.transform.rotation;
            LineScale = Line.transform.localScale;
            // The clone gives the provider its own array, so later changes to the source's array
            // length or slots do not reach it.
            ShotSounds = (SFX_Instance[])Source.shotSFX.Clone();
            Synchronization = View.Synchronization;
            Ownership = View.OwnershipTransfer;
            Setting = Disable.disableIfSettingDisabled;

            // The callback runs synchronously inside Seal, so ArrowNodes and TrailNodes are set
            // before the constructor returns.
            Seal(Writer =>
            {
                Writer.Write("JALLETIX/NativeArrowShooter/v1");
                Writer.Write((int)Synchronization);
                Writer.Write((int)Ownership);
                Writer.Write((int)Setting);
                // The arrow prefab is hashed without particles. The trail, fired and empty
                // particle systems include their particle graphs, and only the first two node
                // counts are kept.
                ArrowNodes = Presentation(Writer, Arrow, false);
                TrailNodes = Presentation(Writer, Trail.gameObject, true);
                Presentation(Writer, Fired.gameObject, true);
                Presentation(Writer, Empty.gameObject, true);
                ManifestEncoding.WriteVector(Writer, LinePosition);
                ManifestEncoding.WriteVector(Writer, LineScale);
                // Only rotation matters here, so the pose is written with a zero position.
                ManifestEncoding.WritePose(Writer,
                    new Pose(Vector3.zero, LineRotation));
                Writer.Write((int)Line.alignment);
                Writer.Write((int)Line.textureMode);
                Writer.Write(Line.numCapVertices);
                Writer.Write(Line.numCornerVertices);
                ManifestEncoding.WriteScalar(Writer, Line.widthMultiplier);
                NativeNetworkPrefabGraph.WriteCurve(Writer, Line.widthCurve);
                // Gradient mode, then every color key and every alpha key with its time, so any
                // change to the line's coloring changes the fingerprint.
                Gradient Gradient = Line.colorGradient;
                GradientColorKey[] Colors = Gradient.colorKeys;
                GradientAlphaKey[] Alphas = Gradient.alphaKeys;
                Writer.Write((int)Gradient.mode);
                Writer.Write(Colors.Length);
                foreach (GradientColorKey Value in Colors)
                {
                    ManifestEncoding.WriteColor(Writer, Value.color);
                    ManifestEncoding.WriteScalar(Writer, Value.time);
                }

                Writer.Write(Alphas.Length);
                foreach (GradientAlphaKey Value in Alphas)
                {
                    ManifestEncoding.WriteScalar(Writer, Value.alpha);
                    ManifestEncoding.WriteScalar(Writer, Value.time);
                }

                Asset(Writer, Line.sharedMaterial);
                Asset(Writer, ColorblindMaterial);
                Sounds(Writer, ShotSounds);
            });
        }
    }

    /// <summary>
    /// Captures the hit sound of a reference saw and, when a parent carries a run-setting gate, the
    /// setting that gate checks.
    /// </summary>
    private sealed class SawProvider : Provider
    {
        internal readonly SFX_Instance HitSound;
        internal readonly RunSettings.SETTINGTYPE? Setting;

        internal SawProvider(Peak.MovingSawBlade Source)
        {
            HitSound = Source.hitSound;
            DisableBasedOnRunSettings Disable = Source
                .GetComponentInParent<DisableBasedOnRunSettings>(true);
            // Null when no parent gate exists. The fingerprint records that absence, and
            // SawInstance then adds no gate.
            Setting = Disable ? Disable.disableIfSettingDisabled : null;
            Seal(Writer =>
            {
                Writer.Write("JALLETIX/NativeMovingSaw/v1");
                Writer.Write(Setting.HasValue);
                if (Setting.HasValue)
                {
                    Writer.Write((int)Setting.Value);
                }

                // The single hit sound goes through the same checks as array sounds, so a template
                // without clips or settings throws.
                Sounds(Writer, [HitSound]);
            });
        }
    }

    /// <summary>
    /// Captures a reference spike trap: a hitbox template with its pose relative to the trap, the
    /// attack and rest sounds, view settings, support layer and optional run setting.
    /// </summary>
    private sealed class SpikeProvider : Provider
    {
        /// <summary>
        /// Layer applied to every part of each cloned hitbox and passed to the hierarchy hash, so
        /// the fingerprint matches what instances produce.
        /// </summary>
        internal const int HitboxLayer = 0;
        internal readonly GameObject Hitbox;
        internal readonly Vector3 HitboxPosition;
        internal readonly Vector3 HitboxScale;
        internal readonly Quaternion HitboxRotation;
        internal readonly SFX_Instance[] AttackSounds;
        internal readonly SFX_Instance[] RestSounds;
        internal readonly ViewSynchronization Synchronization;
        internal readonly OwnershipOption Ownership;
        internal readonly RunSettings.SETTINGTYPE? Setting;
        internal readonly int SupportLayer;

        internal SpikeProvider(Peak.SpikeTrap Source)
        {
            // Requires every phase transform and collider, an inactive hitbox that is a direct
            // child of the trap, and a view on the trap itself with no observed components. All
            // phase parts must lie under the trap's own transform, so cloning or binding does not
            // reach objects outside it.
            if (!Source.view || !Source.spikes || !Source.activeSpikeTF ||
                !Source.readySpikeTF || !Source.restSpikeTF ||
                !Source.hitbox || !Source.selfCollider ||
                Source.hitbox.activeSelf || Source.hitbox.transform.parent !=
                    Source.transform || Source.view.ObservedComponents.Count != 0 ||
                Source.view.transform != Source.transform ||
                !TransformOwnership.Contains(Source.transform, Source.spikes) ||
                !TransformOwnership.Contains(
                    Source.transform, Source.activeSpikeTF) ||
                !TransformOwnership.Contains(
                    Source.transform, Source.readySpikeTF) ||
                !TransformOwnership.Contains(
                    Source.transform, Source.restSpikeTF) ||
                !TransformOwnership.Contains(
                    Source.transform, Source.selfCollider.transform))
            {
                throw new InvalidOperationException(
                    "Native Spike Trap has an incomplete or externally owned phase/contact graph.");
            }

            Hitbox = Source.hitbox;
            HitboxPosition = Hitbox.transform.localPosition;
            HitboxRotation = Hitbox.transform.localRotation;
            HitboxScale = Hitbox.transform.localScale;
            AttackSounds = (SFX_Instance[])Source.attackSFX.Clone();
            RestSounds = (SFX_Instance[])Source.restSFX.Clone();
            Synchronization = Source.view.Synchronization;
            Ownership = Source.view.OwnershipTransfer;
            SupportLayer = Source.selfCollider.gameObject.layer;
            // The support collider's layer must be one of the terrain/map layers; for layer 9, bit
            // 1 << 9 = 512 must be set in the mask.
            if ((HelperFunctions.terrainMapMask.value &
                (1 << SupportLayer)) == 0)
            {
                throw new InvalidOperationException(
                    "Native Spike support is outside the terrain/map collision mask.");
            }

            DisableBasedOnRunSettings Disable = Source
                .GetComponentInParent<DisableBasedOnRunSettings>(true);
            Setting = Disable ? Disable.disableIfSettingDisabled : null;
            // The mask value itself is fingerprinted, so two scans are equal only if the terrain
            // mask was also the same.
            Seal(Writer =>
            {
                Writer.Write("JALLETIX/NativeSpikeTrap/v1");
                Writer.Write((int)Synchronization);
                Writer.Write((int)Ownership);
                Writer.Write(SupportLayer);
                Writer.Write(HelperFunctions.terrainMapMask.value);
                Writer.Write(Setting.HasValue);
                if (Setting.HasValue)
                {
                    Writer.Write((int)Setting.Value);
                }

                byte[] Objects = DeterministicObjectIdentity
                    .HashObjectHierarchy(Hitbox.transform,
                        "JALLETIX/NativeSpikeHitbox/v1",
                        HitboxLayer);
                Writer.Write(Objects.Length);
                Writer.Write(Objects);
                Writer.Write(Hitbox.tag);
                AOE Area = Hitbox.GetComponent<AOE>();
                // The hitbox needs exactly one AOE, on its root, that fires only when enabled in a
                // single direction from a transform inside the hitbox. It may not apply
                // afflictions, extra statuses, item effects or collision events, so activating the
                // hitbox is the only thing the cloned area does.
                if (!Area || Hitbox.GetComponentsInChildren<AOE>(true).Length > 1 ||
                    Area.auto || !Area.onEnable || !Area.useSingleDirection ||
                    !Area.singleDirectionForwardTF ||
                    !TransformOwnership.Contains(
                        Hitbox.transform, Area.singleDirectionForwardTF) ||
                    Area.hasAffliction || Area.affliction is not null ||
                    Area.procCollisionEvents || Area.cooksItems ||
                    Area.canLaunchItems || Area.worksOnCarriedScout ||
                    Area.illegalStatus != string.Empty ||
                    Area.addtlStatus.Length != 0 ||
                    Area.addlStatusAmountOverrides.Count != 0)
                {
                    throw new InvalidOperationException(
                        "Native Spike Trap has no isolated activation-driven AOE graph.");
                }

                // Only Transform and AOE components may appear anywhere under the hitbox.
                foreach (Component Value in Hitbox
                    .GetComponentsInChildren<Component>(true))
                {
                    if (Value is not Transform and not AOE && Value != Area)
                    {
                        throw new InvalidOperationException(
                            "Native Spike Trap hitbox contains an unsupported component.");
                    }
                }

                Writer.Write((int)Area.mask);
                Writer.Write((int)Area.statusType);
                // The ten scalar settings are written as one block in this fixed order.
                NativeFlowProvider.WriteScalars(Writer,
                    [
                        Area.range, Area.fallTime, Area.knockback,
                        Area.additionalVerticalKnockback, Area.fallDamageCap,
                        Area.fallDamageCapTime, Area.minFactor, Area.factorPow,
                        Area.itemKnockbackMultiplier, Area.statusAmount
                    ]);
                Writer.Write(Area.capFallDamage);
                Writer.Write(Area.requireLineOfSigh);
                Writer.Write(Area.ignoreFactor);
                // The forward transform is written as a binding relative to the hitbox root, so it
                // stays valid after cloning.
                TransformBinding
                    .Create(Hitbox.transform, Area.singleDirectionForwardTF)
                    .WriteManifest(Writer);
                Sounds(Writer, AttackSounds);
                Sounds(Writer, RestSounds);
            });
        }
    }

    /// <summary>
    /// Base recipe. It remembers the authoring root and a byte snapshot of the behavior taken at
    /// construction, and later checks that the behavior still matches that snapshot.
    /// </summary>
    private abstract class Recipe : HazardBehaviorContract
    {
        private readonly Transform SourceRoot;
        private readonly byte[] Profile;
        /// <summary>
        /// Null until ResolveExternal and after ClearExternal; Bind in the subclasses dereferences
        /// it, so ResolveExternal must come first.
        /// </summary>
        protected NativeMechanicalHazards Providers;

        protected Recipe(JalletixHazardAuthoring Source)
        {
            SourceRoot = Source.transform;
            Profile = Snapshot(SourceRoot, Source.Behavior);
        }

        /// <summary>
        /// Re-snapshots the current authoring state and throws when any bound transform, scalar or
        /// referenced asset differs from the sealed profile.
        /// </summary>
        internal override void ValidateMetadata(JalletixHazardAuthoring Source)
        {
            if (!Profile.AsSpan().SequenceEqual(Snapshot(Source.transform,
                Source.Behavior)))
            {
                throw new InvalidOperationException(
                    "Mechanical hazard '" + Source.Id + "' changed its sealed profile.");
            }
        }

        internal override void WriteManifest(BinaryWriter Writer)
        {
            Writer.Write(Profile.Length);
            Writer.Write(Profile);
        }

        /// <summary>
        /// Null providers throw here, so a missing seal fails early instead of inside Bind.
        /// </summary>
        internal override void ResolveExternal(
            NativeMechanicalHazards Providers)
        {
            this.Providers = Providers ??
                throw new InvalidOperationException(
                    "Mechanical hazard providers were not sealed.");
        }

        internal override void ClearExternal()
        {
            Providers = null;
        }

        /// <summary>
        /// Bindings are recorded relative to the source root and resolved against the source
        /// transform at bind time.
        /// </summary>
        protected TransformBinding Bind(Transform Value)
        {
            return TransformBinding.Create(SourceRoot, Value);
        }

        /// <summary>
        /// Writes a type tag of 0, 1 or 2, then that behavior's bindings, scalars and asset
        /// fingerprints in a fixed order. Two snapshots are equal only if all of these match.
        /// </summary>
        protected static byte[] Snapshot(
            Transform Root, JalletixHazardBehavior Behavior)
        {
            using MemoryStream Stream = new();
            using (BinaryWriter Writer = new(Stream,
                System.Text.Encoding.UTF8, true))
            {
                switch (Behavior)
                {
                    case JalletixArrowShooterBehavior Arrow:
                        Writer.Write((byte)0);
                        WriteTransform(Root, Arrow.Muzzle, Writer);
                        WriteScalars(Writer,
                            Arrow.Range, Arrow.ReloadSeconds, Arrow.Knockback);
                        Writer.Write(Arrow.InitialAmmo);
                        WriteReference(Arrow.ArrowPrefab, Writer);
                        WriteReference(Arrow.TrailParticles, Writer);
                        WriteReference(Arrow.FiredParticles, Writer);
                        WriteReference(Arrow.EmptyParticles, Writer);
                        WriteReference(Arrow.WarningLineMaterial, Writer);
                        WriteReference(Arrow.ColorblindLineMaterial, Writer);
                        WriteSounds(Arrow.ShotClips, Writer);
                        break;
                    case JalletixMovingSawBehavior Saw:
                        Writer.Write((byte)1);
                        WriteTransform(Root, Saw.Rail, Writer);
                        WriteTransform(Root, Saw.RailStart, Writer);
                        WriteTransform(Root, Saw.RailEnd, Writer);
                        WriteTransform(Root, Saw.Blade, Writer);
                        WriteTransform(Root, Saw.BladeVisual, Writer);
                        ComponentBinding<Collider>
                            .Create(Root, Saw.Hitbox)
                            .WriteManifest(Writer);
                        WriteScalars(Writer, Saw.TimeoutSeconds,
                            Saw.OscillateSpeed, Saw.TraceSpeed,
                            Saw.ConstantInjury, Saw.InitialInjury,
                            Saw.InitialInjuryCooldownSeconds, Saw.Buffer);
                        WriteReference(Saw.HitClip, Writer);
                        break;
                    case JalletixSpikeTrapBehavior Spike:
                        Writer.Write((byte)2);
                        WriteTransform(Root, Spike.Spikes, Writer);
                        WriteTransform(Root, Spike.ActivePose, Writer);
                        WriteTransform(Root, Spike.ReadyPose, Writer);
                        WriteTransform(Root, Spike.RestPose, Writer);
                        ComponentBinding<Collider>
                            .Create(Root, Spike.SupportCollider)
                            .WriteManifest(Writer);
                        ComponentBinding<Collider>
                            .Create(Root, Spike.DetectionTrigger)
                            .WriteManifest(Writer);
                        WriteScalars(Writer,
                            Spike.SpikeWaitSeconds, Spike.AttackWaitSeconds,
                            Spike.ReadyTweenSeconds, Spike.AttackTweenSeconds,
                            Spike.ReturnTweenSeconds, Spike.HitboxActiveSeconds);
                        WriteSounds(Spike.AttackClips, Writer);
                        WriteSounds(Spike.RestClips, Writer);
                        break;
                    default:
                        throw new InvalidOperationException(
                            "Mechanical hazard profile changed its supported type.");
                }
            }

            return Stream.ToArray();
        }

        internal static void WriteTransform(Transform Root,
            Transform Value, BinaryWriter Writer)
        {
            TransformBinding.Create(Root, Value).WriteManifest(Writer);
        }

        internal static void WriteScalars(BinaryWriter Writer,
            params float[] Values)
        {
            foreach (float Value in Values)
            {
                ManifestEncoding.WriteScalar(Writer, Value);
            }
        }

        /// <summary>
        /// A reference that the contract reports as destroyed throws. A truly absent reference
        /// writes only false, and a present one writes true followed by a hash chosen by its type.
        /// Asset types other than prefabs, particles, clips and materials throw.
        /// </summary>
        internal static void WriteReference(
            Object Value, BinaryWriter Writer)
        {
            if (JalletixAuthoringValueContract.DestroyedReference(Value))
            {
                throw new InvalidOperationException(
                    "Mechanical profile contains a destroyed asset.");
            }

            Writer.Write((bool)Value);
            if (!Value)
            {
                return;
            }

            switch (Value)
            {
                case GameObject Prefab:
                    // Authored prefabs and particle systems are held to the same component
                    // restrictions as native presentations.
                    Provider.Presentation(Writer, Prefab, false);
                    break;
                case ParticleSystem Particles:
                    Provider.Presentation(Writer, Particles.gameObject, true);
                    break;
                case AudioClip Clip:
                    BiomeAuthoringContract.WriteClip(Writer, Clip);
                    break;
                case Material Material:
                    Writer.Write(VisualFingerprintWriter.HashSerializedObject(
                        Material, "JALLETIX/MechanicalProfileMaterial/v1"));
                    break;
                default:
                    throw new InvalidOperationException(
                        "Mechanical profile asset type is unsupported.");
            }
        }

        /// <summary>
        /// Writes the clip count and then each clip's reference, so an empty custom list differs
        /// from a list of one.
        /// </summary>
        internal static void WriteSounds(AudioClip[] Values,
            BinaryWriter Writer)
        {
            Writer.Write(Values.Length);
            foreach (AudioClip Value in Values)
            {
                WriteReference(Value, Writer);
            }
        }
    }

    /// <summary>
    /// Copies the arrow settings at preparation time and precomputes node counts for authored arrow
    /// and trail assets.
    /// </summary>
    private sealed class ArrowRecipe : Recipe
    {
        private readonly TransformBinding Muzzle;
        private readonly JalletixArrowShooterBehavior Settings;
        private readonly int ArrowNodes;
        private readonly int TrailNodes;

        internal ArrowRecipe(
            JalletixHazardAuthoring Source,
            JalletixArrowShooterBehavior Settings) : base(Source)
        {
            Muzzle = Bind(Settings.Muzzle);
            // The conditionals turn destroyed Unity references into real nulls. ArrowInstance
            // later uses ?? and is null, which ignore Unity's overloaded equality, so a destroyed
            // asset is then treated as absent.
            this.Settings = new()
            {
                Range = Settings.Range,
                ReloadSeconds = Settings.ReloadSeconds,
                Knockback = Settings.Knockback,
                InitialAmmo = Settings.InitialAmmo,
                ArrowPrefab = Settings.ArrowPrefab ? Settings.ArrowPrefab : null,
                TrailParticles = Settings.TrailParticles ? Settings.TrailParticles : null,
                FiredParticles = Settings.FiredParticles ? Settings.FiredParticles : null,
                EmptyParticles = Settings.EmptyParticles ? Settings.EmptyParticles : null,
                WarningLineMaterial = Settings.WarningLineMaterial ? Settings.WarningLineMaterial : null,
                ColorblindLineMaterial = Settings.ColorblindLineMaterial ? Settings.ColorblindLineMaterial : null,
                ShotClips = (AudioClip[])Settings.ShotClips.Clone()
            };
            GameObject Arrow = this.Settings.ArrowPrefab;
            // Zero means no authored asset; ArrowInstance then falls back to the provider's
            // counts.
            ArrowNodes = Arrow is null ? 0 :
                Arrow.GetComponentsInChildren<Transform>(true).Length;
            ParticleSystem Trail = this.Settings.TrailParticles;
            TrailNodes = Trail is null ? 0 :
                Trail.GetComponentsInChildren<Transform>(true).Length;
        }

        internal override int RequiredMechanicalMask => ArrowMask;

        internal override HazardInstance Bind(
            JalletixHazardAuthoring Source, FeatureOccurrence Occurrence, int Ordinal)
        {
            // Providers.Arrow is non-null only if the mask given to the seal included ArrowMask,
            // which RequiredMechanicalMask declares.
            return new ArrowInstance(Source, Occurrence, Providers.Arrow,
                Settings, Muzzle.Resolve(Source.transform),
                ArrowNodes, TrailNodes);
        }
    }

    /// <summary>
    /// Records each saw transform and the hitbox collider as bindings relative to the authoring
    /// root, plus a copy of the timing and injury settings.
    /// </summary>
    private sealed class SawRecipe : Recipe
    {
        private readonly TransformBinding Rail;
        private readonly TransformBinding Start;
        private readonly TransformBinding End;
        private readonly TransformBinding Blade;
        private readonly TransformBinding Visual;
        private readonly ComponentBinding<Collider> Hitbox;
        private readonly JalletixMovingSawBehavior Settings;

        internal SawRecipe(JalletixHazardAuthoring Source,
            JalletixMovingSawBehavior Settings) : base(Source)
        {
            Rail = Bind(Settings.Rail);
            Start = Bind(Settings.RailStart);
            End = Bind(Settings.RailEnd);
            Blade = Bind(Settings.Blade);
            Visual = Bind(Settings.BladeVisual);
            Hitbox = ComponentBinding<Collider>.Create(
                Source.transform, Settings.Hitbox);
            // HitClip is normalized the same way as the arrow assets, so a destroyed clip becomes
            // a real null.
            this.Settings = new()
            {
                TimeoutSeconds = Settings.TimeoutSeconds,
                OscillateSpeed = Settings.OscillateSpeed,
                TraceSpeed = Settings.TraceSpeed,
                ConstantInjury = Settings.ConstantInjury,
                InitialInjury = Settings.InitialInjury,
                InitialInjuryCooldownSeconds = Settings.InitialInjuryCooldownSeconds,
                Buffer = Settings.Buffer,
                HitClip = Settings.HitClip ? Settings.HitClip : null
            };
        }

        internal override int RequiredMechanicalMask => SawMask;

        internal override HazardInstance Bind(
            JalletixHazardAuthoring Source, FeatureOccurrence Occurrence, int Ordinal)
        {
            Transform Root = Source.transform;
            return new SawInstance(Source, Occurrence, Providers.Saw,
                Settings, Rail.Resolve(Root), Start.Resolve(Root),
                End.Resolve(Root), Blade.Resolve(Root), Visual.Resolve(Root),
                Hitbox.Resolve(Root, default(BiomeId), "Saw hitbox"));
        }
    }

    /// <summary>
    /// Records the spike transforms and both colliders as root-relative bindings, and copies the
    /// timings and clip arrays.
    /// </summary>
    private sealed class SpikeRecipe : Recipe
    {
        private readonly TransformBinding Spikes;
        private readonly TransformBinding Active;
        private readonly TransformBinding Ready;
        private readonly TransformBinding Rest;
        private readonly ComponentBinding<Collider> Support;
        private readonly ComponentBinding<Collider> Detection;
        private readonly JalletixSpikeTrapBehavior Settings;

        internal SpikeRecipe(JalletixHazardAuthoring Source,
            JalletixSpikeTrapBehavior Settings) : base(Source)
        {
            Spikes = Bind(Settings.Spikes);
            Active = Bind(Settings.ActivePose);
            Ready = Bind(Settings.ReadyPose);
            Rest = Bind(Settings.RestPose);
            Support = ComponentBinding<Collider>.Create(
                Source.transform, Settings.SupportCollider);
            Detection = ComponentBinding<Collider>.Create(
                Source.transform, Settings.DetectionTrigger);
            this.Settings = new()
            {
                SpikeWaitSeconds = Settings.SpikeWaitSeconds,
                AttackWaitSeconds = Settings.AttackWaitSeconds,
                ReadyTweenSeconds = Settings.ReadyTweenSeconds,
                AttackTweenSeconds = Settings.AttackTweenSeconds,
                ReturnTweenSeconds = Settings.ReturnTweenSeconds,
                HitboxActiveSeconds = Settings.HitboxActiveSeconds,
                AttackClips = (AudioClip[])Settings.AttackClips.Clone(),
                RestClips = (AudioClip[])Settings.RestClips.Clone()
            };
        }

        internal override int RequiredMechanicalMask => SpikeMask;

        internal override HazardInstance Bind(
            JalletixHazardAuthoring Source, FeatureOccurrence Occurrence, int Ordinal)
        {
            Transform Root = Source.transform;
            // The root's up axis must be within about 0.81 degrees of world up, because
            // acos(0.9999) is about 0.0141 radians; a slightly tilted placement already throws.
            if (Vector3.Dot(Root.up, Vector3.up) < 0.9999f)
            {
                throw new InvalidOperationException(
                    "Native Spike Trap placement must remain upright.");
            }

            return new SpikeInstance(Source, Occurrence, Providers.Spike,
                Settings, Spikes.Resolve(Root), Active.Resolve(Root),
                Ready.Resolve(Root), Rest.Resolve(Root),
                Support.Resolve(Root, default(BiomeId), "Spike support"),
                Detection.Resolve(Root, default(BiomeId), "Spike detection"));
        }
    }

    /// <summary>
    /// Shared lifecycle for all three instance kinds. It records every object, component, asset,
    /// sound handle and collider it touches so Retire can undo them, and reports its footprint to
    /// the occurrence's geometry budget.
    /// </summary>
    private abstract class MechanicalInstance : HazardInstance, IDisposable
    {
        private readonly GeneratedGeometryBudget Budget;
        /// <summary>
        /// Moves only forward, from Prepared through Published to Activated; Retire does not reset
        /// it.
        /// </summary>
        private Admission State;
        /// <summary>
        /// Fixed counts cover objects built now through Child and Clone; secondary counts cover
        /// outputs planned for runtime. Each reservation sends the sum of both.
        /// </summary>
        private int FixedInstances;
        private int FixedNodes;
        private int SecondaryInstances;
        private int SecondaryNodes;
        private readonly List<GameObject> Objects = [];
        private readonly List<Component> Components = [];
        private readonly List<Object> Assets = [];
        private readonly List<SFX_Player.SoundEffectHandle> Sounds = [];
        /// <summary>
        /// Colliders with their original enabled state. They stay disabled until the native graph
        /// is active and are restored to that state on Resume and on Retire.
        /// </summary>
        private readonly List<(Collider Collider, bool Enabled)> Contacts = [];

        protected MechanicalInstance(
            JalletixHazardAuthoring Source,
            FeatureOccurrence Occurrence) : base(Source, Occurrence)
        {
            Budget = Occurrence.GeometryBudget;
        }

        protected abstract bool NativeActive { get; }
        protected abstract bool NativeInitialized { get; }
        private enum Admission : byte
        {
            Prepared,
            Published,
            Activated
        }

        /// <summary>
        /// True only after activation, when the base reports ready, the native graph is active in
        /// the hierarchy, and a patch has seen the native Awake or Start run.
        /// </summary>
        internal bool GameplayReady => State == Admission.Activated &&
            IsReady && NativeActive && NativeInitialized;
        internal bool ActivationComplete => State == Admission.Activated;

        /// <summary>
        /// If the build throws, whatever was already created is retired and the original exception
        /// is rethrown with its stack intact. If cleanup also throws, both exceptions are wrapped
        /// together.
        /// </summary>
        protected void Construct(Action Build)
        {
            try
            {
                Build();
            }
            catch (Exception Failure)
            {
                try
                {
                    Retire();
                }
                catch (Exception CleanupFailure)
                {
                    throw new AggregateException(
                        "Mechanical hazard construction and cleanup failed.",
                        Failure, CleanupFailure);
                }

                throw;
            }
        }

        /// <summary>
        /// The budget is reserved before the object exists, so nothing is created if the
        /// reservation throws. The object starts inactive so no component added to it runs before
        /// StartNative, and its local pose is set relative to the parent.
        /// </summary>
        protected GameObject Child(string Name, Transform Parent)
        {
            ReserveObject(1);
            GameObject Value = new(Name);
            Objects.Add(Value);
            Value.SetActive(false);
            Value.transform.SetParent(Parent, false);
            return Value;
        }

        /// <summary>
        /// Adds the component that suspends and resumes this instance when the gate object is
        /// disabled or enabled.
        /// </summary>
        protected void GateLifetime(GameObject Gate)
        {
            Gate.AddComponent<NativeMechanicalGate>().Owner = this;
        }

        /// <summary>
        /// Components added to authored objects are tracked one by one, because those objects are
        /// not destroyed on Retire.
        /// </summary>
        protected T Add<T>(GameObject Target) where T : Component
        {
            T Value = Target.AddComponent<T>();
            Components.Add(Value);
            return Value;
        }

        protected T Own<T>(T Asset) where T : Object
        {
            Assets.Add(Asset);
            return Asset;
        }

        /// <summary>
        /// Reserves one instance plus every transform of the template before instantiating; a
        /// template with four transforms adds 1 instance and 4 nodes.
        /// </summary>
        protected GameObject Clone(GameObject Template, Transform Parent)
        {
            ReserveObject(Template
                .GetComponentsInChildren<Transform>(true).Length);
            GameObject Value = Object.Instantiate(Template, Parent, false);
            Objects.Add(Value);
            return Value;
        }

        /// <summary>
        /// The fixed counts are updated only after the reservation returns, so a throwing
        /// reservation leaves them unchanged. Checked arithmetic turns overflow into an exception
        /// instead of a wrapped count.
        /// </summary>
        private void ReserveObject(int Nodes)
        {
            int Instances = checked(FixedInstances + 1);
            int Total = checked(FixedNodes + Nodes);
            checked
            {
                Budget.ReserveNativeOutput(this,
                    Instances + SecondaryInstances,
                    Total + SecondaryNodes, 0, 0);
            }

            FixedInstances = Instances;
            FixedNodes = Total;
        }

        /// <summary>
        /// Replaces the secondary amounts rather than adding to them, and reports them together
        /// with the current fixed totals.
        /// </summary>
        protected void ReserveSecondary(int Instances, int Nodes)
        {
            checked
            {
                Budget.ReserveNativeOutput(this,
                    FixedInstances + Instances,
                    FixedNodes + Nodes, 0, 0);
            }
            SecondaryInstances = Instances;
            SecondaryNodes = Nodes;
        }

        /// <summary>
        /// Grows the plan by one more instance of the given node count, for outputs beyond the
        /// count reserved up front.
        /// </summary>
        protected void ExtendSecondary(int Nodes)
        {
            checked
            {
                ReserveSecondary(SecondaryInstances + 1, SecondaryNodes + Nodes);
            }
        }

        protected void Contact(Collider Value)
        {
            Contacts.Add((Value, Value.enabled));
            Value.enabled = false;
        }

        /// <summary>
        /// Creates an owned sound instance that shares the template's settings and uses the custom
        /// clips, or the template's clips when none are given. It is registered in SoundOwners so
        /// that playback can be gated on this instance.
        /// </summary>
        protected SFX_Instance Sound(SFX_Instance Template,
            AudioClip[] Clips)
        {
            SFX_Instance Value = Own(ScriptableObject
                .CreateInstance<SFX_Instance>());
            Value.settings = Template.settings;
            Value.clips = (Clips.Length == 0 ? Template.clips : Clips)
                .Clone() as AudioClip[];
            SoundOwners.Add(Value, this);
            return Value;
        }

        /// <summary>
        /// With custom clips, returns one sound built on the first template. Without them, returns
        /// one sound per template; three templates and no clips give three sounds, and three
        /// templates with two clips give one.
        /// </summary>
        protected SFX_Instance[] SoundSet(SFX_Instance[] Templates,
            AudioClip[] Clips)
        {
            if (Clips.Length > 0)
            {
                if (Templates.Length == 0)
                {
                    throw new InvalidOperationException(
                        "Native mechanical sound recipe has no template for custom clips.");
                }

                return [Sound(Templates[0], Clips)];
            }

            SFX_Instance[] Values = new SFX_Instance[Templates.Length];
            for (int Index = 0; Index < Values.Length; Index++)
            {
                Values[Index] = Sound(Templates[Index], Array.Empty<AudioClip>());
            }

            return Values;
        }

        /// <summary>
        /// Handles whose source has become null are dropped before the new handle is added, so the
        /// list does not grow with finished sounds.
        /// </summary>
        internal void CaptureSound(SFX_Player.SoundEffectHandle Handle)
        {
            for (int Index = Sounds.Count - 1; Index >= 0; Index--)
            {
                if (Sounds[Index].source is null)
                {
                    Sounds.RemoveAt(Index);
                }
            }

            Sounds.Add(Handle);
        }

        /// <summary>
        /// Publishing happens only from Prepared, and only when AdmissionReady. State changes
        /// before Resume runs, so the Resume call cannot re-enter Publish.
        /// </summary>
        internal override void Publish()
        {
            if (Retired)
            {
                throw new InvalidOperationException(
                    "A retired mechanical hazard cannot publish.");
            }

            if (State != Admission.Prepared || !AdmissionReady)
            {
                return;
            }

            State = Admission.Published;
            Resume();
        }

        internal override void SetEnabled(bool Value)
        {
            if (Retired)
            {
                return;
            }

            // Enabled is recorded before resuming or suspending, so a later call sees the new
            // value.
            Enabled = Value;
            if (Value)
            {
                Resume();
            }
            else
            {
                Suspend();
            }
        }

        internal override void Resume()
        {
            // A hazard of an occurrence prepared ahead of the run publishes when it is entered.
            if (State == Admission.Prepared && !Retired)
            {
                Publish();
                return;
            }

            // A retired instance still in Prepared, or an instance whose base is not ready, does
            // nothing.
            if (State == Admission.Prepared || !IsReady)
            {
                return;
            }

            // StartNative activates the graph, and the gate's OnEnable fires while State is still
            // Published, so it does not call Resume again. State becomes Activated only
            // afterwards.
            if (State == Admission.Published)
            {
                StartNative();
                State = Admission.Activated;
            }

            // If a run-setting gate or an inactive parent keeps the graph off, colliders stay
            // disabled and the native component stays off.
            if (!NativeActive)
            {
                return;
            }

            foreach ((Collider Collider, bool Enabled) in Contacts)
            {
                if (Collider)
                {
                    Collider.enabled = Enabled;
                }
            }

            EnableNative();
        }

        /// <summary>
        /// Every step runs even when an earlier one throws; all failures are collected and thrown
        /// together at the end.
        /// </summary>
        internal override void Suspend()
        {
            List<Exception> Failures = null;
            CleanupOperations.Capture(ref Failures, StopNative);
            foreach ((Collider Collider, _) in Contacts)
            {
                if (Collider)
                {
                    CleanupOperations.Capture(ref Failures,
                        () => Collider.enabled = false);
                }
            }

            CleanupOperations.Capture(ref Failures, StopSounds);
            GeneratedGeometryBudget.ThrowFailures(Failures);
        }

        protected abstract void StartNative();
        protected abstract void EnableNative();
        protected abstract void StopNative();
        /// <summary>
        /// Each handle is stopped independently, the list is cleared even if some stops failed, and
        /// then the failures are thrown.
        /// </summary>
        private void StopSounds()
        {
            List<Exception> Failures = null;
            foreach (SFX_Player.SoundEffectHandle Handle in Sounds)
            {
                CleanupOperations.Capture(ref Failures,
                    () => NativeFlowRuntime.StopSound(Handle));
            }

            Sounds.Clear();
            GeneratedGeometryBudget.ThrowFailures(Failures);
        }

        /// <summary>
        /// Runs at most once. It suspends, destroys objects and then components in reverse creation
        /// order, destroys assets, restores colliders and the authoring pose, unbinds, and releases
        /// the budget. Collected failures are thrown only after all of that is done.
        /// </summary>
        internal override void Retire()
        {
            if (Retired)
            {
                return;
            }

            Retired = true;
            List<Exception> Failures = null;
            CleanupOperations.Capture(ref Failures, Suspend);
            // Later clones sit under earlier objects, so going in reverse destroys children before
            // parents. The liveness check skips anything already destroyed along with a parent.
            for (int Index = Objects.Count - 1; Index >= 0; Index--)
            {
                if (Objects[Index])
                {
                    GameObject Value = Objects[Index];
                    CleanupOperations.Capture(ref Failures,
                        () => NativeFogRenderRuntime.RetireRoot(Value));
                    CleanupOperations.Capture(ref Failures,
                        () =>
                        {
                            Value.SetActive(false);
                            Object.DestroyImmediate(Value);
                        });
                }
            }

            Objects.Clear();
            for (int Index = Components.Count - 1; Index >= 0; Index--)
            {
                if (Components[Index])
                {
                    Component Value = Components[Index];
                    CleanupOperations.Capture(ref Failures,
                        () => Object.DestroyImmediate(Value));
                }
            }

            Components.Clear();
            foreach (Object Asset in Assets)
            {
                // The sound is unregistered even when its asset is already destroyed, so the
                // static map does not keep a stale owner.
                if (Asset is SFX_Instance Sound)
                {
                    SoundOwners.Remove(Sound);
                }

                if (Asset)
                {
                    CleanupOperations.Capture(ref Failures,
                        () => Object.DestroyImmediate(Asset));
                }
            }

            Assets.Clear();
            // Colliders go back to the state recorded by Contact, undoing the disabling done by
            // Suspend.
            foreach ((Collider Collider, bool Enabled) in Contacts)
            {
                if (Collider)
                {
                    Collider.enabled = Enabled;
                }
            }

            Contacts.Clear();
            CleanupOperations.Capture(ref Failures, RestoreAuthoringPose);
            // Only a binding that still points to this instance is cleared, so a newer binding on
            // the same source is left alone.
            if (Source && ReferenceEquals(Source.Binding, this))
            {
                Source.Binding = null;
            }

            // The budget is released before failures are thrown, so a failed cleanup does not
            // leave reserved output behind.
            Budget.ReleaseNativeOutput(this);
            GeneratedGeometryBudget.ThrowFailures(Failures);
        }

        protected virtual void RestoreAuthoringPose() { }

        public void Dispose()
        {
            Retire();
        }
    }

    /// <summary>
    /// Builds a hidden arrow shooter at the authored muzzle, copying the provider's presentation
    /// and applying authored overrides. Arrows and trails the shooter spawns at runtime are counted
    /// against a planned secondary budget.
    /// </summary>
    private sealed class ArrowInstance : MechanicalInstance
    {
        private GameObject Graph;
        private ArrowShooter Shooter;
        private readonly int ArrowNodes;
        private readonly int TrailNodes;
        private readonly int PlannedWarnings;
        private readonly int PlannedTrails;
        private int Warnings;
        private int Trails;
        /// <summary>
        /// Set by ArrowAwakePatch once the shooter's Awake has completed; it feeds
        /// NativeInitialized.
        /// </summary>
        internal bool Awakened;
        private readonly List<ParticleSystem> ShotOutputs = [];

        internal ArrowInstance(
            JalletixHazardAuthoring Source,
            FeatureOccurrence Occurrence,
            ArrowProvider Provider,
            JalletixArrowShooterBehavior Settings,
            Transform Muzzle,
            int ArrowNodes,
            int TrailNodes) : base(Source, Occurrence)
        {
            // Zero counts from the recipe mean no authored asset, so the provider's counts are
            // used instead.
            this.ArrowNodes = ArrowNodes == 0 ? Provider.ArrowNodes : ArrowNodes;
            this.TrailNodes = TrailNodes == 0 ?
                Provider.TrailNodes : TrailNodes;
            // Plans ammo + 2 warning arrows and one trail per shot. With 3 ammo, 2 arrow nodes and
            // 4 trail nodes, that reserves 5 + 3 = 8 instances and 5 × 2 + 3 × 4 = 22 nodes.
            PlannedWarnings = checked(Settings.InitialAmmo + 2);
            PlannedTrails = Settings.InitialAmmo;
            Construct(() =>
            {
                checked
                {
                    ReserveSecondary(
                        PlannedWarnings + PlannedTrails,
                        PlannedWarnings * this.ArrowNodes +
                            PlannedTrails * this.TrailNodes);
                }

                // The graph starts inactive, so the ArrowShooter added below does not run Awake
                // until StartNative activates it.
                Graph = Child("__JALLETIX_ArrowShooter", Source.transform);
                Graph.transform.SetPositionAndRotation(
                    Muzzle.position, Muzzle.rotation);
                // Manual search with an explicit list makes the view observe only this shooter,
                // matching what the provider required of the reference.
                PhotonView View = Graph.AddComponent<PhotonView>();
                View.observableSearch = PhotonView.ObservableSearch.Manual;
                View.Synchronization = Provider.Synchronization;
                View.OwnershipTransfer = Provider.Ownership;
                Shooter = Graph.AddComponent<ArrowShooter>();
                Shooter.enabled = false;
                View.ObservedComponents = [Shooter];
                Shooter.shooter = Muzzle;
                Shooter.pos = Muzzle.position;
                Shooter.forward = Muzzle.forward;
                Shooter.range = Settings.Range;
                Shooter.reloadTime = Settings.ReloadSeconds;
                Shooter.knockback = Settings.Knockback;
                // The arrow and trail templates are referenced, not cloned; OwnsOutputTemplate
                // compares against exactly these references to redirect the shooter's
                // instantiations.
                Shooter.arrowPrefab = Settings.ArrowPrefab ?? Provider.Arrow;
                Shooter.trailParticles = Settings.TrailParticles ?? Provider.Trail;
                // The fired and empty particle systems are cloned under the graph and placed at
                // the muzzle, so they are destroyed with it.
                Shooter.firedParticles = Clone(
                    (Settings.FiredParticles ? Settings.FiredParticles
                        : Provider.Fired).gameObject,
                    Graph.transform).GetComponent<ParticleSystem>();
                Shooter.emptyParticles = Clone(
                    (Settings.EmptyParticles ? Settings.EmptyParticles
                        : Provider.Empty).gameObject,
                    Graph.transform).GetComponent<ParticleSystem>();
                Shooter.firedParticles.transform.SetPositionAndRotation(
                    Muzzle.position, Muzzle.rotation);
                Shooter.emptyParticles.transform.SetPositionAndRotation(
                    Muzzle.position, Muzzle.rotation);
                GameObject Line = Clone(
                    Provider.Line.gameObject, Graph.transform);
                // Reapplies the line pose captured relative to the reference shooter, now relative
                // to the authored muzzle.
                Line.transform.SetPositionAndRotation(
                    Muzzle.TransformPoint(Provider.LinePosition),
                    Muzzle.rotation * Provider.LineRotation);
                Line.transform.localScale = Provider.LineScale;
                Shooter.lineRenderer = Line.GetComponent<LineRenderer>();
                LineRenderer Neutral = Provider.Line;
                LineRenderer LineValue = Shooter.lineRenderer;
                LineValue.positionCount = 2;
                // Materials are copied and owned, so the shooter gets its own instances and Retire
                // destroys them.
                LineValue.sharedMaterial = Own(new Material(Settings
                    .WarningLineMaterial ?? Neutral.sharedMaterial));
                Shooter.colorblindLineMaterial = Own(new Material(Settings
                    .ColorblindLineMaterial ??
                        Provider.ColorblindMaterial));
                Shooter.shotSFX = SoundSet(Provider.ShotSounds,
                    Settings.ShotClips);
                Shooter.ammo = Settings.InitialAmmo;
                GateLifetime(Graph);
                // Added straight to the graph rather than through Add, because destroying the
                // graph also removes it.
                Graph.AddComponent<DisableBasedOnRunSettings>()
                    .disableIfSettingDisabled = Provider.Setting;
                // Turns off play-on-awake and clears every particle system, so nothing plays when
                // StartNative activates the graph.
                foreach (ParticleSystem Particles in Graph
                    .GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule Main = Particles.main;
                    Main.playOnAwake = false;
                    Particles.Stop(false,
                        ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            });
        }

        internal ArrowShooter Native => Shooter;
        protected override bool NativeActive =>
            Graph && Graph.activeInHierarchy;
        protected override bool NativeInitialized => Awakened;

        internal bool OwnsOutputTemplate(Object Template)
        {
            return Template == Shooter.arrowPrefab ||
                Template == Shooter.trailParticles;
        }

        /// <summary>
        /// Counts each arrow or trail output and extends the secondary budget once the plan is used
        /// up; with 3 ammo, the sixth warning arrow adds ArrowNodes nodes. The output is parented
        /// under the graph. Particle outputs are set to destroy themselves when they stop and are
        /// tracked so StopNative can clear them.
        /// </summary>
        internal Object InstantiateOutput(Object Template,
            Vector3 Position, Quaternion Rotation)
        {
            if (Template == Shooter.arrowPrefab)
            {
                if (Warnings >= PlannedWarnings)
                {
                    ExtendSecondary(ArrowNodes);
                }

                Warnings = checked(Warnings + 1);
            }
            else
            {
                if (Trails >= PlannedTrails)
                {
                    ExtendSecondary(TrailNodes);
                }

                Trails = checked(Trails + 1);
            }

            Object Value = Object.Instantiate(Template, Position, Rotation,
                Graph.transform);
            // Destroyed entries are pruned before each add, so ShotOutputs holds only live
            // particle systems.
            if (Value is ParticleSystem Particles)
            {
                ParticleSystem.MainModule Main = Particles.main;
                Main.stopAction = ParticleSystemStopAction.Destroy;
                for (int Index = ShotOutputs.Count - 1; Index >= 0; Index--)
                {
                    if (!ShotOutputs[Index])
                    {
                        ShotOutputs.RemoveAt(Index);
                    }
                }

                ShotOutputs.Add(Particles);
            }

            return Value;
        }
        protected override void StartNative()
        {
            // Pushes pending transform changes to physics before activation runs the shooter's
            // Awake.
            Physics.SyncTransforms();
            Graph.SetActive(true);
        }

        /// <summary>
        /// The shooter is enabled only when the graph is really active in the hierarchy.
        /// </summary>
        protected override void EnableNative()
        {
            if (Graph.activeInHierarchy)
            {
                Shooter.enabled = true;
            }
        }

        /// <summary>
        /// Disables the shooter, ends its coroutines, resets the reloading flag and clears its
        /// particles, then destroys every shot particle system still alive.
        /// </summary>
        protected override void StopNative()
        {
            if (Shooter)
            {
                Shooter.enabled = false;
                Shooter.StopAllCoroutines();
                Shooter.reloading = false;
                if (Shooter.firedParticles)
                {
                    Shooter.firedParticles.Stop(true,
                        ParticleSystemStopBehavior.StopEmittingAndClear);
                }

                if (Shooter.emptyParticles)
                {
                    Shooter.emptyParticles.Stop(true,
                        ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }

            foreach (ParticleSystem Particles in ShotOutputs)
            {
                if (Particles)
                {
                    Object.DestroyImmediate(Particles.gameObject);
                }
            }

            ShotOutputs.Clear();
        }
    }

    /// <summary>
    /// Drives an authored blade with a native saw component along a two-knot spline, and restores
    /// the blade's pose whenever it stops.
    /// </summary>
    private sealed class SawInstance : MechanicalInstance
    {
        private Peak.MovingSawBlade Saw;
        private GameObject Path;
        private readonly Transform Blade;
        private readonly Transform Visual;
        private readonly Vector3 OriginalPosition;
        private readonly Quaternion OriginalVisualRotation;
        internal bool Started;

        internal SawInstance(
            JalletixHazardAuthoring Source,
            FeatureOccurrence Occurrence,
            SawProvider Provider,
            JalletixMovingSawBehavior Settings,
            Transform Rail,
            Transform Start,
            Transform End,
            Transform Blade,
            Transform Visual,
            Collider Hitbox) : base(Source, Occurrence)
        {
            this.Blade = Blade;
            this.Visual = Visual;
            // Captured before Construct, so StopNative can put the blade and its visual back in
            // their authored pose.
            OriginalPosition = Blade.localPosition;
            OriginalVisualRotation = Visual.localRotation;
            Construct(() =>
            {
                // The hitbox collider stays disabled until the saw is activated.
                Contact(Hitbox);
                Path = Child("__JALLETIX_SawPath", Rail);
                SplineContainer Spline = Path.AddComponent<SplineContainer>();
                UnityEngine.Splines.Spline Value = new();
                Vector3 StartPosition = Start.localPosition;
                Vector3 EndPosition = End.localPosition;
                // The path child is rotated -90 degrees about X, so its local +Z maps to the
                // rail's +Y. Knots on local Z at start.y - blade.z and end.y - blade.z, placed
                // from a path origin at height blade.z, land at rail heights start.y and end.y
                // above (start.x, start.z). For a start of (1,2,3), an end y of 8 and a blade z of
                // 0.5, the knots are at 1.5 and 7.5 and map to rail points (1,2,3) and (1,8,3).
                Path.transform.localRotation =
                    Quaternion.Euler(-90.0f, 0.0f, 0.0f);
                Path.transform.localPosition = new Vector3(
                    StartPosition.x, Blade.localPosition.z,
                    StartPosition.z);
                Value.Add(new BezierKnot(new float3(0.0f, 0.0f,
                    StartPosition.y - Blade.localPosition.z)),
                    TangentMode.Linear);
                Value.Add(new BezierKnot(new float3(0.0f, 0.0f,
                    EndPosition.y - Blade.localPosition.z)),
                    TangentMode.Linear);
                Spline.Spline = Value;
                // The native saw is added to the authored blade and starts disabled; EnableNative
                // turns it on after activation.
                Saw = Add<Peak.MovingSawBlade>(Blade.gameObject);
                Saw.enabled = false;
                Saw.path = Spline;
                Saw.Animate = null;
                Saw.sawBlade = Blade.gameObject;
                Saw.sawBladeVisual = Visual.gameObject;
                Saw.timeout = Settings.TimeoutSeconds;
                Saw.sawOscillateSpeed = Settings.OscillateSpeed;
                Saw.traceSpeed = Settings.TraceSpeed;
                Saw.constantInjury = Settings.ConstantInjury;
                Saw.initialInjury = Settings.InitialInjury;
                Saw.initialInjuryCooldown = Settings.InitialInjuryCooldownSeconds;
                Saw.buffer = Settings.Buffer;
                // An authored hit clip replaces the template's clips; an empty array keeps them.
                Saw.hitSound = Sound(Provider.HitSound,
                    Settings.HitClip ? [Settings.HitClip] : []);
                GateLifetime(Path);
                // A run-setting gate is added to the path only when the reference saw had one.
                if (Provider.Setting.HasValue)
                {
                    Add<DisableBasedOnRunSettings>(Path)
                        .disableIfSettingDisabled = Provider.Setting.Value;
                }
            });
        }

        internal Peak.MovingSawBlade Native => Saw;
        protected override bool NativeActive =>
            Path && Path.activeInHierarchy;
        protected override bool NativeInitialized => Started;

        /// <summary>
        /// Activating the path makes NativeActive true; the saw's Start, noted by SawStartPatch,
        /// sets NativeInitialized.
        /// </summary>
        protected override void StartNative()
        {
            Path.SetActive(true);
        }

        protected override void EnableNative()
        {
            if (Path.activeInHierarchy)
            {
                Saw.enabled = true;
            }
        }

        /// <summary>
        /// Disabling the saw and snapping the blade and visual back leaves no partial motion while
        /// suspended.
        /// </summary>
        protected override void StopNative()
        {
            if (Saw)
            {
                Saw.enabled = false;
            }

            if (Blade)
            {
                Blade.localPosition = OriginalPosition;
            }

            if (Visual)
            {
                Visual.localRotation = OriginalVisualRotation;
            }
        }
    }

    /// <summary>
    /// Drives authored spike transforms with a native spike trap placed on the detection collider,
    /// using a cloned hitbox and a support collider moved to the provider's layer.
    /// </summary>
    private sealed class SpikeInstance : MechanicalInstance
    {
        private Peak.SpikeTrap Trap;
        private readonly Transform Spikes;
        private readonly Transform Rest;
        private readonly Vector3 OriginalPosition;
        private readonly Quaternion OriginalRotation;
        private readonly bool OriginalActive;
        private readonly GameObject SupportObject;
        private readonly int OriginalSupportLayer;
        private GameObject Hitbox;
        private GameObject Gate;
        internal bool Started;

        internal SpikeInstance(
            JalletixHazardAuthoring Source,
            FeatureOccurrence Occurrence,
            SpikeProvider Provider,
            JalletixSpikeTrapBehavior Settings,
            Transform Spikes,
            Transform Active,
            Transform Ready,
            Transform Rest,
            Collider Support,
            Collider Detection) : base(Source, Occurrence)
        {
            this.Spikes = Spikes;
            this.Rest = Rest;
            // Authored pose, active flag and support layer are captured for RestoreAuthoringPose
            // on Retire.
            OriginalPosition = Spikes.localPosition;
            OriginalRotation = Spikes.localRotation;
            OriginalActive = Spikes.gameObject.activeSelf;
            SupportObject = Support.gameObject;
            OriginalSupportLayer = SupportObject.layer;
            Construct(() =>
            {
                // The detection trigger stays disabled until the trap is activated.
                Contact(Detection);
                Gate = Child("__JALLETIX_SpikeGate", Source.transform);
                GateLifetime(Gate);
                if (Provider.Setting.HasValue)
                {
                    Gate.AddComponent<DisableBasedOnRunSettings>()
                        .disableIfSettingDisabled = Provider.Setting.Value;
                }

                // The hitbox is cloned under the gate, which counts it against the budget, and
                // each part is moved to HitboxLayer. It is then deactivated and reparented to the
                // source root with the provider's relative pose. It stays in the owned objects, so
                // Retire destroys it.
                Hitbox = Clone(Provider.Hitbox, Gate.transform);
                foreach (Transform Part in Hitbox
                    .GetComponentsInChildren<Transform>(true))
                {
                    Part.gameObject.layer = SpikeProvider.HitboxLayer;
                }

                Hitbox.SetActive(false);
                Hitbox.transform.SetParent(Source.transform, false);
                Hitbox.transform.localPosition = Provider.HitboxPosition;
                Hitbox.transform.localRotation = Provider.HitboxRotation;
                Hitbox.transform.localScale = Provider.HitboxScale;
                // The view and trap are added through Add to the authored detection object, so
                // Retire removes them without destroying that object.
                PhotonView View = Add<PhotonView>(Detection.gameObject);
                View.observableSearch = PhotonView.ObservableSearch.Manual;
                View.Synchronization = Provider.Synchronization;
                View.OwnershipTransfer = Provider.Ownership;
                View.ObservedComponents = [];
                Trap = Add<Peak.SpikeTrap>(Detection.gameObject);
                Trap.enabled = false;
                Trap.view = View;
                Trap.spikes = Spikes;
                Trap.activeSpikeTF = Active;
                Trap.readySpikeTF = Ready;
                Trap.restSpikeTF = Rest;
                Trap.selfCollider = Support;
                Trap.hitbox = Hitbox;
                Trap.spikeWaitTime = Settings.SpikeWaitSeconds;
                Trap.spikeAttackWaitTime = Settings.AttackWaitSeconds;
                Trap.readyTweenTime = Settings.ReadyTweenSeconds;
                Trap.attackTweenTime = Settings.AttackTweenSeconds;
                Trap.returnToRestTweenTime = Settings.ReturnTweenSeconds;
                Trap.hitboxActiveTime = Settings.HitboxActiveSeconds;
                Trap.attackSFX = SoundSet(Provider.AttackSounds,
                    Settings.AttackClips);
                Trap.restSFX = SoundSet(Provider.RestSounds,
                    Settings.RestClips);
                // The support takes the provider's layer, which was checked to be in the terrain
                // mask, and RestoreAuthoringPose restores the original.
                SupportObject.layer = Provider.SupportLayer;
                // Spikes start hidden at the rest pose until the trap attacks.
                Spikes.position = Rest.position;
                Spikes.gameObject.SetActive(false);
            });
        }

        internal Peak.SpikeTrap Native => Trap;
        /// <summary>
        /// True only for components inside this instance's cloned hitbox, which lets SpikeAreaPatch
        /// leave other AOEs alone.
        /// </summary>
        internal bool OwnsHitbox(Component Value)
        {
            return Hitbox && TransformOwnership.Contains(Hitbox.transform,
                Value.transform);
        }
        protected override bool NativeActive =>
            Gate && Gate.activeInHierarchy;
        protected override bool NativeInitialized => Started;

        protected override void StartNative()
        {
            Gate.SetActive(true);
        }

        protected override void EnableNative()
        {
            if (Gate.activeInHierarchy)
            {
                Trap.enabled = true;
            }
        }

        /// <summary>
        /// Each step is captured separately so one failure does not stop the rest. DOKill with
        /// false stops tweens on the spikes without completing them, and the spikes are then reset
        /// to rest and hidden.
        /// </summary>
        protected override void StopNative()
        {
            List<Exception> Failures = null;
            if (Trap)
            {
                CleanupOperations.Capture(ref Failures, () =>
                {
                    Trap.enabled = false;
                    Trap.StopAllCoroutines();
                    Trap._isAttacking = false;
                });
            }

            if (Spikes)
            {
                CleanupOperations.Capture(ref Failures,
                    () => ShortcutExtensions.DOKill(Spikes, false));
                CleanupOperations.Capture(ref Failures, () =>
                {
                    if (Rest)
                    {
                        Spikes.position = Rest.position;
                    }

                    Spikes.gameObject.SetActive(false);
                });
            }

            if (Hitbox)
            {
                CleanupOperations.Capture(ref Failures,
                    () => Hitbox.SetActive(false));
            }

            GeneratedGeometryBudget.ThrowFailures(Failures);
        }

        /// <summary>
        /// The support layer is restored first, and the spike pose is skipped if the spikes were
        /// destroyed.
        /// </summary>
        protected override void RestoreAuthoringPose()
        {
            if (SupportObject)
            {
                SupportObject.layer = OriginalSupportLayer;
            }

            if (!Spikes)
            {
                return;
            }

            Spikes.localPosition = OriginalPosition;
            Spikes.localRotation = OriginalRotation;
            Spikes.gameObject.SetActive(OriginalActive);
        }
    }

    /// <summary>
    /// Ties an instance to a GameObject's active state: disabling it suspends the instance, and
    /// enabling it resumes the instance only after first activation has finished.
    /// </summary>
    private sealed class NativeMechanicalGate : MonoBehaviour
    {
        internal MechanicalInstance Owner;

        private void OnDisable()
        {
            Owner?.Suspend();
        }

        private void OnEnable()
        {
            // During the first activation, State is still Published, so this does nothing and
            // Resume continues on its own.
            if (Owner?.ActivationComplete is true)
            {
                Owner.Resume();
            }
        }
    }

    [HarmonyPatch(typeof(ArrowShooter), "Awake")]
    private static class ArrowAwakePatch
    {
        /// <summary>
        /// For an owned shooter, refreshes pos and forward from the muzzle and sets the owner
        /// field, so instantiations during Awake are redirected. For other shooters the field is
        /// left as it was.
        /// </summary>
        private static void Prefix(ArrowShooter __instance,
            out ArrowInstance __state)
        {
            __state = ArrowOutputOwner;
            ArrowInstance Value = Owner(__instance) as ArrowInstance;
            if (Value is null)
            {
                return;
            }

            __instance.pos = __instance.shooter.position;
            __instance.forward = __instance.shooter.forward;
            ArrowOutputOwner = Value;
        }

        /// <summary>
        /// Restores the previous owner whether or not Awake threw; returning the exception
        /// unchanged lets Harmony rethrow it.
        /// </summary>
        private static Exception Finalizer(ArrowInstance __state,
            Exception __exception)
        {
            ArrowOutputOwner = __state;
            return __exception;
        }

        /// <summary>
        /// Awakened is set only after Awake completes without throwing.
        /// </summary>
        private static void Postfix(ArrowShooter __instance)
        {
            if (Owner(__instance) is ArrowInstance Value)
            {
                Value.Awakened = true;
            }
        }
    }

    [HarmonyPatch(typeof(ArrowShooter), "FireArrowVisuals_RPC")]
    private static class ArrowShotPatch
    {
        /// <summary>
        /// Returning false skips the RPC for an owned shooter that is not ready or is disabled; the
        /// finalizer still restores the saved owner.
        /// </summary>
        private static bool Prefix(ArrowShooter __instance,
            out ArrowInstance __state)
        {
            __state = ArrowOutputOwner;
            if (Owner(__instance) is not ArrowInstance Value)
            {
                return true;
            }

            if (!Value.GameplayReady || !__instance.enabled)
            {
                return false;
            }

            ArrowOutputOwner = Value;
            return true;
        }

        private static Exception Finalizer(ArrowInstance __state,
            Exception __exception)
        {
            ArrowOutputOwner = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Object), "Internal_InstantiateSingle",
        typeof(Object), typeof(Vector3), typeof(Quaternion))]
    private static class ArrowOutputPatch
    {
        /// <summary>
        /// Arguments are matched by position to the template, position and rotation. Only templates
        /// owned by the current arrow owner are replaced by InstantiateOutput, whose result becomes
        /// the call's return value; all other instantiations run normally.
        /// </summary>
        private static bool Prefix(Object __0, Vector3 __1, Quaternion __2,
            ref Object __result)
        {
            ArrowInstance Owner = ArrowOutputOwner;
            if (Owner?.OwnsOutputTemplate(__0) is not true)
            {
                return true;
            }

            __result = Owner.InstantiateOutput(__0, __1, __2);
            return false;
        }
    }

    [HarmonyPatch(typeof(ArrowShooter), "SpawnWarningArrow")]
    private static class ArrowWarningPatch
    {
        private static void Prefix(ArrowShooter __instance,
            out ArrowInstance __state)
        {
            // Makes warning arrows spawned by an owned shooter go through InstantiateOutput, the
            // same way fired arrows do.
            __state = ArrowOutputOwner;
            if (Owner(__instance) is ArrowInstance Value)
            {
                ArrowOutputOwner = Value;
            }
        }

        private static Exception Finalizer(ArrowInstance __state,
            Exception __exception)
        {
            ArrowOutputOwner = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(ArrowShooter), "FixedUpdate")]
    private static class ArrowUpdatePatch
    {
        /// <summary>
        /// An unowned shooter yields null, and null is not false, so its FixedUpdate runs; an owned
        /// shooter runs only while GameplayReady.
        /// </summary>
        private static bool Prefix(ArrowShooter __instance)
        {
            return Owner(__instance)?.GameplayReady is not false;
        }
    }

    [HarmonyPatch(typeof(Peak.MovingSawBlade), "Update")]
    private static class SawUpdatePatch
    {
        private static bool Prefix(Peak.MovingSawBlade __instance)
        {
            // Same rule as the arrow update: unowned saws always update, and owned saws update
            // only while ready.
            return Owner(__instance)?.GameplayReady is not false;
        }
    }

    [HarmonyPatch(typeof(Peak.MovingSawBlade), "Start")]
    private static class SawStartPatch
    {
        /// <summary>
        /// Only this instance's own saw component marks it started, not another saw under the same
        /// authored hazard.
        /// </summary>
        private static void Postfix(Peak.MovingSawBlade __instance)
        {
            if (Owner(__instance) is SawInstance Value &&
                Value.Native == __instance)
            {
                Value.Started = true;
            }
        }
    }

    [HarmonyPatch(typeof(Peak.MovingSawBlade), "OnTriggerStay")]
    private static class SawContactPatch
    {
        /// <summary>
        /// Contact damage runs for unowned saws, and for owned saws only when ready and enabled.
        /// </summary>
        private static bool Prefix(Peak.MovingSawBlade __instance)
        {
            MechanicalInstance Value = Owner(__instance);
            return Value is null ||
                Value.GameplayReady && __instance.enabled;
        }
    }

    [HarmonyPatch(typeof(Peak.SpikeTrap), "OnTriggerEnter")]
    private static class SpikeContactPatch
    {
        private static bool Prefix(Peak.SpikeTrap __instance)
        {
            MechanicalInstance Value = Owner(__instance);
            return Value is null ||
                Value.GameplayReady && __instance.enabled;
        }
    }

    [HarmonyPatch(typeof(Peak.SpikeTrap), "Start")]
    private static class SpikeStartPatch
    {
        /// <summary>
        /// Only this instance's own trap component marks it started.
        /// </summary>
        private static void Postfix(Peak.SpikeTrap __instance)
        {
            if (Owner(__instance) is SpikeInstance Value &&
                Value.Native == __instance)
            {
                Value.Started = true;
            }
        }
    }

    [HarmonyPatch(typeof(Peak.SpikeTrap), "SpikeTrapRPC")]
    private static class SpikeRpcPatch
    {
        /// <summary>
        /// For owned traps, the RPC is also skipped while an attack is running, so attacks do not
        /// overlap.
        /// </summary>
        private static bool Prefix(Peak.SpikeTrap __instance)
        {
            MechanicalInstance Value = Owner(__instance);
            return Value is null || Value.GameplayReady &&
                __instance.enabled && !__instance._isAttacking;
        }
    }

    [HarmonyPatch(typeof(AOE), nameof(AOE.Explode))]
    private static class SpikeAreaPatch
    {
        /// <summary>
        /// Only an explosion from an owned spike hitbox can be blocked, and it is allowed only
        /// while the instance is ready and its trap is enabled. Every other AOE runs normally.
        /// </summary>
        private static bool Prefix(AOE __instance)
        {
            return Owner(__instance) is not SpikeInstance Value ||
                !Value.OwnsHitbox(__instance) ||
                (Value.GameplayReady && Value.Native.enabled);
        }
    }

    [HarmonyPatch(typeof(SFX_Player), nameof(SFX_Player.PlaySFX))]
    private static class MechanicalSoundPatch
    {
        /// <summary>
        /// Sounds that are null or unregistered play normally; a registered sound plays only while
        /// its owning instance is GameplayReady.
        /// </summary>
        private static bool Prefix(SFX_Instance __0)
        {
            return __0 == null || !SoundOwners.TryGetValue(__0, out var Owner) ||
                Owner.GameplayReady;
        }

        /// <summary>
        /// Handles with a live source are handed to the owner, so Suspend can stop them.
        /// </summary>
        private static void Postfix(SFX_Instance __0,
            SFX_Player.SoundEffectHandle __result)
        {
            if (__0 && __result?.source is not null &&
                SoundOwners.TryGetValue(__0, out var Owner))
            {
                Owner.CaptureSound(__result);
            }
        }
    }

    /// <summary>
    /// Static map from sound instances created by Sound to their owners. Entries are removed on
    /// Retire, and MechanicalSoundPatch reads it on every PlaySFX call.
    /// </summary>
    private static readonly Dictionary<SFX_Instance, MechanicalInstance>
        SoundOwners = [];
}
