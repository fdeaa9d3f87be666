using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

/// <summary>
/// Port Unity của CameraControls (camera-controls) phía web: orbit / pan / dolly,
/// quán tính SmoothDamp, giới hạn khoảng cách và góc, FOV thích ứng theo aspect.
/// Công thức truck/dolly/rotate bám y hệt camera-controls để feel giống nhau.
/// Đầu vào đi qua Unity Input System: chuột, touch (1 ngón xoay, 2 ngón pinch/pan) và pen,
/// bỏ qua thao tác bắt đầu trên UI.
/// </summary>
[RequireComponent(typeof(Camera))]
public sealed class ViewerOrbitCamera : MonoBehaviour
{
    // Mỗi notch chuột = feel camera-controls (deltaY 100 trên three.js).
    const float WheelNotchDelta = 3.3333333f;
    // Hệ số dolly khi middle-drag và pinch — camera-controls dùng draggingDollyFactor 0.125.
    const float DragDollyFactor = 0.125f;
    // Cận dưới của polar (độ), tránh nhìn thẳng từ đỉnh.
    const float PolarEpsilon = 0.001f;
    const float AutoRotateCooldown = 0.5f;  // giây, không nhận drag/input thì auto-rotate tiếp
    // Góc cao tối đa (độ) khi focus theo hướng "front".
    const float FocusMaxElevation = 35f;

    Camera viewCamera;
    Vector3 target, currentTarget, targetVelocity;
    float yaw, currentYaw, yawVelocity;
    float polar, currentPolar, polarVelocity;
    float distance, currentDistance, distanceVelocity;
    bool dragging;
    bool mouseBlocked;
    bool touchBlocked;
    float lastPinchDistance;
    Vector2 lastTouchCenter;
    int lastTouchCount;
    bool penDown, penBlocked;
    Vector2 lastPenPosition;
    bool ready;
    float lastInputTime = float.NegativeInfinity;

    public Camera ViewCamera => viewCamera;

    public struct Limits
    {
        public float MinDistance;
        public float MaxDistance;
        public float MinPolarAngle;
        public float MaxPolarAngle;
        public float MinAzimuthAngle;
        public float MaxAzimuthAngle;
    }

    // =====================================================================
    // Thiết lập — rê vào ViewerOrbitCamera trên Camera trong Editor. Tên bám
    // sát options bên web (web/assets/viewerControls.ts, azimuthModels.ts).
    // =====================================================================

    [Header("View ban đầu — toạ độ three.js (tau-hoi-nuoc-clermont.ts)")]
    [Tooltip("Tắt để tự căn camera theo bounds model như trước.")]
    [SerializeField] bool useLessonView = true;
    [SerializeField] Vector3 threePosition = new Vector3(30.579130f, 19.541985f, 29.673260f);
    [SerializeField] Vector3 threeTarget = new Vector3(0.168804f, 1.323995f, -0.195277f);

    [Header("Giới hạn — giống CameraLimits bên web (độ)")]
    [SerializeField] float minDistance = 7f;
    [SerializeField] float maxDistance = 49f;
    [SerializeField] float minPolarAngle;
    [SerializeField] float maxPolarAngle = 85f;
    [Tooltip("Azimuth theo quy ước three.js. Khoảng >= 360 là xoay tự do.")]
    [SerializeField] float minAzimuthAngle = -180f;
    [SerializeField] float maxAzimuthAngle = 180f;

    [Header("Ống kính — giống useResponsiveFov bên web")]
    [SerializeField] float fov = 45f;
    [SerializeField] float refAspect = 16f / 9f;
    [SerializeField, Range(0f, 1f)] float fovAdapt = 0.5f;
    [SerializeField] float maxFov = 65f;
    [SerializeField] float near = 0.1f;
    [SerializeField] float far = 200f;

    [Header("Điều khiển — mặc định của camera-controls")]
    [SerializeField] bool enablePan = true;
    [Tooltip("Phím bật/tắt pan khi test. None để tắt phím.")]
    [SerializeField] Key togglePanKey = Key.P;
    [Tooltip("Tốc độ xoay ngang khi kéo. Lesson API ghi đè (camera.azimuthRotateSpeed).")]
    [SerializeField] float azimuthRotateSpeed = 1f;
    [Tooltip("Tốc độ xoay dọc khi kéo. Lesson API ghi đè (camera.polarRotateSpeed).")]
    [SerializeField] float polarRotateSpeed = 0.5f;
    [SerializeField] float truckSpeed = 2f;
    [SerializeField] float dollySpeed = 1f;
    [SerializeField] float smoothTime = 0.35f;
    [SerializeField] float draggingSmoothTime = 0.125f;

