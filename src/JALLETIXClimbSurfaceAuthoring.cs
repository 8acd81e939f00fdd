/*
 * Authoring data for climbable surfaces and collision: a per-object climb component, a list of
 * climb rules keyed by physics material, and a collision-mode component. Each one exposes its
 * serialized fields through read-only properties. Each EmitHook getter turns a null serialized
 * string into an empty one. The material-rule component stores its rules as serialized references
 * and converts them to typed rules the first time Rules is read. It caches that result until Unity
 * deserializes the component again.
 */
namespace JALLETIX.Library;

using UnityEngine;

[AddComponentMenu("JALLETIX/Geometry/Climb Surface")]
[DisallowMultipleComponent]
public sealed class JalletixClimbSurfaceAuthoring : MonoBehaviour
{
    [SerializeField]
    private JalletixClimbSurfaceMode ModeValue;
    [SerializeField]
    private string EmitHookValue = "";
    /// <summary>
    /// Min(0) clamps only values edited in the Inspector; the getters return the stored value
    /// unchanged.
    /// </summary>
    [SerializeField, Min(0f)]
    private float StaminaUsageMultiplierValue = 1f;
    [SerializeField, Min(0f)]
    private float SpeedMultiplierValue = 1f;

    public JalletixClimbSurfaceMode Mode => ModeValue;
    public string EmitHook => EmitHookValue ?? "";
    public float StaminaUsageMultiplier => StaminaUsageMultiplierValue;
    public float SpeedMultiplier => SpeedMultiplierValue;
}

[System.SerializableAttribute]
public sealed class JalletixClimbSurfaceMaterialRule
{
    [SerializeField]
    private PhysicsMaterial? PhysicsMaterialValue;
    [SerializeField]
    private JalletixClimbSurfaceMode ModeValue;
    [SerializeField]
    private string EmitHookValue = "";
    [SerializeField, Min(0f)]
    private float StaminaUsageMultiplierValue = 1f;
    [SerializeField, Min(0f)]
    private float SpeedMultiplierValue = 1f;

    public PhysicsMaterial? PhysicsMaterial => PhysicsMaterialValue;
    public JalletixClimbSurfaceMode Mode => ModeValue;
    public string EmitHook => EmitHookValue ?? "";
    public float StaminaUsageMultiplier => StaminaUsageMultiplierValue;
    public float SpeedMultiplier => SpeedMultiplierValue;
}

[DisallowMultipleComponent]
[AddComponentMenu("JALLETIX/Geometry/Climb Material Rules")]
public sealed class JalletixClimbSurfaceMaterialAuthoring : MonoBehaviour, ISerializationCallbackReceiver
{
    /// <summary>
    /// Stored as untyped references and hidden from the Inspector; Rules is the typed view of them,
    /// and the string passed to ReadArray is a label for this list.
    /// </summary>
    [SerializeReference, HideInInspector]
    private object[]? BundleRules;
    private JalletixClimbSurfaceMaterialRule[]? PreparedRules;

    public System.Collections.Generic.IReadOnlyList<JalletixClimbSurfaceMaterialRule> Rules =>
        PreparedRules ??= JalletixBundleSerialization.ReadArray<JalletixClimbSurfaceMaterialRule>(BundleRules, "climb material rules");

    void ISerializationCallbackReceiver.OnBeforeSerialize()
    {
    }

    void ISerializationCallbackReceiver.OnAfterDeserialize()
    {
        // Clearing the cache after each deserialization makes the next Rules read rebuild from the
        // freshly loaded BundleRules instead of returning rules built from older data.
        PreparedRules = null;
    }
}

[DisallowMultipleComponent]
[AddComponentMenu("JALLETIX/Geometry/Collision")]
public sealed class JalletixCollisionAuthoring : MonoBehaviour
{
    [SerializeField]
    private JalletixCollisionMode ModeValue;

    public JalletixCollisionMode Mode => ModeValue;
}
