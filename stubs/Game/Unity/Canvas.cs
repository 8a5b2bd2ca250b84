// Stand-in for Unity's RectTransform, Canvas, Camera and RectTransformUtility: a rect is laid out
// from its anchors, pivot, position and size inside its parent's rect; a root canvas covers the screen.
namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public Vector2 anchorMin { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchorMax { get; set; } = new Vector2(.5f, .5f);
        public Vector2 pivot { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 offsetMin
        {
            get => new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
            set
            {
                var d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += new Vector2(d.x * (1 - pivot.x), d.y * (1 - pivot.y));
            }
        }
        public Vector2 offsetMax
        {
            get => new Vector2(anchoredPosition.x + sizeDelta.x * (1 - pivot.x), anchoredPosition.y + sizeDelta.y * (1 - pivot.y));
            set
            {
                var d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += new Vector2(d.x * pivot.x, d.y * pivot.y);
            }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var area = ParentRect();
            if (axis == Axis.Horizontal) sizeDelta = new Vector2(size - area.width * (anchorMax.x - anchorMin.x), sizeDelta.y);
            else sizeDelta = new Vector2(sizeDelta.x, size - area.height * (anchorMax.y - anchorMin.y));
        }
        /// <summary>
        /// Corners come only from the laid-out screen rect, so localScale, rotation and transform
        /// position are ignored; Unity's world corners include them.
        /// </summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            var r = WorldRect();
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0);
        }
        Rect ParentRect() => parent is RectTransform p ? p.WorldRect() : new Rect(0, 0, Screen.width, Screen.height);
        internal Rect WorldRect()
        {
            var area = ParentRect();
            if (!(parent is RectTransform) && GetComponent<Canvas>() != null) return area;
            float x0 = area.x + area.width * anchorMin.x, y0 = area.y + area.height * anchorMin.y;
            float w = area.width * (anchorMax.x - anchorMin.x), h = area.height * (anchorMax.y - anchorMin.y);
            float sw = w + sizeDelta.x, sh = h + sizeDelta.y;
            return new Rect(x0 + w * pivot.x + anchoredPosition.x - sw * pivot.x, y0 + h * pivot.y + anchoredPosition.y - sh * pivot.y, sw, sh);
        }
        internal override void CopyFrom(Transform other)
        {
            base.CopyFrom(other);
            if (!(other is RectTransform r)) return;
            anchorMin = r.anchorMin; anchorMax = r.anchorMax; pivot = r.pivot; anchoredPosition = r.anchoredPosition; sizeDelta = r.sizeDelta;
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Camera : Behaviour { }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera is ignored and x and y pass straight through; Unity does this only for a null
        /// camera and otherwise projects through the camera.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);
    }
}
