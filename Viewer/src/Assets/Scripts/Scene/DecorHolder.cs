using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using GLTFast.Materials;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Tập khiểm tra trên camera xem: chạm/nhấn một decor → cầm nó lên.
///
/// Khi MỚI cầm lên: decor bay từ chỗ đang đặt lên giữa màn hình, cảnh quanh tối dần;
/// chỉ decor đó giữ nguyên độ sáng gốc.
/// Đang cầm: kéo 1 ngón/chuột xoay, chụm 2 ngón / cuộn chuột thu phóng, decor luôn đặt giữa màn hình, phía
/// dưới tâm một chút. Nhả ra → dim tắt, nó bay về đúng chỗ.
///
/// Khi cầm, renderer của decor được đẩy sang layer riêng, camera chính bỏ qua
/// layer đó và một camera phụ (cộng hưởng vào cuối camera chính) vẽ decor
/// lên trên cảnh dim. Collider cũng tắt nên model decor không bắt raycast.
///
/// Gắn vào cùng GameObject với camera. Decor được chạm báo qua
/// <see cref="PickUp"/>; mọi cử chỉ còn lại tự đọc từ thiết bị nhập.
/// </summary>
[RequireComponent(typeof(Camera))]
public sealed class DecorHolder : MonoBehaviour
{
    /// <summary>Gọi true khi cầm lên, false khi thả ra.</summary>
    public event Action<bool> HoldingChanged;

    /// <summary>
    /// No other object should use this layer: while a decor is held, the main camera skips it and
    /// the overlay camera draws everything on it.
    /// </summary>
    private const int HeldLayer = 31;            // layer không dùng
    /// <summary>
    /// E.g. 0.6 means the decor's bounding sphere spans 60% of the half view along the narrower
    /// screen axis.
    /// </summary>
    private const float HoldFill = 0.6f;         // tỉ lệ nửa ống nhìn (chiều hẹp hơn) decor chiếm khi zoom = 1
    private const float HoldLower = 0.15f;       // tâm decor nằm thấp hơn tâm màn hình bao nhiêu lần bán kính
    private const float FlyTime = 0.35f;         // nội suy cả vị trí lẫn độ sáng
    private const float DimAlpha = 0.65f;        // độ phủ đen tối đa của màng dim
    private const float Smoothing = 20f;         // bám theo cử chỉ, 1/s
    /// <summary>
    /// At 1080 px high this is about 0.67° per pixel of drag.
    /// </summary>
    private const float RotateDegreesPerScreen = 720f; // kéo hết một chiều cao màn hình ≈ 2 vòng
    private const float MinZoom = 0.4f;
    private const float MaxZoom = 2.5f;
    /// <summary>
    /// A positive scroll multiplies zoom by 0.9, which shortens the distance and enlarges the
    /// decor; a negative scroll divides by 0.9.
    /// </summary>
    private const float WheelZoomStep = 0.9f;    // mỗi nấc cuộn nhân hệ số này
    private const float OverlayNear = 0.01f;     // cận cắt của camera phụ — decor không bị cắt khi tiến sát.

    private Camera viewCamera;
    private Camera overlay;
    private GameObject dim;
    private Material dimMaterial;
    private int savedCullingMask;

    // Trích bản ghi tất cả layer/collider/shadow để trả lại y hệt.
    private readonly List<(GameObject go, int layer)> layers = new List<(GameObject, int)>();
    private readonly List<(Collider col, bool on)> colliders = new List<(Collider, bool)>();
    private readonly List<(Renderer rend, ShadowCastingMode mode)> shadows = new List<(Renderer, ShadowCastingMode)>();
    private readonly List<Renderer> renderers = new List<Renderer>();

    private readonly HashSet<int> grabbedTouches = new HashSet<int>();

    private enum State { None, Lifting, Holding, Returning }
    private State state = State.None;

    private DecorInteractive held;
    private Vector3 originPosition;
    private Quaternion originRotation;
    private Vector3 localCenter;         // tâm hộp bao decor, trong khung của nó — giữ tâm này ở tâm màn hình.
    private float baseDistance;          // khoảng cách từ camera tới tâm decor khi zoom = 1
    private Quaternion relativeRotation = Quaternion.identity; // xoay tay, tương đối yaw camera
    private float zoom = 1f;

    // Đầu vào phụ.
    private bool mouseRotating;
    private float lastPinch;

