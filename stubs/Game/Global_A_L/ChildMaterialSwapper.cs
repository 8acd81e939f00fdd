// Stands in for the game's class ChildMaterialSwapper: gives the renderers under it one randomly chosen material theme.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class ChildMaterialSwapper : MonoBehaviour
{
    [Serializable]
    public class MaterialTheme
    {
        public Material[] materials = Array.Empty<Material>();
    }

    public List<MaterialTheme> themes = new List<MaterialTheme>();
    public bool forceDisable;
    public MaterialTheme chosenTheme;

    public void ApplyRandomTheme()
    {
        if (forceDisable || themes.Count == 0) return;
        chosenTheme = themes[UnityEngine.Random.Range(0, themes.Count)];
        if (chosenTheme.materials.Length == 0) return;
        Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
        for (int index = 0; index < renderers.Length; index++)
            renderers[index].sharedMaterial = chosenTheme.materials[index % chosenTheme.materials.Length];
    }
}