    // Tốc độ xoay theo thời gian (độ/giây); 0 = tắt. Lesson API ghi đè giữa cảnh.
    public float AutoRotateSpeed { get; set; }

    public Limits CameraLimits
    {
        get
        {
            return new Limits
            {
                MinDistance = minDistance,
                MaxDistance = maxDistance,
                MinPolarAngle = minPolarAngle,
                MaxPolarAngle = maxPolarAngle,
                MinAzimuthAngle = minAzimuthAngle,
                MaxAzimuthAngle = maxAzimuthAngle
            };
        }
        set
        {
            minDistance = value.MinDistance;
            maxDistance = value.MaxDistance;
            minPolarAngle = value.MinPolarAngle;
            maxPolarAngle = value.MaxPolarAngle;
            minAzimuthAngle = value.MinAzimuthAngle;
            maxAzimuthAngle = value.MaxAzimuthAngle;
            // Re-clamp the goal state right away, so new limits take effect this frame and not
            // only on the next input.
            distance = ClampDistance(distance);
            polar = ClampPolar(polar);
            yaw = AlignYawToLimits(yaw);
            // Must run after yaw is realigned, so the smoothed yaw then takes the short way to the
            // new goal.
            RebaseCurrentYaw();
        }
    }

    /// <summary>Trả true nếu vị trí pointer/touch đang đè lên UI — chặn xoay/dolly 3D xuyên qua UI.</summary>
    public Func<Vector2, bool> IsPointerOverUI { get; set; }

    /// <summary>
    /// With no callback set, nothing counts as being over UI and every press drives the camera.
    /// </summary>
    bool IsOverUI(Vector2 screenPosition) => IsPointerOverUI != null && IsPointerOverUI(screenPosition);

    // =====================================================================
    // MAPPING TOẠ ĐỘ: three.js (tau-hoi-nuoc-clermont.ts) dùng hệ right-handed
    // (Y up, −Z hướng về phía trước model), Unity là hệ left-handed (Y up,
    // +Z hướng về phía trước model). Khác nhau duy nhất là trục X. camera-controls
    // giữ nguyên chuyển động pan/xoay theo delta màn hình, chỉ đổi hệ toạ độ
    // (source: monorepo web-controls/dist/camera-controls.module.js) — nên mọi
    // công thức bên dưới giữ nguyên, chỉ cần đảo dấu X khi đổi qua lại.
    // Vậy nên camera nằm đúng chỗ dựng trong Three là minh hoạ: góc, focus và
    // giới hạn azimuth/polar/distance được cho sẵn rồi, chỉ cần lắp vào.
    // =====================================================================
    public static Vector3 ThreeToUnity(Vector3 v) => new Vector3(-v.x, v.y, v.z);
    /// <summary>
    /// A mirror in X is its own inverse, so both directions share one formula.
    /// </summary>
    public static Vector3 UnityToThree(Vector3 v) => new Vector3(-v.x, v.y, v.z);

    void Awake()
    {
        viewCamera = GetComponent<Camera>();
        // FrameModel, FocusOn, Truck and UpdateFov all rely on the perspective FOV, so
        // orthographic mode is turned off here.
        viewCamera.orthographic = false;
        viewCamera.nearClipPlane = near;
        viewCamera.farClipPlane = far;
        // This is done in Awake so that a FrameModel call before the first LateUpdate already sees
        // the aspect-adapted FOV.
        UpdateFov();
    }

    void Start()
    {
        if (useLessonView)
        {
            // Giống camera-controls.setLookAt(position, target, enableTransition = false)
            // ở createLessonContext: áp ngay, không trôi từ góc mặc định về.
            SetLookAt(ThreeToUnity(threePosition), ThreeToUnity(threeTarget), true);
        }
    }

