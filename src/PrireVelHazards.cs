/*
 * Defines hazard and hazard-zone authoring components, their polymorphic behavior and source data,
 * and the value contracts that check them. Behaviors and sources are stored through
 * SerializeReference as object and cast on read. The getters throw whatever
 * JalletixBundleSerialization.Missing returns when the stored reference is absent or of the wrong
 * type. Each contract method returns null when the data is valid, or the message of the first rule
 * that fails. Components forward enable, disable and destroy to an internal Binding when one is
 * set. The hazard zone's generation steps also need that binding.
 */
using System;
using System.Collections;
using UnityEngine;

namespace JALLETIX.Library
{
    [DisallowMultipleComponent]
    [AddComponentMenu("JALLETIX/Spawning/Hazard")]
    public sealed class JalletixHazardAuthoring : MonoBehaviour
    {
        [SerializeField] [HideInInspector] string IdValue = string.Empty;
        [SerializeField] bool InitiallyEnabledValue = true;
        [SerializeField] GameObject ModelRootValue;
        /// <summary>
        /// This is typed as object so the serializer can keep any subclass. The Behavior getter
        /// restores the type and throws instead of returning null.
        /// </summary>
        [SerializeReference] [HideInInspector] object BundleBehavior;
        /// <summary>
        /// Binding is assigned by other code. While it is null, the three lifecycle callbacks do
        /// nothing.
        /// </summary>
        internal HazardInstance Binding;
        public string Id => IdValue;
        public GameObject ModelRoot => ModelRootValue;
        public bool InitiallyEnabled => InitiallyEnabledValue;
        public JalletixHazardBehavior Behavior => BundleBehavior as JalletixHazardBehavior
            ?? throw JalletixBundleSerialization.Missing(nameof(BundleBehavior));
        void OnDisable() { Binding?.Suspend(); }
        void OnEnable() { Binding?.Resume(); }
        void OnDestroy() { Binding?.Retire(); }
    }

    [Serializable]
    public abstract class JalletixHazardBehavior
    {
        /// <summary>
        /// A private protected constructor lets only types in this assembly derive, so the behavior
        /// subclasses form a closed set.
        /// </summary>
        private protected JalletixHazardBehavior() { }
    }

    [Serializable]
    public sealed class JalletixContactInjuryBehavior : JalletixHazardBehavior
    {
        /// <summary>
        /// ContactFailure sets the rules for this collider: one solid, enabled, owned collider on
        /// its GameObject, with no Rigidbody.
        /// </summary>
        public Collider Contact;
        [Min(0)] public float InjuryAmount = 0.15f;
        [Min(0)] public float CooldownSeconds = 1f;
        public bool PreventFallDamage = true;
        [Min(0)] public float Knockback;
        [Min(0)] public float RagdolledKnockback;
        /// <summary>
        /// ContactFailure checks this again, because the Range attribute only limits inspector
        /// edits.
        /// </summary>
        [Range(0, 1)] public float ForwardBias;
        public bool KnockbackOnlyWhenStanding;
    }

    [Serializable]
    public sealed class JalletixPluginHazardBehavior : JalletixHazardBehavior
    {
        /// <summary>
        /// These three strings go unchanged to
        /// JalletixPluginEntityZoneValueContract.ProviderFailure.
        /// </summary>
        public string PluginGuid = string.Empty;
        public string FactoryId = string.Empty;
        public string Revision = string.Empty;
    }

    [DisallowMultipleComponent]
    [AddComponentMenu("")]
    public sealed class JalletixHazardContact : MonoBehaviour
    {
        [SerializeField] [HideInInspector] JalletixHazardAuthoring DefinitionValue;
        /// <summary>
        /// Like the definition component, this forwards its lifecycle to the same kind of
        /// HazardInstance binding whenever one is set.
        /// </summary>
        internal HazardInstance Binding;
        public JalletixHazardAuthoring Definition => DefinitionValue;
        void OnDisable() { Binding?.Suspend(); }
        void OnEnable() { Binding?.Resume(); }
        void OnDestroy() { Binding?.Retire(); }
    }

    internal static class JalletixHazardValueContract
    {
        /// <summary>
        /// The Unity bool check catches both null and destroyed components. Source.Behavior can
        /// throw rather than return a message if the serialized behavior is missing.
        /// </summary>
        internal static string Failure(JalletixHazardAuthoring Source)
        {
            if (!Source || !Source.enabled) return "Hazard definition must be enabled.";
            return Failure(Source.transform, Source.Id, Source.ModelRoot, Source.InitiallyEnabled, Source.Behavior);
        }

