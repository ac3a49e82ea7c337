// Stand-in for Unity's UI, EventSystems and TextMeshPro packages, so that the screen can run here without Unity.
// Only the members that the project's code calls.
using UnityEngine;

namespace UnityEngine.UI
{
    public class RawImage : MonoBehaviour
    {
        public Texture2D texture { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class Image : MonoBehaviour
    {
        public Sprite sprite { get; set; }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
    }

    public interface IPointerDownHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerUpHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }

    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }
}

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
    }

    public class TMP_InputField : MonoBehaviour
    {
        public string text { get; set; } = "";
    }
}
