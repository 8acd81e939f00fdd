// Stands in for the game's InputCellMapper (Zorro.Settings): the asset naming the UI cell prefab for each kind of setting.
using UnityEngine;
using Zorro.Core;

namespace Zorro.Settings
{
    public class InputCellMapper : SingletonAsset<InputCellMapper>
    {
        public GameObject EnumSettingCell;
        public GameObject StringSettingCell;
        public GameObject IntSettingCell;
        public GameObject FloatSettingCell;
        public GameObject ButtonSettingCell;
    }
}