    /// <summary>Ghi đè ống kính khi đổi đối tượng — giống useResponsiveFov bên web.</summary>
    public void SetLens(float fov, float refAspect, float fovAdapt, float maxFov,
                        float near, float far)
    {
        this.fov = fov;
        this.refAspect = refAspect;
        this.fovAdapt = fovAdapt;
        this.maxFov = maxFov;
        this.near = near;
        this.far = far;
        viewCamera.nearClipPlane = near;
        viewCamera.farClipPlane = far;
        UpdateFov();
    }

    /// <summary>Khoá FOV dọc ở một giá trị cố định cho mọi aspect — tắt FOV thích ứng.
    /// Gọi sau <see cref="SetLens"/>, vì SetLens ghi đè lại các giá trị này.</summary>
    public void SetFixedFov(float value)
    {
        fov = value;
        maxFov = value;
        fovAdapt = 0f;
        UpdateFov();
    }

    /// <summary>
    /// Tự đặt giới hạn dolly theo độ lớn model khi không dùng view của lesson — camera Unity
    /// dùng cho nhiều model kích thước khác nhau nên cần tự bám vào bounds.
    ///
    /// Khoảng cách chuẩn: cho cầu bao quanh model, distance =
    /// r / sin(min(FOV_vertical/2, atan(tan(FOV_vertical/2) * aspect))) * 1.1 — nhánh min tự động
    /// chọn trục hẹp hơn của frustum (ngang ở màn hình dọc/vuông), nên model không bị cắt.
    /// Góc nhìn ban đầu: azimuth 45°, polar 65°.
    /// </summary>
    public void FrameModel(Bounds bounds)
    {
        // The lesson view owns the limits and the pose, so bounds-based framing must not overwrite
        // them.
        if (useLessonView) return;
        // The 0.01 floor keeps distance and clip planes above zero for empty or single-point
        // bounds.
        float radius = Mathf.Max(bounds.extents.magnitude, 0.01f);

        float fovV = viewCamera.fieldOfView * Mathf.Deg2Rad;
        float fovH = Mathf.Atan(Mathf.Tan(fovV * 0.5f) * viewCamera.aspect);
        // Example: FOV 45° at 16:9 gives half-angles 22.5° and about 36.4°, so min = 22.5°. A
        // radius of 1 gives 1 / 0.383 × 1.1 ≈ 2.87. In portrait (aspect 0.5) the horizontal
        // half-angle is about 11.7°, giving ≈ 5.42.
        float fitDistance = radius / Mathf.Sin(Mathf.Min(fovV * 0.5f, fovH)) * 1.1f;

        minDistance = radius * 0.01f;
        maxDistance = fitDistance * 3f;
        viewCamera.nearClipPlane = Mathf.Max(radius * 0.0001f, 0.0001f);
        // Far covers the maximum orbit distance plus the model's full diameter, so the back of the
        // model is not clipped when fully zoomed out.
        viewCamera.farClipPlane = maxDistance + radius * 2f;

        Vector3 fromOffset = SphericalToDirection(45f, 65f);
        SetLookAt(bounds.center + fromOffset * fitDistance, bounds.center, true);
    }

