// Stands in for the game's Zorro.Settings.FloatSetting: a setting holding a float between a minimum and a maximum.
using Unity.Mathematics;
using UnityEngine;
using Zorro.Core;

namespace Zorro.Settings
{
    public abstract class FloatSetting : Setting
    {
        public float Value;
        public float MinValue;
        public float MaxValue;

        protected abstract float GetDefaultValue();

        protected abstract float2 GetMinMaxValue();

        /// <summary>
        /// Load ignores the loader and Save writes nothing, unlike the game's, which read and write
        /// the stored value.
        /// </summary>
        public override void Load(ISettingsSaveLoad loader)
        {
            float2 range = GetMinMaxValue();
            MinValue = range.x;
            MaxValue = range.y;
            Value = Mathf.Clamp(GetDefaultValue(), MinValue, MaxValue);
        }

        public override void Save(ISettingsSaveLoad saver)
        {
        }

        public void SetValue(float value, ISettingHandler settingHandler)
        {
            Value = Mathf.Clamp(value, MinValue, MaxValue);
            ApplyValue();
        }

        public override GameObject GetSettingUICell() => SingletonAsset<InputCellMapper>.Instance.FloatSettingCell;

        public override DebugUI.SettingUI GetDebugUI(ISettingHandler settingHandler) => null;
    }
}
