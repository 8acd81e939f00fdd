// Stands in for the game's class ShaderEffect: adds and removes extra materials on a set of renderers (frost, burning and the like).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class ShaderEffect : MonoBehaviour
{
    public Renderer[] renderers = Array.Empty<Renderer>();
    public List<Material> currentEffects = new List<Material>();
    public Dictionary<Renderer, Material[]> originalMaterials = new Dictionary<Renderer, Material[]>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddEffect(Material material)
    {
        if (material == null || currentEffects.Contains(material))
            return;
        currentEffects.Add(material);
        Apply();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveEffect(Material material)
    {
        if (!currentEffects.Remove(material))
            return;
        Apply();
    }

    public void Apply()
    {
        foreach (Renderer renderer in renderers)
        {
            if (renderer == null)
                continue;
            if (!originalMaterials.TryGetValue(renderer, out Material[] original))
                originalMaterials[renderer] = original = renderer.sharedMaterials;
            List<Material> materials = new List<Material>(original);
            materials.AddRange(currentEffects);
            renderer.sharedMaterials = materials.ToArray();
        }
    }
}
