// Stand-in for Unity's UI package (UnityEngine.UI): the graphics hold their settings and draw nothing.
namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; }
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic { }
}
