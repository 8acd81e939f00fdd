/*
 * Validates authored entity definitions, entity zone sources, fluid definitions and fog shader
 * adapters. Entity and zone checks return the first failing human-readable message, or null when
 * everything passes, while fluid and fog checks throw ArgumentException.
 * JalletixEntityZoneValueContract checks zone metadata before source content. For authored zone
 * sources, the content step hands the prefab's root JalletixEntityAuthoring to
 * JalletixEntityValueContract. JalletixEntityZoneAuthoring forwards generation and clearing to an
 * EntityZoneBinding, which other code must assign before Execute or ExecuteImmediately runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace JALLETIX.Library;

internal static class JalletixEntityValueContract {
    /// <summary>
    /// Unity's implicit bool conversion catches both null and destroyed components. A disabled
    /// component is rejected before any of its fields are read. Otherwise the component's own
    /// transform becomes the owner for the full check.
    /// </summary>
    internal static string Failure(JalletixEntityAuthoring Source) {
        return !Source || !Source.enabled ? "Entity definition must be enabled." : Failure(Source.transform, Source.Id, Source.ModelRoot, Source.InitiallyEnabled, Source.Behavior);
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure wins. The null-model test must come before
    /// the renderer search on the model, because that search dereferences the model.
    /// </summary>
    internal static string Failure(Transform Owner, string Id, GameObject Model, bool InitiallyEnabled, JalletixEntityBehavior Behavior) {
        if (!Owner || !JalletixAuthoringValueContract.IsLocalId(Id)) return "Entity needs an enabled definition with a stable source ID.";
        // Both TransformOwnership checks must accept the model transform relative to the owner, in
        // addition to the model existing.
        if (!Model || !TransformOwnership.Contains(Owner, Model.transform) || !TransformOwnership.DiscoverableWhenActivated(Owner, Model.transform)) return "Entity model must belong to its definition root.";
        // The true argument includes inactive children, so a disabled Hazard definition anywhere
        // under the owner also fails.
        if (Owner.GetComponentInChildren<JalletixHazardAuthoring>(true)) return "Entity cannot also own a Hazard definition.";
        // Plugin behaviors are exempt. Any other behavior fails if a Rigidbody exists anywhere
        // beneath the owner, including on inactive objects.
        if (Behavior is not JalletixPluginEntityBehavior && Owner.GetComponentInChildren<Rigidbody>(true)) return "Native Entity uses its prepared native body, not an additional authored Rigidbody.";
        // Pattern precedence makes a Mushroom Zombie with any renderer fail outright. Beetle and
        // Condor fail only when their Appearance is null.
        if (Model.GetComponentInChildren<Renderer>(true) && Behavior is JalletixMushroomZombieBehavior or JalletixBeetleBehavior { Appearance: null } or JalletixCondorBehavior { Appearance: null }) {
            return "Custom Entity renderers need an admitted Beetle or Condor appearance mapping. Zombie uses native appearance only.";
        }
        // The finite-offset Condor arm precedes the general Condor arm, so a non-finite NestOffset
        // is reported before the appearance check. For plugins, a provider failure hides the
        // definition check. A null Behavior reaches the discard arm and is reported as
        // unsupported.
        string Error = Behavior switch {
            JalletixBeetleBehavior Beetle => JalletixNativeEntityAppearanceValueContract.Failure(Beetle.Appearance),
            JalletixMushroomZombieBehavior => null,
            JalletixCondorBehavior Condor when !JalletixAuthoringValueContract.CanEncode(Condor.NestOffset.x) || !JalletixAuthoringValueContract.CanEncode(Condor.NestOffset.y) || !JalletixAuthoringValueContract.CanEncode(Condor.NestOffset.z) => "Condor nest offset must be finite.",
            JalletixCondorBehavior Condor => JalletixNativeEntityAppearanceValueContract.Failure(Condor.Appearance),
            JalletixPluginEntityBehavior Plugin => JalletixPluginEntityZoneValueContract.ProviderFailure(Plugin.PluginGuid, Plugin.FactoryId, Plugin.Revision) ?? JalletixPluginEntityZoneValueContract.DefinitionFailure(Owner.gameObject, Model, InitiallyEnabled),
            _ => "Entity behavior is unsupported. Select an admitted native recipe or installed factory.",
        };
        // The final check runs only after the behavior check passes. It receives the component
        // found on the owner itself, not on a child, so that value is null when the owner has no
        // JalletixEntityAuthoring.
        return Error ?? JalletixPluginEntityZoneValueContract.CodefreeFailure(Owner.gameObject, Owner.GetComponent<JalletixEntityAuthoring>(), Model);
    }
}

/// <summary>
/// Base type for zone sources held polymorphically through SerializeReference. The protected
/// constructor allows only subclasses to construct it.
/// </summary>
[Serializable] public abstract class JalletixEntityZoneSource { protected JalletixEntityZoneSource() { } }

[Serializable]
public sealed class JalletixBeetleZoneSource : JalletixEntityZoneSource {
    [SerializeReference] public JalletixNativeEntityAppearance Appearance;
    /// <summary>
    /// The Min attribute only constrains inspector editing, so GroundFailure still rejects negative
    /// counts.
    /// </summary>
    [Min(0f)] public int MaximumInitialCount = 15;
    [Range(0, 1)] public float SpawnChance = 1;
    [Range(0, 90)] public float MaximumSlope = 45;
    [Min(0f)] public float MinimumSpacing = 10;
}

[Serializable]
public sealed class JalletixMushroomZombieZoneSource : JalletixEntityZoneSource {
    [Min(0f)] public int MaximumInitialCount = 15;
    [Range(0, 1)] public float SpawnChance = 1;
    [Range(0, 90)] public float MaximumSlope = 45;
    [Min(0f)] public float MinimumSpacing = 10;
    public bool CullRandomly = true;
}

[Serializable]
public sealed class JalletixCondorZoneSource : JalletixEntityZoneSource {
    [SerializeReference] public JalletixNativeEntityAppearance Appearance;
    [Range(0, 1)] public float SpawnChance = 1;
    /// <summary>
    /// Only finiteness is checked for NestPosition; any finite offset is accepted.
    /// </summary>
    public Vector3 NestPosition = new(0, 0, 10);
}

[Serializable]
public sealed class JalletixNativeActorZoneSource : JalletixEntityZoneSource {
    /// <summary>
    /// Enum.IsDefined rejects integer values cast into the enum that name no member.
    /// </summary>
    public JalletixNativeActorProfile Profile;
    /// <summary>
    /// Defaults to zero. Actor zones pass a fixed slope of 90 to GroundFailure, so this contract
    /// places no slope limit on them.
    /// </summary>
    [Min(0f)] public float MinimumSpacing;
    public bool KeepSurfaceTagRules;
    public bool KeepPatchyDistribution;
    [Min(0f)] public int MaximumInitialCount = 10;
    [Range(0, 1)] public float SpawnChance = 1;
}

[Serializable]
public sealed class JalletixAuthoredEntityZoneSource : JalletixEntityZoneSource {
    /// <summary>
    /// Must be a prefab asset, not a scene object, with JalletixEntityAuthoring on its root.
    /// </summary>
    public GameObject Prefab;
    [Min(0f)] public int MaximumInitialCount = 15;
    [Range(0, 1)] public float SpawnChance = 1;
    [Range(0, 90)] public float MaximumSlope = 45;
    [Min(0f)] public float MinimumSpacing = 10;
}

internal static class JalletixEntityZoneValueContract {
    internal static string Failure(JalletixEntityZoneAuthoring Zone) {
        // Metadata must pass first. SourceContentFailure dereferences the authored Prefab and its
        // JalletixEntityAuthoring, and AuthoredFailure is what guarantees both exist.
        return MetadataFailure(Zone) ?? SourceContentFailure(Zone.Source);
    }

    /// <summary>
    /// The ID is checked first, then the volume, then the source. ZoneVolumeFailure returns a tuple
    /// whose second item carries the message. Reading Zone.Source throws rather than returning a
    /// message when the serialized source is missing.
    /// </summary>
    internal static string MetadataFailure(JalletixEntityZoneAuthoring Zone) {
        if (!JalletixAuthoringValueContract.IsLocalId(Zone.Id)) return "Entity Zone ID must be a stable local ID without spaces or path separators.";
        if (JalletixAuthoringValueContract.ZoneVolumeFailure(Zone.Volume) is { } VolumeError) return VolumeError.Item2;
        return SourceMetadataFailure(Zone.Source);
    }

    /// <summary>
    /// Applies the same metadata-before-content order to a bare source that has no zone ID or
    /// volume.
    /// </summary>
    internal static string SourceFailure(JalletixEntityZoneSource Source) {
        return SourceMetadataFailure(Source) ?? SourceContentFailure(Source);
    }

    /// <summary>
    /// Every source that is neither plugin nor authored, including Beetle, Zombie, Condor and
    /// Native Actor sources, goes to the native appearance check.
    /// </summary>
    static string SourceContentFailure(JalletixEntityZoneSource Source) {
        return Source switch {
            JalletixPluginEntityZoneSource Plugin => JalletixPluginEntityZoneValueContract.PrefabFailure(Plugin.Prefab),
            JalletixAuthoredEntityZoneSource Authored => JalletixEntityValueContract.Failure(Authored.Prefab.GetComponent<JalletixEntityAuthoring>()),
            _ => JalletixNativeEntityAppearanceValueContract.Failure(JalletixNativeEntityAppearanceValueContract.Appearance(Source)),
        };
    }

    /// <summary>
    /// Condor guards run in order: chance, then nest position. A Condor with SpawnChance 1.2 stops
    /// at the first guard. Condor has no count, slope or spacing, so a passing Condor returns null.
    /// </summary>
    static string SourceMetadataFailure(JalletixEntityZoneSource Source) {
        return Source switch {
            JalletixBeetleZoneSource Beetle => GroundFailure(Beetle.MaximumInitialCount, Beetle.SpawnChance, Beetle.MaximumSlope, Beetle.MinimumSpacing),
            JalletixMushroomZombieZoneSource Zombie => GroundFailure(Zombie.MaximumInitialCount, Zombie.SpawnChance, Zombie.MaximumSlope, Zombie.MinimumSpacing),
            JalletixCondorZoneSource Condor when !JalletixAuthoringValueContract.CanEncode(Condor.SpawnChance) || Condor.SpawnChance is < 0 or > 1 => "Condor spawn chance must be finite and between 0 and 1.",
            JalletixCondorZoneSource Condor when !JalletixAuthoringValueContract.CanEncode(Condor.NestPosition.x) || !JalletixAuthoringValueContract.CanEncode(Condor.NestPosition.y) || !JalletixAuthoringValueContract.CanEncode(Condor.NestPosition.z) => "Condor nest position must be finite.",
            JalletixCondorZoneSource => null,
            JalletixNativeActorZoneSource Actor when !Enum.IsDefined(typeof(JalletixNativeActorProfile), Actor.Profile) => "Native Actor Zone profile is unsupported.",
            JalletixNativeActorZoneSource Actor => GroundFailure(Actor.MaximumInitialCount, Actor.SpawnChance, 90, Actor.MinimumSpacing),
            JalletixPluginEntityZoneSource Plugin => JalletixPluginEntityZoneValueContract.MetadataFailure(Plugin),
            JalletixAuthoredEntityZoneSource Authored => AuthoredFailure(Authored),
            _ => "Entity Zone source is unsupported. Select a native source or installed plugin factory.",
        };
    }

    static string AuthoredFailure(JalletixAuthoredEntityZoneSource Source) {
        // A valid scene means the object lives in a scene, so only prefab assets pass.
        // TryGetComponent inspects the root object only.
        if (!Source.Prefab || Source.Prefab.scene.IsValid() || !Source.Prefab.TryGetComponent(out JalletixEntityAuthoring Authoring)) return "Authored Entity source needs a prefab with one root Entity definition.";
        if (!Authoring.InitiallyEnabled) return "Authored Entity Zone requires an initially enabled definition.";
        // With Condor behavior, MaximumInitialCount 2 fails, while 0 or 1 continues to the ground
        // checks.
        if (Authoring.Behavior is JalletixCondorBehavior && Source.MaximumInitialCount > 1) return "The native Condor Zone supports at most one initial Condor.";
        return GroundFailure(Source.MaximumInitialCount, Source.SpawnChance, Source.MaximumSlope, Source.MinimumSpacing);
    }

    /// <summary>
    /// Returns the first failing rule. For example, Count 3, Chance 0.5, Slope 95 and Spacing 10
    /// returns the slope message. CanEncode is needed alongside the range patterns because NaN
    /// makes both comparisons false and would otherwise pass the range test.
    /// </summary>
    internal static string GroundFailure(int Count, float Chance, float Slope, float Spacing) {
        if (Count < 0) return "Entity initial count must be nonnegative.";
        if (!JalletixAuthoringValueContract.CanEncode(Chance) || Chance is < 0 or > 1) return "Entity spawn chance must be finite and between 0 and 1.";
        if (!JalletixAuthoringValueContract.CanEncode(Slope) || Slope is < 0 or > 90) return "Entity maximum slope must be finite and between 0 and 90 degrees.";
        return !JalletixAuthoringValueContract.CanEncode(Spacing) || Spacing < 0 ? "Entity minimum spacing must be finite and nonnegative." : null;
    }
}

[DisallowMultipleComponent, AddComponentMenu("JALLETIX/Spawning/Entity Zone")]
public sealed class JalletixEntityZoneAuthoring : LevelGenStep {
    public string Id => IdValue;
    public Transform OutputRoot => OutputRootValue;
    /// <summary>
    /// Rebuilt from the four serialized bundle fields on every access.
    /// </summary>
    public JalletixZoneVolume Volume => new(BundleShape, BundleCenter, BundleSize, BundleRadius);
    /// <summary>
    /// Throws when the stored value is null or is not a zone source, instead of returning null.
    /// </summary>
    public JalletixEntityZoneSource Source => BundleSourceValue as JalletixEntityZoneSource ?? throw JalletixBundleSerialization.Missing(nameof(BundleSourceValue));
    public override IEnumerator Execute() => RequireBinding().Generate();
    public override void ExecuteImmediately() => RequireBinding().GenerateImmediately();
    public override void Clear() => Binding?.Clear();

    /// <summary>
    /// Lets a binding release its appearance when the component is destroyed. Nothing happens when
    /// no binding was assigned.
    /// </summary>
    void OnDestroy() => Binding?.ReleaseAppearance();
    /// <summary>
    /// Not serialized. It stays null until other code assigns it.
    /// </summary>
    internal EntityZoneBinding Binding;

    EntityZoneBinding RequireBinding() => Binding ?? throw new InvalidOperationException($"Entity Zone '{Id}' has no occurrence-owned recipe.");

    [SerializeField] string IdValue = string.Empty;
    [SerializeField, HideInInspector] JalletixZoneShape BundleShape;
    [SerializeField, HideInInspector] Vector3 BundleCenter;
    [SerializeField, HideInInspector] Vector3 BundleSize;
    [SerializeField, HideInInspector] float BundleRadius;
    /// <summary>
    /// Typed as object, so the Source getter performs the type check.
    /// </summary>
    [SerializeReference, HideInInspector] object BundleSourceValue;
    [SerializeField, HideInInspector] Transform OutputRootValue;
}

/// <summary>
/// Marker component with no members. The empty menu path hides it from the Add Component menu.
/// </summary>
[DisallowMultipleComponent, AddComponentMenu("")]
public sealed class JalletixEnvironmentPresetRoot : MonoBehaviour;

/// <summary>
/// Marker component with no members.
/// </summary>
[DisallowMultipleComponent, AddComponentMenu("JALLETIX/Spawning/Final Generation")]
public sealed class JALLETIXFinalGeneration : MonoBehaviour;

[Serializable]
public abstract class JalletixFluidInteraction {
    /// <summary>
    /// The private protected constructor limits subclasses to this assembly.
    /// </summary>
    private protected JalletixFluidInteraction() { }
    public abstract JalletixFluidBehavior Behavior { get; }
}

[Serializable]
public sealed class JalletixWaterInteraction : JalletixFluidInteraction {
    /// <summary>
    /// Shallow and deep multipliers for water. Validate requires all water values to be
    /// nonnegative.
    /// </summary>
    public const float DefaultMovementShallow = 0.6f;
    public const float DefaultMovementDeep = 0.3f;
    public const float DefaultAnimationShallow = 0.7f;
    public const float DefaultAnimationDeep = 0.25f;
    public override JalletixFluidBehavior Behavior => JalletixFluidBehavior.Water;
    public float MovementShallow = DefaultMovementShallow;
    public float MovementDeep = DefaultMovementDeep;
    public float AnimationShallow = DefaultAnimationShallow;
    public float AnimationDeep = DefaultAnimationDeep;
    public float MovementJumping = 1;
    public float JumpMultiplier = 1;
    public bool DisableSprintJump;
}

[Serializable]
public sealed class JalletixLavaInteraction : JalletixFluidInteraction {
    /// <summary>
    /// Lava defaults. Validate requires HeatRate to be strictly positive but allows Heat to be
    /// zero.
    /// </summary>
    public const float DefaultHeatRate = 0.1f;
    public const float DefaultHeat = 0.008f;
    public override JalletixFluidBehavior Behavior => JalletixFluidBehavior.Lava;
    public float HeatRate = DefaultHeatRate;
    public float Heat = DefaultHeat;
    public bool IsKiln;
}

[Serializable]
public sealed class JalletixVisualFluidInteraction : JalletixFluidInteraction {
    /// <summary>
    /// Carries no tuning values. The fluid definition instead requires Custom materials and no
    /// Native presentation for this behavior.
    /// </summary>
    public override JalletixFluidBehavior Behavior => JalletixFluidBehavior.VisualOnly;
}

[CreateAssetMenu(menuName = "JALLETIX/Effects/Fluid Definition", fileName = "Fluid")]
public sealed class JalletixFluidDefinition : ScriptableObject {
    public string DisplayName => DisplayNameValue;
    [SerializeField] string DisplayNameValue = "Fluid";
    [SerializeField, HideInInspector] JalletixFluidBehavior BundleBehavior;
    [SerializeField, HideInInspector] float BundleMovementShallow;
    [SerializeField, HideInInspector] float BundleMovementDeep;
    [SerializeField, HideInInspector] float BundleAnimationShallow;
    [SerializeField, HideInInspector] float BundleAnimationDeep;
    [SerializeField, HideInInspector] float BundleMovementJumping;
    [SerializeField, HideInInspector] float BundleJumpMultiplier;
    [SerializeField, HideInInspector] bool BundleDisableSprintJump;
    [SerializeField, HideInInspector] float BundleHeatRate;
    [SerializeField, HideInInspector] float BundleHeat;
    [SerializeField, HideInInspector] bool BundleIsKiln;
    public JalletixFluidBehavior Behavior => BundleBehavior;
    public float MovementShallow => BundleMovementShallow;
    public float MovementDeep => BundleMovementDeep;
    public float AnimationShallow => BundleAnimationShallow;
    public float AnimationDeep => BundleAnimationDeep;
    public float MovementJumping => BundleMovementJumping;
    public float JumpMultiplier => BundleJumpMultiplier;
    public bool DisableSprintJump => BundleDisableSprintJump;
    public float HeatRate => BundleHeatRate;
    public float Heat => BundleHeat;
    public bool IsKiln => BundleIsKiln;

    [SerializeField] JalletixFluidMaterialMode ZoneMaterialModeValue;
    [SerializeField] Material ZoneMaterialValue;
    [SerializeField] JalletixFluidMaterialMode FlowMaterialModeValue;
    [SerializeField] Material FlowMaterialValue;
    public JalletixFluidMaterialMode ZoneMaterialMode => ZoneMaterialModeValue;
    public Material ZoneMaterial => ZoneMaterialValue;
    public JalletixFluidMaterialMode FlowMaterialMode => FlowMaterialModeValue;
    public Material FlowMaterial => FlowMaterialValue;

    [SerializeField] JalletixFlowOutput LandingValue = JalletixFlowOutput.Native;
    [SerializeField] GameObject LandingPrefabValue;
    [SerializeField] JalletixFlowOutput SplashValue = JalletixFlowOutput.Native;
    [SerializeField] GameObject SplashPrefabValue;
    [SerializeField] JalletixFlowOutput SamplesValue = JalletixFlowOutput.Native;
    [SerializeField] GameObject SamplesPrefabValue;
    [SerializeField] JalletixFlowOutput DetailsValue = JalletixFlowOutput.Native;
    [SerializeField] GameObject[] DetailsPrefabsValue = Array.Empty<GameObject>();
    public JalletixFlowOutput Landing => LandingValue;
    public GameObject LandingPrefab => LandingPrefabValue;
    public JalletixFlowOutput Splash => SplashValue;
    public GameObject SplashPrefab => SplashPrefabValue;
    public JalletixFlowOutput Samples => SamplesValue;
    public GameObject SamplesPrefab => SamplesPrefabValue;
    public JalletixFlowOutput Details => DetailsValue;
    public GameObject[] DetailsPrefabs => DetailsPrefabsValue;

    /// <summary>
    /// Throws ArgumentException at the first violated rule. For example, a VisualOnly fluid whose
    /// Landing is Native passes the material checks and then throws at the VisualOnly rule.
    /// </summary>
    public void Validate() {
        // Names may be at most 128 characters. An undefined enum value stored in BundleBehavior is
        // rejected.
        if (string.IsNullOrWhiteSpace(DisplayName) || DisplayName.Length > 128 || Behavior is not (JalletixFluidBehavior.Water or JalletixFluidBehavior.Lava or JalletixFluidBehavior.VisualOnly)) {
            throw new ArgumentException("Fluid Definition name or behavior is invalid.");
        }
        ValidateMaterial(ZoneMaterialMode, ZoneMaterial);
        ValidateMaterial(FlowMaterialMode, FlowMaterial);
        ValidateOutput(Landing, LandingPrefab);
        ValidateOutput(Splash, SplashPrefab);
        ValidateOutput(Samples, SamplesPrefab);
        // The null test comes first so later Length reads cannot fail. Custom needs 1 to 256
        // prefabs, and Native or None need an empty array, so None with one prefab throws.
        if (DetailsPrefabs == null || Details is not (JalletixFlowOutput.Native or JalletixFlowOutput.Custom or JalletixFlowOutput.None) || (Details == JalletixFlowOutput.Custom && DetailsPrefabs is not { Length: > 0 and <= 256 }) || (Details != JalletixFlowOutput.Custom && DetailsPrefabs.Length != 0)) {
            throw new ArgumentException("Fluid Definition details selection has a conflicting or missing payload.");
        }
        // A non-Custom selection already has an empty array here, so this loop only does work for
        // Custom details.
        foreach (GameObject Prefab in DetailsPrefabs) if (!Prefab) throw new ArgumentException("Fluid Definition detail prefab is missing.");
        // Inherited materials are rejected here too, since only Custom is accepted for VisualOnly.
        if (Behavior == JalletixFluidBehavior.VisualOnly && (ZoneMaterialMode != JalletixFluidMaterialMode.Custom || FlowMaterialMode != JalletixFluidMaterialMode.Custom || Landing == JalletixFlowOutput.Native || Splash == JalletixFlowOutput.Native || Samples == JalletixFlowOutput.Native || Details == JalletixFlowOutput.Native)) {
            throw new ArgumentException("Visual Only fluid requires Custom materials and Custom or None presentation.");
        }
        if (Behavior == JalletixFluidBehavior.Water && (!Nonnegative(MovementShallow) || !Nonnegative(MovementDeep) || !Nonnegative(AnimationShallow) || !Nonnegative(AnimationDeep) || !Nonnegative(MovementJumping) || !Nonnegative(JumpMultiplier))) {
            throw new ArgumentException("Fluid Definition water movement or animation value is invalid.");
        }
        // A HeatRate of zero passes Nonnegative, so it is rejected separately.
        if (Behavior == JalletixFluidBehavior.Lava && (!Nonnegative(Heat) || !Nonnegative(HeatRate) || HeatRate == 0)) {
            throw new ArgumentException("Fluid Definition lava heat values are invalid.");
        }
    }

    static void ValidateMaterial(JalletixFluidMaterialMode Mode, Material Material) {
        // Native must carry no material. Custom and Inherited both need a material that has a
        // shader. Any material present is then checked for its override payload.
        if (Mode is not (JalletixFluidMaterialMode.Native or JalletixFluidMaterialMode.Custom or JalletixFluidMaterialMode.Inherited) || (Mode == JalletixFluidMaterialMode.Native && Material) || (Mode != JalletixFluidMaterialMode.Native && (!Material || !Material.shader))) throw new ArgumentException("Fluid Definition material selection has a conflicting or missing payload.");
        if (Material) JalletixNativeFlowSettings.ValidateMaterialOverridesPayload(Material);
    }

    static void ValidateOutput(JalletixFlowOutput Choice, GameObject Prefab) {
        // Custom needs a prefab, while Native and None must leave the prefab empty.
        if (Choice is not (JalletixFlowOutput.Native or JalletixFlowOutput.Custom or JalletixFlowOutput.None) || (Choice == JalletixFlowOutput.Custom && !Prefab) || (Choice != JalletixFlowOutput.Custom && Prefab)) throw new ArgumentException("Fluid Definition output selection has a conflicting or missing payload.");
    }

    /// <summary>
    /// Both conditions must hold. NaN already fails the comparison, and CanEncode applies its own
    /// rejection on top.
    /// </summary>
    static bool Nonnegative(float Value) => Value >= 0 && JalletixAuthoringValueContract.CanEncode(Value);
}

[DisallowMultipleComponent, AddComponentMenu("JALLETIX/Effects/Fog")]
public sealed class JalletixFogAuthoring : MonoBehaviour {
    public JalletixFogMode Mode => mode;
    [SerializeField] JalletixFogMode mode;
}

[Serializable]
public sealed class JalletixFogShaderAdapter {
    [SerializeField] Shader OriginalShaderValue;
    [SerializeField] Shader FogShaderValue;
    [SerializeField] JalletixFogShaderAdapterKind KindValue;
    [SerializeField] byte[] PreparedContentValue = Array.Empty<byte>();
    /// <summary>
    /// ToArray copies the span, so each adapter owns its own receipt bytes.
    /// </summary>
    JalletixFogShaderAdapter(Shader OriginalShader, Shader FogShader, ReadOnlySpan<byte> PreparedContent, JalletixFogShaderAdapterKind Kind = JalletixFogShaderAdapterKind.Wrapped) { OriginalShaderValue = OriginalShader; FogShaderValue = FogShader; PreparedContentValue = PreparedContent.ToArray(); KindValue = Kind; }

    public Shader OriginalShader => OriginalShaderValue;
    public Shader FogShader => FogShaderValue;
    /// <summary>
    /// Exposes the stored array as a read-only span without copying it.
    /// </summary>
    public ReadOnlySpan<byte> PreparedContent => PreparedContentValue;
    public JalletixFogShaderAdapterKind Kind => KindValue;

    /// <summary>
    /// Makes three passes over the list. The first checks type, identity and duplicates. The second
    /// cross-checks wrapped adapters. The third copies everything into new instances. The second
    /// loop's implicit cast cannot fail, because the first pass already threw on any wrong type.
    /// </summary>
    internal static JalletixFogShaderAdapter[] Capture(IReadOnlyList<object> Source) {
        if (Source == null || Source.Count == 0) return Array.Empty<JalletixFogShaderAdapter>();
        HashSet<Shader> OriginalShaders = new();
        HashSet<Shader> FogShaders = new();
        foreach (object Entry in Source) {
            if (Entry is not JalletixFogShaderAdapter Adapter) throw new ArgumentException("A compiled fog shader adapter is missing or has the wrong type.");
            Validate(Adapter.OriginalShader, Adapter.FogShader, Adapter.PreparedContent, Adapter.Kind);
            // Original and fog shaders are tracked in separate sets, so a LayeredDirect adapter,
            // whose two shaders are equal, passes alone. Two LayeredDirect adapters would share
            // the layered shader and fail.
            if (!OriginalShaders.Add(Adapter.OriginalShader) || !FogShaders.Add(Adapter.FogShader)) throw new ArgumentException("Fog shader adapters contain duplicate shader references.");
        }
        // For example, adapter A wraps S1 into F1 and adapter B wraps S2 into S1. B's fog shader
        // S1 is already an original, so Capture throws. LayeredDirect entries are skipped because
        // their fog shader is their original by design.
        foreach (JalletixFogShaderAdapter Entry in Source) if (Entry.Kind == JalletixFogShaderAdapterKind.Wrapped && OriginalShaders.Contains(Entry.FogShader)) throw new ArgumentException("A wrapped fog shader cannot also be an original shader.");
        JalletixFogShaderAdapter[] Result = new JalletixFogShaderAdapter[Source.Count];
        for (int Index = 0; Index < Result.Length; ++Index) {
            JalletixFogShaderAdapter Entry = (JalletixFogShaderAdapter)Source[Index];
            // Each result is a new adapter with its own copied receipt, so it shares no byte array
            // with the source entries.
            Result[Index] = new(Entry.OriginalShader, Entry.FogShader, Entry.PreparedContent, Entry.Kind);
        }
        return Result;
    }

    static void Validate(Shader OriginalShader, Shader FogShader, ReadOnlySpan<byte> PreparedContent, JalletixFogShaderAdapterKind Kind) {
        // Wrapped needs two different shaders. LayeredDirect needs the same shader on both sides,
        // and that shader must carry the layered surface name.
        if (!OriginalShader || !FogShader || Kind is not (JalletixFogShaderAdapterKind.Wrapped or JalletixFogShaderAdapterKind.LayeredDirect) || (Kind == JalletixFogShaderAdapterKind.Wrapped && OriginalShader == FogShader) || (Kind == JalletixFogShaderAdapterKind.LayeredDirect && (OriginalShader != FogShader || OriginalShader.name != "JALLETIX/Surfaces/Layered"))) throw new ArgumentException("A fog shader adapter has an invalid wrapped or direct shader identity.");
        if (PreparedContent.Length != 32) throw new ArgumentException("A fog shader preparation receipt must contain 32 bytes.");
    }
}
