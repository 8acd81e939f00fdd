// Stands in for the game's Zorro.Settings.DebugUI.SettingUI: the debug panel row of a setting.
using UnityEngine;

namespace Zorro.Settings.DebugUI
{
    public class SettingUI : MonoBehaviour
    {
    }
}
