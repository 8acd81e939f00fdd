// Stands in for the game's Zorro.Settings.Setting: the base of every game setting.
using UnityEngine;

namespace Zorro.Settings
{
    public abstract class Setting
    {
        public abstract void Load(ISettingsSaveLoad loader);

        public abstract void Save(ISettingsSaveLoad saver);

        public abstract void ApplyValue();

        public abstract GameObject GetSettingUICell();

        public abstract DebugUI.SettingUI GetDebugUI(ISettingHandler settingHandler);
    }
}
