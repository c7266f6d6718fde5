/*
 * Activates only the objects whose language code matches the current I2 Localization language and
 * deactivates the rest. It reruns on each localize event, on enable and on start.
 */
using UnityEngine;

public class LocalizeGameObject : MonoBehaviour
{
    [System.Serializable]
    public class LangObject
    {
        public GameObject go;
        public string code;
    }

    public LangObject[] objects;

    void Awake()
    {
        // Subscribed in Awake and removed in OnDestroy, so the objects also switch while this
        // component is disabled.
        I2.Loc.LocalizationManager.OnLocalizeEvent += CustomLocalization;
    }

    void OnEnable()
    {
        CustomLocalization();
    }

    void OnDestroy()
    {
        I2.Loc.LocalizationManager.OnLocalizeEvent -= CustomLocalization;
    }

    void CustomLocalization()
    {
        if (objects != null)
        {
            foreach (LangObject item in objects)
            {
                item.go.SetActive(item.code == I2.Loc.LocalizationManager.CurrentLanguageCode);
            }
        }
    }

    void Start()
    {
        CustomLocalization();
    }
}
