/*
 * Applies the run's environment options to PEAK's native base map and undoes them afterwards.
 * Create records the original activeSelf of each target (rising ghosts, sleep fog, water, void
 * water, plane) and the original fog-sphere values, then Apply deactivates the targets and zeroes
 * the fog. Release restores every recorded value. At most one instance is live, held in Current;
 * the static entry points forward to it and answer false when it is missing. The ApplyFogless
 * overloads let callers re-zero fog on the captured handler or spheres while the instance is live.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace JALLETIX.Library {
    internal sealed class NativeBaseMap {
        /// <summary>
        /// Null when no option needs processing or after ReleaseCurrent.
        /// </summary>
        private static NativeBaseMap Current;
        private readonly MapHandler Handler;
        private OrbFogHandler FogOwner;
        private bool Released;
        /// <summary>
        /// Maps each captured object to its activeSelf at capture time; Release restores from this.
        /// </summary>
        private readonly Dictionary<GameObject, bool> ActiveStates = new Dictionary<GameObject, bool>();
        private readonly List<FogSphereState> FogSpheres = new List<FogSphereState>();

        internal static bool FoglessActive {
            get { return Current?.Fogless ?? false; }
        }

        internal static bool Owns(MapHandler Handler) {
            return Current?.OwnsHandler(Handler) ?? false;
        }

        internal static bool OwnsScene(int SceneHandle) {
            return Current?.OwnsSceneValue(SceneHandle) ?? false;
        }

        internal static bool OwnsFog(OrbFogHandler Handler) {
            return Current?.OwnsFogValue(Handler) ?? false;
        }

        internal static void ApplyCurrent() {
            Current?.Apply();
        }

        internal static bool ApplyFogless(OrbFogHandler Handler) {
            return Current?.ApplyFoglessValue(Handler) ?? false;
        }

        internal static bool ApplyFogless(FogSphere Sphere) {
            return Current?.ApplyFoglessValue(Sphere) ?? false;
        }

        /// <summary>
        /// True when any of the six environment options is set. RequiresLocalProcessing asks the
        /// same question of the local FileManager settings.
        /// </summary>
        internal static bool RequiresProcessing(ResolvedRunConfiguration Configuration) {
            return RequiresProcessing(
                Configuration.Environment.Fogless,
                Configuration.Environment.NoRisingGhosts,
                Configuration.Environment.NoSleepFog,
                Configuration.Environment.NoWater,
                Configuration.Environment.NoVoidWater,
                Configuration.Environment.NoPlane);
        }

        internal static bool RequiresLocalProcessing() {
            return RequiresProcessing(FileManager.Fogless.Value, FileManager.NoRisingGhosts.Value,
                FileManager.NoSleepFog.Value, FileManager.NoWater.Value, FileManager.NoVoidWater.Value,
                FileManager.NoPlane.Value);
        }

        private static bool RequiresProcessing(
            bool Fogless, bool NoRisingGhosts, bool NoSleepFog, bool NoWater, bool NoVoidWater, bool NoPlane) {
            return Fogless || NoRisingGhosts || NoSleepFog || NoWater || NoVoidWater || NoPlane;
        }

        /// <summary>
        /// Creates an instance only when some option is set; otherwise Current is left as it was.
        /// </summary>
        internal static void Activate(MapHandler Handler, IReadOnlyDictionary<string, LayoutSegmentSource> Catalog,
            ResolvedRunConfiguration Configuration) {
            if (RequiresProcessing(Configuration)) {
                Current = Create(Handler, Catalog, Configuration);
            }
        }

        /// <summary>
        /// Current is cleared before Release runs, so a throwing Release still leaves no live
        /// instance, and the live catalogs are cleared in either case.
        /// </summary>
        internal static void ReleaseCurrent() {
            NativeBaseMap Released = Current;
            if (Released == null) {
                return;
            }

            Current = null;
            try {
                Released.Release();
            } finally {
                BiomeRegistration.ClearLiveCatalogs();
            }
        }

        /// <summary>
        /// Validates its inputs, then captures targets per enabled option. A missing source or
        /// object throws InvalidOperationException. The catch releases whatever had already been
        /// captured before rethrowing, so a failure leaves the map as it was found.
        /// </summary>
        private static NativeBaseMap Create(MapHandler Handler, IReadOnlyDictionary<string, LayoutSegmentSource> Catalog,
            ResolvedRunConfiguration Configuration) {
            if (!Handler) {
                throw new ArgumentNullException(nameof(Handler));
            }

            if (Catalog == null) {
                throw new ArgumentNullException(nameof(Catalog));
            }

            if (Configuration == null) {
                throw new ArgumentNullException(nameof(Configuration));
            }

            NativeBaseMap Map = new NativeBaseMap(Handler);
            try {
                if (Configuration.Environment.Fogless) {
                    Map.CaptureFog();
                }

                if (Configuration.Environment.NoRisingGhosts) {
                    Map.CaptureRisingHazards(RequireSource(Catalog, "Citadel").Container);
                    Map.CaptureRisingHazards(RequireSource(Catalog, "Nadir").Container);
                }

                if (Configuration.Environment.NoSleepFog) {
                    Map.CaptureSleepFog(RequireSource(Catalog, "Citadel").Container);
                }

                if (Configuration.Environment.NoWater) {
                    foreach (GameObject Water in MapEnvironmentProjection.FindWaterObjects(Handler)) {
                        Map.CaptureActive(Water);
                    }
                }

                if (Configuration.Environment.NoVoidWater) {
                    NadirLayoutSegmentSource Nadir = RequireSource(Catalog, "Nadir")
                        as NadirLayoutSegmentSource
                        ?? throw new InvalidOperationException("PEAK's native Nadir source is unavailable.");
                    Map.CaptureActive(Nadir.VoidWaterVisual.gameObject);
                    Map.CaptureActive(Nadir.VoidWaterZone.gameObject);
                }

                if (Configuration.Environment.NoPlane) {
                    // Of the three start-kit roots, only the plane is used.
                    NativeFixtures.FindStartKitRoots(
                        RequireSource(Catalog, "Beach"), out Transform Plane,
                        out Transform _, out Transform _);
                    Map.CaptureActive(Plane.gameObject);
                }

                Map.Apply();
                return Map;
            } catch {
                Map.Release();
                throw;
            }
        }

        private static LayoutSegmentSource RequireSource(IReadOnlyDictionary<string, LayoutSegmentSource> Catalog, string Name) {
            // A missing key and a null entry both throw.
            return Catalog.TryGetValue(Name, out LayoutSegmentSource Source) && Source != null
                ? Source
                : throw new InvalidOperationException("PEAK's native " + Name + " source is unavailable.");
        }

        private NativeBaseMap(MapHandler HandlerValue) {
            Handler = HandlerValue;
        }

        private bool Fogless {
            // True only while the instance is unreleased and a fog handler was captured; FogOwner
            // is set only when Fogless was requested.
            get { return !Released && FogOwner; }
        }

        private bool OwnsHandler(MapHandler HandlerValue) {
            // The is-not-null test is a plain C# reference check; identity is then decided by
            // instance ID.
            return !Released && Handler && HandlerValue is not null && Handler.GetInstanceID() == HandlerValue.GetInstanceID();
        }

        private bool OwnsSceneValue(int SceneHandle) {
            return !Released && Handler && Handler.gameObject.scene.handle == SceneHandle;
        }

        private bool OwnsFogValue(OrbFogHandler HandlerValue) {
            return Fogless && HandlerValue is not null && FogOwner.GetInstanceID() == HandlerValue.GetInstanceID();
        }

        /// <summary>
        /// Requires the OrbFogHandler singleton to be in the map handler's scene and to have at
        /// least one fog sphere, including inactive ones. A sphere on the handler's own object is
        /// flagged as not disableable, so the handler object itself is never switched off.
        /// </summary>
        private void CaptureFog() {
            OrbFogHandler HandlerValue = Singleton<OrbFogHandler>.Instance;
            if (!HandlerValue || HandlerValue.gameObject.scene != Handler.gameObject.scene) {
                throw new InvalidOperationException("PEAK's native fog handler does not belong to the map scene.");
            }

            FogOwner = HandlerValue;
            FogSphere[] Spheres = HandlerValue.GetComponentsInChildren<FogSphere>(true);
            if (Spheres.Length == 0) {
                throw new InvalidOperationException("PEAK's native fog handler owns no fog sphere.");
            }

            foreach (FogSphere Sphere in Spheres) {
                if (!Sphere) {
                    throw new InvalidOperationException("PEAK's native fog sphere is unavailable.");
                }

                FogSpheres.Add(new FogSphereState(Sphere, Sphere.gameObject != HandlerValue.gameObject));
            }
        }

        /// <summary>
        /// Captures only the LavaRising objects that NativeFogHazards classifies as rising ghosts.
        /// </summary>
        private void CaptureRisingHazards(Transform Root) {
            foreach (LavaRising Hazard in Root.GetComponentsInChildren<LavaRising>(true)) {
                if (NativeFogHazards.IsNativeRisingGhost(Hazard)) {
                    CaptureActive(Hazard.gameObject);
                }
            }
        }

        private void CaptureSleepFog(Transform Root) {
            foreach (Peak.Island.GloomVoiceConfuser Fog in Root.GetComponentsInChildren<Peak.Island.GloomVoiceConfuser>(true)) {
                CaptureActive(NativeFogHazards.RequireNativeSleepFog(Fog, Root));
            }
        }

        /// <summary>
        /// A missing object throws. A repeated capture keeps the first recorded state, so a later
        /// capture cannot overwrite the original value.
        /// </summary>
        private void CaptureActive(GameObject Value) {
            if (!Value) {
                throw new InvalidOperationException("A native base option target is unavailable.");
            }

            if (!ActiveStates.ContainsKey(Value)) {
                ActiveStates.Add(Value, Value.activeSelf);
            }
        }

        /// <summary>
        /// Does nothing after release or if the map handler was destroyed; otherwise deactivates
        /// each captured object and then zeroes the fog.
        /// </summary>
        private void Apply() {
            if (Released || !Handler) {
                return;
            }

            foreach (KeyValuePair<GameObject, bool> Target in ActiveStates) {
                if (Target.Key) {
                    Target.Key.SetActive(false);
                }
            }

            ApplyFoglessValue();
        }

        private bool ApplyFoglessValue(OrbFogHandler HandlerValue) {
            if (!OwnsFogValue(HandlerValue)) {
                return false;
            }

            ApplyFoglessValue();
            return true;
        }

        /// <summary>
        /// Acts only on spheres captured by CaptureFog, matched by instance ID; the handler's
        /// assigned sphere decides whether the sphere's object may be disabled.
        /// </summary>
        private bool ApplyFoglessValue(FogSphere SphereValue) {
            if (!Fogless || SphereValue is null) {
                return false;
            }

            int InstanceID = SphereValue.GetInstanceID();
            foreach (FogSphereState State in FogSpheres) {
                if (State.Sphere.GetInstanceID() == InstanceID) {
                    ApplyFogless(State, FogOwner.sphere);
                    return true;
                }
            }

            return false;
        }

        private void ApplyFoglessValue() {
            if (!Fogless) {
                return;
            }

            bool NativeSphereAssigned = FogOwner.sphere;
            foreach (FogSphereState State in FogSpheres) {
                ApplyFogless(State, NativeSphereAssigned);
            }
        }

        /// <summary>
        /// Always zeroes ENABLE and REVEAL_AMOUNT. The object is disabled only when the handler has
        /// a sphere assigned, the sphere sits on a child object and it is currently active.
        /// </summary>
        private static void ApplyFogless(FogSphereState State, bool NativeSphereAssigned) {
            FogSphere Sphere = State.Sphere;
            if (!Sphere) {
                return;
            }

            Sphere.ENABLE = 0f;
            Sphere.REVEAL_AMOUNT = 0f;
            if (NativeSphereAssigned && State.DisableObject && Sphere.gameObject.activeSelf) {
                Sphere.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Runs at most once. It restores activeSelf and the sphere values, re-activating only the
        /// sphere objects that could have been disabled, then clears all state so that Fogless
        /// becomes false.
        /// </summary>
        private void Release() {
            if (Released) {
                return;
            }

            Released = true;
            foreach (KeyValuePair<GameObject, bool> Target in ActiveStates) {
                if (Target.Key) {
                    Target.Key.SetActive(Target.Value);
                }
            }

            foreach (FogSphereState State in FogSpheres) {
                if (State.Sphere) {
                    State.Sphere.ENABLE = State.Enable;
                    State.Sphere.REVEAL_AMOUNT = State.RevealAmount;
                    if (State.DisableObject) {
                        State.Sphere.gameObject.SetActive(State.Active);
                    }
                }
            }

            ActiveStates.Clear();
            FogSpheres.Clear();
            FogOwner = null;
        }

        /// <summary>
        /// Snapshot of a sphere's state taken when CaptureFog records it, used by Release to
        /// restore it.
        /// </summary>
        private readonly struct FogSphereState {
            internal FogSphereState(FogSphere Value, bool DisableObject) {
                Sphere = Value;
                this.DisableObject = DisableObject;
                Active = Value.gameObject.activeSelf;
                Enable = Value.ENABLE;
                RevealAmount = Value.REVEAL_AMOUNT;
            }

            internal FogSphere Sphere { get; }
            internal bool DisableObject { get; }
            internal bool Active { get; }
            internal float Enable { get; }
            internal float RevealAmount { get; }
        }
    }
}
