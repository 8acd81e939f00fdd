// Stands in for the game's Zorro.Settings.UI.SharedSettingsMenu: the settings panel that fills its content parent with one cell per setting.
using UnityEngine;

namespace Zorro.Settings.UI
{
    public class SharedSettingsMenu : MonoBehaviour
    {
        public GameObject m_settingsCellPrefab;
        public Transform m_settingsContentParent;
    }
}