    private Vector3 flyFromCenter;
    private Quaternion flyFromRotation;
    private float flyTime;

    /// <summary>Decor đang được cầm (kể cả lúc bay lên/về), hoặc null.</summary>
    public DecorInteractive Held => state != State.None ? held : null;

    /// <summary>
    /// Trả true nếu điểm nhấn nằm trên UI — cử chỉ bắt đầu ở đó bị bỏ qua.
    /// </summary>
    public Func<Vector2, bool> IsPointerOverUI { get; set; }

    private void Awake()
    {
        viewCamera = GetComponent<Camera>();
    }

    /// <summary>
    /// Cầm lên decor; bỏ qua nếu null hoặc đang cầm chính nó. Đang cầm hay đang trả decor khác thì decor đó về chỗ cũ trước.
    /// </summary>
    public void PickUp(DecorInteractive item)
    {
        // Picking up the same decor while it is returning is allowed; it is restored first and
        // then lifted again.
        if (item == null || (item == held && (state == State.Lifting || state == State.Holding)))
        {
            return;
        }
        // Restore must run before Isolate: it puts the main camera's culling mask back, otherwise
        // Isolate would save a mask that already lacks the held layer. The previous decor snaps
        // back without a return flight.
        if (state != State.None)
        {
            Restore();
        }

        held = item;

        Bounds bounds = item.GetBounds();
        originPosition = item.transform.position;
        originRotation = item.transform.rotation;
        localCenter = item.transform.InverseTransformPoint(bounds.center);
        // Floor of 0.05 so degenerate bounds still give a usable distance.
        float radius = Mathf.Max(bounds.extents.magnitude, 0.05f);
        // Distance at which the radius fills HoldFill of the narrower half-FOV; radius 0.5 at a
        // 30° half-FOV gives 0.5 / (0.577 × 0.6) ≈ 1.44. The second term keeps the camera at least
        // about 0.1 outside the sphere.
        baseDistance = Mathf.Max(radius / (Mathf.Tan(HalfMinFov()) * HoldFill), radius + 0.099999994f);
        zoom = 1f;

        // Góc tương đối yaw của camera: mới cầm lên thì decor trông y như đang
        // đặt trên nền — xoay camera rồi cầm lên không nhảy góc.
        relativeRotation = Quaternion.Inverse(YawFrame()) * originRotation;

        Isolate(item);

        // Bay từ chỗ đang đặt lên giữa màn hình.
        flyFromCenter = bounds.center;
        flyFromRotation = originRotation;
        flyTime = 0f;
        state = State.Lifting;
        HoldingChanged?.Invoke(true);
    }

    /// <summary>
    /// Nhả ra: dim tắt + decor bay về đúng chỗ bắt đầu cầm lên
    /// </summary>
    public void Release()
    {
        if (state == State.None || state == State.Returning)
        {
            return;
        }
        // The return starts from wherever the decor is now, so there is no jump.
        flyFromCenter = CurrentCenter();
        flyFromRotation = held.transform.rotation;
        flyTime = 0f;
        state = State.Returning;
        mouseRotating = false;
        grabbedTouches.Clear();
        // Listeners are told false when the return starts; ResetState later stays silent because
        // the state is then Returning.
        HoldingChanged?.Invoke(false);
    }

