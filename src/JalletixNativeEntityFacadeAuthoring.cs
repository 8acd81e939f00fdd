/*
 * Serializable records of a native entity's appearance: a descriptor fingerprint plus, for each
 * renderer, its path, mesh, materials, local bounds and bone paths. Strings and arrays default to
 * empty rather than null.
 */
using System;
using UnityEngine;

namespace JALLETIX.Library;

[Serializable]
public sealed class JalletixNativeEntityAppearance
{
    public string NativeDescriptorFingerprint = string.Empty;
    public JalletixNativeEntityRenderer[] Renderers = Array.Empty<JalletixNativeEntityRenderer>();
}

[Serializable]
public sealed class JalletixNativeEntityRenderer
{
    public string RendererPath = string.Empty;
    public Mesh Mesh;
    public Material[] Materials = Array.Empty<Material>();
    public Bounds LocalBounds;
    public string[] BonePaths = Array.Empty<string>();
}
