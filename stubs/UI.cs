// Stand-in for the engine's UI: graphics on canvases, masks and the layout parts a portrait is built of. Nothing is drawn.
namespace UnityEngine.UI {
    public class Graphic : MonoBehaviour {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
        // The nearest canvas at or above it.
        public Canvas canvas {
            get {
                for (var t = transform; t; t = t.parent) { var c = t.GetComponent<Canvas>(); if (c) return c; }
                return null;
            }
        }
    }
    public sealed class RawImage : Graphic {
        public Texture texture;
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
    }
    public sealed class Text : Graphic {
        public string text;
    }
    public sealed class Mask : MonoBehaviour {
        public bool showMaskGraphic = true;
    }
    public sealed class RectMask2D : MonoBehaviour { }
    public sealed class LayoutElement : MonoBehaviour {
        public bool ignoreLayout;
    }
    public class LayoutGroup : MonoBehaviour { }
    public sealed class ContentSizeFitter : MonoBehaviour { }
    public sealed class AspectRatioFitter : MonoBehaviour { }
    public sealed class CanvasScaler : MonoBehaviour { }
    public class BaseMeshEffect : MonoBehaviour { }
}
