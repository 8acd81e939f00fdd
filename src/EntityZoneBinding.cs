/*
 * Builds and manages the actors a map zone fills itself with: scattered beetles and zombie
 * markers, profile-driven native actors, a single condor, and single authored entities. The
 * factory methods return an EntityZoneBinding. Its Generate coroutine or GenerateImmediately first
 * clears the Output transform, then either drives a PropSpawner or instantiates the prefab
 * directly. Publish later releases what generation held back. Until then, mobs stay dormant: their
 * rigidbodies are frozen and kinematic, and Harmony prefixes skip their Start and update loops
 * while their MobAdmission is not Ready. A postfix on HelperFunctions.SpawnPrefab registers
 * objects spawned under a zone in two static weak tables, and those patches read these tables.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace JALLETIX.Library;

internal abstract class EntityZoneBinding
{
    /// <summary>
    /// Shared instance whose Generate, GenerateImmediately and Clear all do nothing, and which
    /// keeps the base no-op Publish and ReleaseAppearance.
    /// </summary>
    internal static EntityZoneBinding Empty { get; } = new EmptyPopulation();
    /// <summary>
    /// Maps each held-back mob to the admission that decides when it may start and update. Entries
    /// are added by the NativeInstance constructor and EntityBirthPatch and removed by
    /// MobDestroyPatch. As a ConditionalWeakTable it does not keep a Mob alive by itself.
    /// </summary>
    private static readonly ConditionalWeakTable<Mob, MobAdmission> NativeMobs = new ConditionalWeakTable<Mob, MobAdmission>();
    /// <summary>
    /// Maps the zombie spawner of each authored entity to its binding, so that the ReadyToSpawn and
    /// Spawn patches can hold it back until the binding reports IsReady.
    /// </summary>
    private static readonly ConditionalWeakTable<MushroomZombieSpawner, EntityBinding> AuthoredZombies = new ConditionalWeakTable<MushroomZombieSpawner, EntityBinding>();
    internal abstract IEnumerator Generate();
    internal abstract void GenerateImmediately();
    internal abstract void Clear();
    /// <summary>
    /// Only ZombieMarkers adds keys; for every other binding this call leaves Keys unchanged.
    /// </summary>
    internal void DeclareZombieSources(FeatureOccurrence Occurrence, ISet<string> Keys)
    {
        if (this is ZombieMarkers Source)
        {
            Source.DeclareSources(Occurrence, Keys);
        }
    }
    /// <summary>
    /// Default no-ops; the populations that hold an appearance prototype or dormant bodies override
    /// these.
    /// </summary>
    internal virtual void ReleaseAppearance() { }
    internal virtual void Publish() { }
    /// <summary>
    /// Beetle scatter placed relative to the zone's own transform; the appearance, when given, is
    /// applied to a per-generation prototype rather than to the source prefab.
    /// </summary>
    internal static EntityZoneBinding Beetles(JalletixEntityZoneAuthoring Zone,
                                              Transform Output,
                                              JalletixZoneVolume Volume,
                                              GameObject Prefab,
                                              NativeEntityAppearanceBinding Appearance,
                                              int Count,
                                              float Chance,
                                              float Slope,
                                              float Spacing)
        => new BeetlePopulation(Zone,
                                Output,
                                Volume,
                                Prefab,
                                Appearance,
                                Count,
                                Chance,
                                Slope,
                                Spacing);
    /// <summary>
    /// Zombie marker scatter; CullRandomly adds a constraint that keeps about a third of the
    /// candidate points.
    /// </summary>
    internal static EntityZoneBinding Zombies(JalletixEntityZoneAuthoring Zone,
                                              Transform Output,
                                              JalletixZoneVolume Volume,
                                              GameObject Prefab,
                                              int Count,
                                              float Chance,
                                              float Slope,
                                              float Spacing,
                                              bool CullRandomly)
        => new ZombieMarkers(Zone,
                             Output,
                             Volume,
                             Prefab,
                             Count,
                             Chance,
                             Slope,
                             Spacing,
                             CullRandomly);
    /// <summary>
    /// Single condor; Nest is the nest destination's position local to the spawned container, not a
    /// world position.
    /// </summary>
    internal static EntityZoneBinding Condor(Transform Output,
                                             JalletixZoneVolume Volume,
                                             GameObject Prefab,
                                             NativeEntityAppearanceBinding Appearance,
                                             float Chance,
                                             Vector3 Nest)
        => new CondorPopulation(Output,
                                Volume,
                                Prefab,
                                Appearance,
                                Chance,
                                Nest);
    /// <summary>
    /// Scatter driven by a native actor profile; the zone's transform is the placement root.
    /// </summary>
    internal static EntityZoneBinding NativeActors(JalletixEntityZoneAuthoring Zone,
                                                   Transform Output,
                                                   JalletixZoneVolume Volume,
                                                   NativeActorProfileSource Source,
                                                   int Count,
                                                   float Chance,
                                                   float Spacing,
                                                   bool KeepSurfaceTags,
                                                   bool KeepPatches)
        => new ProfilePopulation(Zone.transform,
                                 Output,
                                 Volume,
                                 Source,
                                 Count,
                                 Chance,
                                 Spacing,
                                 KeepSurfaceTags,
                                 KeepPatches);
    /// <summary>
    /// Unlike the other factories this returns a per-entity binding, and all instantiation happens
    /// inside the NativeInstance constructor.
    /// </summary>
    internal static EntityBinding BindAuthored(JalletixEntityAuthoring Source,
                                               FeatureOccurrence Occurrence,
                                               GameObject Prefab,
                                               NativeEntityAppearanceBinding Appearance,
                                               Vector3 NestOffset)
        => new NativeInstance(Source,
                              Occurrence,
                              Prefab,
                              Appearance,
                              NestOffset);
    protected EntityZoneBinding()
    {
    }
    private sealed class EmptyPopulation : EntityZoneBinding
    {
        internal override IEnumerator Generate()
        {
            yield break;
        }

        internal override void GenerateImmediately()
        {
        }

        internal override void Clear()
        {
        }
    }
    /// <summary>
    /// Freezes a rigidbody on construction and remembers its previous constraints and kinematic
    /// flag for Restore. Because it is a struct holding a reference, any copy restores the same
    /// body. Only one should exist per frozen body: a second one would record the frozen values as
    /// the originals.
    /// </summary>
    private readonly struct DormantBody
    {
        private readonly Rigidbody Body;
        private readonly RigidbodyConstraints Constraints;
        private readonly bool Kinematic;
        internal DormantBody(Rigidbody Body)
        {
            this.Body = Body;
            // The originals are read before being overwritten below; reversing these steps would
            // make Restore reapply the frozen state.
            Constraints = Body.constraints;
            Kinematic = Body.isKinematic;
            Body.isKinematic = true;
            Body.constraints = RigidbodyConstraints.FreezeAll;
        }
        internal void Restore()
        {
            Body.constraints = Constraints;
            Body.isKinematic = Kinematic;
        }
    }
    /// <summary>
    /// Admission state shared by every mob of one population, or owned by one authored beetle.
    /// PendingStarts holds mobs whose Start was skipped by MobStartPatch. DormantBodies holds their
    /// frozen rigidbodies until Publish.
    /// </summary>
    private sealed class MobAdmission
    {
        internal readonly List<Mob> PendingStarts = new List<Mob>();
        internal readonly Dictionary<Mob, DormantBody> DormantBodies = new Dictionary<Mob, DormantBody>();
        internal bool Published;
        internal EntityBinding Definition;
        /// <summary>
        /// A mob may run only after Publish and, when a Definition is attached, only once that
        /// binding also reports IsReady.
        /// </summary>
        internal bool Ready => Published &&
            (Definition == null || Definition.IsReady);
        /// <summary>
        /// Runs once per Clear cycle. Bodies are unfrozen before the deferred Start calls run, so
        /// every mob starts with its original physics settings.
        /// </summary>
        internal void Publish()
        {
            if (Published)
            {
                return;
            }
            Published = true;
            foreach (DormantBody Body in DormantBodies.Values)
            {
                Body.Restore();
            }
            DormantBodies.Clear();
            foreach (Mob Mob in PendingStarts)
            {
                Mob.Start();
            }
            PendingStarts.Clear();
        }
        /// <summary>
        /// Drops the records without restoring bodies; it is called when the outputs holding those
        /// mobs are being destroyed or regenerated, and it reopens the admission for the next
        /// Publish.
        /// </summary>
        internal void Clear()
        {
            Published = false;
            PendingStarts.Clear();
            DormantBodies.Clear();
        }
    }
    /// <summary>
    /// Binding for one authored entity that is replaced by a native beetle, condor or zombie
    /// spawner instance placed at the authored transform.
    /// </summary>
    private sealed class NativeInstance : EntityBinding
    {
        private readonly GameObject Actor;
        private readonly MobAdmission Admission;
        private readonly GameObject Destination;
        private DormantBody? CondorBody;
        private bool Published;
        internal NativeInstance(JalletixEntityAuthoring Source,
                                FeatureOccurrence Occurrence,
                                GameObject Prefab,
                                NativeEntityAppearanceBinding Appearance,
                                Vector3 NestOffset) : base(Source, Occurrence)
        {
            // Instantiating under an inactive parent keeps the clone's components from waking
            // while appearance, identity and physics are adjusted.
            GameObject Scope = new GameObject("__JALLETIX_EntityPreparation");
            Scope.SetActive(false);
            try
            {
                Actor = UnityEngine.Object.Instantiate(Prefab, Scope.transform, false);
                // The actor itself is deactivated so it stays inactive after moving under the
                // active Source; only Resume turns it on.
                Actor.SetActive(false);
                Appearance?.Apply(Actor.transform);
                PhotonCloneIdentity.Reset(Actor);
                // If the actor is destroyed by anything other than Retire, OnDestroy still routes
                // into Release so the binding retires itself.
                Actor.AddComponent<NativeBodyLifetime>().Destroyed = BodyDestroyed;
                PhotonView[] Views = Actor.GetComponentsInChildren<PhotonView>(true);
                foreach (PhotonView View in Views)
                {
                    // Views are collected including inactive children, so every view in the
                    // hierarchy refreshes its observed components.
                    View.FindObservables(false);
                }
                // The actor kind is chosen by component: a Beetle first, then a Condor, and any
                // other prefab is treated as a zombie spawner.
                if (Actor.TryGetComponent(out Beetle Mob))
                {
                    // The admission points back at this binding, so Ready also waits for this
                    // entity's IsReady.
                    Admission = new MobAdmission
                    {
                        Definition = this
                    };
                    NativeMobs.Add(Mob, Admission);
                    Admission.DormantBodies.Add(Mob,
                                                new DormantBody(Mob.GetComponent<Rigidbody>()));
                }
                else if (Actor.TryGetComponent(out Condor Condor))
                {
                    // The nest marker starts under Scope with local position NestOffset; it
                    // survives only because it is moved under Source below.
                    Destination = new GameObject("NestDestination");
                    Destination.transform.SetParent(Scope.transform, false);
                    Destination.transform.localPosition = NestOffset;
                    Condor.nest = Destination;
                    CondorBody = new DormantBody(Condor.rb);
                }
                else
                {
                    MushroomZombieSpawner Spawner = Actor.GetComponent<MushroomZombieSpawner>();
                    // Turned off so the authored zombie always spawns instead of being dropped at
                    // random.
                    Spawner.cullRandomly = false;
                    AuthoredZombies.Add(Spawner, this);
                }
                // The authored model's renderers and colliders are disabled so only the native
                // actor is seen and collides at that spot.
                Renderer[] Renderers = Source.ModelRoot.GetComponentsInChildren<Renderer>(true);
                foreach (Renderer Renderer in Renderers)
                {
                    Renderer.enabled = false;
                }
                Collider[] Colliders = Source.ModelRoot.GetComponentsInChildren<Collider>(true);
                foreach (Collider Collider in Colliders)
                {
                    Collider.enabled = false;
                }
                // With worldPositionStays false and a zeroed local pose, the actor takes exactly
                // the authored entity's position, rotation and scale.
                Actor.transform.SetParent(Source.transform, false);
                Actor.transform.localPosition = Vector3.zero;
                Actor.transform.localRotation = Quaternion.identity;
                // The local position is kept across the reparent, so for NestOffset (0, 5, 0) the
                // nest sits 5 units up the Source's local Y axis.
                if (Destination)
                {
                    Destination.transform.SetParent(Source.transform, false);
                }
            }
            finally
            {
                // Runs on success and failure: after success only the empty Scope is destroyed,
                // and after an exception it takes any half-built actor and nest with it.
                UnityEngine.Object.DestroyImmediate(Scope);
            }
        }
        /// <summary>
        /// Runs once and not after retirement. It unfreezes the beetle admission or the condor
        /// body, then lets Resume decide whether the actor may become active.
        /// </summary>
        internal override void Publish()
        {
            if (Retired || Published)
            {
                return;
            }
            Published = true;
            Admission?.Publish();
            if (CondorBody is DormantBody Body)
            {
                CondorBody = null;
                Body.Restore();
            }
            Resume();
        }
        /// <summary>
        /// Enabled records the requested state; turning on still yields an inactive actor until
        /// Publish and IsReady both hold.
        /// </summary>
        internal override void SetEnabled(bool Value)
        {
            if (Retired)
            {
                return;
            }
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
        /// <summary>
        /// Deactivates the actor and passes it to NativeSpawns.RetireOutputs of the occurrence's
        /// run.
        /// </summary>
        internal override void Suspend()
        {
            if (Retired)
            {
                return;
            }
            Actor.SetActive(false);
            Occurrence.Run.NativeSpawns.RetireOutputs(Actor);
        }
        /// <summary>
        /// Activation is recomputed each time, so a call before Publish or before IsReady leaves
        /// the actor inactive.
        /// </summary>
        internal override void Resume()
        {
            if (!Retired)
            {
                Actor.SetActive(Published && IsReady);
            }
        }
        /// <summary>
        /// The actor is destroyed in the finally block even if Release throws. Its
        /// NativeBodyLifetime then calls Release again, which returns at once because Retired is
        /// already set.
        /// </summary>
        internal override void Retire()
        {
            if (Retired)
            {
                return;
            }
            try
            {
                Release();
            }
            finally
            {
                if (Actor)
                {
                    Actor.SetActive(false);
                    UnityEngine.Object.DestroyImmediate(Actor);
                }
            }
        }
        private void BodyDestroyed()
        {
            Release();
        }
        /// <summary>
        /// Retired is set before any cleanup so reentry from BodyDestroyed or Retire does nothing.
        /// The nest marker is destroyed even if RetireOutputs throws.
        /// </summary>
        private void Release()
        {
            if (Retired)
            {
                return;
            }
            Retired = true;
            Admission?.Clear();
            CondorBody = null;
            try
            {
                if (Actor)
                {
                    Occurrence.Run.NativeSpawns.RetireOutputs(Actor);
                }
            }
            finally
            {
                if (Destination)
                {
                    UnityEngine.Object.DestroyImmediate(Destination);
                }
            }
        }
    }
    /// <summary>
    /// Relays Unity's OnDestroy to the owning NativeInstance.
    /// </summary>
    private sealed class NativeBodyLifetime : MonoBehaviour
    {
        internal Action Destroyed;
        private void OnDestroy()
        {
            Destroyed?.Invoke();
        }
    }
    /// <summary>
    /// Scatters one prefab over the TerrainMap layer inside a zone volume by configuring a
    /// PropSpawner under Output. Subclasses supply the prefab and extra constraints.
    /// </summary>
    internal abstract class GroundPopulation : EntityZoneBinding
    {
        protected readonly Transform PlacementRoot;
        protected readonly Transform Output;
        private readonly JalletixZoneVolume Volume;
        private readonly GameObject Prefab;
        protected readonly int Count;
        protected readonly float Chance;
        private readonly float Slope;
        private readonly float Spacing;
        protected GroundPopulation(Transform PlacementRoot,
                                   Transform Output,
                                   JalletixZoneVolume Volume,
                                   GameObject Prefab,
                                   int Count,
                                   float Chance,
                                   float Slope,
                                   float Spacing)
        {
            this.PlacementRoot = PlacementRoot;
            this.Output = Output;
            this.Volume = Volume;
            this.Prefab = Prefab;
            this.Count = Count;
            this.Chance = Chance;
            this.Slope = Slope;
            this.Spacing = Spacing;
        }
        internal override void GenerateImmediately()
        {
            PropSpawner Spawner = CreateSpawner();
            if (Spawner)
            {
                Spawner.ExecuteImmediately();
            }
        }
        /// <summary>
        /// Rejects spawn points whose surface normal tilts more than MaximumSlope degrees from up;
        /// with 30, a 45-degree hillside is skipped and a 20-degree one kept.
        /// </summary>
        private sealed class MaximumSlopeConstraint : PropSpawnerConstraint
        {
            private readonly float MaximumSlope;
            internal MaximumSlopeConstraint(float MaximumSlope)
            {
                this.MaximumSlope = MaximumSlope;
            }
            public override bool CheckConstraint(PropSpawner.SpawnData Data)
            {
                return Vector3.Angle(Vector3.up, Data.normal) <= MaximumSlope;
            }
        }

        /// <summary>
        /// Advances the spawner's coroutine one step per frame, yielding null each time. The
        /// finally block disposes the inner iterator if the caller stops early.
        /// </summary>
        internal override IEnumerator Generate()
        {
            PropSpawner Spawner = CreateSpawner();
            if (!Spawner)
            {
                yield break;
            }
            IEnumerator Iterator = Spawner.Execute();
            try
            {
                while (Iterator.MoveNext())
                {
                    yield return null;
                }
            }
            finally
            {
                (Iterator as IDisposable)?.Dispose();
            }
        }
        /// <summary>
        /// Hook for subclasses to append constraints after the shared ones.
        /// </summary>
        protected virtual void AddConstraints(List<PropSpawnerConstraint> Constraints)
        {
        }
        protected virtual GameObject PreparePrefab()
        {
            return Prefab;
        }
        /// <summary>
        /// Always clears the previous output first, so a zero Count or Chance regenerates to an
        /// empty zone and returns no spawner.
        /// </summary>
        private PropSpawner CreateSpawner()
        {
            Clear();
            if (Count == 0 || Chance == 0f)
            {
                return null;
            }
            GameObject Stand = PreparePrefab();
            // The container name follows the concrete subtype; anything not a zombie or plugin
            // population is named as beetles.
            GameObject Container = new GameObject(this is ZombieMarkers
                                                      ? "__JALLETIX_ZombieMarkers"
                                                      : this is PluginEntityPopulation
                                                          ? "__JALLETIX_PluginEntities"
                                                          : "__JALLETIX_Beetles");
            Container.transform.SetParent(Output, false);
            // Spheres use their bounding cube: Radius 5 gives Size (10, 10, 10).
            Vector3 Size = Volume.Shape == JalletixZoneShape.Box
                               ? Volume.Size
                               : Vector3.one * (Volume.Radius * 2f);
            // The container sits at the top centre of the volume. The 90-degree turn about X
            // points its local forward axis straight down.
            Container.transform.localPosition = Volume.Center + Vector3.up * (Size.y * 0.5f);
            Container.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            PropSpawner Spawner = Container.AddComponent<PropSpawner>();
            // The area is converted to world units through PlacementRoot's scale; a local width of
            // 10 under a root scaled by 2 gives 20.
            Spawner.area = new Vector2(PlacementRoot.TransformVector(Vector3.right * Size.x).magnitude,
                                       PlacementRoot.TransformVector(Vector3.forward * Size.z).magnitude);
            Spawner.raycastPosition = true;
            // The ray length equals the volume's world height, so rays starting at the top face
            // can reach the bottom.
            Spawner.rayLength = PlacementRoot.TransformVector(Vector3.up * Size.y).magnitude;
            Spawner.nrOfSpawns = Count;
            Spawner.randomSpawns = false;
            Spawner.chanceToUseSpawner = Chance;
            Spawner.syncTransforms = true;
            Spawner.layerType = HelperFunctions.LayerType.TerrainMap;
            Spawner.props = new[]
                                {
                                    Stand
                                };
            Spawner.modifiers = new List<PropSpawnerMod>()
                                {
                                    new PSM_SetUpRotationToNormal()
                                };
            // Shared rules: points must lie inside the zone volume, under the slope limit, and at
            // least Spacing from other props of this spawner.
            Spawner.constraints = new List<PropSpawnerConstraint>
                                  {
                                      new JalletixNoPropSpawnConstraint(),
                                      new JalletixPropZoneConstraint(PlacementRoot,
                                                                Volume,
                                                                false),
                                      new MaximumSlopeConstraint(Slope),
                                      new PSC_SameTypeDistance
                                      {
                                          minDistance = Spacing,
                                          findAllSpawners = false,
                                          axisMultipliers = Vector3.one
                                      }
                                  };
            AddConstraints(Spawner.constraints);
            Spawner.postConstraints = new List<PropSpawnerConstraintPost>();
            Spawner.postSpawnBehaviors = new List<PostSpawnBehavior>();
            // Validation constraints are replaced with an empty list through
            // NativePrefabContracts.ValidationConstraints.
            NativePrefabContracts.ValidationConstraints(Spawner) = new List<IValidationConstraint>();
            return Spawner;
        }
        /// <summary>
        /// Outputs are handed to RetireOutputs before destruction. Children are removed from the
        /// last index down because DestroyImmediate detaches each one at once.
        /// </summary>
        internal override void Clear()
        {
            Map.CurrentRun?.NativeSpawns.RetireOutputs(Output.gameObject);
            for (int Index = Output.childCount - 1; Index >= 0; Index--)
            {
                UnityEngine.Object.DestroyImmediate(Output.GetChild(Index).gameObject);
            }
        }
    }
    /// <summary>
    /// Scatters the props of a native actor profile through a zone volume along the profile's own
    /// direction, with the profile's ray, layer, modifiers and constraints. Spawned mobs are
    /// admitted through its own MobAdmission.
    /// </summary>
    private sealed class ProfilePopulation : EntityZoneBinding
    {
        internal readonly MobAdmission Admission = new MobAdmission();
        private readonly Transform PlacementRoot;
        private readonly Transform Output;
        private readonly JalletixZoneVolume Volume;
        private readonly NativeActorProfileSource Source;
        private readonly int Count;
        private readonly float Chance;
        private readonly float Spacing;
        private readonly bool KeepSurfaceTags;
        private readonly bool KeepPatches;
        internal ProfilePopulation(Transform PlacementRoot,
                                   Transform Output,
                                   JalletixZoneVolume Volume,
                                   NativeActorProfileSource Source,
                                   int Count,
                                   float Chance,
                                   float Spacing,
                                   bool KeepSurfaceTags,
                                   bool KeepPatches)
        {
            this.PlacementRoot = PlacementRoot;
            this.Output = Output;
            this.Volume = Volume;
            this.Source = Source;
            this.Count = Count;
            this.Chance = Chance;
            this.Spacing = Spacing;
            this.KeepSurfaceTags = KeepSurfaceTags;
            this.KeepPatches = KeepPatches;
        }
        /// <summary>
        /// False when there is no Source; EntityBirthPatch registers this population's mobs only
        /// when true.
        /// </summary>
        internal bool HasMobs => Source?.HasMobs == true;
        internal override void GenerateImmediately()
        {
            PropSpawner Spawner = CreateSpawner();
            if (Spawner)
            {
                Spawner.ExecuteImmediately();
            }
        }
        private PropSpawner CreateSpawner()
        {
            Clear();
            // Besides zero Count or Chance, a missing profile also leaves the output cleared and
            // empty.
            if (Count == 0 || Chance == 0f || Source == null)
            {
                return null;
            }
            GameObject Container = new GameObject("__JALLETIX_NativeActors_" + Source.Profile);
            Container.transform.SetParent(Output, false);
            Vector3 Size = Volume.Shape == JalletixZoneShape.Box
                               ? Volume.Size
                               : Vector3.one * (Volume.Radius * 2f);
            // Distance is the volume's diagonal, at least 0.01: a 3 by 4 by 12 box gives 13.
            float Distance = Mathf.Max(Size.magnitude, 0.01f);
            Quaternion Rotation = Source.RelativeRotation;
            Vector3 Forward = Rotation * Vector3.forward;
            // The container stands half a diagonal behind the centre along the profile's forward
            // axis. Rays 1.5 diagonals long cast along Forward then cross the whole volume.
            Container.transform.localPosition = Volume.Center - Forward * (Distance * 0.5f);
            Container.transform.localRotation = Rotation;
            // When the profile needs a trigger relay, the container gets a PhotonView with
            // synchronization off and a TriggerRelay.
            if (Source.NeedsTriggerRelay)
            {
                PhotonView View = Container.AddComponent<PhotonView>();
                View.Synchronization = ViewSynchronization.Off;
                Container.AddComponent<TriggerRelay>();
            }
            PropSpawner Spawner = Container.AddComponent<PropSpawner>();
            // The spawn area spans the rotated right and up axes, each one diagonal wide, scaled
            // into world units through PlacementRoot.
            Spawner.area = new Vector2(PlacementRoot.TransformVector(Rotation * Vector3.right * Distance).magnitude,
                                       PlacementRoot.TransformVector(Rotation * Vector3.up * Distance).magnitude);
            Spawner.raycastPosition = Source.Raycast;
            Spawner.rayLength = PlacementRoot.TransformVector(Forward * (Distance * 1.5f)).magnitude;
            Spawner.rayDirectionOffset = Source.RayOffset;
            Spawner.rayNearCutoff = Source.RayNearCutoff;
            Spawner.nrOfSpawns = Count;
            Spawner.randomSpawns = false;
            Spawner.chanceToUseSpawner = Chance;
            Spawner.syncTransforms = Source.SyncTransforms;
            Spawner.layerType = NativeActorProfileSource.AuthoredLayer(Source.Layer);
            // The spawner gets its own copy of the props array rather than the profile's array.
            Spawner.props = (GameObject[])Source.Props.Clone();
            Spawner.modifiers = Source.CloneModifiers();
            Spawner.constraints = new List<PropSpawnerConstraint>
                                  {
                                      new JalletixNoPropSpawnConstraint(),
                                      new JalletixPropZoneConstraint(PlacementRoot,
                                                                Volume,
                                                                false)
                                  };
            // The profile's constraints follow the zone constraints; the spacing constraint is
            // appended below only when Spacing is positive.
            Spawner.constraints.AddRange(Source.CloneConstraints(KeepSurfaceTags, KeepPatches, Spacing > 0f));
            if (Spacing > 0f)
            {
                Spawner.constraints.Add(new PSC_SameTypeDistance
                                        {
                                            minDistance = Spacing,
                                            findAllSpawners = false,
                                            axisMultipliers = Vector3.one
                                        });
            }
            Spawner.postConstraints = Source.ClonePostConstraints();
            Spawner.postSpawnBehaviors = new List<PostSpawnBehavior>();
            NativePrefabContracts.ValidationConstraints(Spawner) = new List<IValidationConstraint>();
            return Spawner;
        }
        /// <summary>
        /// The admission is reset together with the outputs, so mobs of a regenerated scatter wait
        /// for a fresh Publish.
        /// </summary>
        internal override void Clear()
        {
            Admission.Clear();
            Map.CurrentRun?.NativeSpawns.RetireOutputs(Output.gameObject);
            for (int Index = Output.childCount - 1; Index >= 0; Index--)
            {
                UnityEngine.Object.DestroyImmediate(Output.GetChild(Index).gameObject);
            }
        }
        internal override void Publish()
        {
            Admission.Publish();
        }
        /// <summary>
        /// Same frame-by-frame stepping and disposal as GroundPopulation.Generate.
        /// </summary>
        internal override IEnumerator Generate()
        {
            PropSpawner Spawner = CreateSpawner();
            if (!Spawner)
            {
                yield break;
            }
            IEnumerator Iterator = Spawner.Execute();
            try
            {
                while (Iterator.MoveNext())
                {
                    yield return null;
                }
            }
            finally
            {
                (Iterator as IDisposable)?.Dispose();
            }
        }
    }
    /// <summary>
    /// Beetle scatter whose spawned mobs share one MobAdmission. When an appearance is set, each
    /// generation uses a freshly created prototype.
    /// </summary>
    private sealed class BeetlePopulation : GroundPopulation
    {
        private readonly NativeEntityAppearanceBinding Appearance;
        private NativeEntityAppearanceBinding.Prototype Prototype;
        internal readonly MobAdmission Admission = new MobAdmission();
        internal BeetlePopulation(JalletixEntityZoneAuthoring Zone,
                                  Transform Output,
                                  JalletixZoneVolume Volume,
                                  GameObject Prefab,
                                  NativeEntityAppearanceBinding Appearance,
                                  int Count,
                                  float Chance,
                                  float Slope,
                                  float Spacing) : base(Zone.transform,
                                                        Output,
                                                        Volume,
                                                        Prefab,
                                                        Count,
                                                        Chance,
                                                        Slope,
                                                        Spacing)
        {
            this.Appearance = Appearance;
        }
        protected override GameObject PreparePrefab()
        {
            if (Appearance != null)
            {
                // The prototype is kept so ReleaseAppearance can dispose it. CreateSpawner's Clear
                // runs before this, so the previous prototype is released first.
                return (Prototype = NativeEntityAppearanceBinding.Prototype.Create(Appearance)).Prefab;
            }
            return base.PreparePrefab();
        }
        internal override void ReleaseAppearance()
        {
            Prototype?.Dispose();
            Prototype = null;
        }
        /// <summary>
        /// Admission first, then outputs, then the prototype, after no spawned beetle still refers
        /// to it.
        /// </summary>
        internal override void Clear()
        {
            Admission.Clear();
            base.Clear();
            ReleaseAppearance();
        }
        internal override void Publish()
        {
            Admission.Publish();
        }
    }
    /// <summary>
    /// Scatters zombie spawner markers and declares one key per possible marker for the occurrence.
    /// </summary>
    private sealed class ZombieMarkers : GroundPopulation
    {
        private readonly bool CullRandomly;
        private readonly string ZoneId;
        internal ZombieMarkers(JalletixEntityZoneAuthoring Zone,
                               Transform Output,
                               JalletixZoneVolume Volume,
                               GameObject Prefab,
                               int Count,
                               float Chance,
                               float Slope,
                               float Spacing,
                               bool CullRandomly) : base(Zone.transform,
                                                         Output,
                                                         Volume,
                                                         Prefab,
                                                         Count,
                                                         Chance,
                                                         Slope,
                                                         Spacing)
        {
            this.CullRandomly = CullRandomly;
            // The zone id feeds the key prefix in DeclareSources.
            ZoneId = Zone.Id;
        }
        protected override void AddConstraints(List<PropSpawnerConstraint> Constraints)
        {
            if (CullRandomly)
            {
                Constraints.Add(new ZombieCullConstraint());
            }
        }
        /// <summary>
        /// Checks capacity before adding any key, so a failure adds none. With 32760 keys present,
        /// Count 8 throws because only 7 fit. Count 3 adds the prefix followed by 00000000,
        /// 00000001 and 00000002. Chance 0 declares nothing.
        /// </summary>
        internal void DeclareSources(FeatureOccurrence Occurrence,
                                     ISet<string> Keys)
        {
            if (Chance == 0f)
            {
                return;
            }
            if (Count > 32767 - Keys.Count)
            {
                throw new InvalidOperationException("The declared zombie markers exceed the room property capacity.");
            }
            string Prefix = NativeSpawnAdmission.ZombieZonePrefix(Occurrence, ZoneId);
            for (int Index = 0; Index < Count; Index++)
            {
                Keys.Add(Prefix + Index.ToString("X8", CultureInfo.InvariantCulture));
            }
        }
    }
    /// <summary>
    /// Keeps each candidate point with probability about one in three, drawn fresh on every check.
    /// </summary>
    private sealed class ZombieCullConstraint : PropSpawnerConstraint
    {
        public override bool CheckConstraint(PropSpawner.SpawnData Data)
        {
            return UnityEngine.Random.Range(0f, 1f) <= 0.333f;
        }
    }
    /// <summary>
    /// Places at most one condor at the volume's centre, with its nest marker at Nest in the
    /// container's local space. Its body stays frozen until Publish.
    /// </summary>
    private sealed class CondorPopulation : EntityZoneBinding
    {
        private readonly NativeEntityAppearanceBinding Appearance;
        private readonly Transform Output;
        private readonly JalletixZoneVolume Volume;
        private readonly GameObject Prefab;
        private readonly float Chance;
        private readonly Vector3 Nest;
        private DormantBody? Body;
        internal CondorPopulation(Transform Output,
                                  JalletixZoneVolume Volume,
                                  GameObject Prefab,
                                  NativeEntityAppearanceBinding Appearance,
                                  float Chance,
                                  Vector3 Nest)
        {
            this.Output = Output;
            this.Volume = Volume;
            this.Appearance = Appearance;
            this.Prefab = Prefab;
            this.Chance = Chance;
            this.Nest = Nest;
        }
        /// <summary>
        /// All work happens in one step before the coroutine ends.
        /// </summary>
        internal override IEnumerator Generate()
        {
            GenerateImmediately();
            yield break;
        }
        internal override void GenerateImmediately()
        {
            Clear();
            // Chance 0 spawns nothing and 1 or more always spawns. With Chance 0.25, a random
            // value of 0.6 skips the condor.
            if (Chance == 0f || (Chance < 1f && UnityEngine.Random.value > Chance))
            {
                return;
            }
            // The container stays inactive while the instance is configured and its body frozen,
            // and is activated only at the end.
            GameObject Container = new GameObject("__JALLETIX_CondorPopulation");
            Container.SetActive(false);
            Container.transform.SetParent(Output, false);
            GameObject Instance = UnityEngine.Object.Instantiate(Prefab,
                                                                 Container.transform,
                                                                 false);
            Appearance?.Apply(Instance.transform);
            PhotonCloneIdentity.Reset(Instance);
            Instance.transform.localPosition = Volume.Center;
            Instance.transform.localRotation = Quaternion.identity;
            Condor Source = Instance.GetComponent<Condor>();
            GameObject Destination = new GameObject("NestDestination");
            Destination.transform.SetParent(Container.transform, false);
            Destination.transform.localPosition = Nest;
            Source.nest = Destination;
            Body = new DormantBody(Source.rb);
            Container.SetActive(true);
        }
        /// <summary>
        /// Restores the frozen body once; further calls find Body null and do nothing.
        /// </summary>
        internal override void Publish()
        {
            if (Body is DormantBody Restored)
            {
                Body = null;
                Restored.Restore();
            }
        }
        /// <summary>
        /// The pending body is dropped without restoring because the instance holding it is
        /// destroyed next.
        /// </summary>
        internal override void Clear()
        {
            Body = null;
            Map.CurrentRun?.NativeSpawns.RetireOutputs(Output.gameObject);
            for (int Index = Output.childCount - 1; Index >= 0; Index--)
            {
                UnityEngine.Object.DestroyImmediate(Output.GetChild(Index).gameObject);
            }
        }
    }
    /// <summary>
    /// Postfix on the four-argument HelperFunctions.SpawnPrefab overload. Every object spawned
    /// under a zone's hierarchy is registered according to that zone's binding.
    /// </summary>
    [HarmonyPatch(typeof(HelperFunctions), nameof(HelperFunctions.SpawnPrefab),
                  new[]
                  {
                      typeof(GameObject),
                      typeof(Vector3),
                      typeof(Quaternion),
                      typeof(Transform)
                  })]
    private static class EntityBirthPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Transform __3, GameObject __result)
        {
            if (!__3 || !__result)
            {
                return;
            }
            // The zone is found by searching upward from the parent, so objects spawned under a
            // binding's Output resolve to that zone.
            JalletixEntityZoneAuthoring Zone = __3.GetComponentInParent<JalletixEntityZoneAuthoring>();
            if (!Zone)
            {
                return;
            }
            if (Zone.Binding is BeetlePopulation Population)
            {
                Beetle Mob = __result.GetComponent<Beetle>();
                // ConditionalWeakTable.Add throws on a duplicate key, so each beetle must pass
                // through here only once.
                NativeMobs.Add(Mob, Population.Admission);
                // After Publish, new beetles are registered but not frozen, since no later Publish
                // would unfreeze them.
                if (!Population.Admission.Published)
                {
                    Population.Admission.DormantBodies.Add(Mob, new DormantBody(Mob.rig));
                }
            }
            else if (Zone.Binding is ZombieMarkers)
            {
                __result.GetComponent<MushroomZombieSpawner>().cullRandomly = false;
            }
            else if (Zone.Binding is ProfilePopulation Profile &&
                     Profile.HasMobs)
            {
                // Includes inactive children, so every mob in the spawned hierarchy is admitted.
                Mob[] Mobs = __result.GetComponentsInChildren<Mob>(true);
                foreach (Mob Mob in Mobs)
                {
                    NativeMobs.Add(Mob, Profile.Admission);
                    if (!Profile.Admission.Published)
                    {
                        Profile.Admission.DormantBodies.Add(Mob, new DormantBody(Mob.rig));
                    }
                }
            }
        }
    }
    /// <summary>
    /// Returning false skips the original Start. The skipped mob is queued so MobAdmission.Publish
    /// can call Start later.
    /// </summary>
    [HarmonyPatch(typeof(Mob), nameof(Mob.Start))]
    private static class MobStartPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Mob __instance)
        {
            if (NativeMobs.TryGetValue(__instance, out MobAdmission Admission) &&
                !Admission.Ready)
            {
                Admission.PendingStarts.Add(__instance);
                return false;
            }
            return true;
        }
    }
    /// <summary>
    /// Applies to every mob. Update runs only when the mob is unregistered or its admission is
    /// Ready, and GeneratedBatchOriginReady also accepts its photon view.
    /// </summary>
    [HarmonyPatch(typeof(Mob), "Update")]
    private static class MobUpdatePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Mob __instance)
        {
            return (!NativeMobs.TryGetValue(__instance, out MobAdmission Admission) ||
                    Admission.Ready) &&
                   ViewBatchSynchronization.GeneratedBatchOriginReady(__instance.photonView, true);
        }
    }
    /// <summary>
    /// Same gate as the Update prefix, applied to physics steps.
    /// </summary>
    [HarmonyPatch(typeof(Mob), "FixedUpdate")]
    private static class MobFixedUpdatePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Mob __instance)
        {
            return (!NativeMobs.TryGetValue(__instance, out MobAdmission Admission) ||
                    Admission.Ready) &&
                   ViewBatchSynchronization.GeneratedBatchOriginReady(__instance.photonView, true);
        }
    }
    /// <summary>
    /// Same gate as the Update prefix, applied to late updates.
    /// </summary>
    [HarmonyPatch(typeof(Mob), "LateUpdate")]
    private static class MobLateUpdatePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Mob __instance)
        {
            return (!NativeMobs.TryGetValue(__instance, out MobAdmission Admission) ||
                    Admission.Ready) &&
                   ViewBatchSynchronization.GeneratedBatchOriginReady(__instance.photonView, true);
        }
    }
    /// <summary>
    /// Registered mobs are removed from the table and from both admission collections. Their
    /// original OnDestroy runs only while MobManager exists and lists them; unregistered mobs
    /// always run it.
    /// </summary>
    [HarmonyPatch(typeof(Mob), "OnDestroy")]
    private static class MobDestroyPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Mob __instance)
        {
            if (!NativeMobs.TryGetValue(__instance, out MobAdmission Admission))
            {
                return true;
            }
            NativeMobs.Remove(__instance);
            Admission.PendingStarts.Remove(__instance);
            Admission.DormantBodies.Remove(__instance);
            return MobManager.instance && MobManager.instance.mobs.Contains(__instance);
        }
    }
    /// <summary>
    /// While the authored binding is not ready, ReadyToSpawn reports false without running.
    /// Spawners not in the table run it unchanged.
    /// </summary>
    [HarmonyPatch(typeof(MushroomZombieSpawner), "ReadyToSpawn")]
    private static class AuthoredZombieReadyPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(MushroomZombieSpawner __instance, ref bool __result)
        {
            if (!AuthoredZombies.TryGetValue(__instance, out EntityBinding Binding) ||
                Binding.IsReady)
            {
                return true;
            }
            __result = false;
            return false;
        }
    }
    /// <summary>
    /// Skips Spawn entirely for an authored spawner whose binding is not yet ready.
    /// </summary>
    [HarmonyPatch(typeof(MushroomZombieSpawner), "Spawn")]
    private static class AuthoredZombieSpawnPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(MushroomZombieSpawner __instance)
        {
            return !AuthoredZombies.TryGetValue(__instance, out EntityBinding Binding) ||
                   Binding.IsReady;
        }
    }
}
