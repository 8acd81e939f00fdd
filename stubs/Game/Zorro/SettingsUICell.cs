// Stands in for the game's Zorro.Settings.UI.SettingsUICell: one row of the settings menu, holding a setting's label and its control, bound to the setting.
using System.Collections;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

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
            // The cell's control shows the setting's value and hands the player's changes back to it.
            if (setting is IEnumSetting choices && control.GetComponentInChildren<TMP_Dropdown>(true) is TMP_Dropdown dropdown)
            {
                dropdown.options = choices.GetUnlocalizedChoices().Select(choice => new TMP_Dropdown.OptionData(choice)).ToList();
                dropdown.value = choices.GetValue();
                dropdown.onValueChanged.AddListener(index => choices.SetValue(index, null, true));
            }
            if (setting is FloatSetting range && control.GetComponentInChildren<Slider>(true) is Slider slider)
            {
                slider.minValue = range.MinValue;
                slider.maxValue = range.MaxValue;
                slider.value = range.Value;
                slider.onValueChanged.AddListener(value => range.SetValue(value, null));
            }
            if (setting is ButtonSetting button && control.GetComponentInChildren<ButtonSettingUI>(true) is ButtonSettingUI buttonUI)
                buttonUI.Setup(button, null);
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