        internal static string Failure(Transform Owner, string Id, GameObject Model, bool InitiallyEnabled,
            JalletixHazardBehavior Behavior)
        {
            // The owner and ID come first, then the model must sit under the owner and be
            // discoverable once activated.
            if (!Owner || !JalletixAuthoringValueContract.IsLocalId(Id)) return "Hazard needs an enabled definition with a stable local ID.";
            if (!Model || !TransformOwnership.Contains(Owner, Model.transform)
                || !TransformOwnership.DiscoverableWhenActivated(Owner, Model.transform)) return "Hazard needs an active owned model.";
            // The search includes inactive children and the owner itself, so any Entity definition
            // anywhere in the hierarchy fails.
            if (Owner.GetComponentInChildren<JalletixEntityAuthoring>(true)) return "Hazard cannot also own an Entity definition.";
            // Type patterns never match null, so a null Behavior passed to this overload reaches
            // the default message.
            switch (Behavior)
            {
                case JalletixContactInjuryBehavior contact:
                    return ContactFailure(Owner, Model, contact);
                case JalletixArrowShooterBehavior:
                case JalletixMovingSawBehavior:
                case JalletixSpikeTrapBehavior:
                    return JalletixMechanicalHazardValueContract.Failure(Owner, Model, Behavior);
                case JalletixPluginHazardBehavior plugin:
                    // The model must be a child object distinct from the owner. The provider check
                    // runs first, and the definition check runs only if the provider check returns
                    // null.
                    if (!InitiallyEnabled || Model == Owner.gameObject)
                        return "Plugin Hazard needs an initially enabled definition and a separate owned model child.";
                    return JalletixPluginEntityZoneValueContract.ProviderFailure(plugin.PluginGuid, plugin.FactoryId, plugin.Revision)
                        ?? JalletixPluginEntityZoneValueContract.DefinitionFailure(Owner.gameObject, Model, InitiallyEnabled);
                default:
                    return "Hazard behavior is unsupported. Select an admitted profile.";
            }
        }

        /// <summary>
        /// This repeats the owner and model check so it can also be called on its own.
        /// </summary>
        internal static string ContactFailure(Transform Owner, GameObject Model, JalletixContactInjuryBehavior Behavior)
        {
            if (!Owner || !Model || !TransformOwnership.Contains(Owner, Model.transform)
                || !TransformOwnership.DiscoverableWhenActivated(Owner, Model.transform))
                return "Hazard needs an active owned model.";
            Collider collider = Behavior.Contact;
            // The collider must exist, be enabled, be solid rather than a trigger, have no
            // attached Rigidbody, be owned and discoverable, and be the only Collider on its
            // GameObject.
            if (!collider || !collider.enabled || collider.isTrigger || collider.attachedRigidbody
                || !TransformOwnership.Contains(Owner, collider.transform)
                || !TransformOwnership.DiscoverableWhenActivated(Owner, collider.transform) || collider.GetComponents<Collider>().Length != 1)
                return "Contact Injury needs one enabled owned solid collider without a Rigidbody.";
            // A MeshCollider counts only when it has a shared mesh assigned.
            if (!(collider is BoxCollider || collider is SphereCollider || collider is CapsuleCollider
                || (collider is MeshCollider mesh && mesh.sharedMesh)))
                return "Contact Injury collider must be a Box, Sphere, Capsule or static Mesh collider.";
            // Any such component anywhere under the owner, including inactive ones, rejects the
            // hazard.
            if (Owner.GetComponentInChildren<Rigidbody>(true) || Owner.GetComponentInChildren<Animator>(true)
                || Owner.GetComponentInChildren<Animation>(true) || Owner.GetComponentInChildren<SkinnedMeshRenderer>(true))
                return "Contact Injury supports stationary rigid geometry only.";
            // Only components on the collider's own GameObject are scanned for the interface.
            foreach (MonoBehaviour behavior in collider.GetComponents<MonoBehaviour>())
                if (behavior is ICollisionModifierEvent)
                    return "Contact Injury collider must not contain native contact callbacks.";
            // All four amounts pass through Nonnegative. ForwardBias also has to fall inside 0 to
            // 1 inclusive.
            if (!Nonnegative(Behavior.InjuryAmount) || !Nonnegative(Behavior.CooldownSeconds)
                || !Nonnegative(Behavior.Knockback) || !Nonnegative(Behavior.RagdolledKnockback)
                || !JalletixAuthoringValueContract.CanEncode(Behavior.ForwardBias)
                || Behavior.ForwardBias < 0f || Behavior.ForwardBias > 1f)
                return "Contact Injury amounts must be finite and nonnegative; Forward Bias must be between zero and one.";
            // This runs last, so returning null here means every earlier rule passed. The first
            // enabled, discoverable renderer with a shared mesh ends the search.
            foreach (MeshRenderer renderer in Model.GetComponentsInChildren<MeshRenderer>(true))
                if (renderer.enabled && TransformOwnership.DiscoverableWhenActivated(Model.transform, renderer.transform)
                    && renderer.TryGetComponent(out MeshFilter filter) && filter.sharedMesh) return null;
            return "Contact Injury model needs an enabled rigid mesh renderer.";
        }

