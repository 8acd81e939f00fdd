// Stands in for the game's Zorro.Settings interfaces IEnumSetting, IExposedSetting, ISettingHandler and ISettingsSaveLoad.
using System.Collections.Generic;

namespace Zorro.Settings
{
    public interface IEnumSetting
    {
        List<string> GetUnlocalizedChoices();

        int GetValue();

        void SetValue(int v, ISettingHandler settingHandler, bool fromUI);
    }

    public interface IExposedSetting
    {
        string GetDisplayName();

        string GetCategory();
    }

    public interface ISettingHandler
    {
    }

    public interface ISettingsSaveLoad
    {
    }
}
