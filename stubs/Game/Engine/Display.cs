// Stand-in for Unity's display side (Camera, Screen, Resolution, Cursor, QualitySettings,
// AudioListener): a 1920×1080 screen, real perspective and orthographic camera maths, and a Render
// that only clears its target to the background colour (there is no 3D renderer).

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum CursorLockMode { None, Locked, Confined }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;

        float? fixedAspect;
        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect { get => fixedAspect ?? (float)pixelWidth / pixelHeight; set => fixedAspect = value; }

        // The enabled camera tagged MainCamera on an active object.
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsOfType<Camera>())
                    if (c.isActiveAndEnabled && c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }

        // No 3D renderer: the cull callback runs, then the target is cleared to the background.
        public void Render()
        {
            onPreCull?.Invoke(this);
            if (targetTexture != null && (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox))
                targetTexture.Clear(backgroundColor);
        }

        // What Unity does each frame for its enabled cameras; the player loop calls it after LateUpdate.
        internal static void RenderAll()
        {
            foreach (var c in FindObjectsOfType<Camera>()) if (c.isActiveAndEnabled) c.Render();
        }

        // Half sizes of the view at one unit of depth (perspective) or in units (orthographic).
        float HalfH => orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float d = orthographic ? 1f : l.z, hh = HalfH, hw = hh * aspect;
            return new Vector3((l.x / (d * hw) + 1f) * 0.5f * pixelWidth, (l.y / (d * hh) + 1f) * 0.5f * pixelHeight, l.z);
        }

        public Ray ScreenPointToRay(Vector3 pos)
        {
            float sx = pos.x / pixelWidth * 2f - 1f, sy = pos.y / pixelHeight * 2f - 1f, hh = HalfH, hw = hh * aspect;
            Quaternion r = transform.rotation;
            if (orthographic)
                return new Ray(transform.position + r * new Vector3(sx * hw, sy * hh, nearClipPlane), r * Vector3.forward);
            Vector3 dir = new Vector3(sx * hw, sy * hh, 1f);
            return new Ray(transform.position + r * (dir * nearClipPlane), r * dir.normalized);
        }
    }

    public struct Resolution
    {
        public int width, height;
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static bool fullScreen { get; set; } = true;
        public static Resolution[] resolutions => new[] { R(1280, 720), R(1600, 900), R(1920, 1080) };
        static Resolution R(int w, int h) => new Resolution { width = w, height = h };

        public static void SetResolution(int w, int h, bool full) { width = w; height = h; fullScreen = full; }
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class QualitySettings
    {
        static int level = 3;
        public static int vSyncCount { get; set; } = 1;
        public static string[] names => new[] { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        public static int GetQualityLevel() => level;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) => level = Mathf.Clamp(index, 0, names.Length - 1);
    }

    public static class AudioListener
    {
        public static float volume { get; set; } = 1f;
    }
}