        /// <summary>
        /// NaN would also fail the &gt;= 0 comparison.
        /// </summary>
        private static bool Nonnegative(float Value) { return JalletixAuthoringValueContract.CanEncode(Value) && Value >= 0f; }
    }

    [Serializable]
    public abstract class JalletixHazardZoneSource
    {
        /// <summary>
        /// This constructor is protected, unlike the hazard behavior's, so outside assemblies can
        /// derive. SourceFailure still rejects any type it does not list.
        /// </summary>
        protected JalletixHazardZoneSource() { }
    }

    [Serializable]
    public sealed class JalletixTornadoZoneSource : JalletixHazardZoneSource
    {
        [Min(0)] public int MaximumAlive = 1;
        /// <summary>
        /// By default the tornado gets three points along local X at −5, 0 and 5.
        /// </summary>
        public Vector3[] Points = { new Vector3(-5f, 0f, 0f), Vector3.zero, new Vector3(5f, 0f, 0f) };
    }

    [Serializable]
    public sealed class JalletixTumbleweedZoneSource : JalletixHazardZoneSource
    {
        [Min(0)] public int MaximumAlive = 4;
        public Vector3 SpawnOffset = Vector3.up;
        public Vector3[] Positions = { Vector3.zero };
    }

    [Serializable]
    public sealed class JalletixEruptionZoneSource : JalletixHazardZoneSource
    {
        [Range(0, 4)] public float Frequency = 1f;
        [Min(0)] public float ActivationPadding = 20f;
    }

    [Serializable]
    public sealed class JalletixAuthoredHazardZoneSource : JalletixHazardZoneSource
    {
        public GameObject Prefab;
        [Min(0)] public int MaximumInitialCount = 15;
        [Range(0, 1)] public float SpawnChance = 1f;
        [Range(0, 90)] public float MaximumSlope = 45f;
        [Min(0)] public float MinimumSpacing = 10f;
    }

    internal static class JalletixHazardZoneValueContract
    {
        /// <summary>
        /// The ID is checked before the volume and source.
        /// </summary>
        internal static string Failure(JalletixHazardZoneAuthoring Zone)
        {
            if (!JalletixAuthoringValueContract.IsLocalId(Zone.Id)) return "Hazard Zone ID must be a stable local ID without spaces or path separators.";
            JalletixZoneVolume volume = Zone.Volume;
            return SourceFailure(Zone.Source, volume.Shape, volume.Center, volume.Size, volume.Radius);
        }

        internal static string SourceFailure(JalletixHazardZoneSource Source, JalletixZoneShape Shape, Vector3 Center,
            Vector3 Size, float Radius)
        {
            // The volume is rebuilt from its parts so this overload can validate values that are
            // not yet on a component. A failing volume stops the check before the source type is
            // examined.
            JalletixZoneVolume volume = new JalletixZoneVolume(Shape, Center, Size, Radius);
            (string Field, string Message)? volumeFailure = JalletixAuthoringValueContract.ZoneVolumeFailure(volume);
            if (volumeFailure.HasValue) return volumeFailure.Value.Message;
            switch (Source)
            {
                // Tornado points are tested as they are. Tumbleweed positions are tested after
                // adding SpawnOffset.
                case JalletixTornadoZoneSource source: return PointsFailure(volume, source.Points, source.MaximumAlive, Vector3.zero);
                case JalletixTumbleweedZoneSource source: return PointsFailure(volume, source.Positions, source.MaximumAlive, source.SpawnOffset);
                case JalletixEruptionZoneSource source: return EruptionFailure(source, Shape);
                case JalletixAuthoredHazardZoneSource source:
                    return AuthoredFailure(source);
                default: return "Hazard Zone source is unsupported. Select a native source or authored Hazard prefab.";
            }
        }

