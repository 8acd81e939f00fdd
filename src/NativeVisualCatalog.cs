/*
 * Maps a scene's native level segments onto intervals along a progression axis, then uses those
 * intervals to decide which visual preset each particle controller and SpecialDay zone belongs to.
 * Inventory.Prepare checks the requested bit masks and builds a catalog through Create only for
 * presets, particles or fog that are not cached yet. It captures each preset through Capture and
 * the Caldera fog through CaptureFog, and writes the results into its caches only after every
 * capture has succeeded. To classify a component, the code first finds the single container that
 * owns its transform, then projects the component's bounds center onto that container's intervals.
 * Any ambiguity, or any gap in a demanded mapping, throws InvalidOperationException instead of
 * picking an answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace JALLETIX.Library;

/// <summary>
/// Holds one build of the interval table. A catalog is created for each Prepare call that has
/// something new to capture, and its SpecialDay cache lives only as long as that catalog.
/// </summary>
internal sealed class NativeVisualCatalog
{
    /// <summary>
    /// 4094 sets bits 1 through 11, the same preset values the Prepare loops walk, so a request for
    /// bit 0 is rejected.
    /// </summary>
    internal const int SupportedMask = 4094;

    private readonly Inventory Owner;
    private readonly Dictionary<JalletixNativeVisualPreset, NativeVisualInterval> intervals;
    /// <summary>
    /// Intervals keyed by their shared container. Each array is sorted by Lower, and only its last
    /// entry is upper-inclusive.
    /// </summary>
    private readonly Dictionary<Transform, NativeVisualInterval[]> groups;
    /// <summary>
    /// Particle candidates per preset, each array in ordinal key order. The dictionary is empty
    /// when no particles were demanded.
    /// </summary>
    private readonly Dictionary<JalletixNativeVisualPreset, NativeParticleCandidate[]> Particles;
    /// <summary>
    /// A bit in EvaluatedSpecialDayMask with no entry here records that the search found no zone,
    /// so that search is not repeated.
    /// </summary>
    private readonly Dictionary<JalletixNativeVisualPreset, SpecialDayZone> PrimarySpecialDays = new();
    private int EvaluatedSpecialDayMask;

    private NativeVisualCatalog(
        Inventory Owner,
        Dictionary<JalletixNativeVisualPreset, NativeVisualInterval> Intervals,
        Dictionary<Transform, NativeVisualInterval[]> Groups,
        Dictionary<JalletixNativeVisualPreset, NativeParticleCandidate[]> ParticleCatalog)
    {
        this.Owner = Owner;
        intervals = Intervals;
        groups = Groups;
        Particles = ParticleCatalog;
    }

    private static NativeVisualCatalog Create(
        Inventory Owner,
        int RequiredMask,
        int RequiredParticleMask,
        bool RequireFog)
    {
        // Only presets whose bits are in RequiredMask get intervals, except that the fog and
        // composite blocks below add their whole set together.
        var intervals = new Dictionary<JalletixNativeVisualPreset, NativeVisualInterval>();
        AddReal(JalletixNativeVisualPreset.Beach, "Beach");
        AddReal(JalletixNativeVisualPreset.Tropics, "Tropics");
        AddReal(JalletixNativeVisualPreset.Roots, "Roots");
        AddReal(JalletixNativeVisualPreset.Alpine, "Alpine");
        AddReal(JalletixNativeVisualPreset.Mesa, "Mesa");
        AddReal(JalletixNativeVisualPreset.Nadir, "Nadir");
        // Caldera, Volcano and Peak are built as one unit, because Peak projects onto Volcano's
        // axis and fog capture needs Caldera. Asking for any one of them, or for fog, builds all
        // three.
        if (RequireFog || Wanted(JalletixNativeVisualPreset.Caldera) || Wanted(JalletixNativeVisualPreset.Volcano) || Wanted(JalletixNativeVisualPreset.Peak))
        {
            AddSingle(JalletixNativeVisualPreset.Caldera, Owner.Require("Caldera"));
            // Peak has no registered source name of its own. Its prototype is reached through the
            // Volcano source, which must be an ordinary segment source.
            var volcanoSource = Owner.Require("Volcano") as NativeOrdinarySegmentSource ??
                throw new InvalidOperationException("PEAK's native Volcano visual source is unavailable.");
            var peak = volcanoSource.ContextualPeak ??
                throw new InvalidOperationException("PEAK's Volcano-owned generic Peak prototype is unavailable.");
            var volcano = NativeVisualInterval.Create(JalletixNativeVisualPreset.Volcano, volcanoSource);
            intervals.Add(JalletixNativeVisualPreset.Volcano, volcano);
            intervals.Add(JalletixNativeVisualPreset.Peak, NativeVisualInterval.CreatePeak(peak, volcano));
            // Only validates and adds nothing: it throws unless Caldera ends exactly where Volcano
            // starts, in the same container.
            AddComposite(JalletixNativeVisualPreset.Caldera, JalletixNativeVisualPreset.Volcano);
        }
        // Gloom and Citadel also form a composite pair, so wanting either one builds and checks
        // both.
        if (Wanted(JalletixNativeVisualPreset.Gloom) || Wanted(JalletixNativeVisualPreset.Citadel))
        {
            AddSingle(JalletixNativeVisualPreset.Gloom, Owner.Require("Gloom"));
            AddSingle(JalletixNativeVisualPreset.Citadel, Owner.Require("Citadel"));
            AddComposite(JalletixNativeVisualPreset.Gloom, JalletixNativeVisualPreset.Citadel);
        }
        var rawGroups = new Dictionary<Transform, List<NativeVisualInterval>>();
        foreach (var interval in intervals.Values)
        {
            // Grouping is by container transform, and every container must still be in the
            // inventory's scene so that later ownership checks stay within one scene.
            if (interval.Container.gameObject.scene != Owner.Scene)
                throw new InvalidOperationException($"PEAK's native visual preset '{interval.Preset}' left the native scene.");
            if (!rawGroups.TryGetValue(interval.Container, out var group))
            {
                group = [];
                rawGroups.Add(interval.Container, group);
            }
            group.Add(interval);
        }

        var groups = new Dictionary<Transform, NativeVisualInterval[]>();
        foreach (var raw in rawGroups)
        {
            // Sorting by Lower lets the overlap test compare each interval only with its
            // predecessor. Touching is allowed: with Caldera [0,100] and Volcano [100,250], 100 is
            // not less than 100, so the pair passes.
            raw.Value.Sort(static (left, right) => left.Lower.CompareTo(right.Lower));
            for (var index = 0; index < raw.Value.Count; index++)
            {
                var interval = raw.Value[index];
                if (interval.ProjectionAxis != raw.Value[0].ProjectionAxis)
                    throw new InvalidOperationException("PEAK's native visual intervals in one common container use different progression axes.");
                // Written as a negated comparison so that a NaN bound also fails.
                if (!(interval.Upper > interval.Lower))
                    throw new InvalidOperationException($"PEAK's native visual preset '{interval.Preset}' has a zero or reversed interval.");
                if (index != 0 && interval.Lower < raw.Value[index - 1].Upper)
                    throw new InvalidOperationException($"PEAK's native visual intervals '{raw.Value[index - 1].Preset}' and '{interval.Preset}' overlap.");
                // Within a group, only the last interval includes its upper bound. A shared
                // boundary therefore belongs to the interval above it, and the group's top edge is
                // still covered.
                interval.UpperInclusive = index == raw.Value.Count - 1;
            }
            groups.Add(raw.Key, raw.Value.ToArray());
        }
        // Particle classification is skipped entirely when no preset demands particles, which
        // leaves Particles empty.
        var particles = RequiredParticleMask == 0
            ? new Dictionary<JalletixNativeVisualPreset, NativeParticleCandidate[]>()
            : ClassifyParticles(Owner.Particles, groups, RequiredParticleMask);
        return new NativeVisualCatalog(Owner, intervals, groups, particles);

        void AddSingle(JalletixNativeVisualPreset Preset, LayoutSegmentSource Source)
            => intervals.Add(Preset, NativeVisualInterval.Create(Preset, Source));

        void AddReal(JalletixNativeVisualPreset Preset, string Source)
        {
            if (Wanted(Preset))
                AddSingle(Preset, Owner.Require(Source));
        }

        // A preset value is its bit position in every mask here; for value 3 the test is
        // RequiredMask & 8.
        bool Wanted(JalletixNativeVisualPreset Preset) => (RequiredMask & (1 << (byte)Preset)) != 0;

        void AddComposite(JalletixNativeVisualPreset LowerPreset, JalletixNativeVisualPreset UpperPreset)
        {
            // Indexing throws KeyNotFoundException if either preset is absent, so this runs only
            // after both intervals have been added.
            var lower = intervals[LowerPreset];
            var upper = intervals[UpperPreset];
            if (!NativeSegmentCatalog.IsCompositePair(lower.Source, upper.Source) ||
                lower.Container != upper.Container ||
                lower.Upper != upper.Lower)
            {
                throw new InvalidOperationException($"PEAK's native visual composite '{LowerPreset}/{UpperPreset}' has no exact shared boundary.");
            }
        }
    }

    /// <summary>
    /// Groups enabled particle controllers by the preset interval that owns them, keyed by each
    /// controller's component path relative to that interval's container.
    /// </summary>
    private static Dictionary<JalletixNativeVisualPreset, NativeParticleCandidate[]> ClassifyParticles(
        IReadOnlyList<PlayerTrackParticles> Controllers,
        Dictionary<Transform, NativeVisualInterval[]> Groups,
        int RequiredParticleMask)
    {
        var values = new Dictionary<JalletixNativeVisualPreset, List<NativeParticleCandidate>>();
        foreach (var controller in Controllers)
        {
            // Destroyed and disabled controllers are skipped, not rejected.
            if (!controller || !controller.enabled)
                continue;
            // Null means the controller lies outside every demanded container, or inside an
            // interval whose preset was not asked for.
            var interval = ClassifyParticle(Groups, controller.transform, controller.bounds.center, RequiredParticleMask);
            if (interval == null)
                continue;
            var key = DeterministicObjectIdentity.RelativeComponentPath(controller, interval.Container);
            if (!values.TryGetValue(interval.Preset, out var group))
            {
                group = [];
                values.Add(interval.Preset, group);
            }
            group.Add(new NativeParticleCandidate(key, controller, interval));
        }

        var classified = new Dictionary<JalletixNativeVisualPreset, NativeParticleCandidate[]>();
        foreach (var entry in values)
        {
            // Ordinal key order makes each candidate array, and so the captured particle list,
            // independent of scene enumeration order.
            entry.Value.Sort(static (left, right) => StringComparer.Ordinal.Compare(left.Key, right.Key));
            classified.Add(entry.Key, entry.Value.ToArray());
        }
        return classified;
    }

    /// <summary>
    /// Builds the fog source from Caldera alone: its primary SpecialDay zone, the fog-sphere origin
    /// above its outgoing wall, and the cutouts that the scene's single FogCutoutHandler holds for
    /// the Caldera source. Create always builds the Caldera interval when fog is requested.
    /// </summary>
    internal NativeFogSource CaptureFog()
    {
        if (!intervals.TryGetValue(JalletixNativeVisualPreset.Caldera, out var calderaInterval))
            throw new InvalidOperationException("PEAK's native Caldera fog interval is unavailable.");
        var primary = PrimarySpecialDay(calderaInterval) ??
            throw new InvalidOperationException("PEAK's primary Caldera SpecialDay fog source is unavailable.");
        // The pattern demands an ordinary source whose role is Caldera and whose WallNext is set
        // and not destroyed.
        if (calderaInterval.Source is not NativeOrdinarySegmentSource
            {
                NativeRole: Segment.Caldera
            } calderaSource || !calderaSource.WallNext)
        {
            throw new InvalidOperationException("PEAK's native Caldera role has no exact outgoing fog wall.");
        }
        // The search includes inactive parents, and the contract check then requires a disabled
        // native template.
        var origin = calderaInterval.Source.WallNext.GetComponentInParent<FogSphereOrigin>(true);
        if (!FogOriginContract.IsNativeTemplate(origin, true))
            throw new InvalidOperationException("PEAK's disabled native Caldera fog-origin contract is unavailable.");
        var cutouts = NativeFogCutoutTable.Capture(Owner.RequireFogCutoutHandler()).Select(calderaInterval.Source);
        return NativeFogSource.Capture(origin, cutouts, primary);
    }

    /// <summary>
    /// Finds, at most once per preset, the single enabled, self-active, non-global SpecialDay zone
    /// whose assignment lands on the target's preset.
    /// </summary>
    private SpecialDayZone PrimarySpecialDay(NativeVisualInterval Target)
    {
        var bit = 1 << (byte)Target.Preset;
        if ((EvaluatedSpecialDayMask & bit) != 0)
            return PrimarySpecialDays.TryGetValue(Target.Preset, out var cached) ? cached : null;

        SpecialDayZone found = null;
        // Peak never gets a zone: the search is skipped, and the null result is cached like any
        // other.
        if (Target.Preset != JalletixNativeVisualPreset.Peak)
        {
            foreach (var zone in Owner.SpecialDays)
            {
                if (!zone || !zone.enabled || !zone.gameObject.activeSelf || zone.globalZone)
                    continue;
                var assigned = Assign(Target, zone.transform, zone.bounds.center);
                // Zones assigned to another preset, or to none, are ignored. A second match for
                // the same preset throws instead of choosing one.
                if (assigned?.Preset != Target.Preset)
                    continue;
                if (found)
                    throw new InvalidOperationException($"PEAK's native visual preset '{Target.Preset}' has multiple primary SpecialDay zones.");
                found = zone;
            }
        }
        if (found)
            PrimarySpecialDays.Add(Target.Preset, found);
        // The bit is set only after a search completes, so a throw leaves the preset to be
        // searched again.
        EvaluatedSpecialDayMask |= bit;
        return found;
    }

    /// <summary>
    /// Particles are included only when asked for and when candidates were classified for this
    /// preset; otherwise the list is empty. The SpecialDay snapshot, if any, is keyed by the zone's
    /// path relative to the interval container.
    /// </summary>
    internal NativeVisualSource Capture(JalletixNativeVisualPreset Preset, bool IncludeParticles)
    {
        if (!intervals.TryGetValue(Preset, out var interval))
            throw new InvalidOperationException($"PEAK's native visual preset '{Preset}' is unavailable.");
        var trackedParticles = !IncludeParticles || !Particles.TryGetValue(Preset, out var particles)
            ? Array.Empty<NativeTrackedParticleSource>()
            : particles.Select(static candidate => NativeTrackedParticleSource.Capture(
                candidate.Controller, candidate.Interval, candidate.Key)).ToArray();
        var specialDay = PrimarySpecialDay(interval);
        var specialDaySource = specialDay
            ? NativeSpecialDaySnapshot.Capture(specialDay, DeterministicObjectIdentity.RelativeComponentPath(specialDay, interval.Container))
            : null;
        return NativeVisualSource.Capture(interval, trackedParticles, specialDaySource);
    }

    /// <summary>
    /// Resolves which interval owns a SpecialDay zone. Zones inside a Peak prototype are excluded,
    /// campfire ownership decides next, and otherwise the zone's container and bounds center
    /// decide. The result is returned only when it shares the target's container group.
    /// </summary>
    private NativeVisualInterval Assign(NativeVisualInterval target, Transform owner, Vector3 center)
    {
        foreach (var visual in intervals.Values)
        {
            // Only ordinary sources carry a ContextualPeak; any zone under its SegmentParent
            // belongs to the Peak prototype and is never assigned.
            if (visual.Source is not NativeOrdinarySegmentSource ordinary)
                continue;
            var peak = ordinary.ContextualPeak;
            if (peak != null && TransformOwnership.Contains(peak.SegmentParent.transform, owner))
                return null;
        }

        NativeVisualInterval campfireOwner = null;
        foreach (var visual in intervals.Values)
        {
            var campfire = visual.Source.SegmentCampfire;
            if (!campfire || !TransformOwnership.Contains(campfire.transform, owner))
                continue;
            // A zone nested under the campfires of two intervals cannot be resolved, so it throws.
            if (campfireOwner != null)
                throw new InvalidOperationException("A native SpecialDay zone has ambiguous campfire ownership.");
            campfireOwner = visual;
        }
        // Without a campfire owner, position decides; Classify returns null when no container owns
        // the zone.
        campfireOwner ??= Classify(groups, owner, center);
        return campfireOwner != null && groups[target.Container] == groups[campfireOwner.Container]
            ? campfireOwner : null;
    }

    /// <summary>
    /// Passing SupportedMask makes every container group eligible. Once a container owns the
    /// transform, a center outside all of its intervals is an error, not a null.
    /// </summary>
    private static NativeVisualInterval Classify(
        IReadOnlyDictionary<Transform, NativeVisualInterval[]> Groups,
        Transform Owner,
        Vector3 Center)
    {
        var owned = FindOwnedGroup(Groups, Owner, SupportedMask);
        return owned == null ? null : FindInterval(owned, Center) ??
            throw new InvalidOperationException("A native visual component in a validated common container maps to no projected interval.");
    }

    /// <summary>
    /// Only containers that hold at least one demanded preset are searched, and a center inside an
    /// undemanded interval returns null.
    /// </summary>
    private static NativeVisualInterval ClassifyParticle(
        IReadOnlyDictionary<Transform, NativeVisualInterval[]> Groups,
        Transform Owner,
        Vector3 Center,
        int RequiredParticleMask)
    {
        var owned = FindOwnedGroup(Groups, Owner, RequiredParticleMask);
        if (owned == null)
            return null;
        var found = FindInterval(owned, Center);
        if (found != null)
            return (RequiredParticleMask & (1 << (byte)found.Preset)) == 0 ? null : found;
        // A center in no interval is tolerated when the group holds any undemanded preset, and
        // throws only when every interval in the group was demanded. With Caldera and Volcano
        // sharing a container and only Volcano demanded, a center beyond both returns null.
        foreach (var interval in owned)
        {
            if ((RequiredParticleMask & (1 << (byte)interval.Preset)) == 0)
                return null;
        }
        throw new InvalidOperationException("A demanded native particle source maps to no projected interval.");
    }

    /// <summary>
    /// Returns the one interval group whose container contains Owner, among groups with at least
    /// one preset in RelevantMask, or null when none does. Nested or otherwise multiple owning
    /// containers throw.
    /// </summary>
    private static NativeVisualInterval[] FindOwnedGroup(
        IReadOnlyDictionary<Transform, NativeVisualInterval[]> Groups,
        Transform Owner,
        int RelevantMask)
    {
        NativeVisualInterval[] owned = null;
        foreach (var group in Groups)
        {
            var demanded = false;
            foreach (var interval in group.Value)
            {
                if ((RelevantMask & (1 << (byte)interval.Preset)) != 0)
                {
                    demanded = true;
                    break;
                }
            }
            if (!demanded || !TransformOwnership.Contains(group.Key, Owner))
                continue;
            if (owned != null && owned != group.Value)
                throw new InvalidOperationException("A native visual component has ambiguous common-container ownership.");
            owned = group.Value;
        }
        return owned;
    }

    /// <summary>
    /// Projects the center onto each interval's axis and accepts Lower &lt;= d &lt;= Upper,
    /// excluding Upper unless the interval is upper-inclusive. For Caldera [0,100) and Volcano
    /// [100,250], d = 100 matches only Volcano, d = 250 matches Volcano, and d = -5 matches nothing
    /// and returns null.
    /// </summary>
    private static NativeVisualInterval FindInterval(NativeVisualInterval[] Group, Vector3 Center)
    {
        if (!UnityValueContract.Finite(Center))
            throw new InvalidOperationException("A native visual Bounds center is non-finite.");
        NativeVisualInterval found = null;
        foreach (var interval in Group)
        {
            var distance = Vector3.Dot(Center, interval.ProjectionAxis);
            if (distance < interval.Lower || distance > interval.Upper)
                continue;
            if (distance == interval.Upper && !interval.UpperInclusive)
                continue;
            if (found != null)
                throw new InvalidOperationException("A native visual Bounds center maps to more than one projected interval.");
            found = interval;
        }
        return found;
    }

    /// <summary>
    /// Long-lived owner of one scene's named segment sources and of everything captured from them.
    /// Repeated Prepare calls reuse the captured presets, particle sets, fog and effect particles,
    /// and capture only the gaps.
    /// </summary>
    internal sealed class Inventory
    {
        private readonly IReadOnlyDictionary<string, LayoutSegmentSource> Sources;
        private readonly Dictionary<JalletixNativeVisualPreset, NativeVisualSource> CapturedSources = new();
        private readonly Dictionary<JalletixNativeEffectParticles, NativeEffectParticleSource> CapturedEffectParticles = new();
        private readonly NativeParticlePrototypePool EffectPrototypes;
        /// <summary>
        /// Root objects are read once, so objects added to the scene root afterwards are not seen
        /// by later scans.
        /// </summary>
        private GameObject[] Roots;
        private List<PlayerTrackParticles> ParticleControllers;
        private List<SpecialDayZone> SpecialDayZones;
        private NativeFogSource CapturedFog;
        private NativeMaterialCatalog MaterialSources;
        /// <summary>
        /// Masks of presets already in CapturedSources and of those captured with particles. A
        /// particle bit is only ever added together with its preset bit.
        /// </summary>
        private int CapturedMask;
        private int CapturedParticleMask;

        internal Inventory(MapHandler Handler, IReadOnlyDictionary<string, LayoutSegmentSource> Sources)
        {
            // The Unity boolean test also rejects a destroyed handler. The scene is fixed here,
            // from the handler, at construction.
            if (!Handler)
                throw new ArgumentNullException(nameof(Handler));
            this.Handler = Handler;
            this.Sources = Sources ?? throw new ArgumentNullException(nameof(Sources));
            Scene = Handler.gameObject.scene;
            EffectPrototypes = new NativeParticlePrototypePool(Handler.transform);
        }

        internal MapHandler Handler { get; }
        internal Scene Scene { get; }
        internal NativeMaterialCatalog Materials => MaterialSources ??= new NativeMaterialCatalog(Sources, Scene);
        /// <summary>
        /// Both lists include inactive objects and are kept after the first read.
        /// </summary>
        internal IReadOnlyList<PlayerTrackParticles> Particles => ParticleControllers ??= CaptureComponents<PlayerTrackParticles>();
        internal IReadOnlyList<SpecialDayZone> SpecialDays => SpecialDayZones ??= CaptureComponents<SpecialDayZone>();

        internal NativeVisualSources Prepare(
            int RequiredMask,
            int RequiredParticleMask,
            bool RequireFog,
            int RequiredEffectParticleMask = 0)
        {
            // Preset masks must stay within bits 1–11, particles may be asked for only on
            // requested presets, and effect particles must stay within bits 1–3 (mask 14). For
            // example, RequiredMask 6 with RequiredParticleMask 8 fails the second check, because
            // 8 & ~6 is 8.
            if ((RequiredMask & ~SupportedMask) != 0)
                throw new InvalidOperationException($"Native visual source mask '{RequiredMask}' is not supported.");
            if ((RequiredParticleMask & ~RequiredMask) != 0)
                throw new InvalidOperationException($"Native particle source mask '{RequiredParticleMask}' requires an unavailable visual source.");
            if ((RequiredEffectParticleMask & ~14) != 0)
                throw new InvalidOperationException($"Native effect-particle source mask '{RequiredEffectParticleMask}' is not supported.");

            // missing holds requested presets not yet captured; missingParticles holds presets
            // that now need particles they lack. If Beach was captured earlier without particles
            // and is now requested with them, missing is 0 but changedMask carries Beach's bit, so
            // Beach is captured again.
            var missing = RequiredMask & ~CapturedMask;
            var missingParticles = RequiredParticleMask & ~CapturedParticleMask;
            var changedMask = missing | missingParticles;
            var changedFog = RequireFog && CapturedFog == null;
            // A live, loaded scene is required only when something new is captured, or whenever
            // effect particles are asked for, even if they are cached.
            if ((changedMask != 0 || changedFog || RequiredEffectParticleMask != 0) && (!Handler || !Scene.IsValid() || !Scene.isLoaded))
                throw new InvalidOperationException("PEAK's native visual catalog scene is not loaded.");

            var effectParticles = new Dictionary<JalletixNativeEffectParticles, NativeEffectParticleSource>();
            global::Campfire gloomCampfire = null;
            // Effect particles come from the Gloom segment's campfire and are cached per choice.
            // The campfire is looked up at most once per call.
            for (var value = 1; value <= 3; value++)
            {
                if ((RequiredEffectParticleMask & (1 << value)) == 0) continue;
                var choice = (JalletixNativeEffectParticles)value;
                if (!CapturedEffectParticles.TryGetValue(choice, out var source))
                {
                    if (!gloomCampfire)
                    {
                        var gloomSource = Require("Gloom");
                        gloomCampfire = gloomSource.SegmentCampfire ? gloomSource.SegmentCampfire.GetComponent<global::Campfire>() : null;
                        if (!gloomCampfire || !gloomCampfire.enabled || gloomCampfire.gameObject.scene != Scene)
                            throw new InvalidOperationException("PEAK's native Gloom campfire particle owner is unavailable.");
                    }
                    var playable = choice switch
                    {
                        JalletixNativeEffectParticles.Fire => gloomCampfire.fireParticles,
                        JalletixNativeEffectParticles.SmokeOff => gloomCampfire.smokeParticlesOff,
                        JalletixNativeEffectParticles.SmokeLit => gloomCampfire.smokeParticlesLit,
                        _ => throw new InvalidOperationException("The native effect-particle choice is not supported.")
                    };
                    // The chosen particle system must sit under the campfire so that its relative
                    // path key is defined.
                    if (!playable || !TransformOwnership.Contains(gloomCampfire.transform, playable.transform))
                        throw new InvalidOperationException("PEAK's native campfire particle graph left its typed owner.");
                    source = NativeEffectParticleSource.Capture(
                        EffectPrototypes,
                        choice,
                        playable,
                        DeterministicObjectIdentity.RelativeComponentPath(playable, gloomCampfire.transform));
                    CapturedEffectParticles.Add(choice, source);
                }
                effectParticles.Add(choice, source);
            }

            // A fresh catalog is built for the changed bits only. Everything is captured first and
            // the caches are written afterwards, so a throw from any capture leaves the visual
            // caches as they were.
            if (changedMask != 0 || changedFog)
            {
                var catalog = Create(this, changedMask, missingParticles, changedFog);
                var captured = new Dictionary<JalletixNativeVisualPreset, NativeVisualSource>();
                for (var value = 1; value <= 11; value++)
                {
                    var bit = 1 << value;
                    if ((changedMask & bit) == 0) continue;
                    var preset = (JalletixNativeVisualPreset)value;
                    // Particles are captured for a preset only when its particle bit was missing.
                    captured.Add(preset, catalog.Capture(preset, (missingParticles & bit) != 0));
                }
                var fog = changedFog ? catalog.CaptureFog() : null;
                foreach (var entry in captured)
                    CapturedSources[entry.Key] = entry.Value;
                CapturedMask |= changedMask;
                CapturedParticleMask |= missingParticles;
                if (changedFog)
                    CapturedFog = fog;
            }

            var selected = new Dictionary<JalletixNativeVisualPreset, NativeVisualSource>();
            // The result is assembled from the cache for the full RequiredMask, so presets
            // captured earlier are included alongside new ones.
            for (var value = 1; value <= 11; value++)
            {
                if ((RequiredMask & (1 << value)) == 0) continue;
                var preset = (JalletixNativeVisualPreset)value;
                if (!CapturedSources.TryGetValue(preset, out var source))
                    throw new InvalidOperationException($"PEAK's native visual preset '{preset}' was not captured by its live inventory.");
                selected.Add(preset, source);
            }
            // Fog is passed only when this call requests it, even if an earlier call cached it.
            return new NativeVisualSources(
                selected,
                RequiredMask,
                RequiredParticleMask,
                RequireFog ? CapturedFog : null,
                effectParticles,
                RequiredEffectParticleMask);
        }

        /// <summary>
        /// Only the effect prototype pool is released; the capture caches stay as they are.
        /// </summary>
        internal void Release() => EffectPrototypes.Release();

        /// <summary>
        /// Scans every root, inactive descendants included, and returns a new list.
        /// </summary>
        private List<T> CaptureComponents<T>() where T : UnityEngine.Component
        {
            Roots ??= Scene.GetRootGameObjects();
            var components = new List<T>();
            foreach (var root in Roots)
                components.AddRange(root.GetComponentsInChildren<T>(true));
            return components;
        }

        /// <summary>
        /// Looks up a source by its registered name; an unknown name throws.
        /// </summary>
        internal LayoutSegmentSource Require(string Name)
            => Sources.TryGetValue(Name, out var source) ? source
                : throw new InvalidOperationException("PEAK's native visual source '" + Name + "' is unavailable.");

        /// <summary>
        /// Scans all roots, inactive objects included, on every call. Exactly one handler must
        /// exist.
        /// </summary>
        internal FogCutoutHandler RequireFogCutoutHandler()
        {
            Roots ??= Scene.GetRootGameObjects();
            FogCutoutHandler found = null;
            foreach (var root in Roots)
            {
                foreach (var handler in root.GetComponentsInChildren<FogCutoutHandler>(true))
                {
                    if (found)
                        throw new InvalidOperationException("PEAK's native FogCutoutHandler ownership is ambiguous.");
                    found = handler;
                }
            }
            return found ? found : throw new InvalidOperationException("PEAK's native FogCutoutHandler is unavailable.");
        }
    }

    /// <summary>
    /// One classified particle controller, with its path key and owning interval, kept so that
    /// Capture can rebuild particle sources in key order.
    /// </summary>
    private readonly struct NativeParticleCandidate(
        string Key,
        PlayerTrackParticles Controller,
        NativeVisualInterval Interval)
    {
        internal string Key { get; } = Key;
        internal PlayerTrackParticles Controller { get; } = Controller;
        internal NativeVisualInterval Interval { get; } = Interval;
    }
}
