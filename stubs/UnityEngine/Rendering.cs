// Stand-in for the Unity engine's rendering parts (UnityEngine): Camera, Screen, Canvas, textures, RectTransformUtility, SpriteRenderer, CanvasGroup.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay }

    /// <summary>The window size in pixels.</summary>
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public class Texture : Object
    {
        public int width { get; }
        public int height { get; }
    }

    public class RenderTexture : Texture { }

    /// <summary>An orthographic camera centred on its transform.</summary>
    public sealed class Camera : Behaviour
    {
        public float orthographicSize = 5f;
        public RenderTexture targetTexture;

        /// <summary>The first active and enabled camera (Unity picks the one tagged MainCamera).</summary>
        public static Camera main => FindFirstObjectByType<Camera>();

        /// <summary>Screen pixels (of the target texture when there is one) to world; z is the distance in front of the camera.</summary>
        public Vector3 ScreenToWorldPoint(Vector3 p)
        {
            float w = targetTexture != null ? targetTexture.width : Screen.width;
            float h = targetTexture != null ? targetTexture.height : Screen.height;
            float unitsPerPixel = 2f * orthographicSize / h;
            Vector3 c = transform.position;
            return new Vector3(c.x + (p.x - w / 2f) * unitsPerPixel, c.y + (p.y - h / 2f) * unitsPerPixel, c.z + p.z);
        }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera;
        /// <summary>Screen pixels per canvas unit (what a canvas scaler sets).</summary>
        public float scaleFactor = 1f;
    }

    public static class RectTransformUtility
    {
        /// <summary>The local rect with its edges moved onto whole screen pixels (overlay canvases use screen pixels as world units).</summary>
        public static Rect PixelAdjustRect(RectTransform rectTransform, Canvas canvas)
        {
            Rect r = rectTransform.rect;
            Vector3 s = rectTransform.lossyScale;
            float x0 = Mathf.Round(r.xMin * s.x) / s.x, x1 = Mathf.Round(r.xMax * s.x) / s.x;
            float y0 = Mathf.Round(r.yMin * s.y) / s.y, y1 = Mathf.Round(r.yMax * s.y) / s.y;
            return new Rect(x0, y0, x1 - x0, y1 - y0);
        }

        /// <summary>A screen point in the rect's local space: overlay canvases (null camera) use screen pixels as world units.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            Vector3 world = cam == null ? (Vector3)screenPoint : cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
            Vector3 p = rect.position, s = rect.lossyScale;
            localPoint = new Vector2((world.x - p.x) / s.x, (world.y - p.y) / s.y);
            return true;
        }
    }

    /// <summary>Draws a sprite in the world; here only its sprite and whether it is shown (enabled).</summary>
    public sealed class SpriteRenderer : Behaviour
    {
        public Sprite sprite;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }
}
