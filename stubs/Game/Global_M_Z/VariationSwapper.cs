// Stands in for the game's class VariationSwapper: a generation config step that switches between whole alternative terrain parents, keeping one.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class VariationSwapper : MonoBehaviour, IGenConfigStep
{
    [Serializable]
    public class Variation
    {
        public GameObject parent;
        public float weight = 1f;
    }

    public Variation[] Variations = Array.Empty<Variation>();

    // A generation config step: level generation runs it and it keeps one parent.
    public void RunStep()
    {
        if (Variations.Length == 0)
            return;
        Variation chosen = Variations[UnityEngine.Random.Range(0, Variations.Length)];
        foreach (Variation variation in Variations)
        {
            if (variation.parent != null)
                variation.parent.SetActive(variation == chosen);
        }
    }
}