    /// <summary>Đưa camera (có chuyển tiếp) tới khoảng cách vừa khít bounds, cùng công thức
    /// với <see cref="FrameModel"/>. Hướng ngắm giữ hướng hiện tại, hoặc theo
    /// <paramref name="front"/> nếu có — khi đó pitch (góc cao từ mặt ngang) được giữ nguyên
    /// nhưng clamp vào 0..35°.</summary>
    public void FocusOn(Bounds bounds, Vector3? front)
    {
        float radius = Mathf.Max(bounds.extents.magnitude, 0.01f);
        float fovV = viewCamera.fieldOfView * Mathf.Deg2Rad;
        float fovH = Mathf.Atan(Mathf.Tan(fovV * 0.5f) * viewCamera.aspect);
        float fitDistance = radius / Mathf.Sin(Mathf.Min(fovV * 0.5f, fovH)) * 1.1f;
        Vector3 fromOffset = transform.position - bounds.center;
        // If the camera sits at the bounds centre, the offset cannot be normalised, so the side
        // the camera looks from is used instead.
        fromOffset = fromOffset.sqrMagnitude > 1e-8f ? fromOffset.normalized : -transform.forward;
        if (front.HasValue)
        {
            // Asin of the unit offset's y is the elevation. Clamping it to 0..35° means a front
            // focus never looks from below or from steeply above.
            float pitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(fromOffset.y, -1f, 1f)),
                                      0f, FocusMaxElevation * Mathf.Deg2Rad);
            // Assumes front is horizontal and unit length. Otherwise the offset is not unit and
            // the final distance is not fitDistance.
            fromOffset = front.Value * Mathf.Cos(pitch) + Vector3.up * Mathf.Sin(pitch);
        }
        SetLookAt(bounds.center + fromOffset * fitDistance, bounds.center, false);
    }

    public bool UseLessonView { get => useLessonView; set => useLessonView = value; }

    /// <summary>Cho phép pan (chuột phải, chạm nhiều ngón).</summary>
    public bool EnablePan { get => enablePan; set => enablePan = value; }

    public float AzimuthRotateSpeed { get => azimuthRotateSpeed; set => azimuthRotateSpeed = value; }
    public float PolarRotateSpeed { get => polarRotateSpeed; set => polarRotateSpeed = value; }
    public float SmoothTime { get => smoothTime; set => smoothTime = value; }

    /// <summary>Camera đã nằm xong ở vị trí/góc đích hay chưa — dùng để chờ trước khi tiếp
    /// chỗ khác của flow (ngưỡng ~1% khoảng cách hiện tại + 0.5 theo góc).
    /// SmoothDamp không bao giờ set đúng 0 mà chỉ giảm theo cấp số nhân — dùng exact == sẽ
    /// không thoát chờ kể cả khi camera gần như không nhúc nhích.</summary>
    public bool IsSettled
    {
        get
        {
            // Example: at distance 20, tol = 0.2 units for target and distance. Angles always use
            // a fixed 0.5°.
            float tol = Mathf.Max(currentDistance, 0.01f) * 0.01f;
            return (currentTarget - target).sqrMagnitude < tol * tol
                && Mathf.Abs(currentDistance - distance) < tol
                && Mathf.Abs(currentYaw - yaw) < 0.5f
                && Mathf.Abs(currentPolar - polar) < 0.5f;
        }
    }

    /// <summary>camera-controls.setLookAt: có thể áp ngay (không có transition).
    /// Không điều khiển orbit từ đầu — view ban đầu do lesson quyết định
    /// (ví dụ setLookAt bên createLessonContext web).</summary>
    public void SetLookAt(Vector3 position, Vector3 lookTarget, bool immediate)
    {
        Vector3 offset = position - lookTarget;
        target = lookTarget;
        distance = ClampDistance(offset.magnitude);
        // Polar is measured from +Y, so an offset straight up gives 0° and a level offset gives
        // 90°. ClampPolar then keeps it off the poles.
        polar = ClampPolar(Mathf.Acos(Mathf.Clamp(offset.y / Mathf.Max(offset.magnitude, 1e-6f), -1f, 1f))
                           * Mathf.Rad2Deg);
        // atan2(x, z) inverts SphericalToDirection. An offset of (1, 0, 1) gives yaw 45° and polar
        // 90°.
        yaw = AlignYawToLimits(Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg);
        RebaseCurrentYaw();

        // Without immediate, the current values and velocities are kept, so the move eases from
        // the present pose.
        if (immediate)
        {
            currentTarget = target;
            currentYaw = yaw;
            currentPolar = polar;
            currentDistance = distance;
            targetVelocity = Vector3.zero;
            yawVelocity = polarVelocity = distanceVelocity = 0f;
        }
        // LateUpdate does nothing until this is set, so input is ignored until Start or FrameModel
        // has placed the camera.
        ready = true;
        ApplyCamera();
    }

    void LateUpdate()
    {
        if (!ready) return;
        UpdateFov();
        Keyboard keyboard = Keyboard.current;
        if (keyboard != null && togglePanKey != Key.None && keyboard[togglePanKey].wasPressedThisFrame)
        {
            enablePan = !enablePan;
        }
        // Touch outranks pen, and pen outranks mouse. Blocked touch and pen gestures still return
        // true, so the mouse path cannot act on them.
        if (!HandleTouch() && !HandlePen()) HandleMouse();
        UpdateAutoRotate();

        float smooth = dragging ? draggingSmoothTime : smoothTime;
        currentYaw = Mathf.SmoothDamp(currentYaw, yaw, ref yawVelocity, smooth);
        currentPolar = Mathf.SmoothDamp(currentPolar, polar, ref polarVelocity, smooth);
        currentTarget = Vector3.SmoothDamp(currentTarget, target, ref targetVelocity, smooth);
        // Distance always eases with smoothTime, even while dragging, so pinch and middle-drag
        // dolly stay soft.
        currentDistance = Mathf.SmoothDamp(currentDistance, distance, ref distanceVelocity, smoothTime);
        ApplyCamera();
    }

    void HandleMouse()
    {
        Mouse mouse = Mouse.current;
        if (mouse == null)
        {
            dragging = false;
            return;
        }

        Vector2 delta = mouse.delta.ReadValue();
        Vector2 position = mouse.position.ReadValue();
        bool pressed = mouse.leftButton.isPressed || mouse.rightButton.isPressed || mouse.middleButton.isPressed;
        if (!pressed)
        {
            mouseBlocked = false;
        }
        else if (!dragging && !mouseBlocked)
        {
            mouseBlocked = IsOverUI(position);
        }
        if (mouseBlocked)
        {
            dragging = false;
        }
        else
        {
        // One action per frame, with priority left > right > middle.
        if (mouse.leftButton.isPressed) Rotate(delta);
        else if (mouse.rightButton.isPressed && enablePan) Truck(delta);
        else if (mouse.middleButton.isPressed) Dolly(delta.y * DragDollyFactor);
        // A right drag with pan disabled does not count as dragging, so auto-rotate is not held
        // off by it.
        dragging = mouse.leftButton.isPressed
                   || (mouse.rightButton.isPressed && enablePan)
                   || mouse.middleButton.isPressed;
        }

        float scroll = mouse.scroll.ReadValue().y;
        // Cuộn chuột = dolly, trừ khi con trỏ đang nằm trên UI.
        if (Mathf.Abs(scroll) > 0.01f && !IsOverUI(position))
        {
            // Only the sign is used, so any scroll amount in a frame counts as one notch.
            // Scrolling up moves closer by 0.95^3.33 ≈ 0.843 of the distance.
            Dolly(-Mathf.Sign(scroll) * WheelNotchDelta);
            lastInputTime = Time.unscaledTime;
        }
    }

    void UpdateAutoRotate()
    {
        // Holding a drag keeps refreshing the timestamp, so auto-rotate resumes 0.5 s after
        // release.
        if (dragging) lastInputTime = Time.unscaledTime;
        if (AutoRotateSpeed == 0f || Time.unscaledTime - lastInputTime < AutoRotateCooldown) return;
        // The cooldown uses unscaled time, but the rotation uses Time.deltaTime, so it stops while
        // timeScale is 0.
        yaw = ClampYaw(yaw - AutoRotateSpeed * Time.deltaTime);
    }

    bool HandleTouch()
    {
        Touchscreen touchscreen = Touchscreen.current;
        if (touchscreen == null) return false;

        int count = 0;
        Vector2 first = default, second = default, sum = default;
        foreach (TouchControl touch in touchscreen.touches)
        {
            // Only touches that are pressed are counted. first and second are the first two in
            // device order, and they alone define the pinch.
            if (!touch.press.isPressed) continue;
            Vector2 position = touch.position.ReadValue();
            if (count == 0) first = position;
            else if (count == 1) second = position;
            sum += position;
            count++;
        }
        if (count == 0)
        {
            lastTouchCount = 0;
            touchBlocked = false;
            return false;
        }

        // UI is checked only when the first finger lands. Later fingers inherit that result until
        // all are lifted.
        if (lastTouchCount == 0)
        {
            touchBlocked = IsOverUI(first);
        }
        // lastTouchCount is still updated here, so the UI check is not repeated while the fingers
        // stay down.
        if (touchBlocked) { lastTouchCount = count; dragging = false; return true; }

        Vector2 center = sum / count;
        float pinchDistance = count >= 2 ? Vector2.Distance(first, second) : 0f;

        // Số ngón đổi (kể cả từ 3 ngón xuống 1) thì chỉ lấy mốc mới, không áp delta.
        if (count != lastTouchCount)
        {
            lastTouchCenter = center;
            lastPinchDistance = pinchDistance;
            lastTouchCount = count;
            dragging = true;
            return true;
        }

        Vector2 panDelta = center - lastTouchCenter;
        if (count == 1)
        {
            Rotate(panDelta);
        }
        else if (count == 2)
        {
            // Pinch quy về điểm ảnh 160 dpi để độ nhạy giống nhau giữa các màn hình.
            float dpiScale = Screen.dpi > 0f ? 160f / Screen.dpi : 1f;
            // Spreading the fingers gives a positive change and so moves closer. Example: at 320
            // dpi, a 100 px spread gives Dolly(-6.25), about 0.726 of the distance.
            Dolly(-(pinchDistance - lastPinchDistance) * dpiScale * DragDollyFactor);
            if (enablePan) Truck(panDelta);
        }
        else if (enablePan)
        {
            Truck(panDelta);
        }
        lastTouchCenter = center;
        lastPinchDistance = pinchDistance;
        dragging = true;
        return true;
    }

    bool HandlePen()
    {
        Pen pen = Pen.current;
        if (pen == null || !pen.tip.isPressed)
        {
            penDown = false;
            penBlocked = false;
            return false;
        }

        Vector2 position = pen.position.ReadValue();
        // The pen anchors its position on tip-down, so the first frame applies no jump.
        if (!penDown)
        {
            penDown = true;
            penBlocked = IsOverUI(position);
            lastPenPosition = position;
        }
        if (penBlocked) { dragging = false; return true; }

        Rotate(position - lastPenPosition);
        lastPenPosition = position;
        dragging = true;
        return true;
    }

    // Công thức xoay của camera-controls.rotate: delta pixel / chiều cao viewport
    // nhân 2pi (tức tổng quãng kéo theo chiều cao ≈ 1 vòng) — triệt DPI/resolution
    // để kéo cả cú bằng nhau trên mọi khung hình (không phụ thuộc pixelRatio).
    void Rotate(Vector2 delta)
    {
        // Example: at 1080 px height, one pixel is 0.333°. A full-height drag is 360° of yaw, or
        // 180° of polar at the default polar speed of 0.5.
        float degreesPerPixel = 360f / Mathf.Max(Screen.height, 1);
        yaw = ClampYaw(yaw + delta.x * degreesPerPixel * azimuthRotateSpeed);
        polar = ClampPolar(polar + delta.y * degreesPerPixel * polarRotateSpeed);
    }

    // Pan theo mặt phẳng màn hình: 1 pixel ứng với quãng tỉ lệ khoảng cách hiện tại
    // và tan(FOV/2), nên điểm dưới con trỏ đi theo tay ở mọi độ zoom.
    void Truck(Vector2 delta)
    {
        float halfFov = viewCamera.fieldOfView * Mathf.Deg2Rad * 0.5f;
        // Example: distance 20, FOV 45°, 1000 px height and truckSpeed 2 give 2 × 20 × 0.414 /
        // 1000 ≈ 0.0166 units per pixel.
        float scale = truckSpeed * currentDistance * Mathf.Tan(halfFov) / Mathf.Max(Screen.height, 1);
        // Uses the smoothed camera axes, so the pan follows the view as it looks this frame.
        target -= (transform.right * delta.x + transform.up * delta.y) * scale;
    }

    // Dolly theo tỉ lệ: mỗi đơn vị delta nhân khoảng cách với 0.95 (delta dương lùi ra xa,
    // âm tiến lại gần). Đổi khoảng cách thẳng thay vì zoom.
    void Dolly(float delta)
    {
        // A delta of 0 leaves the distance unchanged. The result is always clamped to the distance
        // limits.
        distance = ClampDistance(distance * Mathf.Pow(0.95f, -delta * dollySpeed));
    }

    // camera FOV thích ứng (useResponsiveFov bên web): aspect >= refAspect thì giữ
    // nguyên FOV; hẹp hơn thì nâng FOV theo công thức
    // 2 · atan(tan(fov/2) · (refAspect/aspect)^adapt), chặn ở maxFov.
    void UpdateFov()
    {
        float aspect = viewCamera.aspect;
        float result = fov;
        if (aspect < refAspect)
        {
            float halfTan = Mathf.Tan(fov * Mathf.Deg2Rad * 0.5f);
            // With fovAdapt 0 the factor is 1, which is how SetFixedFov pins the FOV. Example: 45°
            // at 9:16 with adapt 0.5 scales tan by 1.78, giving about 72.7°, which is capped to
            // 65°.
            float adapted = halfTan * Mathf.Pow(refAspect / aspect, fovAdapt);
            result = Mathf.Min(2f * Mathf.Atan(adapted) * Mathf.Rad2Deg, maxFov);
        }
        viewCamera.fieldOfView = result;
    }

    // Công thức của camera-controls gốc: position = sphericalToCartesian(r, φ, θ) + target.
    void ApplyCamera()
    {
        transform.position = currentTarget + SphericalToDirection(currentYaw, currentPolar) * currentDistance;
        // Polar is clamped off 0° and 180°, so the view never lines up with world up and LookAt
        // stays defined.
        transform.LookAt(currentTarget, Vector3.up);
    }

    // Quy ước của camera-controls gốc (sphericalToCartesian): yaw
    // dương xoay ra phía x dương, polar tính từ +y.
    static Vector3 SphericalToDirection(float yawDegrees, float polarDegrees)
    {
        float yaw = yawDegrees * Mathf.Deg2Rad;
        float polar = polarDegrees * Mathf.Deg2Rad;
        return new Vector3(
            Mathf.Sin(polar) * Mathf.Sin(yaw),
            Mathf.Cos(polar),
            Mathf.Sin(polar) * Mathf.Cos(yaw)
        );
    }

    // Khoảng cách orbit = CameraLimits trên web (min/maxDistance).
    float ClampDistance(float value) => Mathf.Clamp(value, minDistance, maxDistance);

    float ClampPolar(float value) => Mathf.Clamp(
        value,
        Mathf.Max(PolarEpsilon, minPolarAngle),
        Mathf.Min(179.999f, maxPolarAngle)
    );

    // Chuyển đổi yaw đich thành số đo liên tục gần vị trí hiện tại, tránh smoothing
    // bất ngờ xoay một vòng khi threshold trùng với giới hạn trái/phải.
    void RebaseCurrentYaw()
    {
        // Example: yaw 170 with currentYaw -170 gives DeltaAngle 20, so currentYaw becomes 190.
        // The smoothing then turns 20° and not 340°.
        currentYaw = yaw + Mathf.DeltaAngle(yaw, currentYaw);
    }

    bool FreeOrbit => maxAzimuthAngle - minAzimuthAngle >= 360f;

    float ClampYaw(float value) => FreeOrbit
        ? value
        : Mathf.Clamp(value, -maxAzimuthAngle, -minAzimuthAngle);

    // Góc azimuth lesson (−180..+180) chiếu luôn sang toạ độ Camera của Unity cho cùng
    // hình học orbit như three.js — không cần giữ nguyên luồng yaw về 0..360.
    float AlignYawToLimits(float value)
    {
        if (FreeOrbit) return value;
        // Shifts by whole turns toward the middle of the allowed yaw range before clamping. With
        // limits 0..90 the middle is -45, so 300 becomes -60.
        float turns = Mathf.Round((-(minAzimuthAngle + maxAzimuthAngle) * 0.5f - value) / 360f);
        return ClampYaw(value + turns * 360f);
    }

    // =====================================================================
    // TIỆN ÍCH (menu chuột phải > Viewer > ViewerOrbitCamera): thu thập toạ độ từ
    // spreadsheet của lesson gửi sang three.js — log ở định dạng y hệt khối
    // view: { position/target } trả ra trong tau-hoi-nuoc-clermont.ts:
    //   position: [30.579130, 19.541985, 29.673260],
    //   target: [0.168804, 1.323995, -0.195277],
    // =====================================================================

    [ContextMenu("Log view hiện tại (toạ độ three.js)")]
    void LogViewAsThree()
    {
        Vector3 eye = UnityToThree(transform.position);
        // Logs the smoothed target, so call this once the camera is settled.
        Vector3 there = UnityToThree(currentTarget);
        Debug.Log(
            $"position: [{eye.x}, {eye.y}, {eye.z}],\n" +
            $"target: [{there.x}, {there.y}, {there.z}],"
        );
    }
}