    // LateUpdate: chạy sau khi camera đã di chuyển trong Update.
    private void LateUpdate()
    {
        if (state == State.None)
        {
            return;
        }
        // Unity's null check is also true for a destroyed object.
        if (held == null)
        {
            // Decor bị hủy khi đang cầm — không còn gì để trả lại.
            ResetState();
            return;
        }

        SyncOverlay();
        // Unscaled time, so lift and return still animate while the game is paused.
        float dt = Time.unscaledDeltaTime;

        switch (state)
        {
            case State.Lifting:
                flyTime += dt;
                float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(flyTime / FlyTime));
                // HoldCenter is re-evaluated each frame, so the flight follows a camera that moves
                // during the lift.
                Place(Vector3.Lerp(flyFromCenter, HoldCenter(), t), Quaternion.Slerp(flyFromRotation, HoldRotation(), t));
                SetDim(t);
                if (flyTime >= FlyTime)
                {
                    state = State.Holding;
                }
                break;

            case State.Holding:
                HandleGestures();
                // Frame-rate independent easing: at 60 fps follow = 1 − e^(−20/60) ≈ 0.28 of the
                // remaining gap per frame.
                float follow = 1f - Mathf.Exp(-Smoothing * dt);
                Place(Vector3.Lerp(CurrentCenter(), HoldCenter(), follow), Quaternion.Slerp(held.transform.rotation, HoldRotation(), follow));
                break;

            case State.Returning:
                flyTime += dt;
                float back = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(flyTime / FlyTime));
                Quaternion slerp = Quaternion.Slerp(flyFromRotation, originRotation, back);
                // World position of the bounds centre at the origin pose, with localCenter scaled
                // by lossyScale and rotated.
                Vector3 target = originPosition + originRotation * Vector3.Scale(localCenter, held.transform.lossyScale);
                Place(Vector3.Lerp(flyFromCenter, target, back), slerp);
                SetDim(1f - back);
                if (flyTime >= FlyTime)
                {
                    // Restore snaps to the exact saved pose, which removes any leftover
                    // interpolation error.
                    Restore();
                }
                break;
        }
    }

    // Tắt component giữa chừng thì trả decor về chỗ cũ.
    private void OnDisable()
    {
        if (state != State.None)
        {
            Restore();
        }
    }

    private void OnDestroy()
    {
        if (dimMaterial != null)
        {
            Destroy(dimMaterial);
        }
    }

    private void HandleGestures()
    {
        Touchscreen screen = Touchscreen.current;
        bool anyTouch = false;
        if (screen != null)
        {
            TouchControl a = null, b = null;
            foreach (TouchControl touch in screen.touches)
            {
                // Touches are tracked by id so that only those which began outside the UI drive
                // gestures.
                int id = touch.touchId.ReadValue();
                if (!touch.press.isPressed)
                {
                    grabbedTouches.Remove(id);
                    continue;
                }
                anyTouch = true;
                // A touch can join only in its first pressed frame; one that started on the UI
                // stays ignored until it is lifted.
                if (touch.press.wasPressedThisFrame && !OverUI(touch.position.ReadValue()))
                {
                    grabbedTouches.Add(id);
                }
                if (!grabbedTouches.Contains(id))
                {
                    continue;
                }
                // Only the first two grabbed touches are used; any more are ignored.
                if (a == null)
                {
                    a = touch;
                }
                else if (b == null)
                {
                    b = touch;
                }
            }

            if (b != null)
            {
                // Chụm/mở hai ngón: thu phóng theo tỉ lệ khoảng cách.
                float spread = Vector2.Distance(a.position.ReadValue(), b.position.ReadValue());
                // The first pinch frame only records the spread. Spreading from 100 to 125 px
                // multiplies zoom by 0.8, bringing the decor closer.
                if (lastPinch > 0f && spread > 0f)
                {
                    SetZoom(zoom * lastPinch / spread);
                }
                lastPinch = spread;
            }
            else
            {
                // Cleared so the next pinch does not compare against a stale spread.
                lastPinch = 0f;
                if (a != null)
                {
                    Rotate(a.delta.ReadValue());
                }
            }
        }

        // Đang có ngón chạm thì bỏ qua chuột.
        Mouse mouse = Mouse.current;
        if (mouse == null || anyTouch)
        {
            return;
        }
        Vector2 cursor = mouse.position.ReadValue();
        if (mouse.leftButton.wasPressedThisFrame)
        {
            // Mouse rotation runs only for presses that start outside the UI.
            mouseRotating = !OverUI(cursor);
        }
        if (!mouse.leftButton.isPressed)
        {
            mouseRotating = false;
        }
        if (mouseRotating)
        {
            Rotate(mouse.delta.ReadValue());
        }
        float scroll = mouse.scroll.ReadValue().y;
        if (Mathf.Abs(scroll) > 0.01f && !OverUI(cursor))
        {
            // Only the sign is used, so a large scroll delta still steps zoom once per frame.
            SetZoom(zoom * Mathf.Pow(WheelZoomStep, Mathf.Sign(scroll)));
        }
    }

    private void Rotate(Vector2 delta)
    {
        if (delta == Vector2.zero)
        {
            return;
        }
        // Độ xoay tính theo chiều cao màn hình: kéo ngang lẫn dọc đều quay được.
        float degrees = RotateDegreesPerScreen / Mathf.Max(Screen.height, 1);
        // Horizontal drag yaws around up and vertical drag pitches around right, applied before
        // the stored rotation in the camera's yaw frame.
        relativeRotation = Quaternion.AngleAxis(-delta.x * degrees, Vector3.up)
            * Quaternion.AngleAxis(delta.y * degrees, Vector3.right)
            * relativeRotation;
    }

    private void SetZoom(float value)
    {
        zoom = Mathf.Clamp(value, MinZoom, MaxZoom);
    }

    private bool OverUI(Vector2 position)
    {
        return IsPointerOverUI != null && IsPointerOverUI(position);
    }

    /// <summary>Decor luôn ở giữa màn hình, hơi đặt thấp xuống dưới.</summary>
    private Vector3 HoldCenter()
    {
        Transform t = viewCamera.transform;
        float distance = baseDistance * zoom;
        // Góc giữa tâm và mép dưới ống nhìn, phía camera: thấp xuống từ tâm màn hình theo đúng tỉ lệ của nó.
        float halfVertical = viewCamera.fieldOfView * Mathf.Deg2Rad * 0.5f;
        // E.g. distance 2 at a 30° vertical half-FOV: 2 × 0.577 × 0.15 ≈ 0.17 below the view axis.
        float lower = distance * Mathf.Tan(halfVertical) * HoldLower;
        return t.position + t.forward * distance - t.up * lower;
    }

    private Quaternion HoldRotation()
    {
        return YawFrame() * relativeRotation;
    }

    /// <summary>Chỉ lấy yaw của camera, bỏ nghiêng đi.</summary>
    private Quaternion YawFrame()
    {
        // Only yaw, so tilting the camera up or down does not tilt the held decor.
        return Quaternion.Euler(0f, viewCamera.transform.eulerAngles.y, 0f);
    }

    /// <summary>Nửa FOV nhỏ hơn giữa chiều đứng và chiều ngang, tính bằng radian.</summary>
    private float HalfMinFov()
    {
        float vertical = viewCamera.fieldOfView * Mathf.Deg2Rad * 0.5f;
        // Horizontal half-FOV from the aspect ratio; in portrait at aspect 0.5 a 30° vertical half
        // becomes about 16°, which then limits the size.
        float horizontal = Mathf.Atan(Mathf.Tan(vertical) * viewCamera.aspect);
        return Mathf.Min(vertical, horizontal);
    }

    private Vector3 CurrentCenter()
    {
        return held.transform.TransformPoint(localCenter);
    }

    /// <summary>Xoay decor quanh chính nó rồi dịch để tâm (local) nằm ở center.</summary>
    private void Place(Vector3 center, Quaternion rotation)
    {
        Transform t = held.transform;
        t.rotation = rotation;
        // Rotation is set first; the translation then moves the local centre exactly onto center.
        t.position += center - t.TransformPoint(localCenter);
    }

    /// <summary>
    /// Đẩy decor vào layer riêng (chỉ camera phụ mới thấy), tắt collider và bóng đổ.
    /// </summary>
    private void Isolate(DecorInteractive item)
    {
        // true includes inactive children, so they are moved and later restored as well.
        foreach (Transform t in item.GetComponentsInChildren<Transform>(true))
        {
            layers.Add((t.gameObject, t.gameObject.layer));
            t.gameObject.layer = HeldLayer;
        }

        foreach (Collider c in item.GetComponentsInChildren<Collider>(true))
        {
            colliders.Add((c, c.enabled));
            c.enabled = false;
        }

        // The list overload clears renderers before filling it.
        item.GetComponentsInChildren(true, renderers);
        foreach (Renderer renderer in renderers)
        {
            shadows.Add((renderer, renderer.shadowCastingMode));
            renderer.shadowCastingMode = ShadowCastingMode.Off;
        }

        EnsureOverlay();
        savedCullingMask = viewCamera.cullingMask;
        viewCamera.cullingMask &= ~(1 << HeldLayer);
        overlay.enabled = true;
        SyncOverlay();
        SetDim(0f);
    }

    /// <summary>Trả decor về vị trí, layer, collider và bóng đổ như cũ.</summary>
    private void Restore()
    {
        if (held != null)
        {
            held.transform.SetPositionAndRotation(originPosition, originRotation);
            // Children still on HeldLayer but not recorded, such as ones added while held, fall
            // back to the first recorded layer.
            int baseLayer = layers.Count > 0 ? layers[0].layer : 0;
            foreach (Transform t in held.GetComponentsInChildren<Transform>(true))
            {
                if (t.gameObject.layer == HeldLayer)
                {
                    t.gameObject.layer = baseLayer;
                }
            }
        }
        // Runs after the fallback, so recorded layers take precedence.
        foreach ((GameObject go, int layer) in layers)
        {
            if (go != null)
            {
                go.layer = layer;
            }
        }
        foreach ((Collider col, bool on) in colliders)
        {
            if (col != null)
            {
                col.enabled = on;
            }
        }
        foreach ((Renderer renderer, ShadowCastingMode mode) in shadows)
        {
            if (renderer != null)
            {
                renderer.shadowCastingMode = mode;
            }
        }

        ResetState();
    }

    private void ResetState()
    {
        // savedCullingMask is valid only after an Isolate, so the mask is restored only when
        // something was held.
        if (state != State.None)
        {
            viewCamera.cullingMask = savedCullingMask;
        }
        if (overlay != null)
        {
            overlay.enabled = false;
        }
        if (dim != null)
        {
            dim.SetActive(false);
        }

        layers.Clear();
        colliders.Clear();
        shadows.Clear();
        renderers.Clear();
        grabbedTouches.Clear();
        mouseRotating = false;
        lastPinch = 0f;

        // Read before state is cleared; a return already reported false in Release.
        bool wasHolding = state == State.Lifting || state == State.Holding;
        state = State.None;
        held = null;
        if (wasHolding)
        {
            HoldingChanged?.Invoke(false);
        }
    }

    /// <summary>Camera phụ vẽ layer decor lên thẳng màn hình, sau camera chính.</summary>
    private void EnsureOverlay()
    {
        if (overlay != null)
        {
            return;
        }
        GameObject go = new GameObject("HeldDecorCamera");
        // Parented to the main camera so it always shares its pose.
        go.transform.SetParent(transform, false);

        overlay = go.AddComponent<Camera>();
        overlay.cullingMask = 1 << HeldLayer; // chỉ layer decor
        overlay.enabled = false;

        UniversalAdditionalCameraData data = overlay.GetUniversalAdditionalCameraData();
        // An Overlay camera draws only as part of a base camera's stack, hence the Add below; the
        // early return keeps it from being added twice.
        data.renderType = CameraRenderType.Overlay;
        data.renderShadows = false;

        // Hậu xử lý theo camera chính.
        UniversalAdditionalCameraData main = viewCamera.GetUniversalAdditionalCameraData();
        data.renderPostProcessing = main.renderPostProcessing;
        main.cameraStack.Add(overlay);
    }

    private void SyncOverlay()
    {
        if (overlay == null)
        {
            return;
        }
        overlay.fieldOfView = viewCamera.fieldOfView;
        // A tiny near plane keeps the decor from clipping when zoomed in close.
        overlay.nearClipPlane = OverlayNear;
        overlay.farClipPlane = viewCamera.farClipPlane;
    }

    /// <summary>
    /// Màng đen đặt ngay trước camera chính, gắn làm con nên luôn phủ kín khung hình.
    /// </summary>
    private void SetDim(float amount)
    {
        if (dim == null)
        {
            dimMaterial = DecorPlane.CreateMaterial(transparent: true);
            // If the material cannot be created there is no dim, and the next call tries again.
            if (dimMaterial == null)
            {
                return;
            }
            dimMaterial.name = "HoldDim";
            dim = new GameObject("HoldDim");
            dim.transform.SetParent(transform, false);
            DecorPlane.AddTo(dim, dimMaterial);
        }
        // Deactivated at 0 so the empty overlay is not drawn.
        dim.SetActive(amount > 0f);

        dimMaterial.SetColor(MaterialProperty.BaseColor, new Color(0f, 0f, 0f, DimAlpha * amount));

        // Twice the near plane so the main camera does not clip the plane.
        float depth = Mathf.Max(viewCamera.nearClipPlane * 2f, 0.001f);
        // 10% margin covers the frame edges: near 0.3 and FOV 60 give depth 0.6 and height 2 × 0.6
        // × 0.577 × 1.1 ≈ 0.76.
        float height = 2f * depth * Mathf.Tan(viewCamera.fieldOfView * Mathf.Deg2Rad * 0.5f) * 1.1f;
        dim.transform.localPosition = new Vector3(0f, 0f, depth);
        dim.transform.localRotation = Quaternion.identity;
        // The main camera draws the dim, but the held decor is on the overlay, so it stays at full
        // brightness.
        dim.transform.localScale = new Vector3(height * viewCamera.aspect, height, 1f);
    }
}
