/*
 * Setting rows for the "JALLETIX" category whose values live with the caller, so Load and Save do
 * nothing and the game's settings store keeps no copy. Choice and range rows read and write
 * through delegates supplied at construction, and the button row runs a supplied action. Key
 * doubles as the display name. Exceptions from the setters and the click action are logged as
 * warnings instead of being rethrown. Each row picks its UI prefab from the InputCellMapper
 * singleton; the text and button rows fall back to another cell when the preferred one is null.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;
using Zorro.Settings;
using JALLETIX.Library;
using TMPro;

namespace JALLETIX.Library
{
// A choice row: the enum cell, with caller-owned values.
internal sealed class ChoiceRow : Setting, IEnumSetting, IExposedSetting, IKeyed
{
    private readonly List<string> _choices;
    private readonly Func<int> _get;
    private readonly Action<int> _set;
    public string Key { get; set; }
    public ChoiceRow(List<string> choices, Func<int> get, Action<int> set)
    {
        _choices = choices;
        _get = get;
        _set = set;
    }
    public List<string> GetUnlocalizedChoices() { return _choices; }
    /// <summary>
    /// Clamps the getter's result into the choices' index range. Example: 5 with three choices
    /// gives 2. An empty list or a throwing getter gives 0.
    /// </summary>
    public int GetValue() { try { return Mathf.Clamp(_get(), 0, Math.Max(0, _choices.Count - 1)); } catch { return 0; } }
    public void SetValue(int v, ISettingHandler settingHandler, bool fromUI)
    {
        // Passes v straight to the caller's setter; the handler and the fromUI flag are not used.
        try { _set(v); } catch (Exception e) { Plugin.JALLETIXLog.LogWarning("Settings page: " + e.Message); }
    }
    public string GetDisplayName() { return Key; }
    public string GetCategory() { return "JALLETIX"; }
    public override void Load(ISettingsSaveLoad loader) { }
    public override void Save(ISettingsSaveLoad saver) { }   // never persisted
    public override void ApplyValue() { }
    public override Zorro.Settings.DebugUI.SettingUI GetDebugUI(ISettingHandler settingHandler) { return null; }
    public override GameObject GetSettingUICell()
    {
        return SingletonAsset<InputCellMapper>.Instance.EnumSettingCell;
    }
}

// A range row: a float slider with caller-owned values.
internal sealed class RangeRow : FloatSetting, IExposedSetting, IKeyed
{
    private readonly Action<float> _set;
    private readonly float _default;
    public string Key { get; set; }
    public RangeRow(float min, float max, float value, float def, Action<float> set)
    {
        MinValue = min;
        MaxValue = max;
        // Only the starting value is clamped into [min, max]; def is stored as given.
        Value = Mathf.Clamp(value, min, max);
        _default = def;
        _set = set;
    }
    public override void ApplyValue()
    {
        // Pushes the current slider value to the caller, so the caller sees a change only when
        // ApplyValue runs.
        try { _set(Value); } catch (Exception e) { Plugin.JALLETIXLog.LogWarning("Settings page: " + e.Message); }
    }
    protected override float GetDefaultValue() { return _default; }
    /// <summary>
    /// Reports the range given to the constructor.
    /// </summary>
    protected override Unity.Mathematics.float2 GetMinMaxValue() { return new Unity.Mathematics.float2(MinValue, MaxValue); }
    public override void Load(ISettingsSaveLoad loader) { }
    public override void Save(ISettingsSaveLoad saver) { }   // never persisted
    public string GetDisplayName() { return Key; }
    public string GetCategory() { return "JALLETIX"; }
}

// A text row on the string cell, falling back to the int or float cell.
internal sealed class TextRow : Setting, IExposedSetting, IKeyed
{
    /// <summary>
    /// Exposed for whatever cell displays this row; nothing in this class calls Get or Set.
    /// </summary>
    public readonly Func<string> Get;
    public readonly Action<string> Set;
    public string Key { get; set; }
    public TextRow(Func<string> get, Action<string> set)
    {
        Get = get;
        Set = set;
    }
    public string GetDisplayName() { return Key; }
    public string GetCategory() { return "JALLETIX"; }
    public override void Load(ISettingsSaveLoad loader) { }
    public override void Save(ISettingsSaveLoad saver) { }   // never persisted
    public override void ApplyValue() { }
    public override Zorro.Settings.DebugUI.SettingUI GetDebugUI(ISettingHandler settingHandler) { return null; }
    public override GameObject GetSettingUICell()
    {
        // Prefers the string cell, then the int cell, then the float cell, which is returned even
        // if it is null.
        InputCellMapper mapper = SingletonAsset<InputCellMapper>.Instance;
        if (mapper.StringSettingCell != null) return mapper.StringSettingCell;
        if (mapper.IntSettingCell != null) return mapper.IntSettingCell;
        return mapper.FloatSettingCell;
    }
}

// An action row: a full-width button with a caller-owned action.
internal sealed class ButtonRow : ButtonSetting, IExposedSetting, IKeyed
{
    private readonly string _text;
    private readonly Action _click;
    public string Key { get; set; }
    public ButtonRow(string text, Action click)
    {
        _text = text;
        _click = click;
    }
    public override void OnClicked(ISettingHandler settingHandler)
    {
        // The handler is ignored, which is why Click can pass null.
        try { _click(); } catch (Exception e) { Plugin.JALLETIXLog.LogWarning("Settings page: " + e.Message); }
    }
    public override string GetButtonText() { return _text; }
    // Drives the button the way a click does.
    public void Click() { OnClicked(null); }
    public override GameObject GetSettingUICell()
    {
        InputCellMapper mapper = SingletonAsset<InputCellMapper>.Instance;
        // Falls back to the enum cell when the mapper has no button cell.
        return mapper.ButtonSettingCell != null ? mapper.ButtonSettingCell : mapper.EnumSettingCell;
    }
    public string GetDisplayName() { return Key; }
    public string GetCategory() { return "JALLETIX"; }
}

}
