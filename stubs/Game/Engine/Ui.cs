// Stand-in for Unity's uGUI (Canvas, UnityEngine.UI graphics and toggles, UnityEngine.EventSystems):
// the game's canvases and their images and labels as plain data; nothing is drawn.
namespace UnityEngine
{
    public class Canvas : Behaviour
    {
        // Root when no canvas sits above it.
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public class RawImage : Graphic
    {
        public Texture texture;
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
    }

    public class Text : Graphic
    {
        public string text = "";
    }

    public class Toggle : MonoBehaviour
    {
        public bool isOn;
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour { }
}
