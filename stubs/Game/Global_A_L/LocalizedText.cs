// Stands in for the game's class LocalizedText: the localisation table (one list of strings per key) and the text components it updates.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

using TMPro;

public class LocalizedText : MonoBehaviour
{
    public static Dictionary<string, List<string>> mainTable = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
    public static int currentLanguage;
    public static Action OnLangugageChanged;

    public string index;
    public TMP_Text tmp;

    public static string GetText(string id, bool printDebug = true)
    {
        if (id != null && mainTable.TryGetValue(id, out List<string> values) && values.Count > 0)
            return values[Mathf.Clamp(currentLanguage, 0, values.Count - 1)];
        if (printDebug) Debug.LogWarning("Localized text not found: " + id);
        return id;
    }

    public static void SetLanguage(int language)
    {
        currentLanguage = language;
        OnLangugageChanged?.Invoke();
    }

    private void Start()
    {
        if (tmp == null) tmp = GetComponent<TMP_Text>();
        RefreshText();
        OnLangugageChanged += RefreshText;
    }

    private void OnDestroy()
    {
        OnLangugageChanged -= RefreshText;
    }

    public void RefreshText()
    {
        if (tmp != null && !string.IsNullOrEmpty(index)) tmp.text = GetText(index, false);
    }
}
