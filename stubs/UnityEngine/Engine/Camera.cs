// Stand-in for Unity's UnityEngine.Camera and UnityEngine.Light (nothing is rendered): real projection math
// (OpenGL-style projectionMatrix, view space looking down -Z), screen/viewport/world conversions, Camera.main.
using System.Collections.Generic;

namespace UnityEngine;
public class Camera : Behaviour {
    static readonly List<Camera> all = new List<Camera>();
    float? aspectOverride;
    public Camera() { lock (all) all.Add(this); }
    public float fieldOfView { get; set; } = 60f;
    public float nearClipPlane { get; set; } = 0.3f;
    public float farClipPlane { get; set; } = 1000f;
    public bool orthographic { get; set; }
    public float orthographicSize { get; set; } = 5f;
    public int cullingMask { get; set; } = -1;
    public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
    public Color backgroundColor { get; set; } = new Color(0.192f, 0.302f, 0.475f, 0f);
    public bool allowHDR { get; set; } = true;
    /// <summary>
    /// Setting a texture here only changes the size that pixelRect and aspect are worked out from,
    /// and nothing is ever drawn into it; Unity renders the camera's view into the texture.
    /// </summary>
    public RenderTexture targetTexture { get; set; }
    public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    public float aspect {
        get => aspectOverride ?? (pixelHeight > 0 ? pixelWidth / (float)pixelHeight : 1f);
        set => aspectOverride = value;
    }
    int TargetWidth => targetTexture != null ? targetTexture.width : Screen.width;
    int TargetHeight => targetTexture != null ? targetTexture.height : Screen.height;
    public Rect pixelRect {
        get { var r = rect; float w = TargetWidth, h = TargetHeight; return new Rect(r.x * w, r.y * h, r.width * w, r.height * h); }
        set { float w = Mathf.Max(1, TargetWidth), h = Mathf.Max(1, TargetHeight); rect = new Rect(value.x / w, value.y / h, value.width / w, value.height / h); }
    }
    public int pixelWidth => Mathf.RoundToInt(pixelRect.width);
    public int pixelHeight => Mathf.RoundToInt(pixelRect.height);
    public Matrix4x4 projectionMatrix {
        get {
            float n = nearClipPlane, f = farClipPlane, a = aspect;
            var m = new Matrix4x4();
            if (orthographic) {
                float s = orthographicSize;
                m.m00 = 1f / (s * a); m.m11 = 1f / s;
                m.m22 = -2f / (f - n); m.m23 = -(f + n) / (f - n); m.m33 = 1f;
            }
            else {
                float cot = 1f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
                m.m00 = cot / a; m.m11 = cot;
                m.m22 = -(f + n) / (f - n); m.m23 = -2f * f * n / (f - n); m.m32 = -1f;
            }
            return m;
        }
    }
    Vector3 ToLocal(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);
    Vector3 ToWorld(Vector3 local) => transform.position + transform.rotation * local;
    float TanHalf => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
    // Camera-local point (+Z forward, as the transform) shown at viewport (vx, vy) at depth z.
    Vector3 ViewportToLocal(float vx, float vy, float z) {
        float nx = vx * 2f - 1f, ny = vy * 2f - 1f;
        if (orthographic) return new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, z);
        float t = TanHalf;
        return new Vector3(nx * t * aspect * z, ny * t * z, z);
    }
    public Vector3 WorldToViewportPoint(Vector3 position) {
        var l = ToLocal(position);
        if (orthographic)
            return new Vector3(l.x / (orthographicSize * aspect) * 0.5f + 0.5f, l.y / orthographicSize * 0.5f + 0.5f, l.z);
        float t = TanHalf;
        return new Vector3(l.x / (l.z * t * aspect) * 0.5f + 0.5f, l.y / (l.z * t) * 0.5f + 0.5f, l.z);
    }
    public Vector3 ViewportToScreenPoint(Vector3 v) {
        var r = pixelRect;
        return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z);
    }
    public Vector3 ScreenToViewportPoint(Vector3 s) {
        var r = pixelRect;
        return new Vector3((s.x - r.x) / Mathf.Max(r.width, 1e-6f), (s.y - r.y) / Mathf.Max(r.height, 1e-6f), s.z);
    }
    public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));
    public Ray ViewportPointToRay(Vector3 v) {
        var origin = ToWorld(ViewportToLocal(v.x, v.y, nearClipPlane));
        var dir = orthographic ? transform.rotation * Vector3.forward
                               : transform.rotation * ViewportToLocal(v.x, v.y, 1f);
        return new Ray(origin, dir.normalized);
    }
    public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));
    static List<Camera> Live() {
        lock (all) {
            all.RemoveAll(c => c == null);
            return new List<Camera>(all);
        }
    }
    static bool Showing(Camera c) => c.enabled && c.gameObject != null && c.gameObject.activeInHierarchy;
    public static Camera main {
        get {
            foreach (var c in Live())
                if (Showing(c) && c.gameObject.CompareTag("MainCamera")) return c;
            return null;
        }
    }

}

public class Light : Behaviour {
    public LightType type { get; set; } = LightType.Point;
    public Color color { get; set; } = Color.white;
    public float intensity { get; set; } = 1f;
    public float range { get; set; } = 10f;
    public float spotAngle { get; set; } = 30f;
    public float innerSpotAngle { get; set; } = 21.80208f;
    public LightShadows shadows { get; set; }
}
