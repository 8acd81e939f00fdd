/*
 * Builds and runs the particle and environment presentation for one map slot.
 * NativeParticlePrototypePool clones each native particle source once into an inactive staging
 * root. NativeParticlePrototype clones that copy again under a per-runtime parent when
 * VisualEnvironmentRuntime activates. ParticleRoot fades a GameObject's emission through a
 * coverage transition, and TrackedParticleRoot wraps one so it follows a character center on
 * chosen axes. The runtime is driven through Activate, Update, Deactivate and TickEnvironment, and
 * torn down through StopParticles, ClearEnvironment and Release. Each teardown step collects its
 * failures before rethrowing them.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

namespace JALLETIX.Library;

/// <summary>
/// Segment roots start playing in Activate. Custom and native tracked roots start only when Update
/// sees a character. Native tracked roots exist only between a successful CreateNativeParticles and
/// the next ReleaseNativeParticles.
/// </summary>
internal sealed class VisualEnvironmentRuntime
{
    /// <summary>
    /// Holds the visuals whose Space is SegmentAttached; every other space goes to
    /// CustomTrackedRoots.
    /// </summary>
    private readonly ParticleRoot[] segmentRoots;
    private readonly TrackedParticleRoot[] CustomTrackedRoots;
    /// <summary>
    /// Has one entry per native particle source, and is empty when SuppressNativeParticles is set
    /// or the source has no particles.
    /// </summary>
    private readonly NativeParticlePrototype[] NativeParticlePrototypes;
    private readonly NativeVisualContract NativeAppearance;
    private readonly Transform NativeParentTarget;
    private readonly Vector3 OccurrenceEntry;
    private readonly NativeSpecialDaySnapshot specialDay;
    private readonly MapSlot Slot;
    private readonly NativeFogSource NativeFog;
    /// <summary>
    /// Is true only for a CustomLayoutSegmentSource registered as Fogless; while current, it forces
    /// fog coverage to 1.
    /// </summary>
    private readonly bool BaseEnvironmentalFog;
    private GameObject NativeParent;
    /// <summary>
    /// Stays null until CreateNativeParticles fully succeeds, and is reset to null by
    /// ReleaseNativeParticles.
    /// </summary>
    private TrackedParticleRoot[] NativeTrackedRoots;
    /// <summary>
    /// Is the instance id of the character the tracked roots follow; null means the tracked roots
    /// are stopped.
    /// </summary>
    private int? CharacterInstanceId;
    private bool current;
    /// <summary>
    /// Is set once special-day or fog projection has been applied for Slot, and cleared only after
    /// ClearEnvironment succeeds.
    /// </summary>
    private bool OwnsEnvironment;
    private JalletixPresentationCoverage NativeTransition;
    /// <summary>
    /// Holds the last coverage passed to SetZoneEnvironmentFog; PublishEnvironment uses it unless
    /// the base fog forces 1.
    /// </summary>
    private float ZoneFogCoverage;

    internal VisualEnvironmentRuntime(MapSlot Slot, BiomeAuthoringContract contract, ResolvedBiomeAuthoring resolved, NativeParticlePrototypePool PrototypePool)
    {
        this.Slot = Slot;
        NativeAppearance = contract.NativeVisualAppearance;
        // Counts first so both arrays are sized exactly. For example, three visuals with two
        // SegmentAttached give arrays of length 2 and 1.
        int segmentCount = 0; int trackedCount = 0;
        foreach (ResolvedCustomVisual visual in resolved.CustomVisuals) if (visual.Space == JalletixCustomVisualSpace.SegmentAttached) segmentCount++; else trackedCount++;
        NativeVisualSource nativeSource = contract.NativeVisualSource; IReadOnlyList<NativeTrackedParticleSource> nativeParticles = contract.SuppressNativeParticles ? null : nativeSource?.Particles;
        segmentRoots = segmentCount == 0 ? Array.Empty<ParticleRoot>() : new ParticleRoot[segmentCount]; CustomTrackedRoots = trackedCount == 0 ? Array.Empty<TrackedParticleRoot>() : new TrackedParticleRoot[trackedCount];
        NativeParticlePrototypes = nativeParticles != null && nativeParticles.Count > 0 ? new NativeParticlePrototype[nativeParticles.Count] : Array.Empty<NativeParticlePrototype>();
        // Slot.CustomResolved is read only when prototypes exist, because the target is needed
        // only to parent native instances.
        NativeParentTarget = NativeParticlePrototypes.Length == 0 ? null : Slot.CustomResolved.Root.Value; OccurrenceEntry = Slot.PlacedEntry;
        // These counters record how many roots were built, so the rollback stops only those.
        int nextSegment = 0; int nextTracked = 0;
        try
        {
            foreach (ResolvedCustomVisual visual in resolved.CustomVisuals)
            {
                // The ParticleRoot constructor stops and clears every system and deactivates the
                // root, so each visual starts hidden. Custom tracked roots follow all three axes.
                ParticleRoot root = new(visual.Root, visual.RootParticles, visual.AllParticles, visual.Authoring.Transition.CoverDelaySeconds);
                if (visual.Space == JalletixCustomVisualSpace.SegmentAttached) segmentRoots[nextSegment++] = root; else CustomTrackedRoots[nextTracked++] = new(root, true, true, true, visual.PositionOffset, visual.RepositionDistance);
            }
            // The pool caches one prototype per source, so runtimes that share a source reuse it.
            // The rollback below leaves these prototypes to the pool.
            if (nativeParticles != null) for (int index = 0; index < nativeParticles.Count; index++) NativeParticlePrototypes[index] = PrototypePool.Capture(nativeParticles[index]);
            specialDay = nativeSource?.SpecialDay;
            BaseEnvironmentalFog = Slot.Source is CustomLayoutSegmentSource customSource && customSource.Registration?.FogMode == JalletixFogMode.Fogless;
            NativeFog = BaseEnvironmentalFog || contract.RequiresNativeFog ? NativeFogRuntime.Require() : null;
            if (specialDay != null || NativeFog != null) SpecialDayProjection.PrepareAdapter();
        }
        catch (Exception exception)
        {
            List<Exception> failures = null;
            // The rollback stops built roots in reverse order. If it also fails, the original
            // exception goes first in the aggregate; otherwise the bare throw rethrows the
            // original with its stack.
            for (int index = nextTracked - 1; index >= 0; index--) CleanupOperations.Capture(ref failures, CustomTrackedRoots[index].Stop);
            for (int index = nextSegment - 1; index >= 0; index--) CleanupOperations.Capture(ref failures, segmentRoots[index].Stop);
            if (failures != null) { failures.Insert(0, exception); throw new AggregateException("Visual-environment construction and rollback both failed.", failures); }
            throw;
        }
    }

    internal void Activate(double PresentationClock)
    {
        // Repeated calls while current do nothing.
        if (current) return;
        try
        {
            // Reuses an existing native parent, for example one left alive by a Deactivate whose
            // fade is still running.
            CreateNativeParticles();
            // Projection is applied only when this runtime doesn't already own the environment.
            // This prevents reapplying during a reactivation that arrives before the previous fade
            // cleared it.
            if (!OwnsEnvironment) SpecialDayProjection.Apply(Slot, specialDay, NativeFog);
            OwnsEnvironment = specialDay != null || NativeFog != null;
            // Native coverage is targeted to full only when there is a special day; the duration
            // is 0 when there is no appearance contract.
            NativeTransition.SetTarget(specialDay != null, PresentationClock, NativeAppearance?.TransitionSeconds ?? 0f);
            for (int index = 0; index < segmentRoots.Length; index++) segmentRoots[index].Play(PresentationClock);
            // current must be set before publishing. Otherwise PublishEnvironment would skip the
            // forced Fogless coverage and could clear the environment at zero coverage.
            current = true;
            PublishEnvironment();
        }
        catch (Exception exception)
        {
            // Release stops all particles and clears any owned environment. If that fails too,
            // both exceptions are wrapped together.
            try { Release(); }
            catch (Exception cleanup) { throw new AggregateException("Visual-environment activation and rollback both failed.", exception, cleanup); }
            throw;
        }
    }

    internal void Update(Character nextCharacter, Vector3 center, double PresentationClock)
    {
        if (!current) return;
        // Unity's bool conversion treats a destroyed character like a missing one.
        int? next = nextCharacter ? nextCharacter.GetInstanceID() : null;
        // Any change of character, including to or from none, stops the tracked roots and restarts
        // them at the new center; the same character only repositions.
        if (CharacterInstanceId != next)
        {
            StopTracked(); CharacterInstanceId = next;
            if (!next.HasValue) return;
            try
            {
                for (int index = 0; index < CustomTrackedRoots.Length; index++) CustomTrackedRoots[index].Play(center, PresentationClock);
                if (NativeTrackedRoots != null) for (int index = 0; index < NativeTrackedRoots.Length; index++) NativeTrackedRoots[index].Play(center, PresentationClock);
            }
            catch (Exception exception)
            {
                try { StopTracked(); }
                catch (Exception cleanup) { throw new AggregateException("Tracked-particle activation and rollback both failed.", exception, cleanup); }
                // The id is reset so that the next Update with the same character counts as a
                // change and retries Play.
                CharacterInstanceId = null; throw;
            }
            return;
        }
        // With no character, the tracked roots stay stopped and nothing moves.
        if (!next.HasValue) return;
        for (int index = 0; index < CustomTrackedRoots.Length; index++) CustomTrackedRoots[index].Reposition(center);
        if (NativeTrackedRoots != null) for (int index = 0; index < NativeTrackedRoots.Length; index++) NativeTrackedRoots[index].Reposition(center);
    }

    /// <summary>
    /// Runs both steps even if the first throws. A single failure is rethrown as it is, and several
    /// are wrapped in an AggregateException.
    /// </summary>
    internal void Release()
    {
        List<Exception> failures = null;
        CleanupOperations.Capture(ref failures, StopParticles);
        CleanupOperations.Capture(ref failures, ClearEnvironment);
        if (failures != null && failures.Count == 1) ExceptionPropagation.Throw(failures[0]);
        if (failures != null && failures.Count > 1) throw new AggregateException("Visual-particle and environment cleanup failed.", failures);
    }

    /// <summary>
    /// Stops immediately, with no fade. Tracked roots stop first, then segment roots in reverse
    /// order, and then the native parent is destroyed.
    /// </summary>
    internal void StopParticles()
    {
        current = false; CharacterInstanceId = null; List<Exception> failures = null;
        CaptureTrackedStops(ref failures);
        for (int index = segmentRoots.Length - 1; index >= 0; index--)
        {
            ParticleRoot root = segmentRoots[index];
            CleanupOperations.Capture(ref failures, root.Stop);
        }
        ReleaseNativeParticles(ref failures);
        if (failures != null && failures.Count == 1) ExceptionPropagation.Throw(failures[0]);
        if (failures != null && failures.Count > 1) throw new AggregateException("Visual-particle cleanup failed.", failures);
    }

    internal void SetZoneEnvironmentFog(float Coverage)
    {
        // The call is ignored until this runtime owns the environment. A repeated value, such as
        // 0.5 twice, skips republishing.
        if (!OwnsEnvironment || ZoneFogCoverage.Equals(Coverage)) return;
        ZoneFogCoverage = Coverage; PublishEnvironment();
    }

    /// <summary>
    /// Starts fade-outs instead of stopping. Roots stay present until their transitions finish, and
    /// TickEnvironment later destroys the native particles.
    /// </summary>
    internal void Deactivate(double PresentationClock)
    {
        current = false; CharacterInstanceId = null;
        foreach (ParticleRoot root in segmentRoots) root.Deactivate(PresentationClock);
        foreach (TrackedParticleRoot tracked in CustomTrackedRoots) tracked.Deactivate(PresentationClock);
        if (NativeTrackedRoots != null) foreach (TrackedParticleRoot tracked in NativeTrackedRoots) tracked.Deactivate(PresentationClock);
        NativeTransition.SetTarget(false, PresentationClock, NativeAppearance?.TransitionSeconds ?? 0f);
        PublishEnvironment();
    }

    internal void TickEnvironment(double PresentationClock)
    {
        bool present = false;
        // present ends true if any root is still targeted or fading.
        foreach (ParticleRoot root in segmentRoots) { root.Tick(PresentationClock); present |= root.Present; }
        foreach (TrackedParticleRoot tracked in CustomTrackedRoots) { tracked.Tick(PresentationClock); present |= tracked.Present; }
        if (NativeTrackedRoots != null) foreach (TrackedParticleRoot tracked in NativeTrackedRoots) { tracked.Tick(PresentationClock); present |= tracked.Present; }
        // Republishes only when the native transition's Tick reports true.
        if (NativeTransition.Tick(PresentationClock)) PublishEnvironment();
        // Native instances are destroyed once the runtime is inactive and every root has finished
        // fading; Unity's bool check skips a destroyed parent.
        if (!current && !present && NativeParent)
        {
            List<Exception> failures = null; ReleaseNativeParticles(ref failures);
            if (failures != null && failures.Count == 1) ExceptionPropagation.Throw(failures[0]);
            if (failures != null && failures.Count > 1) throw new AggregateException("Native visual-particle cleanup failed.", failures);
        }
    }

    internal void ClearEnvironment()
    {
        if (!OwnsEnvironment) return;
        // The transition is forced to zero before the projections are cleared, so a later publish
        // can't resurrect the old coverage.
        List<Exception> failures = null; NativeTransition.Complete(false); ZoneFogCoverage = 0f;
        CleanupOperations.Capture(ref failures, () => SpecialDayProjection.Clear(Slot));
        CleanupOperations.Capture(ref failures, () => FogCutoutProjection.SetEnvironmentFog(Slot, 0f));
        if (failures != null && failures.Count == 1) ExceptionPropagation.Throw(failures[0]);
        // OwnsEnvironment stays true after any failure, so a later ClearEnvironment runs the
        // projection clears again.
        if (failures != null) throw new AggregateException("Visual-environment cleanup failed.", failures);
        OwnsEnvironment = false;
    }

    private void PublishEnvironment()
    {
        if (!OwnsEnvironment) return;
        // Example: while current with base Fogless fog, coverage is 1. After Deactivate it falls
        // back to ZoneFogCoverage, typically 0.
        float fogCoverage = current && BaseEnvironmentalFog ? 1f : ZoneFogCoverage;
        // Once inactive with both coverages at 0, the environment is cleared instead of publishing
        // zeros. This happens when a Deactivate fade has finished.
        if (!current && NativeTransition.Coverage == 0f && fogCoverage == 0f) { ClearEnvironment(); return; }
        SpecialDayProjection.SetCoverage(Slot, NativeTransition.Coverage, fogCoverage);
        FogCutoutProjection.SetEnvironmentFog(Slot, fogCoverage);
    }

    private void CreateNativeParticles()
    {
        // Skips when there is nothing to create or a native parent still exists.
        if (NativeParticlePrototypes.Length == 0 || NativeParent) return;
        GameObject parent = new("JALLETIX_NativeVisuals");
        TrackedParticleRoot[] roots = new TrackedParticleRoot[NativeParticlePrototypes.Length];
        int instantiated = 0;
        try
        {
            // The parent stays inactive while the clones are created, so nothing plays until all
            // of them exist. The fields are assigned only after full success.
            parent.SetActive(false);
            parent.transform.SetParent(NativeParentTarget, false);
            for (; instantiated < roots.Length; instantiated++)
            {
                roots[instantiated] = NativeParticlePrototypes[instantiated].Instantiate(parent.transform, OccurrenceEntry, NativeAppearance);
            }
            parent.SetActive(true); NativeParent = parent; NativeTrackedRoots = roots;
        }
        catch (Exception exception)
        {
            List<Exception> failures = null;
            // Stops only the roots that were instantiated, in reverse order, then disables and
            // destroys the partial parent.
            for (int index = instantiated - 1; index >= 0; index--) CleanupOperations.Capture(ref failures, roots[index].Stop);
            if (parent) { CleanupOperations.Capture(ref failures, () => parent.SetActive(false)); CleanupOperations.Capture(ref failures, () => UnityEngine.Object.Destroy(parent)); }
            if (failures != null) { failures.Insert(0, exception); throw new AggregateException("Native visual-particle construction and rollback both failed.", failures); }
            throw;
        }
    }

    private void StopTracked()
    {
        List<Exception> failures = null; CaptureTrackedStops(ref failures);
        if (failures != null && failures.Count == 1) ExceptionPropagation.Throw(failures[0]);
        if (failures != null && failures.Count > 1) throw new AggregateException("Tracked-particle cleanup failed.", failures);
    }

    private void CaptureTrackedStops(ref List<Exception> Failures)
    {
        // Native roots are stopped before custom ones, each set in reverse order, so one failure
        // doesn't skip the rest.
        if (NativeTrackedRoots != null) for (int index = NativeTrackedRoots.Length - 1; index >= 0; index--) CleanupOperations.Capture(ref Failures, NativeTrackedRoots[index].Stop);
        for (int index = CustomTrackedRoots.Length - 1; index >= 0; index--) CleanupOperations.Capture(ref Failures, CustomTrackedRoots[index].Stop);
    }

    private void ReleaseNativeParticles(ref List<Exception> Failures)
    {
        // The fields are cleared before destruction, so even a failing Destroy leaves the runtime
        // without a native parent.
        NativeTrackedRoots = null; GameObject parent = NativeParent; NativeParent = null;
        if (!parent) return;
        CleanupOperations.Capture(ref Failures, () => parent.SetActive(false));
        CleanupOperations.Capture(ref Failures, () => UnityEngine.Object.Destroy(parent));
    }
}

/// <summary>
/// Caches one inactive clone per native source under a lazily created staging root below Parent.
/// After Release, Parent is null, so the pool throws instead of creating again.
/// </summary>
internal sealed class NativeParticlePrototypePool
{
    private Transform Parent;
    private GameObject Root;
    private readonly Dictionary<NativeTrackedParticleSource, NativeParticlePrototype> Prototypes = new();

    internal NativeParticlePrototypePool(Transform Parent) { this.Parent = Parent; }
    /// <summary>
    /// Unlike RequireRoot, this property never creates the root; it throws when the root is missing
    /// or the pool was released.
    /// </summary>
    internal GameObject StagingRoot { get { if (!Parent || !Root) throw new InvalidOperationException("The native particle prototype pool was released."); return Root; } }

    internal GameObject RequireRoot()
    {
        if (!Parent) throw new InvalidOperationException("The native particle prototype pool was released.");
        Transform parent = Parent;
        if (Root) return Root;
        GameObject root = new("JALLETIX_NativeVisualPrototypes");
        try
        {
            // The root is deactivated before parenting, so prototypes cloned under it stay
            // dormant.
            root.SetActive(false);
            root.transform.SetParent(parent, false);
            Root = root;
            return root;
        }
        catch { if (root) UnityEngine.Object.Destroy(root); throw; }
    }

    internal NativeParticlePrototype Capture(NativeTrackedParticleSource Source)
    {
        // The lookup is keyed by the source object, so the same source returns the same prototype.
        if (Prototypes.TryGetValue(Source, out NativeParticlePrototype existing)) return existing;
        GameObject root = RequireRoot();
        GameObject prototype = null;
        try
        {
            string originalName = Source.Fx.name;
            prototype = UnityEngine.Object.Instantiate(Source.Fx, root.transform, false);
            // Restores the source's name, because Unity's Instantiate appends "(Clone)" to the
            // copy.
            Source.ResolveClone(prototype); prototype.name = originalName;
            NativeParticlePrototype result = new(Source, prototype);
            // Clearing the local hands ownership to the cache, so the catch won't destroy a stored
            // prototype.
            Prototypes.Add(Source, result); prototype = null;
            return result;
        }
        catch { if (prototype) UnityEngine.Object.Destroy(prototype); throw; }
    }

    internal void Release()
    {
        // Clears the cache and Parent first, so even a failed destroy leaves the pool unusable.
        Prototypes.Clear(); Parent = null;
        GameObject root = Root; Root = null;
        if (!root) return;
        root.SetActive(false);
        UnityEngine.Object.Destroy(root);
    }
}

/// <summary>
/// Clones the staged prototype again for each activation. Each clone gets its own particle graph,
/// appearance and starting position.
/// </summary>
internal sealed class NativeParticlePrototype
{
    private readonly NativeTrackedParticleSource Source;
    private readonly GameObject Prototype;

    internal NativeParticlePrototype(NativeTrackedParticleSource Source, GameObject Prototype) { this.Source = Source; this.Prototype = Prototype; }

    internal TrackedParticleRoot Instantiate(Transform Parent, Vector3 OccurrenceEntry, NativeVisualContract Appearance)
    {
        GameObject instance = null;
        try
        {
            instance = UnityEngine.Object.Instantiate(Prototype, Parent, false);
            // The particle graph is resolved on the new instance, so the appearance changes touch
            // only this clone.
            ResolvedParticleGraph resolved = Source.ResolveClone(instance); Appearance?.ApplyAppearance(resolved);
            instance.transform.position = Source.PreparePosition(OccurrenceEntry);
            ParticleRoot root = new(instance, resolved.RootParticles, resolved.AllParticles, Appearance?.TransitionSeconds ?? 0f);
            // The axis flags and offset come from the source, unlike custom tracked roots, which
            // follow every axis.
            TrackedParticleRoot result = new(root, Source.X, Source.Y, Source.Z, Source.PositionOffset, Source.RepositionDistance);
            // Clearing the local hands the instance to the returned root, so the catch won't
            // destroy it.
            instance = null; return result;
        }
        catch { if (instance) UnityEngine.Object.Destroy(instance); throw; }
    }
}

/// <summary>
/// Scales emission by the transition coverage and deactivates the root once it is neither targeted
/// nor fading.
/// </summary>
internal sealed class ParticleRoot
{
    private readonly GameObject root;
    private readonly IReadOnlyList<ParticleSystem> rootParticles;
    private readonly IReadOnlyList<ParticleSystem> allParticles;
    private readonly float CoverDelaySeconds;
    /// <summary>
    /// Authored rate multipliers are captured only when CoverDelaySeconds is above 0. Otherwise the
    /// arrays are empty and coverage never changes the emission rates.
    /// </summary>
    private readonly float[] EmissionTime;
    private readonly float[] EmissionDistance;
    private JalletixPresentationCoverage Transition;

    internal ParticleRoot(GameObject root, IReadOnlyList<ParticleSystem> rootParticles, IReadOnlyList<ParticleSystem> allParticles, float CoverDelaySeconds)
    {
        this.root = root; this.rootParticles = rootParticles; this.allParticles = allParticles; this.CoverDelaySeconds = CoverDelaySeconds;
        EmissionTime = CoverDelaySeconds > 0f ? new float[allParticles.Count] : Array.Empty<float>();
        EmissionDistance = CoverDelaySeconds > 0f ? new float[allParticles.Count] : Array.Empty<float>();
        for (int index = 0; index < EmissionTime.Length; index++) { EmissionTime[index] = allParticles[index].emission.rateOverTimeMultiplier; EmissionDistance[index] = allParticles[index].emission.rateOverDistanceMultiplier; }
        // Starts the root hidden and cleared; if that fails, Stop restores the captured rates.
        try { foreach (ParticleSystem particle in allParticles) particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear); root.SetActive(false); }
        catch (Exception exception) { try { Stop(); } catch (Exception cleanup) { throw new AggregateException("Particle-root preparation and rollback both failed.", exception, cleanup); } throw; }
    }

    internal Vector3 Position { get => root.transform.position; set => root.transform.position = value; }
    /// <summary>
    /// Is true while the transition targets full coverage or is still moving.
    /// </summary>
    internal bool Present => Transition.Target || Transition.Active;

    internal void Play(double PresentationClock)
    {
        bool active = Present;
        // A false result means the target was already true, so nothing is replayed.
        if (!Transition.SetTarget(true, PresentationClock, CoverDelaySeconds)) return;
        try
        {
            root.SetActive(true); ApplyCoverage();
            // A root that was still fading out keeps its live particles and only has its emission
            // raised back, with no clear and restart.
            if (active) return;
            foreach (ParticleSystem particle in rootParticles) { particle.Clear(true); particle.Play(true); }
        }
        catch (Exception exception)
        {
            try { Stop(); }
            catch (Exception cleanup) { throw new AggregateException("Particle-root activation and rollback both failed.", exception, cleanup); }
            throw;
        }
    }

    internal void Stop()
    {
        // Cleanup trusts only the concrete GameObjects and ParticleSystems captured above.
        Transition.Complete(false);
        List<Exception> failures = null;
        // Unity's bool check skips systems already destroyed.
        for (int index = allParticles.Count - 1; index >= 0; index--) { ParticleSystem particle = allParticles[index]; if (particle) CleanupOperations.Capture(ref failures, () => particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear)); }
        if (root) CleanupOperations.Capture(ref failures, () => root.SetActive(false));
        // Copies the values into locals declared inside the loop, so each closure sees its own
        // system and rates. This restores the authored rates for a later Play.
        for (int index = 0; index < EmissionTime.Length; index++) { ParticleSystem Particle = allParticles[index]; float TimeRate = EmissionTime[index]; float DistanceRate = EmissionDistance[index]; if (Particle) CleanupOperations.Capture(ref failures, () => { ParticleSystem.EmissionModule emission = Particle.emission; emission.rateOverTimeMultiplier = TimeRate; emission.rateOverDistanceMultiplier = DistanceRate; }); }
        if (failures != null && failures.Count == 1) ExceptionPropagation.Throw(failures[0]);
        if (failures != null && failures.Count > 1) throw new AggregateException("Particle-root cleanup failed.", failures);
    }

    internal void Tick(double PresentationClock) { if (Transition.Tick(PresentationClock)) ApplyCoverage(); }

    internal void Deactivate(double PresentationClock)
    {
        if (Transition.SetTarget(false, PresentationClock, CoverDelaySeconds)) ApplyCoverage();
    }

    private void ApplyCoverage()
    {
        for (int index = 0; index < EmissionTime.Length; index++)
        {
            ParticleSystem.EmissionModule emission = allParticles[index].emission;
            // Example: an authored rate of 20 at coverage 0.25 becomes 5.
            emission.rateOverTimeMultiplier = EmissionTime[index] * Transition.Coverage;
            emission.rateOverDistanceMultiplier = EmissionDistance[index] * Transition.Coverage;
        }
        // Once the transition has ended at zero, the particles are cleared and the root is hidden.
        if (!Present && root.activeSelf)
        {
            foreach (ParticleSystem particle in allParticles) particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear); root.SetActive(false);
        }
    }
}

/// <summary>
/// Places a ParticleRoot at a character center plus an offset on the selected axes. Axes that
/// aren't selected keep the prepared position.
/// </summary>
internal sealed class TrackedParticleRoot
{
    private readonly ParticleRoot particles;
    private readonly bool x, y, z;
    private readonly Vector3 offset;
    /// <summary>
    /// Storing the square lets Reposition compare sqrMagnitude without a square root. A distance of
    /// 2 stores 4.
    /// </summary>
    private readonly float distanceSquared;
    private readonly Vector3 preparedPosition;
    private Vector3 lastCenter;

    internal TrackedParticleRoot(ParticleRoot particles, bool x, bool y, bool z, Vector3 offset, float repositionDistance)
    {
        this.particles = particles; this.x = x; this.y = y; this.z = z; this.offset = offset; distanceSquared = repositionDistance * repositionDistance;
        // Preserve Unity's prepared transform and move it rigidly to the projected character occurrence.
        preparedPosition = particles.Position;
    }

    internal void Play(Vector3 center, double PresentationClock)
    {
        Position(center); lastCenter = center; particles.Play(PresentationClock);
    }

    internal void Reposition(Vector3 center)
    {
        // With a stored value of 4, a move of 1.5 (2.25 squared) is ignored, and a move of exactly
        // 2 repositions. A distance of 0 repositions on every call.
        if ((center - lastCenter).sqrMagnitude < distanceSquared) return;
        Position(center); lastCenter = center;
    }

    internal void Stop() { particles.Stop(); }
    internal void Deactivate(double PresentationClock) { particles.Deactivate(PresentationClock); }
    internal bool Present => particles.Present;
    internal void Tick(double PresentationClock) { particles.Tick(PresentationClock); }
    /// <summary>
    /// Example: with x and z tracked, prepared position (0,5,0), center (10,1,3) and offset
    /// (0,0,1), the result is (10,5,4).
    /// </summary>
    private void Position(Vector3 center)
    {
        Vector3 position = preparedPosition;
        if (x) position.x = center.x + offset.x;
        if (y) position.y = center.y + offset.y;
        if (z) position.z = center.z + offset.z;
        particles.Position = position;
    }
}
