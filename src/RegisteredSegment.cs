/*
 * Registers one custom level segment. Create checks a definition's prefab template against a set
 * of structural rules. It records where each needed part sits relative to the template root,
 * together with a snapshot of selected component values, pose and scale. ValidateTemplate repeats
 * those checks on the live template and throws InvalidOperationException if anything moved, was
 * destroyed or changed value. InstantiateTemplate validates and clones the template; Resolve finds
 * the same parts inside a clone, caches the result per clone, freezes the clone's runtime, and
 * every later Resolve or ValidateResolvedClone must find the identical objects again.
 * WriteManifest serializes the recorded bindings and snapshots in a fixed order.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

namespace JALLETIX.Library;

/// <summary>
/// Instances come only from Create, since the constructor is private. Every field is readonly, so
/// the recorded bindings and snapshots never change after construction, and all later checks
/// compare the live template or a clone against them.
/// </summary>
internal sealed class RegisteredSegment
{
    /// <summary>
    /// Null when no respawn chest was found under the campfire root at registration. Every use goes
    /// through a null check or a null-conditional call, and the manifest writes a presence flag
    /// before it.
    /// </summary>
    private readonly RespawnBinding CampfireRespawn;
    /// <summary>
    /// The three SegmentPort components Create found on the template, one of each kind.
    /// ValidateTemplate compares the template's current ports to this array by reference, and
    /// FreezePorts and UnfreezePorts walk it.
    /// </summary>
    private readonly SegmentPort[] Ports;
    /// <summary>
    /// Keyed by clone GameObject. The table holds its keys weakly, so an entry disappears once the
    /// clone's managed object is collected, without explicit removal. An entry marks a clone that
    /// Resolve has already processed.
    /// </summary>
    private readonly ConditionalWeakTable<GameObject, CloneContract> CloneContracts = new();
    /// <summary>
    /// The runtime component on the template root. Create requires its Registered flag to be clear,
    /// while ValidateTemplate requires it to be set, so it must be marked between those two calls.
    /// </summary>
    private readonly CustomSegmentRuntime RuntimeValue;
    private readonly FogSphereOrigin FogOriginComponent;
    private readonly ComponentBinding<JalletixFogAuthoring> FogAuthoringBinding;
    private readonly RespawnBinding SegmentRespawn;
    private readonly AuthoringAnchorsBinding AuthoringAnchorsValue;
    /// <summary>
    /// The fields from here to ProgressBiome are read off the template's components in the
    /// constructor. MatchesRuntimeValues compares the template and every clone against them, and
    /// WriteManifest writes them.
    /// </summary>
    private readonly bool FogOriginEnabled;
    private readonly float FogOriginSize;
    private readonly bool FogOriginDisablesFog;
    private readonly bool FogCutoutEnabled;
    private readonly float FogCutoutMin;
    private readonly float FogCutoutMax;
    private readonly float FogCutoutAmount;
    private readonly string ProgressTitle;
    private readonly AudioClip ProgressClip;
    /// <summary>
    /// Kept apart from the clip reference, so a clip whose name changes after registration fails
    /// MatchesRuntimeValues even while the reference still matches. Null when no clip was assigned.
    /// </summary>
    private readonly string ProgressClipName;
    private readonly ACHIEVEMENTTYPE ProgressAchievement;
    private readonly Biome.BiomeType ProgressBiome;
    /// <summary>
    /// Local pose and scale of the template root at registration. Create rejects a parented
    /// template, so local and world values coincide. InstantiateTemplate relies on this when it
    /// applies them as the clone's world pose.
    /// </summary>
    private readonly Pose TemplatePoseValue;
    private readonly Vector3 TemplateScaleValue;

    /// <summary>
    /// Only Create calls this, after all of its checks pass. The snapshot values are read here from
    /// the live components, so they reflect the state that was just validated.
    /// </summary>
    private RegisteredSegment(CustomSegmentDefinition Definition,
        RegisteredBiome BiomeValue,
        TransformBinding SegmentParentValue,
        TransformBinding SegmentCampfireValue,
        TransformBinding RuntimeBindingValue,
        TransformBinding FogOriginValue,
        TransformBinding FogCutoutBindingValue,
        TransformBinding ProgressPointBindingValue,
        RespawnBinding CampfireRespawn,
        RespawnBinding SegmentRespawn,
        AuthoringAnchorsBinding AuthoringAnchorsValue,
        FinalForceAuthoringContract FinalForceValue,
        TransformBinding WallNextValue,
        TransformBinding WallPreviousValue,
        PortBinding EntryValue,
        PortBinding ExitValue,
        PortBinding StartValue,
        SegmentPort[] Ports,
        CustomSegmentRuntime RuntimeValue,
        FogSphereOrigin FogOriginComponent,
        ComponentBinding<JalletixFogAuthoring> FogAuthoringBinding,
        JalletixFogMode FogModeValue,
        FogCutoutZone FogCutoutComponent,
        MountainProgressHandler.ProgressPoint ProgressPointComponent)
    {
        Id = Definition.Id;
        Revision = Definition.Revision;
        SegmentTypeId = Definition.SegmentTypeId;
        Biome = BiomeValue;
        Template = Definition.Template;
        this.SegmentParent = SegmentParentValue;
        this.SegmentCampfire = SegmentCampfireValue;
        this.RuntimeBinding = RuntimeBindingValue;
        this.FogOrigin = FogOriginValue;
        this.FogCutoutBinding = FogCutoutBindingValue;
        this.ProgressPointBinding = ProgressPointBindingValue;
        this.CampfireRespawn = CampfireRespawn;
        this.SegmentRespawn = SegmentRespawn;
        this.AuthoringAnchorsValue = AuthoringAnchorsValue;
        this.FinalForce = FinalForceValue;
        this.WallNext = WallNextValue;
        this.WallPrevious = WallPreviousValue;
        FogCutout = FogCutoutComponent;
        ProgressPoint = ProgressPointComponent;
        // Taken from the biome, not from the definition. ValidateTemplate throws if this profile
        // is later destroyed.
        DayNightProfile = BiomeValue.DayNightProfile;
        Entry = EntryValue;
        Exit = ExitValue;
        Start = StartValue;
        this.Ports = Ports;
        this.RuntimeValue = RuntimeValue;
        this.FogOriginComponent = FogOriginComponent;
        this.FogAuthoringBinding = FogAuthoringBinding;
        FogMode = FogModeValue;
        // Create has already confirmed that the size passes ManifestEncoding.CanEncode.
        this.FogOriginEnabled = FogOriginComponent.enabled;
        this.FogOriginSize = FogOriginComponent.size;
        // Derived from the mode rather than read from FogOriginComponent.disableFog; Create has
        // already required the two to agree. Example: mode ActivateWhenEntered gives false, and
        // any other defined mode gives true.
        this.FogOriginDisablesFog = FogMode != JalletixFogMode.ActivateWhenEntered;
        this.FogCutoutEnabled = FogCutoutComponent.enabled;
        this.FogCutoutMin = FogCutoutComponent.min;
        this.FogCutoutMax = FogCutoutComponent.max;
        this.FogCutoutAmount = FogCutoutComponent.amount;
        this.ProgressTitle = ProgressPointComponent.title;
        this.ProgressClip = ProgressPointComponent.clip;
        // A Unity object that was never assigned and one that was destroyed both convert to false,
        // so either case yields a null name. Create has already thrown for a destroyed clip, which
        // leaves only the unassigned case.
        this.ProgressClipName = ProgressClip ? ProgressClip.name : null;
        this.ProgressAchievement = ProgressPointComponent.achievement;
        this.ProgressBiome = ProgressPointComponent.biome;
        // Position and rotation are taken in local space. ValidateTemplate later compares the
        // template root against these exact values.
        TemplatePoseValue = new Pose(Template.transform.localPosition, Template.transform.localRotation);
        TemplateScaleValue = Template.transform.localScale;
    }

    internal string Id { get; }
    internal string Revision { get; }
    internal string SegmentTypeId { get; }
    internal RegisteredBiome Biome { get; }
    internal string BiomeId => Biome.Id;
    internal JalletixBiomeBehavior Behavior => Biome.Behavior;
    internal GameObject Template { get; }
    internal TransformBinding SegmentParent { get; }
    internal TransformBinding SegmentCampfire { get; }
    internal TransformBinding RuntimeBinding { get; }
    internal TransformBinding FogOrigin { get; }
    internal TransformBinding FogCutoutBinding { get; }
    internal TransformBinding ProgressPointBinding { get; }
    /// <summary>
    /// Null when no respawn chest was found under that feature root at registration.
    /// </summary>
    internal RespawnChest CampfireRespawnChest => CampfireRespawn?.Source;
    internal RespawnChest SegmentRespawnChest => SegmentRespawn?.Source;
    internal FinalForceAuthoringContract FinalForce { get; }
    internal TransformBinding WallNext { get; }
    internal TransformBinding WallPrevious { get; }
    internal FogCutoutZone FogCutout { get; }
    internal JalletixFogMode FogMode { get; }
    internal MountainProgressHandler.ProgressPoint ProgressPoint { get; }
    internal DayNightProfile DayNightProfile { get; }
    internal PortBinding Entry { get; }
    internal PortBinding Exit { get; }
    internal PortBinding Start { get; }
    internal Pose TemplatePose => TemplatePoseValue;
    internal Vector3 TemplateScale => TemplateScaleValue;

    /// <summary>
    /// Validates the definition in a fixed order and throws ArgumentException at the first broken
    /// rule, so no segment is built from a partly valid template. The order matters where later
    /// checks use earlier results. The feature roots must be known and disjoint before respawn
    /// bindings, ports and anchors are checked against them, and the Start port must be found
    /// before the authoring anchors are compared with it.
    /// </summary>
    internal static RegisteredSegment Create(CustomSegmentDefinition Definition, RegisteredBiome BiomeValue)
    {
        // Ordinal comparison, so ids that differ only in case are treated as different biomes.
        if (!string.Equals(Definition.BiomeId, BiomeValue.Id, StringComparison.Ordinal))
            throw new ArgumentException("The segment biome does not match the registered biome.", nameof(Definition));
        var Template = Definition.Template;
        var Runtime = Definition.Runtime;
        // Unity's boolean conversion reports false for both an unassigned and a destroyed object,
        // so either case throws here.
        if (!Template)
            throw new ArgumentException("The custom segment template was destroyed.", nameof(Definition));
        if (!Runtime)
            throw new ArgumentException("The custom segment runtime was destroyed.", nameof(Definition));
        var SegmentParent = Runtime.SegmentParent;
        var SegmentCampfire = Runtime.SegmentCampfire;
        var FogOrigin = Runtime.FogOrigin;
        var FogCutout = Runtime.FogCutout;
        var ProgressPoint = Runtime.ProgressPoint;
        // ProgressPoint is tested against a true null before its transform is read, and that
        // transform must also still be alive.
        if (!SegmentParent || !SegmentCampfire || !FogOrigin || !FogCutout || ProgressPoint == null || !ProgressPoint.transform)
            throw new ArgumentException("The custom segment runtime contains a destroyed reference.", nameof(Definition));
        // The cast to object separates an unassigned clip from a destroyed one. An unassigned clip
        // is a real null and is allowed; a destroyed clip is a non-null reference that converts to
        // false, and it is rejected.
        if ((object)ProgressPoint.clip != null && !ProgressPoint.clip)
            throw new ArgumentException("The custom progress point audio clip was destroyed.", nameof(Definition));
        // Each value must pass ManifestEncoding.CanEncode, because WriteManifest later writes
        // these same numbers through ManifestEncoding.
        ValidateFinite(FogOrigin.size, "fog origin size");
        ValidateFinite(FogCutout.min, "fog cutout minimum");
        ValidateFinite(FogCutout.max, "fog cutout maximum");
        ValidateFinite(FogCutout.amount, "fog cutout amount");

        var TemplateRoot = Template.transform;
        // A prefab asset that is not loaded into a scene has an invalid scene handle, so a valid
        // handle means the template is a scene object.
        if (Template.scene.IsValid())
            throw new ArgumentException("The segment template must be a persistent prefab, not a scene object.", nameof(Definition));
        if (TemplateRoot.parent)
            throw new ArgumentException("The segment template must be a prefab root.", nameof(Definition));
        // Unity copies the active state when it instantiates, so an inactive template yields
        // inactive clones whose components have not yet run Awake.
        if (Template.activeSelf)
            throw new ArgumentException("The segment template must be inactive so clones can be prepared before Awake.", nameof(Definition));
        // includeInactive is true, so SpawnPoint components on disabled children are found and
        // rejected too.
        if (Template.GetComponentsInChildren<SpawnPoint>(true).Length != 0)
            throw new ArgumentException(
                "Custom segment prefabs must not contain SpawnPoint components; JALLETIX preserves and relocates PEAK's native four-player formation.",
                nameof(Definition));
        // Position and rotation must be encodable, and the rotation overload also rejects the
        // all-zero quaternion. Scale must be encodable and positive on every axis.
        ValidateFinite(TemplateRoot.localPosition, "template position");
        ValidateFinite(TemplateRoot.localRotation, "template rotation");
        ValidateScale(TemplateRoot.localScale, "template scale");

        // The floor root and the campfire root must both lie inside the template, and
        // TransformOwnership.Overlaps must report them as disjoint. Later placement checks for
        // fog, progress and port transforms test membership against both roots.
        var FloorRoot = SegmentParent.transform;
        var CampfireRoot = SegmentCampfire.transform;
        if (!TransformOwnership.Contains(TemplateRoot, FloorRoot) ||
            !TransformOwnership.Contains(TemplateRoot, CampfireRoot))
            throw new ArgumentException("The template must own both segment roots.", nameof(Definition));
        if (TransformOwnership.Overlaps(FloorRoot, CampfireRoot))
            throw new ArgumentException("The segment and campfire roots must be disjoint.", nameof(Definition));
        // Runs before the respawn bindings are built, and those bindings look for chests under the
        // same two roots.
        NativePrefabContracts.ValidateCampfireRoot(
            FloorRoot,
            CampfireRoot,
            "custom campfire root");
        // Each binding is null when ValidateOptionalRespawn finds no chest under that root, so a
        // segment may have none, one or two. When authoring anchors are present, the check further
        // down narrows this.
        var CampfireRespawn = RespawnBinding.CreateOptional(
            TemplateRoot,
            CampfireRoot,
            "campfire root");
        var SegmentRespawn = RespawnBinding.CreateOptional(
            TemplateRoot,
            FloorRoot,
            "segment root");

        // A runtime whose Registered flag is already set is rejected, so one runtime instance
        // cannot back two definitions.
        if (Runtime.Registered)
            throw new ArgumentException("A CustomSegmentRuntime cannot belong to more than one registered definition.", nameof(Definition));
        var RuntimeComponents = Template.GetComponentsInChildren<CustomSegmentRuntime>(true);
        // The runtime must sit on the template root itself and be the only CustomSegmentRuntime
        // anywhere in the template, inactive children included.
        if (Runtime.gameObject != Template || RuntimeComponents.Length != 1 || RuntimeComponents[0] != Runtime)
            throw new ArgumentException("The template root must contain exactly the supplied CustomSegmentRuntime.", nameof(Definition));
        var RuntimeBindingValue = TransformBinding.Create(TemplateRoot, Runtime.transform);
        var FogOriginRoot = FogOrigin.transform;
        // The fog origin must be inside the template, outside both feature roots, and must have no
        // PropSpawner on its path up to the template root.
        if (!TransformOwnership.Contains(TemplateRoot, FogOriginRoot) ||
            TransformOwnership.Contains(FloorRoot, FogOriginRoot) ||
            TransformOwnership.Contains(CampfireRoot, FogOriginRoot) ||
            TransformOwnership.HasPropSpawnerInPath(TemplateRoot, FogOriginRoot))
            throw new ArgumentException("The fog origin must be template-owned and outside the feature roots.", nameof(Definition));
        // Only the fog origin's own GameObject is searched here, so a second FogSphereOrigin on
        // that same object is rejected.
        var FogComponents = FogOrigin.gameObject.GetComponents<FogSphereOrigin>();
        if (FogComponents.Length != 1 || FogComponents[0] != FogOrigin)
            throw new ArgumentException("The custom fog origin must contain exactly the supplied FogSphereOrigin component.", nameof(Definition));
        // The whole template is searched, so exactly one JalletixFogAuthoring may exist anywhere.
        // The next check pins it to the fog origin's GameObject.
        var FogAuthorings = Template.GetComponentsInChildren<JalletixFogAuthoring>(true);
        if (FogAuthorings.Length != 1)
            throw new ArgumentException("The custom segment must contain exactly one JalletixFogAuthoring component.", nameof(Definition));
        var FogAuthoringValue = FogAuthorings[0];
        // Enum.IsDefined rejects a numeric value cast into JalletixFogMode that has no named
        // member.
        if (!FogAuthoringValue ||
            !FogAuthoringValue.enabled ||
            FogAuthoringValue.gameObject != FogOrigin.gameObject ||
            !Enum.IsDefined(typeof(JalletixFogMode), FogAuthoringValue.Mode))
            throw new ArgumentException(
                "JalletixFogAuthoring must be enabled with a defined mode on the exact custom fog origin GameObject.",
                nameof(Definition));
        var FogModeValue = FogAuthoringValue.Mode;
        // The component's disableFog must equal the value derived from the mode:
        // ActivateWhenEntered requires false, and every other defined mode requires true. The
        // constructor stores the derived value, so the snapshot and the component agree at
        // registration.
        if (FogOrigin.disableFog != (FogModeValue != JalletixFogMode.ActivateWhenEntered))
            throw new ArgumentException(
                "The staged FogSphereOrigin.disableFog value must be derived from JalletixFogAuthoring.Mode.",
                nameof(Definition));
        var FogOriginBinding = TransformBinding.Create(TemplateRoot, FogOriginRoot);
        // Unique searches the fog origin and all its descendants, inactive ones included, and
        // throws unless exactly one transform has that name.
        var WallNextBinding = TransformBinding.Create(TemplateRoot, Unique(FogOriginRoot, "Fogwall_Next"));
        var WallPreviousBinding = TransformBinding.Create(TemplateRoot, Unique(FogOriginRoot, "Fogwall_Prev"));
        var FogCutoutRoot = FogCutout.transform;
        var ProgressRoot = ProgressPoint.transform;
        // The fog cutout and progress point transforms follow the same placement rule as the fog
        // origin: inside the template, outside both feature roots, and no PropSpawner on their
        // path.
        if (!TransformOwnership.Contains(TemplateRoot, FogCutoutRoot) ||
            TransformOwnership.Contains(FloorRoot, FogCutoutRoot) ||
            TransformOwnership.Contains(CampfireRoot, FogCutoutRoot) ||
            !TransformOwnership.Contains(TemplateRoot, ProgressRoot) ||
            TransformOwnership.Contains(FloorRoot, ProgressRoot) ||
            TransformOwnership.Contains(CampfireRoot, ProgressRoot) ||
            TransformOwnership.HasPropSpawnerInPath(TemplateRoot, FogCutoutRoot) ||
            TransformOwnership.HasPropSpawnerInPath(TemplateRoot, ProgressRoot))
            throw new ArgumentException("The fog cutout and progress point must be template-owned and outside the feature roots.", nameof(Definition));
        var CutoutComponents = FogCutout.gameObject.GetComponents<FogCutoutZone>();
        if (CutoutComponents.Length != 1 || CutoutComponents[0] != FogCutout)
            throw new ArgumentException("The custom fog cutout must contain exactly the supplied FogCutoutZone component.", nameof(Definition));
        var FogCutoutBindingValue = TransformBinding.Create(TemplateRoot, FogCutoutRoot);
        var ProgressPointBindingValue = TransformBinding.Create(TemplateRoot, ProgressRoot);

        // includeInactive is true. The count must be exactly three before kinds are examined, so
        // an extra port of any kind fails here rather than in the switch.
        var Ports = Template.GetComponentsInChildren<SegmentPort>(true);
        if (Ports.Length != 3)
            throw new ArgumentException("The template must contain exactly one Entry, Exit, and Start SegmentPort.", nameof(Definition));
        SegmentPort Entry = null;
        SegmentPort Exit = null;
        SegmentPort StartValue = null;
        foreach (var Port in Ports)
        {
            // A set Registered flag means another definition already claimed this port.
            if (Port.Registered)
                throw new ArgumentException("A SegmentPort cannot belong to more than one registered definition.", nameof(Definition));
            var PortRoot = Port.transform;
            if (!TransformOwnership.Contains(TemplateRoot, PortRoot) ||
                TransformOwnership.Contains(FloorRoot, PortRoot) ||
                TransformOwnership.Contains(CampfireRoot, PortRoot) ||
                TransformOwnership.HasPropSpawnerInPath(TemplateRoot, PortRoot))
                throw new ArgumentException("Segment ports must be template-owned and outside the feature roots.", nameof(Definition));
            // The connector must pass the registry's token rule. The Start port's connector is
            // further pinned to one exact string after the loop.
            SegmentRegistry.ValidateToken(Port.Connector, "Connector");
            // With exactly three ports and a duplicate check for each kind, a template that passes
            // ends with one port of each kind. A kind value outside the three named ones throws
            // ArgumentOutOfRangeException.
            switch (Port.Kind)
            {
                case SegmentPortKind.Entry:
                    if (Entry) throw DuplicatePort(Port.Kind);
                    Entry = Port;
                    break;
                case SegmentPortKind.Exit:
                    if (Exit) throw DuplicatePort(Port.Kind);
                    Exit = Port;
                    break;
                case SegmentPortKind.Start:
                    if (StartValue) throw DuplicatePort(Port.Kind);
                    StartValue = Port;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(Definition), $"Unknown segment port kind '{Port.Kind}'.");
            }
        }
        if (!Entry || !Exit || !StartValue)
            throw new ArgumentException("The template must contain exactly one Entry, Exit, and Start SegmentPort.", nameof(Definition));
        if (!string.Equals(StartValue.Connector, "af.jalletix.library/connector/start/v1", StringComparison.Ordinal))
            throw new ArgumentException("The Start port connector must be exactly 'af.jalletix.library/connector/start/v1'.", nameof(Definition));
        // Anchors are optional. When present, they are bound against the same floor and campfire
        // roots and against the Start port's transform.
        var AuthoringAnchorsValue = Definition.AuthoringAnchors
            ? AuthoringAnchorsBinding.Create(
                TemplateRoot,
                Definition.AuthoringAnchors,
                FloorRoot,
                CampfireRoot,
                StartValue.transform)
            : null;
        if (Definition.AuthoringAnchors)
        {
            var CreatedStatueRoot = Definition.AuthoringAnchors.StatueRoot;
            var CreatedStatue = CreatedStatueRoot
                ? NativePrefabContracts.ValidateOptionalRespawn(
                    CreatedStatueRoot.transform,
                    "authored statue root")
                : null;
            // Counts the respawn chests found at registration: 0, 1 or 2. With anchors present, an
            // authored statue root requires exactly one chest, and that chest must be the one
            // ValidateOptionalRespawn finds at the statue root. Without a statue root, the count
            // must be 0. Example: a campfire chest with no segment chest gives 1, so the statue
            // root must resolve to the campfire chest; chests under both roots give 2 and fail
            // either way.
            var NativeStatueBindings = (CampfireRespawn != null ? 1 : 0) + (SegmentRespawn != null ? 1 : 0);
            if ((CreatedStatueRoot && (!CreatedStatue ||
                                       NativeStatueBindings != 1 ||
                                       (!ReferenceEquals(CreatedStatue, CampfireRespawn?.Source) &&
                                        !ReferenceEquals(CreatedStatue, SegmentRespawn?.Source)))) ||
                (!CreatedStatueRoot && NativeStatueBindings != 0))
                throw new ArgumentException("The authored statue root must identify the exact optional runtime statue.", nameof(Definition));
        }
        // Built last, from the same template and feature roots, the definition id and the biome
        // id.
        var FinalForceValue = FinalForceAuthoringContract.Create(
            TemplateRoot,
            FloorRoot,
            CampfireRoot,
            Definition.Id,
            new BiomeId(BiomeValue.Id));

        // Every argument has passed its checks above. The floor and campfire root bindings are
        // created here, relative to the template root like the others.
        return new RegisteredSegment(
            Definition,
            BiomeValue,
            TransformBinding.Create(TemplateRoot, FloorRoot),
            TransformBinding.Create(TemplateRoot, CampfireRoot),
            RuntimeBindingValue,
            FogOriginBinding,
            FogCutoutBindingValue,
            ProgressPointBindingValue,
            CampfireRespawn,
            SegmentRespawn,
            AuthoringAnchorsValue,
            FinalForceValue,
            WallNextBinding,
            WallPreviousBinding,
            PortBinding.Create(TemplateRoot, Entry),
            PortBinding.Create(TemplateRoot, Exit),
            PortBinding.Create(TemplateRoot, StartValue),
            Ports,
            Runtime,
            FogOrigin,
            ComponentBinding<JalletixFogAuthoring>.Create(TemplateRoot, FogAuthoringValue),
            FogModeValue,
            FogCutout,
            ProgressPoint);
    }

    /// <summary>
    /// Freezes every recorded template port and the template runtime; UnfreezePorts reverses the
    /// same set. What freezing does is decided by those components.
    /// </summary>
    internal void FreezePorts()
    {
        foreach (var Port in Ports)
            Port.Freeze();
        RuntimeValue.Freeze();
    }

    internal void UnfreezePorts()
    {
        foreach (var Port in Ports)
            Port.Unfreeze();
        RuntimeValue.Unfreeze();
    }

    /// <summary>
    /// Re-runs the registration rules against the live template and compares it with everything
    /// Create recorded, throwing InvalidOperationException on any difference. It checks, in order:
    /// root state and pose, live references, each binding, the campfire and respawn contracts,
    /// anchors and final force, component counts and identities, snapshot values, ownership and fog
    /// wall names, and finally the port set.
    /// </summary>
    internal void ValidateTemplate()
    {
        // DayNightProfile comes from the biome, so a destroyed profile also stops the template
        // from validating.
        if (!Template || !DayNightProfile)
            throw new InvalidOperationException($"Registered segment '{Id}' changed before the registry was sealed.");
        var TemplateRoot = Template.transform;
        // Equals on Vector3 and Quaternion compares components exactly, unlike Unity's approximate
        // == operator, so even a tiny drift in the root's pose or scale fails.
        if (!TemplateRoot || Template.scene.IsValid() || TemplateRoot.parent ||
            Template.activeSelf || !TemplateRoot.localPosition.Equals(TemplatePoseValue.position) ||
            !TemplateRoot.localRotation.Equals(TemplatePoseValue.rotation) ||
            !TemplateRoot.localScale.Equals(TemplateScaleValue))
            throw new InvalidOperationException($"Registered segment '{Id}' changed its template root before sealing.");
        if (!RuntimeValue || !FogOriginComponent || !FogCutout || ProgressPoint == null || !ProgressPoint.transform)
            throw new InvalidOperationException($"Registered segment '{Id}' contains a destroyed runtime reference.");
        // The same unassigned-versus-destroyed distinction as in Create, applied to the recorded
        // clip.
        if ((object)ProgressClip != null && !ProgressClip)
            throw new InvalidOperationException($"Registered segment '{Id}' contains a destroyed progress audio clip.");
        // Each binding is first validated against the template root. The Source transforms read
        // next are then used for the contract and ownership checks below.
        SegmentParent.Validate(TemplateRoot, Id, "segment feature root");
        SegmentCampfire.Validate(TemplateRoot, Id, "campfire feature root");
        RuntimeBinding.Validate(TemplateRoot, Id, "runtime");
        FogOrigin.Validate(TemplateRoot, Id, "fog origin");
        FogCutoutBinding.Validate(TemplateRoot, Id, "fog cutout");
        ProgressPointBinding.Validate(TemplateRoot, Id, "progress point");
        WallNext.Validate(TemplateRoot, Id, "next fog wall");
        WallPrevious.Validate(TemplateRoot, Id, "previous fog wall");
        var FloorRoot = SegmentParent.Source;
        var CampfireRoot = SegmentCampfire.Source;
        var FogOriginRoot = FogOrigin.Source;
        var FogCutoutRoot = FogCutoutBinding.Source;
        var ProgressRoot = ProgressPointBinding.Source;
        // ValidateCampfireRoot reports ArgumentException. It is rewrapped so that every failure
        // after registration surfaces as InvalidOperationException, with the original kept as the
        // inner exception.
        try
        {
            NativePrefabContracts.ValidateCampfireRoot(
                FloorRoot,
                CampfireRoot,
                "custom campfire root");
        }
        catch (ArgumentException Exception)
        {
            throw new InvalidOperationException(
                $"Registered segment '{Id}' changed its operational Campfire contract.", Exception);
        }
        // Skipped when no chest was recorded for that root. When one was, it must still be the
        // same chest with the same skeleton.
        CampfireRespawn?.Validate(
            TemplateRoot,
            CampfireRoot,
            Id,
            "campfire root");
        SegmentRespawn?.Validate(
            TemplateRoot,
            FloorRoot,
            Id,
            "segment root");
        AuthoringAnchorsValue?.Validate(
            TemplateRoot,
            Id,
            FloorRoot,
            CampfireRoot,
            Start.Source);
        FinalForce.Validate(TemplateRoot, FloorRoot, CampfireRoot);

        var RuntimeComponents = Template.GetComponentsInChildren<CustomSegmentRuntime>(true);
        var FogComponents = FogOriginRoot.GetComponents<FogSphereOrigin>();
        var FogCutoutComponents = FogCutoutRoot.GetComponents<FogCutoutZone>();
        // Source mode checks the recorded JalletixFogAuthoring through its binding instead of
        // resolving a new one.
        ValidateFogAuthoring(TemplateRoot, FogOriginComponent, true);
        // Besides checking identities, this requires RuntimeValue.Registered to be true now, the
        // reverse of what Create required.
        if (!RuntimeValue.Registered ||
            RuntimeValue.gameObject != Template || RuntimeComponents.Length != 1 ||
            RuntimeComponents[0] != RuntimeValue || FogComponents.Length != 1 ||
            FogComponents[0] != FogOriginComponent ||
            FogCutoutComponents.Length != 1 || FogCutoutComponents[0] != FogCutout ||
            RuntimeValue.SegmentParent != FloorRoot.gameObject ||
            RuntimeValue.SegmentCampfire != CampfireRoot.gameObject ||
            RuntimeValue.FogOrigin != FogOriginComponent ||
            RuntimeValue.FogCutout != FogCutout || RuntimeValue.ProgressPoint != ProgressPoint ||
            RuntimeValue.ProgressPoint == null || !RuntimeValue.ProgressPoint.transform ||
            RuntimeValue.ProgressPoint.transform != ProgressRoot)
            throw new InvalidOperationException($"Registered segment '{Id}' changed its runtime content before sealing.");
        // Compares against the snapshot taken in the constructor, so a changed size, cutout range,
        // title, clip, achievement or biome fails here.
        if (!MatchesRuntimeValues(FogOriginComponent, FogCutout, ProgressPoint))
            throw new InvalidOperationException($"Registered segment '{Id}' changed its runtime component values before sealing.");
        // Repeats every ownership rule from Create. It also requires that the unique Fogwall_Next
        // and Fogwall_Prev under the fog origin are still the recorded transforms.
        if (!TransformOwnership.Contains(TemplateRoot, FloorRoot) ||
            !TransformOwnership.Contains(TemplateRoot, CampfireRoot) ||
            TransformOwnership.Overlaps(FloorRoot, CampfireRoot) ||
            !TransformOwnership.Contains(TemplateRoot, FogOriginRoot) ||
            TransformOwnership.Contains(FloorRoot, FogOriginRoot) ||
            TransformOwnership.Contains(CampfireRoot, FogOriginRoot) ||
            !TransformOwnership.Contains(TemplateRoot, FogCutoutRoot) ||
            TransformOwnership.Contains(FloorRoot, FogCutoutRoot) ||
            TransformOwnership.Contains(CampfireRoot, FogCutoutRoot) ||
            !TransformOwnership.Contains(TemplateRoot, ProgressRoot) ||
            TransformOwnership.Contains(FloorRoot, ProgressRoot) ||
            TransformOwnership.Contains(CampfireRoot, ProgressRoot) ||
            TransformOwnership.HasPropSpawnerInPath(TemplateRoot, FogOriginRoot) ||
            TransformOwnership.HasPropSpawnerInPath(TemplateRoot, FogCutoutRoot) ||
            TransformOwnership.HasPropSpawnerInPath(TemplateRoot, ProgressRoot) ||
            !UniqueMatches(FogOriginRoot, "Fogwall_Next", WallNext.Source) ||
            !UniqueMatches(FogOriginRoot, "Fogwall_Prev", WallPrevious.Source))
            throw new InvalidOperationException($"Registered segment '{Id}' changed its runtime ownership before sealing.");

        // The recorded three ports are distinct, so a length of three plus SamePorts means the
        // current set is exactly the recorded set.
        var CurrentPorts = Template.GetComponentsInChildren<SegmentPort>(true);
        if (CurrentPorts.Length != 3 || !SamePorts(CurrentPorts, Ports))
            throw new InvalidOperationException($"Registered segment '{Id}' changed its SegmentPort components before sealing.");
        // Each port binding also checks its kind and placement against the current feature roots.
        Entry.Validate(TemplateRoot, Id, SegmentPortKind.Entry, FloorRoot, CampfireRoot);
        Exit.Validate(TemplateRoot, Id, SegmentPortKind.Exit, FloorRoot, CampfireRoot);
        Start.Validate(TemplateRoot, Id, SegmentPortKind.Start, FloorRoot, CampfireRoot);
    }

    /// <summary>
    /// Throws before cloning if the template changed. The clone is inactive because the template
    /// is. Its root receives the recorded pose as a world pose, which equals the template's local
    /// pose because the template has no parent. The caller owns the returned object.
    /// </summary>
    internal GameObject InstantiateTemplate()
    {
        ValidateTemplate();
        var Clone = UnityEngine.Object.Instantiate(Template);
        Clone.transform.SetPositionAndRotation(TemplatePoseValue.position, TemplatePoseValue.rotation);
        Clone.transform.localScale = TemplateScaleValue;
        return Clone;
    }

    /// <summary>
    /// On the first call for a clone, resolves every recorded binding inside it, builds the
    /// ResolvedSegment, stores it with the extra references needed for later comparison, and
    /// freezes the clone's runtime. Later calls for the same clone re-resolve, require identical
    /// objects and return the cached ResolvedSegment instance. Any GameObject is accepted on the
    /// first call if every binding resolves and every rule holds inside it.
    /// </summary>
    internal ResolvedSegment Resolve(GameObject Clone)
    {
        if (!Clone)
            throw new InvalidOperationException($"Registered segment '{Id}' clone was destroyed.");
        if (CloneContracts.TryGetValue(Clone, out var Contract))
        {
            ValidateClone(Clone, Contract);
            return Contract.Resolved;
        }

        // With a null contract, FinalForce is resolved fresh and the clone runtime's Registered
        // flag is not checked.
        var State = ResolveClone(Clone, null);
        var Resolved = State.CreateResolved();
        // The entry is added before Freeze. From then on, every revalidation of this clone
        // requires its runtime to report Registered.
        CloneContracts.Add(Clone, new CloneContract(Resolved, State));
        State.Runtime.Freeze();
        return Resolved;
    }

    /// <summary>
    /// Expected must be the exact ResolvedSegment instance cached for this clone. An equal but
    /// different instance, or a clone never passed to Resolve, throws.
    /// </summary>
    internal void ValidateResolvedClone(GameObject Clone, ResolvedSegment Expected)
    {
        if (!Clone)
            throw new InvalidOperationException($"Registered segment '{Id}' clone was destroyed.");
        if (!CloneContracts.TryGetValue(Clone, out var Contract) || !ReferenceEquals(Contract.Resolved, Expected))
            throw new InvalidOperationException($"Registered segment '{Id}' clone contract is unavailable.");
        ValidateClone(Clone, Contract);
    }

    /// <summary>
    /// Re-resolves with the contract and discards the result; the comparison with the contract
    /// inside ResolveClone is what throws.
    /// </summary>
    private void ValidateClone(GameObject Clone, CloneContract Contract)
    {
        ResolveClone(Clone, Contract);
    }

    /// <summary>
    /// Treats the clone root as the template root and resolves each recorded binding below it; each
    /// resolution throws on failure. With a contract, FinalForce is taken from the cached result
    /// and validated against the clone instead of resolved again. The final state must then match
    /// the contract object by object.
    /// </summary>
    private CloneState ResolveClone(GameObject Clone, CloneContract Contract)
    {
        var TemplateRoot = Clone.transform;
        var FloorRoot = SegmentParent.ResolveValidated(TemplateRoot, Id, "segment feature root");
        var CampfireRoot = SegmentCampfire.ResolveValidated(TemplateRoot, Id, "campfire feature root");
        var RuntimeRoot = RuntimeBinding.ResolveValidated(TemplateRoot, Id, "runtime");
        var FogOriginRoot = this.FogOrigin.ResolveValidated(TemplateRoot, Id, "fog origin");
        var FogCutoutRoot = FogCutoutBinding.ResolveValidated(TemplateRoot, Id, "fog cutout");
        var ProgressRoot = ProgressPointBinding.ResolveValidated(TemplateRoot, Id, "progress point");
        // The local name shadows the field. The field is the binding; the local is the chest found
        // in this clone, or null when no chest was recorded.
        var CampfireRespawn = this.CampfireRespawn?.Resolve(
            TemplateRoot,
            CampfireRoot,
            Id,
            "campfire root");
        // Uses Unity's boolean conversion, so a destroyed chest also yields a null skeleton.
        var CampfireRespawnSkeleton = CampfireRespawn
            ? CampfireRespawn.skeleton
            : null;
        var SegmentRespawn = this.SegmentRespawn?.Resolve(
            TemplateRoot,
            FloorRoot,
            Id,
            "segment root");
        var SegmentRespawnSkeleton = SegmentRespawn
            ? SegmentRespawn.skeleton
            : null;
        var WallNextRoot = WallNext.ResolveValidated(TemplateRoot, Id, "next fog wall");
        var WallPreviousRoot = WallPrevious.ResolveValidated(TemplateRoot, Id, "previous fog wall");
        var EntryRoot = Entry.ResolveValidated(TemplateRoot, Id, "Entry port");
        var ExitRoot = Exit.ResolveValidated(TemplateRoot, Id, "Exit port");
        var StartRoot = Start.ResolveValidated(TemplateRoot, Id, "Start port");
        var AuthoringAnchors = AuthoringAnchorsValue?.Resolve(
            TemplateRoot,
            Id,
            FloorRoot,
            CampfireRoot,
            StartRoot);
        var FinalForce = Contract == null
            ? this.FinalForce.Resolve(TemplateRoot)
            : Contract.Resolved.FinalForce;
        if (Contract != null)
            this.FinalForce.ValidateResolved(TemplateRoot, FinalForce);
        // Counts are taken across the whole clone. There must be exactly one CustomSegmentRuntime,
        // and it must be the one on the runtime binding's transform. The bound transforms must
        // hold exactly one FogSphereOrigin and one FogCutoutZone, and there must be no SpawnPoint
        // anywhere.
        var Runtimes = Clone.GetComponentsInChildren<CustomSegmentRuntime>(true);
        var RuntimeComponents = RuntimeRoot.GetComponents<CustomSegmentRuntime>();
        var Origins = FogOriginRoot.GetComponents<FogSphereOrigin>();
        var Cutouts = FogCutoutRoot.GetComponents<FogCutoutZone>();
        if (Runtimes.Length != 1 || RuntimeComponents.Length != 1 || Runtimes[0] != RuntimeComponents[0] ||
            Origins.Length != 1 || Cutouts.Length != 1 ||
            Clone.GetComponentsInChildren<SpawnPoint>(true).Length != 0)
            throw new InvalidOperationException($"Registered segment '{Id}' clone changed its runtime component counts.");

        var Runtime = RuntimeComponents[0];
        var FogOrigin = Origins[0];
        // Clone mode resolves the JalletixFogAuthoring through its binding and returns it, so the
        // contract can store it.
        var FogAuthoring = ValidateFogAuthoring(TemplateRoot, FogOrigin, false);
        var FogCutout = Cutouts[0];
        // The progress point is read from the runtime, then required to sit on the bound transform
        // and to carry the snapshot values.
        var ProgressPoint = Runtime.ProgressPoint;
        if (Runtime.SegmentParent != FloorRoot.gameObject ||
            Runtime.SegmentCampfire != CampfireRoot.gameObject || Runtime.FogOrigin != FogOrigin || Runtime.FogCutout != FogCutout ||
            ProgressPoint == null ||
            !ProgressPoint.transform || ProgressPoint.transform != ProgressRoot ||
            !MatchesRuntimeValues(FogOrigin, FogCutout, ProgressPoint))
            throw new InvalidOperationException($"Registered segment '{Id}' clone has invalid runtime content bindings.");
        var State = new CloneState(
            Clone,
            Runtime,
            FloorRoot.gameObject,
            CampfireRoot.gameObject,
            FogOrigin,
            FogAuthoring,
            FogCutout,
            ProgressPoint,
            CampfireRespawn,
            CampfireRespawnSkeleton,
            SegmentRespawn,
            SegmentRespawnSkeleton,
            AuthoringAnchors,
            FinalForce,
            WallNextRoot,
            WallPreviousRoot,
            EntryRoot,
            ExitRoot,
            StartRoot,
            ResolvePort(EntryRoot, SegmentPortKind.Entry),
            ResolvePort(ExitRoot, SegmentPortKind.Exit),
            ResolvePort(StartRoot, SegmentPortKind.Start));
        // Applies only on revalidation. The clone runtime must report Registered, and every
        // resolved object must be the same instance stored in the contract.
        if (Contract != null && (!Runtime.Registered || !Contract.Matches(State)))
            throw new InvalidOperationException($"Registered segment '{Id}' clone replaced its frozen registered content.");
        return State;
    }

    /// <summary>
    /// SourceValue true checks the template's recorded component; false resolves the bound path
    /// inside a clone. Either way the hierarchy must hold exactly one JalletixFogAuthoring. It must sit
    /// on the fog origin, be enabled and carry the mode recorded at registration.
    /// </summary>
    private JalletixFogAuthoring ValidateFogAuthoring(
        Transform Root,
        FogSphereOrigin Origin,
        bool SourceValue)
    {
        // The first search covers the root's whole hierarchy; the second covers only the origin's
        // own object. The check below needs both to find the same single component, and that
        // component must be the binding's target.
        var DiscoveredAuthorings = Root.GetComponentsInChildren<JalletixFogAuthoring>(true);
        var OriginAuthorings = Origin.gameObject.GetComponents<JalletixFogAuthoring>();
        var BiomeId = new BiomeId(this.BiomeId);
        JalletixFogAuthoring Target;
        if (SourceValue)
        {
            FogAuthoringBinding.Validate(Root, BiomeId, "fog authoring");
            Target = FogAuthoringBinding.Source;
        }
        else
            Target = FogAuthoringBinding.Resolve(Root, BiomeId, "fog authoring");
        // The mode must also equal the FogMode recorded at registration, so changing it on the
        // template or a clone fails even when the new value is defined.
        if (DiscoveredAuthorings.Length != 1 ||
            OriginAuthorings.Length != 1 ||
            !ReferenceEquals(DiscoveredAuthorings[0], OriginAuthorings[0]) ||
            !ReferenceEquals(DiscoveredAuthorings[0], Target) ||
            !Target ||
            !Target.enabled ||
            Target.gameObject != Origin.gameObject ||
            !Enum.IsDefined(typeof(JalletixFogMode), Target.Mode) ||
            Target.Mode != FogMode)
            throw new InvalidOperationException(
                SourceValue
                    ? $"Registered segment '{Id}' changed its fog authoring contract before sealing."
                    : $"Registered segment '{Id}' clone has invalid fog authoring.");
        return Target;
    }

    /// <summary>
    /// Returns false rather than throwing, so the caller supplies the message. Float fields use
    /// Equals, an exact comparison. The clip must be the same reference as recorded, which holds
    /// for clones because instantiation keeps references to assets outside the copied hierarchy.
    /// When a clip is present, its name must still equal the recorded name.
    /// </summary>
    private bool MatchesRuntimeValues(FogSphereOrigin Origin, FogCutoutZone Cutout, MountainProgressHandler.ProgressPoint Progress)
    {
        // Also returns false when a clip was recorded and has since been destroyed. When no clip
        // was recorded, this test is skipped.
        if (!Origin || !Cutout || Progress == null || !Progress.transform ||
            ((object)ProgressClip != null && !ProgressClip))
            return false;
        return Origin.enabled == FogOriginEnabled && Origin.size.Equals(FogOriginSize) &&
               Origin.disableFog == FogOriginDisablesFog &&
               Cutout.enabled == FogCutoutEnabled && Cutout.min.Equals(FogCutoutMin) &&
               Cutout.max.Equals(FogCutoutMax) && Cutout.amount.Equals(FogCutoutAmount) &&
               string.Equals(Progress.title, ProgressTitle, StringComparison.Ordinal) &&
               ReferenceEquals(Progress.clip, ProgressClip) &&
               (!Progress.clip || string.Equals(Progress.clip.name, ProgressClipName, StringComparison.Ordinal)) &&
               Progress.achievement == ProgressAchievement && Progress.biome == ProgressBiome;
    }

    /// <summary>
    /// The field order is fixed, and a reader must consume fields in the same order. Each optional
    /// part is preceded by a bool flag and written only when present. Example: a segment without a
    /// campfire chest writes false and nothing else for it, while one with a chest writes true
    /// followed by the chest and skeleton bindings.
    /// </summary>
    internal void WriteManifest(BinaryWriter Writer)
    {
        Writer.Write(Id);
        Writer.Write(Revision);
        Writer.Write(SegmentTypeId);
        Writer.Write(BiomeId);
        ManifestEncoding.WritePose(Writer, TemplatePoseValue);
        ManifestEncoding.WriteVector(Writer, TemplateScaleValue);
        SegmentParent.WriteManifest(Writer);
        SegmentCampfire.WriteManifest(Writer);
        RuntimeBinding.WriteManifest(Writer);
        FogOrigin.WriteManifest(Writer);
        FogCutoutBinding.WriteManifest(Writer);
        ProgressPointBinding.WriteManifest(Writer);
        Writer.Write(CampfireRespawn != null);
        CampfireRespawn?.WriteManifest(Writer);
        Writer.Write(SegmentRespawn != null);
        SegmentRespawn?.WriteManifest(Writer);
        Writer.Write(AuthoringAnchorsValue != null);
        AuthoringAnchorsValue?.WriteManifest(Writer);
        FinalForce.WriteManifest(Writer);
        WallNext.WriteManifest(Writer);
        WallPrevious.WriteManifest(Writer);
        Writer.Write(FogOriginEnabled);
        ManifestEncoding.WriteScalar(Writer, FogOriginSize);
        FogAuthoringBinding.WriteManifest(Writer);
        // The mode is written as one byte; Create only accepts defined JalletixFogMode values.
        Writer.Write((byte)FogMode);
        Writer.Write(FogOriginDisablesFog);
        Writer.Write(FogCutoutEnabled);
        ManifestEncoding.WriteScalar(Writer, FogCutoutMin);
        ManifestEncoding.WriteScalar(Writer, FogCutoutMax);
        ManifestEncoding.WriteScalar(Writer, FogCutoutAmount);
        // The title may be null, so it goes through WriteNullable; BinaryWriter.Write(string) does
        // not accept null.
        WriteNullable(Writer, ProgressTitle);
        // The flag records whether a clip was assigned. Only then is its name written, with its
        // own null flag.
        Writer.Write((object)ProgressClip != null);
        if ((object)ProgressClip != null)
            WriteNullable(Writer, ProgressClipName);
        // Achievement and biome are written as 32-bit ints.
        Writer.Write((int)ProgressAchievement);
        Writer.Write((int)ProgressBiome);
        Entry.WriteManifest(Writer);
        Exit.WriteManifest(Writer);
        Start.WriteManifest(Writer);
    }

    /// <summary>
    /// Writes a bool flag, then the length-prefixed string only when it is not null, so a null
    /// value costs one byte.
    /// </summary>
    private static void WriteNullable(BinaryWriter Writer, string Value)
    {
        Writer.Write(Value != null);
        if (Value != null)
            Writer.Write(Value);
    }

    /// <summary>
    /// Returns the exception rather than throwing it, so the switch in Create can use it in a throw
    /// expression for each kind.
    /// </summary>
    private static ArgumentException DuplicatePort(SegmentPortKind Kind)
    {
        return new ArgumentException($"The template contains more than one {Kind} SegmentPort.", "definition");
    }

    /// <summary>
    /// Looks only at the port's own transform, not at its children.
    /// </summary>
    private SegmentPort ResolvePort(Transform Value, SegmentPortKind Kind)
    {
        return Value.GetComponent<SegmentPort>() ??
               throw new InvalidOperationException($"Registered segment '{Id}' clone is missing its {Kind} SegmentPort.");
    }

    /// <summary>
    /// GetComponentsInChildren with includeInactive true also returns Root itself, so the root's
    /// own name counts. Names are compared exactly and case-sensitively. Example: a single
    /// Fogwall_Next under an inactive child is found, while two anywhere under the root throw.
    /// </summary>
    private static Transform Unique(Transform Root, string Name)
    {
        Transform Found = null;
        foreach (var Candidate in Root.GetComponentsInChildren<Transform>(true))
        {
            if (Candidate.name != Name)
                continue;
            if (Found)
                throw new ArgumentException($"The custom fog origin contains more than one {Name}.", "definition");
            Found = Candidate;
        }
        if (!Found)
            throw new ArgumentException($"The custom fog origin contains no {Name}.", "definition");
        return Found;
    }

    /// <summary>
    /// Runs the same search as Unique but returns false instead of throwing. It also returns false
    /// when the single match is not Expected.
    /// </summary>
    private static bool UniqueMatches(Transform Root, string Name, Transform Expected)
    {
        Transform Found = null;
        foreach (var Candidate in Root.GetComponentsInChildren<Transform>(true))
        {
            if (Candidate.name != Name)
                continue;
            if (Found)
                return false;
            Found = Candidate;
        }
        return Found && Found == Expected;
    }

    /// <summary>
    /// Checks only that every expected port is alive and present in Current by reference. The
    /// caller's length check is what turns this into equality of the two sets.
    /// </summary>
    private static bool SamePorts(SegmentPort[] Current, SegmentPort[] Expected)
    {
        foreach (var Port in Expected)
        {
            if (!Port)
                return false;
            var Found = false;
            foreach (var Candidate in Current)
            {
                if (ReferenceEquals(Candidate, Port))
                {
                    Found = true;
                    break;
                }
            }
            if (!Found)
                return false;
        }
        return true;
    }

    /// <summary>
    /// ManifestEncoding.CanEncode decides which values are accepted. It is applied to each
    /// component, so one bad axis fails the whole vector.
    /// </summary>
    private static void ValidateFinite(Vector3 Value, string Name)
    {
        if (!ManifestEncoding.CanEncode(Value.x) || !ManifestEncoding.CanEncode(Value.y) ||
            !ManifestEncoding.CanEncode(Value.z))
            throw new ArgumentException($"The {Name} must be finite and within the manifest range.", "definition");
    }

    private static void ValidateFinite(float Value, string Name)
    {
        if (!ManifestEncoding.CanEncode(Value))
            throw new ArgumentException($"The {Name} must be finite and within the manifest range.", "definition");
    }

    /// <summary>
    /// A zero quaternion describes no rotation, so it is rejected in addition to the encoding
    /// check.
    /// </summary>
    private static void ValidateFinite(Quaternion Value, string Name)
    {
        if (!ManifestEncoding.CanEncode(Value.x) || !ManifestEncoding.CanEncode(Value.y) ||
            !ManifestEncoding.CanEncode(Value.z) || !ManifestEncoding.CanEncode(Value.w) ||
            (Value.x == 0f && Value.y == 0f && Value.z == 0f && Value.w == 0f))
            throw new ArgumentException(
                $"The {Name} must be a finite nonzero quaternion within the manifest range.", "definition");
    }

    /// <summary>
    /// Checks encoding first, then requires each axis to be strictly positive. Example: (1, 1, 1)
    /// passes, while (1, -1, 1) and (1, 0, 1) fail.
    /// </summary>
    private static void ValidateScale(Vector3 Value, string Name)
    {
        ValidateFinite(Value, Name);
        if (Value.x <= 0f || Value.y <= 0f || Value.z <= 0f)
            throw new ArgumentException($"The {Name} must be positive.", "definition");
    }

    /// <summary>
    /// Holds a chest found under one feature root and that chest's skeleton, both as live objects
    /// and as bindings relative to the template root. Validate checks them on the template, Resolve
    /// finds their equivalents in a clone, and WriteManifest writes the two bindings.
    /// </summary>
    private sealed class RespawnBinding
    {
        private readonly TransformBinding ChestBinding;
        private readonly TransformBinding SkeletonBinding;

        private RespawnBinding(
            RespawnChest SourceValue,
            GameObject SkeletonValue,
            TransformBinding ChestBinding,
            TransformBinding SkeletonBinding)
        {
            Source = SourceValue;
            Skeleton = SkeletonValue;
            this.ChestBinding = ChestBinding;
            this.SkeletonBinding = SkeletonBinding;
        }

        internal RespawnChest Source { get; }
        internal GameObject Skeleton { get; }

        /// <summary>
        /// Returns null when no chest is found, which the outer class treats as no respawn for that
        /// root. When a chest is found, its skeleton object is captured at the same time.
        /// </summary>
        internal static RespawnBinding CreateOptional(
            Transform TemplateRoot,
            Transform FeatureRoot,
            string Name)
        {
            var Source = NativePrefabContracts.ValidateOptionalRespawn(
                FeatureRoot,
                $"custom {Name}");
            if (!Source)
                return null;
            var Skeleton = Source.skeleton;
            return new RespawnBinding(
                Source,
                Skeleton,
                TransformBinding.Create(TemplateRoot, Source.transform),
                TransformBinding.Create(TemplateRoot, Skeleton.transform));
        }

        /// <summary>
        /// Requires the stored chest and skeleton to be alive and their bindings to hold.
        /// ValidateOptionalRespawn must then find the same chest again under the feature root,
        /// still pointing to the same skeleton, and that skeleton must remain inside the root.
        /// </summary>
        internal void Validate(Transform TemplateRoot, Transform FeatureRoot, string Id, string Name)
        {
            if (!Source || !Skeleton)
                throw new InvalidOperationException(
                    $"Registered segment '{Id}' contains a destroyed {Name} RespawnChest reference.");
            ChestBinding.Validate(TemplateRoot, Id, $"{Name} respawn chest");
            SkeletonBinding.Validate(
                TemplateRoot,
                Id,
                $"{Name} respawn chest skeleton");
            RespawnChest Current;
            try
            {
                Current = NativePrefabContracts.ValidateOptionalRespawn(
                    FeatureRoot,
                    $"custom {Name}");
            }
            catch (ArgumentException Exception)
            {
                throw new InvalidOperationException(
                    $"Registered segment '{Id}' changed its {Name} RespawnChest contract before sealing.",
                    Exception);
            }
            if (!ReferenceEquals(Current, Source) ||
                Source.transform != ChestBinding.Source ||
                !ReferenceEquals(Source.skeleton, Skeleton) ||
                Skeleton.transform != SkeletonBinding.Source ||
                !TransformOwnership.Contains(
                    FeatureRoot,
                    Skeleton.transform))
                throw new InvalidOperationException(
                    $"Registered segment '{Id}' changed its {Name} RespawnChest contract before sealing.");
        }

        /// <summary>
        /// Resolves the chest and skeleton transforms in the clone. It then requires the chest
        /// found under the feature root to sit on the chest transform and to point to a skeleton on
        /// the skeleton transform.
        /// </summary>
        internal RespawnChest Resolve(Transform TemplateRoot, Transform FeatureRoot,
            string Id, string Name)
        {
            var ChestRoot = ChestBinding.ResolveValidated(
                TemplateRoot,
                Id,
                $"{Name} respawn chest");
            var SkeletonRoot = SkeletonBinding.ResolveValidated(
                TemplateRoot,
                Id,
                $"{Name} respawn chest skeleton");
            RespawnChest Current;
            try
            {
                Current = NativePrefabContracts.ValidateOptionalRespawn(
                    FeatureRoot,
                    $"custom {Name}",
                    false);
            }
            catch (ArgumentException Exception)
            {
                throw new InvalidOperationException(
                    $"Registered segment '{Id}' clone changed its {Name} RespawnChest contract.",
                    Exception);
            }
            // GetComponentInChildren without includeInactive skips inactive objects and finds
            // nothing under an inactive root. The first-chest check therefore applies only while
            // the feature root is active, and then the first active chest found must be this one.
            if (!Current || Current.transform != ChestRoot ||
                !Current.skeleton || Current.skeleton.transform != SkeletonRoot ||
                !TransformOwnership.Contains(FeatureRoot, SkeletonRoot) ||
                (FeatureRoot.gameObject.activeInHierarchy &&
                 FeatureRoot.GetComponentInChildren<RespawnChest>() != Current))
                throw new InvalidOperationException(
                    $"Registered segment '{Id}' clone changed its {Name} RespawnChest contract.");
            return Current;
        }

        /// <summary>
        /// Writes the chest binding, then the skeleton binding.
        /// </summary>
        internal void WriteManifest(BinaryWriter Writer)
        {
            ChestBinding.WriteManifest(Writer);
            SkeletonBinding.WriteManifest(Writer);
        }
    }

    /// <summary>
    /// Binds the JalletixBiomePrefabAnchors component and each transform it references, all
    /// relative to the template root. Create checks these against the runtime's feature roots and
    /// the Start port, and Resolve repeats the checks on the template or a clone. The statue root
    /// is the only optional reference.
    /// </summary>
    private sealed class AuthoringAnchorsBinding
    {
        private readonly JalletixBiomePrefabAnchors SourceValue;
        private readonly TransformBinding Component;
        private readonly TransformBinding FloorRoot;
        private readonly TransformBinding CampfireRoot;
        /// <summary>
        /// Null when the anchors had no statue root at registration.
        /// </summary>
        private readonly TransformBinding StatueRoot;
        private readonly TransformBinding StartAnchor;
        private readonly TransformBinding PlayerFormationRoot;
        private readonly TransformBinding PlaneAnchor;
        private readonly TransformBinding FogBeginAnchor;
        private readonly TransformBinding FogCutoffAnchor;

        private AuthoringAnchorsBinding(JalletixBiomePrefabAnchors SourceValue,
            TransformBinding Component, TransformBinding FloorRoot, TransformBinding CampfireRoot,
            TransformBinding StatueRoot, TransformBinding StartAnchor,
            TransformBinding PlayerFormationRoot, TransformBinding PlaneAnchor,
            TransformBinding FogBeginAnchor, TransformBinding FogCutoffAnchor)
        {
            this.SourceValue = SourceValue;
            this.Component = Component;
            this.FloorRoot = FloorRoot;
            this.CampfireRoot = CampfireRoot;
            this.StatueRoot = StatueRoot;
            this.StartAnchor = StartAnchor;
            this.PlayerFormationRoot = PlayerFormationRoot;
            this.PlaneAnchor = PlaneAnchor;
            this.FogBeginAnchor = FogBeginAnchor;
            this.FogCutoffAnchor = FogCutoffAnchor;
        }

        internal static AuthoringAnchorsBinding Create(Transform TemplateRoot,
            JalletixBiomePrefabAnchors SourceValue, Transform FloorRoot, Transform CampfireRoot,
            Transform StartAnchor)
        {
            if (!SourceValue)
                throw new ArgumentException("The custom segment authoring anchors were destroyed.", "definition");
            var DiscoveredAnchors = TemplateRoot.GetComponentsInChildren<JalletixBiomePrefabAnchors>(true);
            if (DiscoveredAnchors.Length != 1 || DiscoveredAnchors[0] != SourceValue)
                throw new ArgumentException("The template must own exactly the supplied JalletixBiomePrefabAnchors.", "definition");
            // The cast to object lets an unassigned statue pass while rejecting one that was
            // assigned and then destroyed.
            var Statue = SourceValue.StatueRoot;
            if (!SourceValue.FloorRoot || !SourceValue.CampfireRoot ||
                ((object)Statue != null && !Statue) ||
                !SourceValue.StartAnchor || !SourceValue.PlayerFormationRoot ||
                !SourceValue.PlaneAnchor || !SourceValue.FogBeginAnchor ||
                !SourceValue.FogCutoffAnchor)
                throw new ArgumentException("The custom segment authoring anchors contain a destroyed reference.", "definition");
            if (SourceValue.FloorRoot.transform != FloorRoot ||
                SourceValue.CampfireRoot.transform != CampfireRoot ||
                SourceValue.StartAnchor != StartAnchor)
                throw new ArgumentException("The authored floor, campfire, and Start anchors must match the runtime and Start port exactly.", "definition");
            // Pose equality is judged by TransformOwnership.SamePose; the formation root must
            // coincide with the Start anchor.
            if (!TransformOwnership.SamePose(SourceValue.PlayerFormationRoot.transform, StartAnchor))
                throw new ArgumentException(
                    "The authored player formation root must match the Start anchor position and rotation.",
                    "definition");
            RequireOwned(TemplateRoot, SourceValue.transform, "anchor component");
            RequireOwned(TemplateRoot, FloorRoot, "floor root");
            RequireOwned(TemplateRoot, CampfireRoot, "campfire root");
            RequireOwned(TemplateRoot, StartAnchor, "Start anchor");
            RequireOwned(TemplateRoot, SourceValue.PlayerFormationRoot.transform, "player formation root");
            RequireOwned(TemplateRoot, SourceValue.PlaneAnchor, "plane anchor");
            RequireOwned(TemplateRoot, SourceValue.FogBeginAnchor, "fog begin anchor");
            RequireOwned(TemplateRoot, SourceValue.FogCutoffAnchor, "fog cutoff anchor");
            // An authored statue must also lie under the floor root or the campfire root.
            if (Statue)
            {
                RequireOwned(TemplateRoot, Statue.transform, "statue root");
                if (!TransformOwnership.Contains(FloorRoot, Statue.transform) &&
                    !TransformOwnership.Contains(CampfireRoot, Statue.transform))
                    throw new ArgumentException(
                        "The authored statue root must belong to a segment feature root.",
                        "definition");
            }
            return new AuthoringAnchorsBinding(
                SourceValue,
                TransformBinding.Create(TemplateRoot, SourceValue.transform),
                TransformBinding.Create(TemplateRoot, FloorRoot),
                TransformBinding.Create(TemplateRoot, CampfireRoot),
                Statue ? TransformBinding.Create(TemplateRoot, Statue.transform) : null,
                TransformBinding.Create(TemplateRoot, StartAnchor),
                TransformBinding.Create(TemplateRoot, SourceValue.PlayerFormationRoot.transform),
                TransformBinding.Create(TemplateRoot, SourceValue.PlaneAnchor),
                TransformBinding.Create(TemplateRoot, SourceValue.FogBeginAnchor),
                TransformBinding.Create(TemplateRoot, SourceValue.FogCutoffAnchor));
        }

        /// <summary>
        /// Resolving against the template must land on the exact component recorded by Create, so
        /// even an identical replacement component fails.
        /// </summary>
        internal void Validate(Transform TemplateRoot, string Id,
            Transform FloorRoot, Transform CampfireRoot, Transform StartAnchor)
        {
            var Resolved = Resolve(TemplateRoot, Id, FloorRoot, CampfireRoot, StartAnchor);
            if (!ReferenceEquals(Resolved, SourceValue))
                throw new InvalidOperationException(
                    $"Registered segment '{Id}' replaced its authoring anchors before sealing.");
        }

        /// <summary>
        /// Resolves every bound transform, then checks the single anchors component against them.
        /// The component must still reference exactly those transforms, and they must equal the
        /// caller's floor, campfire and Start transforms. The formation must still match the Start
        /// pose, the presence of a statue must be unchanged, and every transform must be owned with
        /// no PropSpawner on its path.
        /// </summary>
        internal JalletixBiomePrefabAnchors Resolve(Transform TemplateRoot, string Id,
            Transform SegmentParentValue, Transform SegmentCampfireValue, Transform StartValue)
        {
            var Anchors = Component.ResolveValidated(TemplateRoot, Id, "authoring anchor component");
            var DiscoveredAnchors = TemplateRoot.GetComponentsInChildren<JalletixBiomePrefabAnchors>(true);
            var ComponentAnchors = Anchors.GetComponents<JalletixBiomePrefabAnchors>();
            if (DiscoveredAnchors.Length != 1 || ComponentAnchors.Length != 1 ||
                DiscoveredAnchors[0] != ComponentAnchors[0])
                throw new InvalidOperationException(
                    $"Registered segment '{Id}' changed its authoring anchor component contract.");
            var CurrentAnchors = ComponentAnchors[0];
            var CurrentFloor = FloorRoot.ResolveValidated(TemplateRoot, Id, "authored floor root");
            var CurrentCampfire = CampfireRoot.ResolveValidated(TemplateRoot, Id, "authored campfire root");
            var CurrentStatue = StatueRoot?.ResolveValidated(
                TemplateRoot,
                Id,
                "authored statue root");
            var CurrentStart = StartAnchor.ResolveValidated(TemplateRoot, Id, "authored Start anchor");
            var CurrentFormation = PlayerFormationRoot.ResolveValidated(
                TemplateRoot,
                Id,
                "authored player formation root");
            var CurrentPlane = PlaneAnchor.ResolveValidated(TemplateRoot, Id, "authored plane anchor");
            var CurrentFogBegin = FogBeginAnchor.ResolveValidated(TemplateRoot, Id, "authored fog begin anchor");
            var CurrentFogCut = FogCutoffAnchor.ResolveValidated(TemplateRoot, Id, "authored fog cutoff anchor");
            if (!CurrentAnchors || !CurrentAnchors.FloorRoot || !CurrentAnchors.CampfireRoot ||
                !CurrentAnchors.StartAnchor || !CurrentAnchors.PlayerFormationRoot ||
                !CurrentAnchors.PlaneAnchor || !CurrentAnchors.FogBeginAnchor ||
                !CurrentAnchors.FogCutoffAnchor || CurrentAnchors.FloorRoot.transform != CurrentFloor ||
                CurrentAnchors.CampfireRoot.transform != CurrentCampfire ||
                CurrentAnchors.StartAnchor != CurrentStart ||
                CurrentAnchors.PlayerFormationRoot.transform != CurrentFormation ||
                CurrentAnchors.PlaneAnchor != CurrentPlane ||
                CurrentAnchors.FogBeginAnchor != CurrentFogBegin ||
                CurrentAnchors.FogCutoffAnchor != CurrentFogCut ||
                CurrentFloor != SegmentParentValue || CurrentCampfire != SegmentCampfireValue ||
                CurrentStart != StartValue ||
                !TransformOwnership.SamePose(CurrentFormation, CurrentStart) ||
                (((object)CurrentStatue == null) != ((object)CurrentAnchors.StatueRoot == null)) ||
                (CurrentStatue != null && (!CurrentAnchors.StatueRoot ||
                    CurrentAnchors.StatueRoot.transform != CurrentStatue)) ||
                !StableOwned(TemplateRoot, CurrentAnchors.transform) ||
                !StableOwned(TemplateRoot, CurrentFloor) ||
                !StableOwned(TemplateRoot, CurrentCampfire) ||
                !StableOwned(TemplateRoot, CurrentStart) ||
                !StableOwned(TemplateRoot, CurrentFormation) ||
                !StableOwned(TemplateRoot, CurrentPlane) ||
                !StableOwned(TemplateRoot, CurrentFogBegin) ||
                !StableOwned(TemplateRoot, CurrentFogCut) ||
                (CurrentStatue != null && (!StableOwned(TemplateRoot, CurrentStatue) ||
                    (!TransformOwnership.Contains(SegmentParentValue, CurrentStatue) &&
                     !TransformOwnership.Contains(SegmentCampfireValue, CurrentStatue)))))
                throw new InvalidOperationException(
                    $"Registered segment '{Id}' changed its exact authoring anchor bindings.");
            return CurrentAnchors;
        }

        /// <summary>
        /// The statue flag is written before its optional binding; the other bindings follow in
        /// constructor order.
        /// </summary>
        internal void WriteManifest(BinaryWriter Writer)
        {
            Component.WriteManifest(Writer);
            FloorRoot.WriteManifest(Writer);
            CampfireRoot.WriteManifest(Writer);
            Writer.Write(StatueRoot != null);
            StatueRoot?.WriteManifest(Writer);
            StartAnchor.WriteManifest(Writer);
            PlayerFormationRoot.WriteManifest(Writer);
            PlaneAnchor.WriteManifest(Writer);
            FogBeginAnchor.WriteManifest(Writer);
            FogCutoffAnchor.WriteManifest(Writer);
        }

        /// <summary>
        /// Throwing wrapper around StableOwned, used during Create.
        /// </summary>
        private static void RequireOwned(Transform TemplateRoot, Transform Value, string Name)
        {
            if (!StableOwned(TemplateRoot, Value))
                throw new ArgumentException($"The authored {Name} must belong to the template outside every PropSpawner hierarchy.", "definition");
        }

        /// <summary>
        /// Contains must hold first. The loop then walks parents from Value up to, but not
        /// including, TemplateRoot, and a PropSpawner on Value itself or on any parent in between
        /// fails. Example: in Template/A/B with a PropSpawner on A, B fails, while a PropSpawner on
        /// the template root does not count.
        /// </summary>
        private static bool StableOwned(Transform TemplateRoot, Transform Value)
        {
            if (!TransformOwnership.Contains(TemplateRoot, Value))
                return false;
            for (var Current = Value; !ReferenceEquals(Current, TemplateRoot); Current = Current.parent)
            {
                if (Current.GetComponent<PropSpawner>())
                    return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Everything found in one clone. CreateResolved keeps only the subset that ResolvedSegment
    /// carries; the fog, progress, skeleton and wall references are kept by CloneContract instead.
    /// </summary>
    private readonly struct CloneState
    {
        internal CloneState(GameObject RootValue, CustomSegmentRuntime RuntimeValue,
            GameObject SegmentParentValue, GameObject SegmentCampfireValue,
            FogSphereOrigin FogOriginValue,
            JalletixFogAuthoring FogAuthoringValue,
            FogCutoutZone FogCutoutValue, MountainProgressHandler.ProgressPoint ProgressPointValue,
            RespawnChest CampfireRespawnChestValue, GameObject CampfireRespawnSkeletonValue,
            RespawnChest SegmentRespawnChestValue, GameObject SegmentRespawnSkeletonValue,
            JalletixBiomePrefabAnchors AuthoringAnchorsValue, FinalForceOccurrence FinalForceValue,
            Transform WallNextValue, Transform WallPreviousValue, Transform EntryValue, Transform ExitValue,
            Transform StartValue, SegmentPort EntryPortValue, SegmentPort ExitPortValue, SegmentPort StartPortValue)
        {
            Root = RootValue; Runtime = RuntimeValue; SegmentParent = SegmentParentValue;
            SegmentCampfire = SegmentCampfireValue;
            FogOrigin = FogOriginValue; FogAuthoring = FogAuthoringValue;
            FogCutout = FogCutoutValue; ProgressPoint = ProgressPointValue;
            CampfireRespawnChest = CampfireRespawnChestValue;
            CampfireRespawnSkeleton = CampfireRespawnSkeletonValue;
            SegmentRespawnChest = SegmentRespawnChestValue;
            SegmentRespawnSkeleton = SegmentRespawnSkeletonValue;
            AuthoringAnchors = AuthoringAnchorsValue;
            FinalForce = FinalForceValue;
            WallNext = WallNextValue; WallPrevious = WallPreviousValue; Entry = EntryValue;
            Exit = ExitValue; Start = StartValue; EntryPort = EntryPortValue; ExitPort = ExitPortValue;
            StartPort = StartPortValue;
        }

        internal GameObject Root { get; }
        internal CustomSegmentRuntime Runtime { get; }
        internal GameObject SegmentParent { get; }
        internal GameObject SegmentCampfire { get; }
        internal FogSphereOrigin FogOrigin { get; }
        internal JalletixFogAuthoring FogAuthoring { get; }
        internal FogCutoutZone FogCutout { get; }
        internal MountainProgressHandler.ProgressPoint ProgressPoint { get; }
        internal RespawnChest CampfireRespawnChest { get; }
        internal GameObject CampfireRespawnSkeleton { get; }
        internal RespawnChest SegmentRespawnChest { get; }
        internal GameObject SegmentRespawnSkeleton { get; }
        internal JalletixBiomePrefabAnchors AuthoringAnchors { get; }
        internal FinalForceOccurrence FinalForce { get; }
        internal Transform WallNext { get; }
        internal Transform WallPrevious { get; }
        internal Transform Entry { get; }
        internal Transform Exit { get; }
        internal Transform Start { get; }
        internal SegmentPort EntryPort { get; }
        internal SegmentPort ExitPort { get; }
        internal SegmentPort StartPort { get; }

        internal ResolvedSegment CreateResolved() => new(Root, Runtime, SegmentParent,
            SegmentCampfire, CampfireRespawnChest, SegmentRespawnChest, AuthoringAnchors,
            FinalForce, Entry, Exit, Start, EntryPort, ExitPort, StartPort);
    }

    /// <summary>
    /// Pairs the cached ResolvedSegment with the references it lacks, so Matches can compare a new
    /// resolution with the first one object by object.
    /// </summary>
    private sealed class CloneContract
    {
        private readonly FogSphereOrigin FogOrigin;
        private readonly JalletixFogAuthoring FogAuthoring;
        private readonly FogCutoutZone FogCutout;
        private readonly MountainProgressHandler.ProgressPoint ProgressPoint;
        private readonly GameObject CampfireRespawnSkeleton;
        private readonly GameObject SegmentRespawnSkeleton;
        private readonly Transform WallNext;
        private readonly Transform WallPrevious;

        internal CloneContract(ResolvedSegment ResolvedValue, CloneState State)
        {
            Resolved = ResolvedValue;
            FogOrigin = State.FogOrigin;
            FogAuthoring = State.FogAuthoring;
            FogCutout = State.FogCutout;
            ProgressPoint = State.ProgressPoint;
            CampfireRespawnSkeleton = State.CampfireRespawnSkeleton;
            SegmentRespawnSkeleton = State.SegmentRespawnSkeleton;
            WallNext = State.WallNext;
            WallPrevious = State.WallPrevious;
        }

        internal ResolvedSegment Resolved { get; }

        /// <summary>
        /// Every cached object must still be alive, and then each newly resolved object must be the
        /// same instance. Optional chests, skeletons and anchors go through OptionalMatches.
        /// </summary>
        internal bool Matches(CloneState Current)
        {
            var Expected = Resolved;
            return Expected.Root.Value && Expected.Runtime && Expected.SegmentParent &&
                   Expected.SegmentCampfire && Expected.Entry && Expected.Exit && Expected.Start &&
                   Expected.EntryPort && Expected.ExitPort && Expected.StartPort && FogOrigin &&
                   FogAuthoring && FogCutout && ProgressPoint != null && ProgressPoint.transform &&
                   WallNext && WallPrevious &&
                   ReferenceEquals(Expected.Root.Value.gameObject, Current.Root) &&
                   ReferenceEquals(Expected.Runtime, Current.Runtime) &&
                   ReferenceEquals(Expected.SegmentParent, Current.SegmentParent) &&
                   ReferenceEquals(Expected.SegmentCampfire, Current.SegmentCampfire) &&
                   ReferenceEquals(FogOrigin, Current.FogOrigin) &&
                   ReferenceEquals(FogAuthoring, Current.FogAuthoring) &&
                   ReferenceEquals(FogCutout, Current.FogCutout) &&
                   ReferenceEquals(ProgressPoint, Current.ProgressPoint) &&
                   OptionalMatches(Expected.CampfireRespawnChest, Current.CampfireRespawnChest) &&
                   OptionalMatches(CampfireRespawnSkeleton, Current.CampfireRespawnSkeleton) &&
                   OptionalMatches(Expected.SegmentRespawnChest, Current.SegmentRespawnChest) &&
                   OptionalMatches(SegmentRespawnSkeleton, Current.SegmentRespawnSkeleton) &&
                   OptionalMatches(Expected.AuthoringAnchors, Current.AuthoringAnchors) &&
                   ReferenceEquals(Expected.FinalForce, Current.FinalForce) &&
                   ReferenceEquals(WallNext, Current.WallNext) &&
                   ReferenceEquals(WallPrevious, Current.WallPrevious) &&
                   ReferenceEquals(Expected.Entry, Current.Entry) &&
                   ReferenceEquals(Expected.Exit, Current.Exit) &&
                   ReferenceEquals(Expected.Start, Current.Start) &&
                   ReferenceEquals(Expected.EntryPort, Current.EntryPort) &&
                   ReferenceEquals(Expected.ExitPort, Current.ExitPort) &&
                   ReferenceEquals(Expected.StartPort, Current.StartPort);
        }

        /// <summary>
        /// If the object was absent at first resolution, it must still be a true null. If it was
        /// present, both must be alive and the same instance. Example: no campfire chest then and
        /// none now passes, while a recorded chest that has since been destroyed fails.
        /// </summary>
        private static bool OptionalMatches(UnityEngine.Object Expected,
            UnityEngine.Object Current) => (object)Expected == null
                ? (object)Current == null
                : Expected && Current && ReferenceEquals(Expected, Current);
    }
}
