// Stands in for the game's class VariantObjectSelector: a generation step that keeps one object of each variant group, chosen by weight.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class VariantObjectSelector : MonoBehaviour, IGenConfigStep
{
    public void RunStep()
    {
        Dictionary<int, List<VariantObject>> groups = new Dictionary<int, List<VariantObject>>();
        foreach (VariantObject variant in GetComponentsInChildren<VariantObject>(true))
        {
            if (!groups.TryGetValue(variant.group, out List<VariantObject> members))
                groups[variant.group] = members = new List<VariantObject>();
            members.Add(variant);
        }
        foreach (List<VariantObject> members in groups.Values)
        {
            float total = 0f;
            foreach (VariantObject member in members)
                total += Mathf.Max(0f, member.spawnChance);
            float roll = UnityEngine.Random.value * total;
            VariantObject chosen = null;
            foreach (VariantObject member in members)
            {
                roll -= Mathf.Max(0f, member.spawnChance);
                if (chosen == null && roll <= 0f && member.spawnChance > 0f)
                    chosen = member;
            }
            foreach (VariantObject member in members)
                member.gameObject.SetActive(member == chosen);
        }
    }
}
