/*
 * Sets a Text label's font and size for the current I2 Localization language, on enable and on
 * each localize event. Defaults are applied first, then the first matching language entry
 * overrides them.
 */
using UnityEngine;
using UnityEngine.UI;

public class LocalizeLabelFont : MonoBehaviour
{
    [System.Serializable]
    public class LangText
    {
        public Font font;
        public int size;
        public string code;
    }
    public Text text;
    public Font defaultFont;
    public int defaultSize;

    public LangText[] langTexts;

    void Awake()
    {
        // The handler stays subscribed until OnDestroy, so it also runs while the component is
        // disabled.
        I2.Loc.LocalizationManager.OnLocalizeEvent += CustomLocalization;
    }


    void OnDestroy()
    {
        I2.Loc.LocalizationManager.OnLocalizeEvent -= CustomLocalization;
    }

    void CustomLocalization()
    {
        // A null font or a size of 0 keeps the current value, both for the defaults and for
        // language entries.
        if (defaultFont != null)
        {
            text.font = defaultFont;
        }
        if (defaultSize != 0)
        {
            text.fontSize = defaultSize;
        }
        if (langTexts != null)
        {
            foreach (LangText item in langTexts)
            {
                if (item.code == I2.Loc.LocalizationManager.CurrentLanguageCode)
                {
                    if (item.font != null)
                    {
                        text.font = item.font;
                    }
                    if (item.size != 0)
                    {
                        text.fontSize = item.size;
                    }
                    // Only the first entry with the current code is used.
                    break;
                }
            }
        }
    }

    void OnEnable()
    {
        CustomLocalization();
    }
}
