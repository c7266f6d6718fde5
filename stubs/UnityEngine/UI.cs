// Stand-in for the Unity engine (not Unity): the assets and UI components the scripts set. Nothing
// is drawn; each holds the values that the scripts give it.
namespace UnityEngine
{
    public class Font : Object
    {
    }

    public class Sprite : Object
    {
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1;
    }

    public class ParticleSystem : Component
    {
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Sprite sprite { get; set; }
    }

    public class Text : MonoBehaviour
    {
        public string text { get; set; } = string.Empty;

        public Font font { get; set; }

        public int fontSize { get; set; } = 14;
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }

        void Awake()
        {
            current = this;
        }
    }
}
