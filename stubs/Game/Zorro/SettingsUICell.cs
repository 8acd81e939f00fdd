// Stands in for the game's Zorro.Settings.UI.SettingsUICell: one row of the settings menu, holding a setting's label and control.
using System.Collections;
using TMPro;
using UnityEngine;

namespace Zorro.Settings.UI
{
    public class SettingsUICell : MonoBehaviour
    {
        public TextMeshProUGUI m_text;
        public Transform m_settingsContentParent;
        public Setting setting;
        public GameObject control;

        public void Setup(Setting setting)
        {
            this.setting = setting;
            if (m_text != null && setting is IExposedSetting exposed) m_text.text = LocalizedText.GetText(exposed.GetDisplayName());
            GameObject prefab = setting.GetSettingUICell();
            if (prefab == null) return;
            Transform parent = m_settingsContentParent != null ? m_settingsContentParent : transform;
            control = Object.Instantiate(prefab, parent, false);
        }

        public void FadeIn()
        {
            CanvasGroup group = GetComponent<CanvasGroup>();
            if (group == null) return;
            group.alpha = 0f;
            StartCoroutine(Fade(group));
        }

        private IEnumerator Fade(CanvasGroup group)
        {
            float time = 0f;
            while (time < 0.25f && group != null)
            {
                time += Time.unscaledDeltaTime;
                group.alpha = Mathf.Clamp01(time / 0.25f);
                yield return null;
            }
            if (group != null) group.alpha = 1f;
        }
    }
}
