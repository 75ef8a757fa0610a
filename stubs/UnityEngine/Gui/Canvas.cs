// Stand-in for the Unity engine: UI canvases and rect transforms, as plain state.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }

        // The outermost canvas among this one and the ones above it.
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }
    }

    // The rect is centred on the transform's position (pivot in the middle).
    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        // Bottom-left, top-left, top-right, bottom-right, in world space.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) { Debug.LogError("GetWorldCorners: an array of four is needed"); return; }
            float w = sizeDelta.x / 2f, h = sizeDelta.y / 2f;
            fourCornersArray[0] = TransformPoint(new Vector3(-w, -h, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(-w, h, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(w, h, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(w, -h, 0f));
        }
    }

    public static class RectTransformUtility
    {
        // With no camera (an overlay canvas) world space is screen space.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) =>
            cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }
}
