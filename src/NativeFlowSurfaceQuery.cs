using UnityEngine;

namespace JALLETIX.Library;

/// <summary>
/// Traces from one point to another against the given layers and returns the surface hit; used by
/// native flows to land on generated terrain (NativePropSpawnerGeneration.TraceFlowSurface).
/// </summary>
internal delegate RaycastHit NativeFlowSurfaceQuery(
    Transform Source,
    Vector3 From,
    Vector3 To,
    HelperFunctions.LayerType LayerType,
    float Radius,
    QueryTriggerInteraction TriggerInteraction);