        private static string EruptionFailure(JalletixEruptionZoneSource Source, JalletixZoneShape Shape)
        {
            // Only a box passes. The frequency bounds match the Range attribute, and padding is
            // capped at 10000.
            if (Shape != JalletixZoneShape.Box) return "Eruption zones use a box: eruptions rise out of its bottom face.";
            if (!JalletixAuthoringValueContract.CanEncode(Source.Frequency) || Source.Frequency < 0f || Source.Frequency > 4f)
                return "Eruption frequency must be between 0 and 4.";
            if (!JalletixAuthoringValueContract.CanEncode(Source.ActivationPadding) || Source.ActivationPadding < 0f || Source.ActivationPadding > 10000f)
                return "Eruption activation padding must be between 0 and 10000.";
            return null;
        }

        private static string AuthoredFailure(JalletixAuthoredHazardZoneSource Source)
        {
            // A prefab asset has an invalid scene, so scene instances are rejected. The Hazard
            // definition must be on the prefab root.
            if (!Source.Prefab || Source.Prefab.scene.IsValid() || !Source.Prefab.TryGetComponent(out JalletixHazardAuthoring definition))
                return "Authored Hazard source needs a prefab with one root Hazard definition.";
            // Ground placement rules run first. Only if they pass is the prefab's own definition
            // validated in full, and that check requires the definition to be enabled.
            return JalletixEntityZoneValueContract.GroundFailure(Source.MaximumInitialCount, Source.SpawnChance,
                Source.MaximumSlope, Source.MinimumSpacing) ?? JalletixHazardValueContract.Failure(definition);
        }

        private static string PointsFailure(JalletixZoneVolume Volume, Vector3[] Points, int MaximumAlive, Vector3 Offset)
        {
            // A maximum of zero passes. Only negative values fail.
            if (MaximumAlive < 0) return "Hazard maximum alive count must be nonnegative.";
            if (!JalletixAuthoringValueContract.CanEncode(Offset)) return "Hazard spawn offset must be finite.";
            if (Points == null || Points.Length == 0) return "Hazard source needs at least one local position.";
            // Each point is shifted by Offset before the containment test. Example: a position of
            // (0, 0, 0) with the default tumbleweed offset (0, 1, 0) is tested at (0, 1, 0).
            foreach (Vector3 point in Points)
                if (!JalletixAuthoringValueContract.CanEncode(point) || !JalletixZoneMath.Contains(Volume, point + Offset))
                    return "Hazard initial positions must be finite and inside the zone volume.";
            return null;
        }
    }

    [DisallowMultipleComponent]
    [AddComponentMenu("JALLETIX/Spawning/Hazard Zone")]
    public sealed class JalletixHazardZoneAuthoring : LevelGenStep
    {
        [SerializeField] [HideInInspector] string IdValue = string.Empty;
        [SerializeField] [HideInInspector] JalletixZoneShape BundleShape = JalletixZoneShape.Box;
        [SerializeField] [HideInInspector] Vector3 BundleCenter = Vector3.zero;
        [SerializeField] [HideInInspector] Vector3 BundleSize;
        [SerializeField] [HideInInspector] float BundleRadius;
        [SerializeReference] [HideInInspector] object BundleSourceValue;
        [SerializeField] [HideInInspector] Transform OutputRootValue;
        internal HazardZoneBinding Binding;
        public string Id => IdValue;
        public Transform OutputRoot => OutputRootValue;
        public JalletixZoneVolume Volume => new JalletixZoneVolume(BundleShape, BundleCenter, BundleSize, BundleRadius);
        public JalletixHazardZoneSource Source => BundleSourceValue as JalletixHazardZoneSource
            ?? throw JalletixBundleSerialization.Missing(nameof(BundleSourceValue));
        /// <summary>
        /// Both generation paths throw without a binding. Clear silently does nothing when there is
        /// none.
        /// </summary>
        public override IEnumerator Execute() => RequireBinding().Generate();
        public override void ExecuteImmediately() => RequireBinding().GenerateImmediately();
        public override void Clear() { Binding?.Clear(); }
        /// <summary>
        /// The message includes the zone ID so the failing zone can be found.
        /// </summary>
        private HazardZoneBinding RequireBinding()
        {
            return Binding ?? throw new InvalidOperationException(
                "Hazard Zone '" + Id + "' has no occurrence-owned recipe.");
        }
    }
}
