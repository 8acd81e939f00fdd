// Stands in for the game's Zorro.Settings.ButtonSetting: a setting shown as a button that acts when clicked.
using UnityEngine;
using Zorro.Core;

namespace Zorro.Settings
{
    public abstract class ButtonSetting : Setting
    {
        public abstract void OnClicked(ISettingHandler settingHandler);

        public abstract string GetButtonText();

        public override void Load(ISettingsSaveLoad loader)
        {
        }

        public override void Save(ISettingsSaveLoad saver)
        {
        }

        public override void ApplyValue()
        {
        }

        public override GameObject GetSettingUICell() => SingletonAsset<InputCellMapper>.Instance.ButtonSettingCell;

        public override DebugUI.SettingUI GetDebugUI(ISettingHandler settingHandler) => null;
    }
}
