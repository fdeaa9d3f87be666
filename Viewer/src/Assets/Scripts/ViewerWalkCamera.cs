using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

/// <summary>
/// Tham quan trong nhà — the model becomes something you walk around in.
/// Press <see cref="toggleKey"/> (F) while orbiting to enter or leave. WASD/arrows move, dragging
/// looks, E/Q rise and sink while flying, Shift runs, and <see cref="flyKey"/> (G) toggles flying.
/// The camera stands on the model: gravity, walls, a body it cannot pass through, and steps.
///
/// Disabling this component leaves walking and hands the camera back to the orbit camera.
/// </summary>
[RequireComponent(typeof(Camera), typeof(CharacterController))]
public sealed class ViewerWalkCamera : MonoBehaviour
{
    // ---- Tunables ---------------------------------------------------------

    [SerializeField] private Key toggleKey = Key.F;
    [SerializeField] private Key flyKey = Key.G;

    [Header("Thân người — theo đơn vị model (mét nếu model đúng tỉ lệ)")]
    [SerializeField] private float eyeHeight = 1.6f;
    [SerializeField] private float radius = 0.25f;
    [SerializeField] private float stepOffset = 0.35f;
    [SerializeField, Range(0f, 89f)] private float slopeLimit = 50f;

    [Header("Di chuyển")]
    [SerializeField] private float walkSpeed = 2.5f;
    [SerializeField] private float runMultiplier = 2.5f;
    [Tooltip("Càng lớn càng đạt tốc độ / dừng nhanh.")]
    [SerializeField] private float acceleration = 10f;
    [SerializeField] private float gravity = 9.81f;

    [Tooltip("Cuộn chuột để tiến/lùi: tốc độ = Walk Speed × hệ số này.")]
    [SerializeField] private float scrollSpeedMultiplier = 0.75f;

    [Tooltip("Bấm lên bề mặt: lướt tới điểm đó với tốc độ trung bình = Walk Speed × hệ số này.")]
    [SerializeField] private float glideSpeedMultiplier = 1.5f;

    [Header("Nhìn")]
    [Tooltip("1 = điểm dưới con trỏ đi theo con trỏ (kéo hết chiều cao màn hình ≈ 1 FOV, khá chậm). "
        + "3 ≈ kéo hết màn hình quay ~135° với FOV 45.")]
    [SerializeField, Range(0.5f, 8f)] private float lookSpeed = 3f;

    [Tooltip("true = kéo là 'nắm' cảnh kéo theo (kiểu Matterport); false = kéo phải thì quay phải (kiểu game FPS).")]
    [SerializeField] private bool dragMovesWorld = true;

    [SerializeField, Range(0f, 89f)] private float maxPitch = 85f;
    // ---- State ------------------------------------------------------------

    [SerializeField] private ViewerOrbitCamera orbitCamera;
    [SerializeField] private RuntimeModelLoader modelLoader;

    private Camera viewCamera;
    private CharacterController body;

    private bool active;
    private bool entering;
    private bool flying;
    private float yaw;
    private float pitch;
    private Vector3 velocity;
    private GameObject colliderModel;
    private Bounds modelBounds;

    /// <summary>Last standing spot verified on a real floor; falling off, or getting stuck, respawns
    /// here.</summary>
    private Vector3 lastSafePosition;

    /// <summary>Recent standing spots on real floors, newest last.</summary>
    private readonly List<Vector3> safeTrail = new List<Vector3>();

    private readonly RaycastHit[] hitBuffer = new RaycastHit[8];
    private readonly Collider[] overlapBuffer = new Collider[8];

    /// <summary>Airborne time with no floor below the body, seconds.</summary>
    private float voidTime;

    /// <summary>Ground level last seen, feet height.</summary>
    private float groundFeetY;

    /// <summary>How long the body has wanted to walk while buried in geometry without moving.</summary>
    private float stuckTime;

    /// <summary>Held still until both the stick and the keys are released, right after a respawn —
    /// otherwise a key still down from walking sends the body straight back into whatever it hit.</summary>
    private bool waitForRelease;

    // Glide — click a place, slide there on a straight line.
    private bool gliding;
    private Vector3 glideFrom;
    private Vector3 glideTo;
    private float glideTime;
    private float glideDuration;
    private bool glideTurn;
    private float glideYawFrom;
    private float glideYawTo;
    private float glidePitchFrom;
    private float glidePitchTo;

    /// <summary>The floor normal must have at least this Y component — so a floor tilted up to
    /// slopeLimit° still counts, but a wall (Y near 0) never does.</summary>
    private float FloorNormalY
    {
        // At slopeLimit 50 this is about 0.643.
        get { return Mathf.Cos(slopeLimit * Mathf.Deg2Rad); }
    }

    private float scrollDirection;
    private float scrollTimeLeft;
    private const float StickToGround = 2f;
    private const float ScrollMoveTime = 0.2f;
    private const float GlideMinTime = 0.35f;
    private const float GlideMaxTime = 2f;

    // Drag = look, tap on a floor = walk there; keys stay as the fallback.
    private bool pointerDown;
    private bool pointerBlocked;
    private const int NoTouch = 0;
    private int lookTouchId;
    private Vector2 lookTouchPosition;
    private Vector2 pressPosition;
    private float pressTime;
    private float dragDistance;

    // ---- Public API -------------------------------------------------------

    public bool WalkOnly { get; set; }
    public bool IsActive { get { return active; } }
    public bool IsGliding { get { return gliding; } }

    /// <summary>Screen point over wall decor (picture, sign, …) — walking must not start there.</summary>
    public System.Func<Vector2, bool> IsPointerOnDecor { get; set; }

    /// <summary>While true, walking ignores all input and the camera holds still.</summary>
    public bool Frozen { get; set; }

    /// <summary>Virtual joystick, x right / y forward, (-1..1).</summary>
    public Vector2 StickInput { get; set; }

    public float WalkSpeed { get { return walkSpeed; } set { walkSpeed = value; } }
    public float EyeHeight
    {
        get { return eyeHeight; }
        set
        {
            eyeHeight = value;
            // The setter can run before Awake has fetched the body.
            if (body != null)
            {
                ApplyBodySize();
            }
        }
    }
    /// <summary>
    /// Switching between walking and flying clears velocity, so no fall speed or flight speed
    /// carries over.
    /// </summary>
    public bool IsFlying { get { return flying; } set { flying = value; velocity = Vector3.zero; } }

    private void Reset()
    {
        orbitCamera = GetComponent<ViewerOrbitCamera>();
        modelLoader = FindFirstObjectByType<RuntimeModelLoader>();
    }

    private void Awake()
    {
        viewCamera = GetComponent<Camera>();
        if (orbitCamera == null)
        {
            orbitCamera = GetComponent<ViewerOrbitCamera>();
        }
        body = GetComponent<CharacterController>();
        ApplyBodySize();
        body.slopeLimit = slopeLimit;
        // At radius 0.25 the skin width is 0.025. EyeAbove adds the same amount.
        body.skinWidth = radius * 0.1f;
        // With the default minimum, moves shorter than it each frame would be skipped, and slow
        // walking at high frame rates would stall.
        body.minMoveDistance = 0f;
        // The body stays off until walking starts, so it does not collide with anything while
        // orbiting.
        body.enabled = false;
    }

    private void ApplyBodySize()
    {
        body.radius = radius;
        body.height = eyeHeight + radius;
        // The transform sits at the eye, so the capsule is shifted down to run from the feet to
        // one radius above the eye. With eyeHeight 1.6 and radius 0.25: height 1.85, center y
        // −0.675, bottom at −1.6 (the feet) and top at +0.25.
        body.center = new Vector3(0f, (radius - eyeHeight) * 0.5f, 0f);
        // The step height is never taller than the capsule.
        body.stepOffset = Mathf.Min(stepOffset, body.height);
    }

    private void OnDisable()
    {
        Exit();
    }

    private void Update()
    {
        var keyboard = Keyboard.current;
        if (!WalkOnly && keyboard != null && toggleKey != Key.None && keyboard[toggleKey].wasPressedThisFrame)
        {
            if (active)
            {
                Exit();
            }
            else
            {
                Enter();
            }
        }

        if (!active)
        {
            return;
        }

        if (Frozen)
        {
            // The tour is off: no input, no body, the world camera holds still.
            pointerDown = false;
            lookTouchId = NoTouch;
            scrollTimeLeft = 0f;
            return;
        }

        if (keyboard != null && flyKey != Key.None && keyboard[flyKey].wasPressedThisFrame)
        {
            IsFlying = !flying;
        }

        HandlePointer();
        Move(keyboard);
        // Rotation is applied after looking and gliding, so it uses this frame's yaw and pitch.
        transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
    }

    /// <summary>
    /// Drops the body onto the model and starts walking. Waits for the model's mesh colliders the
    /// first time — until then there would be nothing to land on.
    /// </summary>
    public void Enter()
    {
        EnterAsync(destroyCancellationToken).Forget();
    }

    /// <summary>Enters walking on the floor under the center of the view, else on top of the
    /// model's middle.</summary>
    public UniTask<bool> EnterAsync(CancellationToken ct)
    {
        return EnterAsync(null, null, ct);
    }

    /// <summary>
    /// Like <see cref="EnterAsync(CancellationToken)"/>, but the eye stands above the floor below
    /// <paramref name="eye"/> and looks toward <paramref name="lookTarget"/>. With no floor below
    /// <paramref name="eye"/>, the eye stays there and flying is switched on.
    /// </summary>
    public UniTask<bool> EnterAtAsync(Vector3 eye, Vector3? lookTarget, CancellationToken ct)
    {
        return EnterAsync(eye, lookTarget, ct);
    }

    private async UniTask<bool> EnterAsync(Vector3? eye, Vector3? lookTarget, CancellationToken ct)
    {
        if (active || entering)
        {
            return false;
        }

        var model = modelLoader != null ? modelLoader.Model : null;
        if (model == null)
        {
            Debug.LogWarning("[Walk] Model chưa tải xong.", this);
            return false;
        }

        // Blocks a second Enter while colliders are still being built, since active is only set
        // afterwards.
        entering = true;
        try
        {
            await EnsureCollidersAsync(model, ct);
        }
        finally
        {
            entering = false;
        }

        // The component may have been disabled, or the model destroyed, during the await. The
        // Unity null check catches a destroyed model.
        if (!isActiveAndEnabled || model == null)
        {
            return false;
        }

        var forward = transform.forward;
        var pitch = 0f;
        Vector3 feet;
        var noFloor = false;
        if (eye.HasValue)
        {
            var above = eye.Value;
            noFloor = !Raycast(above, Vector3.down, float.PositiveInfinity, out var eyeFloor);
            // Feet holds the eye position in every branch: above itself when there is no floor,
            // else the eye over the floor hit.
            feet = noFloor ? above : EyeAbove(eyeFloor.point);
            if (noFloor)
            {
                Debug.LogWarning($"[Walk] Dưới điểm bắt đầu {above} không có sàn, chuyển sang bay.", this);
            }
            // Without a look target the direction is zero, so the current view direction is kept.
            var toTarget = (lookTarget != null ? (Vector3)lookTarget : above) - above;
            if (toTarget.sqrMagnitude > 1e-10f)
            {
                forward = toTarget.normalized;
                // Positive Euler X looks down, so an upward direction needs a negative pitch.
                pitch = -Mathf.Asin(forward.y) * Mathf.Rad2Deg;
            }
        }
        else if (TryFindStart(out var start))
        {
            feet = EyeAbove(start);
        }
        else
        {
            Debug.LogWarning("[Walk] Không tìm được chỗ đứng trên model.", this);
            return false;
        }

        yaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
        this.pitch = Mathf.Clamp(pitch, -maxPitch, maxPitch);

        if (orbitCamera != null)
        {
            orbitCamera.enabled = false;
        }
        active = true;
        pointerDown = false;

        SetEyePosition(feet);
        // The trail is started at the entry spot, so the first unstick or fall has somewhere to go
        // back to.
        ResetSafeTrail(feet);
        waitForRelease = false;
        if (noFloor)
        {
            // This comes after SetEyePosition, and the setter also clears any velocity.
            IsFlying = true;
        }
        transform.rotation = Quaternion.Euler(this.pitch, yaw, 0f);
        return true;
    }

    /// <summary>Leaves walking and hands the camera back to orbit mode.</summary>
    public void Exit()
    {
        if (!active)
        {
            return;
        }

        active = false;
        gliding = false;
        pointerDown = false;
        lookTouchId = NoTouch;
        scrollTimeLeft = 0f;
        body.enabled = false;

        // In walk-only mode the orbit camera stays off.
        if (orbitCamera != null && !WalkOnly)
        {
            orbitCamera.enabled = true;
        }
    }

    // ---- Movement ---------------------------------------------------------

    private void Move(Keyboard keyboard)
    {
        var wish = Vector3.zero;
        var vertical = 0f;
        var run = false;

        if (keyboard != null)
        {
            if (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed)
            {
                wish.z += 1f;
            }
            if (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed)
            {
                wish.z -= 1f;
            }
            if (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed)
            {
                wish.x += 1f;
            }
            if (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed)
            {
                wish.x -= 1f;
            }
            if (keyboard.eKey.isPressed)
            {
                vertical += 1f;
            }
            if (keyboard.qKey.isPressed)
            {
                vertical -= 1f;
            }
            run = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;
        }

        wish.x += StickInput.x;
        wish.z += StickInput.y;

        var dt = Time.deltaTime;

        // Scroll toward / away from wherever the wheel is pointing. The hold keeps the body walking
        // after the mouse stops — one detent is ScrollMoveTime of travel, not zero seconds of it.
        var scroll = ReadScroll();
        if (scroll != 0f)
        {
            scrollDirection = Mathf.Sign(scroll);
            scrollTimeLeft = ScrollMoveTime;
        }
        if (scrollTimeLeft > 0f)
        {
            scrollTimeLeft -= dt;
            // Scroll only drives forward motion when no forward or back key or stick input is
            // given.
            if (wish.z == 0f)
            {
                wish.z = scrollDirection * scrollSpeedMultiplier;
            }
        }

        // Only vectors longer than 1 are normalized. Diagonal keys (length 1.41) become 1, while a
        // half-pushed stick keeps its smaller speed.
        if (wish.sqrMagnitude > 1f)
        {
            wish.Normalize();
        }

        // This runs before the glide check, so input still held after a respawn can neither move
        // the body nor cancel a glide.
        if (waitForRelease)
        {
            if (wish == Vector3.zero && vertical == 0f)
            {
                waitForRelease = false;
            }
            wish = Vector3.zero;
            vertical = 0f;
        }

        if (gliding)
        {
            if (wish != Vector3.zero || vertical != 0f)
            {
                // Any input ends the glide where the camera is now and hands control back to the
                // body this same frame.
                SetEyePosition(transform.position);
            }
            else
            {
                Glide(dt);
                return;
            }
        }

        var speed = walkSpeed * (run ? runMultiplier : 1f);
        // This blend does not depend on frame rate. At acceleration 10 it covers about 63% of the
        // gap to the wanted velocity in 0.1 s. At 60 fps that is about 0.154 per frame.
        var blend = 1f - Mathf.Exp(-acceleration * dt);

        if (flying)
        {
            var wantedVelocity = Quaternion.Euler(pitch, yaw, 0f) * (wish * speed)
                                 + Vector3.up * (vertical * speed);
            velocity = Vector3.Lerp(velocity, wantedVelocity, blend);
        }
        else
        {
            var wantedHorizontal = Quaternion.Euler(0f, yaw, 0f) * (wish * speed);
            var horizontal = Vector3.Lerp(
                new Vector3(velocity.x, 0f, velocity.z), wantedHorizontal, blend);

            // CharacterController grounds itself with a downward slide; only weight is needed here.
            var falling = body.isGrounded && velocity.y <= 0f ? -StickToGround : velocity.y - gravity * dt;
            velocity = horizontal + Vector3.up * falling;
        }

        var before = transform.position;
        var flags = body.Move(velocity * dt);
        // After hitting a ceiling the upward speed is dropped, so the body does not stay pressed
        // against it.
        if ((flags & CollisionFlags.Above) != 0 && velocity.y > 0f)
        {
            velocity.y = 0f;
        }

        var feetY = transform.position.y - eyeHeight;
        if (flying)
        {
            // While flying, the ground level follows the feet, so landing does not look like
            // sinking through a floor.
            groundFeetY = feetY;
            return;
        }

        if (IsBelowFloor(feetY))
        {
            Unstick("Lọt qua sàn");
            return;
        }

        var wantedSpeed = new Vector2(wish.x, wish.z).magnitude * speed;
        if (IsStuck(before, wantedSpeed, dt))
        {
            Unstick("Kẹt");
            return;
        }

        if (body.isGrounded)
        {
            voidTime = 0f;
            groundFeetY = feetY;
            // A new safe spot needs to be more than half a radius (0.125 at radius 0.25) from the
            // last one, with floor all around. This keeps the 32-entry trail from filling with
            // spots near the same place or near edges.
            var minStep = radius * 0.5f;
            if ((transform.position - lastSafePosition).sqrMagnitude > minStep * minStep
                && HasFloorAround(transform.position))
            {
                RememberSafe(transform.position);
            }
            return;
        }

        voidTime = HasFloorBelow(transform.position) ? 0f : voidTime + dt;
        // Respawns after 0.6 s over nothing, or at once when more than five eye heights (8 at 1.6)
        // below the model's lowest point.
        if (voidTime > VoidFallTime || transform.position.y < modelBounds.min.y - eyeHeight * 5f)
        {
            Respawn(lastSafePosition);
        }
    }

    /// <summary>True when the feet have dropped below the last ground level and geometry lies
    /// between them and that level — the body has sunk through a floor.</summary>
    private bool IsBelowFloor(float feetY)
    {
        var drop = groundFeetY - feetY;
        // Drops under 0.2 radius (0.05 at radius 0.25) are normal jitter and slopes, not a fall
        // through the floor.
        if (drop < radius * SinkMargin)
        {
            return false;
        }

        var point = transform.position + Vector3.down * eyeHeight;
        // Queries hit back faces only while this global flag is on. A floor seen from underneath
        // shows its back face, so without it a sunk body would see nothing above.
        return HasSurfaceAbove(point, drop + body.skinWidth);
    }

    /// <summary>Wanting to walk but barely moving while the body overlaps geometry, for at least
    /// StuckTime seconds.</summary>
    private bool IsStuck(Vector3 before, float wantedSpeed, float dt)
    {
        var moved = transform.position - before;
        moved.y = 0f;
        // Stuck needs all three: asking for at least 20% of walk speed (0.5 at 2.5), moving under
        // a tenth of what that speed should cover this frame, and overlapping geometry. A push
        // against a wall while standing free never counts.
        if (wantedSpeed < walkSpeed * 0.2f || moved.magnitude > wantedSpeed * dt * 0.1f
                                           || !IsInsideGeometry())
        {
            stuckTime = 0f;
            return false;
        }

        stuckTime += dt;
        return stuckTime >= StuckTime;
    }

    /// <summary>Whether a slightly shrunk capsule of the body overlaps any collider that is not
    /// ignored.</summary>
    private bool IsInsideGeometry()
    {
        var center = transform.position;
        // The capsule ends are sphere centers shrunk to 0.8 radius. With radius 0.25 the lowest
        // point sits 0.05 above the feet and the highest 0.05 above the eye, so touching the floor
        // alone never counts as buried.
        var halfBelowCenter = Vector3.down * Mathf.Max(eyeHeight - radius, 0f);
        var count = Physics.OverlapCapsuleNonAlloc(
            center + halfBelowCenter, center, radius * StuckShrink,
            overlapBuffer, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        for (var i = 0; i < count; i++)
        {
            if (!IsIgnored(overlapBuffer[i]))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>True when geometry (back faces included) sits between <paramref name="point"/>
    /// and <paramref name="point"/> + distance·up.</summary>
    private bool HasSurfaceAbove(Vector3 point, float distance)
    {
        var previous = Physics.queriesHitBackfaces;
        Physics.queriesHitBackfaces = true;
        var count = Physics.RaycastNonAlloc(
            point, Vector3.up, hitBuffer, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        // The flag is global to all physics queries, so it is put back at once.
        Physics.queriesHitBackfaces = previous;

        for (var i = 0; i < count; i++)
        {
            if (!IsIgnored(hitBuffer[i].collider))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Whether the body must pass through this collider rather than see it: its own capsule,
    /// and props with a non-kinematic rigidbody.</summary>
    private bool IsIgnored(Collider other)
    {
        // Loose physics props are walked through rather than treated as floor, wall or stuck
        // geometry.
        return other == body || (other.attachedRigidbody != null && !other.attachedRigidbody.isKinematic);
    }

    /// <summary>Puts the body back on a remembered floor spot some distance away from where it got
    /// stuck.</summary>
    private void Unstick(string reason)
    {
        var stuckAt = transform.position;
        var place = SafeSpotAwayFrom(stuckAt);
        Debug.LogWarning($"[Walk] {reason} ở {stuckAt}, đưa về {place}.", this);
        Respawn(place);
    }

    private void ResetSafeTrail(Vector3 eye)
    {
        safeTrail.Clear();
        RememberSafe(eye);
    }

    private void RememberSafe(Vector3 eye)
    {
        lastSafePosition = eye;
        safeTrail.Add(eye);
        if (safeTrail.Count > SafeTrailLength)
        {
            // The trail keeps at most 32 spots and drops the oldest first.
            safeTrail.RemoveAt(0);
        }
    }

    /// <summary>The newest remembered spot at least UnstickDistance radii away horizontally, else
    /// the oldest one; every newer entry is dropped from the trail.</summary>
    private Vector3 SafeSpotAwayFrom(Vector3 point)
    {
        var wanted = radius * UnstickDistance;
        // With no entry far enough, index stays 0, the oldest spot on the trail.
        var index = 0;
        for (var i = safeTrail.Count - 1; i >= 0; i--)
        {
            var away = safeTrail[i] - point;
            away.y = 0f;
            if (away.sqrMagnitude >= wanted * wanted)
            {
                index = i;
                break;
            }
        }
        // The loop does nothing on an empty trail, so this check only has to come before the list
        // is indexed.
        if (safeTrail.Count == 0)
        {
            return lastSafePosition;
        }
        // Every entry newer than the chosen one is dropped, so a second unstick in the same place
        // reaches further back instead of returning to the same spot.
        safeTrail.RemoveRange(index + 1, safeTrail.Count - index - 1);
        lastSafePosition = safeTrail[index];
        return lastSafePosition;
    }

    /// <summary>Snaps back to a standing spot, and flies when there is nothing below at all.</summary>
    private void Respawn(Vector3 eye)
    {
        SetEyePosition(eye);
        scrollTimeLeft = 0f;
        // Blocks input until everything is released, and the body stays put until then.
        waitForRelease = true;
        if (!HasFloorBelow(eye))
        {
            IsFlying = true;
        }
    }

    /// <summary>Floor below the eye and below four points two radii around it.</summary>
    private bool HasFloorAround(Vector3 eye)
    {
        var spread = radius * SafeMargin;
        return HasFloorBelow(eye)
               && HasFloorBelow(eye + Vector3.right * spread)
               && HasFloorBelow(eye - Vector3.right * spread)
               && HasFloorBelow(eye + Vector3.forward * spread)
               && HasFloorBelow(eye - Vector3.forward * spread);
    }

    private static bool HasFloorBelow(Vector3 origin)
    {
        // Any surface below counts, at any distance and any slope.
        return Raycast(origin, Vector3.down, float.PositiveInfinity, out _);
    }

    /// <summary>Vertical wheel movement this frame, or 0 when it is within the deadzone or the
    /// pointer is over UI.</summary>
    private float ReadScroll()
    {
        var mouse = Mouse.current;
        if (mouse == null)
        {
            return 0f;
        }
        var scroll = mouse.scroll.ReadValue().y;
        if (Mathf.Abs(scroll) <= 0.01f)
        {
            return 0f;
        }
        if (IsOverUI(mouse.position.ReadValue()))
        {
            return 0f;
        }
        return scroll;
    }

    private bool IsOverUI(Vector2 screenPosition)
    {
        return orbitCamera != null && orbitCamera.IsPointerOverUI != null
               && orbitCamera.IsPointerOverUI(screenPosition);
    }

    private void HandlePointer()
    {
        if (!ReadPointer(out var pressed, out var position, out var delta))
        {
            return;
        }

        if (pressed && !pointerDown)
        {
            pointerDown = true;
            // Whether a press is blocked is decided once, at press time. A drag that starts over
            // UI neither looks nor clicks, even after it leaves the UI.
            pointerBlocked = IsOverUI(position);
            pressPosition = position;
            pressTime = Time.unscaledTime;
            dragDistance = 0f;
        }
        else if (!pressed && pointerDown)
        {
            pointerDown = false;
            if (!pointerBlocked && ClickGesture.IsClick(dragDistance, Time.unscaledTime - pressTime))
            {
                OnClick(position);
            }
        }

        if (pointerDown && !pointerBlocked)
        {
            // Keeps the farthest distance from the press point, not the end distance, so dragging
            // away and back still counts as a drag.
            dragDistance = Mathf.Max(dragDistance, Vector2.Distance(position, pressPosition));
            Look(delta);
        }
    }

    /// <summary>Reads the look pointer: one tracked touch on a touchscreen, else the mouse or pen.
    /// False when there is nothing to read this frame.</summary>
    private bool ReadPointer(out bool pressed, out Vector2 position, out Vector2 delta)
    {
        pressed = false;
        position = lookTouchPosition;
        delta = Vector2.zero;

        var screen = Touchscreen.current;
        if (screen != null)
        {
            var anyTouch = false;
            TouchControl newTouch = null;
            foreach (var touch in screen.touches)
            {
                if (!touch.press.isPressed)
                {
                    continue;
                }
                anyTouch = true;

                // 0 stands for no tracked touch, so a touch is only matched once one is being
                // tracked.
                if (lookTouchId != NoTouch && touch.touchId.ReadValue() == lookTouchId)
                {
                    pressed = true;
                    position = lookTouchPosition = touch.position.ReadValue();
                    delta = touch.delta.ReadValue();
                    return true;
                }

                if (newTouch == null && touch.press.wasPressedThisFrame
                    && !IsOverUI(touch.position.ReadValue()))
                {
                    newTouch = touch;
                }
            }

            // The tracked finger was not found among the pressed touches. Returning with pressed
            // false lets HandlePointer see a release and possibly a click.
            if (lookTouchId != NoTouch)
            {
                // The tracked touch was lifted: end the drag, even if another finger is still down.
                lookTouchId = NoTouch;
                return true;
            }
            if (newTouch != null)
            {
                lookTouchId = newTouch.touchId.ReadValue();
                pressed = true;
                // A new touch gives no delta on its first frame, so the view does not jump when it
                // starts.
                position = lookTouchPosition = newTouch.position.ReadValue();
                return true;
            }
            // Fingers are down, but none is tracked and none is new and off the UI. Those fingers
            // must not look around, and the mouse branch below must not read them either.
            if (anyTouch)
            {
                return false;
            }
        }

        var pointer = Pointer.current;
        // A touchscreen is also a Pointer. Touches were already handled above, so reading it again
        // here would drive the look twice.
        if (pointer == null || pointer is Touchscreen)
        {
            return false;
        }
        pressed = pointer.press.isPressed;
        position = pointer.position.ReadValue();
        delta = pointer.delta.ReadValue();
        return true;
    }

    private void Look(Vector2 delta)
    {
        // Degrees per pixel scale with the vertical FOV. At FOV 45, 1080 px high and lookSpeed 3:
        // 0.125°/px, so a full-height drag turns 135°.
        var degreesPerPixel = viewCamera.fieldOfView / Mathf.Max(Screen.height, 1) * lookSpeed;
        var sign = dragMovesWorld ? -1f : 1f;
        if (delta != Vector2.zero)
        {
            // Any manual look cancels the turn part of a focus glide. The position part keeps
            // going.
            glideTurn = false;
        }
        yaw += sign * delta.x * degreesPerPixel;
        pitch = Mathf.Clamp(pitch - sign * delta.y * degreesPerPixel, -maxPitch, maxPitch);
    }

    private void OnClick(Vector2 position)
    {
        if (IsPointerOnDecor != null && IsPointerOnDecor(position))
            return;
        var ray = viewCamera.ScreenPointToRay(position);
        if (!Raycast(ray.origin, ray.direction, float.PositiveInfinity, out var hit))
        {
            return;
        }

        if (TryStandNear(hit, out var feet))
        {
            GlideTo(feet);
        }
    }

    /// <summary>
    /// Glides to a spot far enough back to frame <paramref name="bounds"/>, turning toward its
    /// center in the same glide. The distance fits the bounds into the narrower of the vertical and
    /// horizontal FOVs, and stays at least a body's width clear of the object.
    ///
    /// A spot that already frames the object, sees it and faces its front is kept as it is.
    /// </summary>
    public void FocusOn(Bounds bounds, Transform target, Vector3? front)
    {
        if (!active || Frozen)
        {
            return;
        }

        var eye = transform.position;
        var center = bounds.center;
        body.enabled = false;
        var span = Mathf.Max(bounds.extents.magnitude, 0.05f);

        var vertical = viewCamera.fieldOfView * Mathf.Deg2Rad * 0.5f;
        var horizontal = Mathf.Atan(Mathf.Tan(vertical) * viewCamera.aspect);
        var nearest = span + radius * 2f;
        // Fits the bounds into the narrower half FOV, filling 60% of it. At FOV 60 and aspect 16:9
        // the vertical half angle (30°) is narrower. A span of 1 gives 1 / (0.577 × 0.6) ≈ 2.89,
        // above the floor of 1.5 that is span plus two radii.
        var distance = Mathf.Max(span / (Mathf.Tan(Mathf.Min(vertical, horizontal)) * FocusFill),
                                 nearest);

        var fromCenter = eye - center;
        fromCenter.y = 0f;
        var currentDistance = fromCenter.magnitude;
        var outward = currentDistance > 0.0001f
            ? fromCenter / currentDistance
            : -Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
        var facing = front == null || Vector3.Angle(outward, (Vector3)front) <= FocusFrontAngle;

        // The spot is kept when it faces the front, is within 1.3× the framing distance, and has a
        // clear line of sight.
        var frames = facing && currentDistance <= distance * FocusSlack && CanSee(eye, center, target);

        var goal = eye;
        if (!frames)
        {
            if (front != null && TryFindFrontEye(eye, center, (Vector3)front, distance, nearest, target, out goal))
            {
                // Seen from the front.
            }
            else if (!TryFindFocusEye(eye, center, outward, distance, target, out goal))
            {
                // No spot worked. It still glides in place, so the camera turns toward the center.
                goal = eye;
            }
        }

        StartGlide(goal, center, FocusTurnTime);
    }

    /// <summary>
    /// Tries spots in front of the object along <paramref name="front"/>, at several multiples of
    /// <paramref name="distance"/> but never nearer than <paramref name="nearest"/>.
    /// </summary>
    private bool TryFindFrontEye(
        Vector3 eye, Vector3 center, Vector3 front, float distance, float nearest,
        Transform target, out Vector3 found)
    {
        foreach (var scale in FocusFrontScales)
        {
            var point = center + front * Mathf.Max(distance * scale, nearest);
            point.y = eye.y;
            if (TryStandAt(eye, point, center, target, out found))
            {
                return true;
            }
        }
        found = eye;
        return false;
    }

    /// <summary>
    /// Tries spots from <paramref name="distance"/> out along <paramref name="direction"/> step by
    /// step back toward the eye.
    /// </summary>
    private bool TryFindFocusEye(
        Vector3 eye, Vector3 center, Vector3 direction, float distance, Transform target,
        out Vector3 found)
    {
        var far = center + direction * distance;
        far.y = eye.y;
        for (var i = 0; i < FocusTries; i++)
        {
            // Fractions 0, 0.25, 0.5 and 0.75 of the way back. The current eye itself is never
            // tried.
            if (TryStandAt(eye, Vector3.Lerp(far, eye, i / (float)FocusTries), center,
                           target, out found))
            {
                return true;
            }
        }
        found = eye;
        return false;
    }

    /// <summary>
    /// Whether the body can stand at <paramref name="candidate"/> (on a floor, without overlapping
    /// anything), reach it from <paramref name="eye"/> on a straight line, and see
    /// <paramref name="center"/> from there.
    /// </summary>
    private bool TryStandAt(
        Vector3 eye, Vector3 candidate, Vector3 center, Transform target, out Vector3 found)
    {
        // In flight any point will do.
        if (flying)
        {
            found = candidate;
        }
        else if (Raycast(candidate + Vector3.up * radius, Vector3.down, eyeHeight * 3f, out var ground)
                 && ground.normal.y >= FloorNormalY)
        {
            found = EyeAbove(ground.point);
            if (Physics.CheckCapsule(
                    ground.point + Vector3.up * (radius + stepOffset), found,
                    radius * StuckShrink, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
        }
        else
        {
            found = eye;
            return false;
        }

        var from = found - eye;
        return !Raycast(eye, from.normalized, from.magnitude, out _) && CanSee(found, center, target);
    }

    /// <summary>Nothing but the target itself, or something right at the center, blocks the line
    /// of sight.</summary>
    private static bool CanSee(Vector3 eye, Vector3 center, Transform target)
    {
        var to = center - eye;
        return !Raycast(eye, to.normalized, to.magnitude, out var blocked)
               || blocked.transform.IsChildOf(target)
               || blocked.distance >= to.magnitude - SeeThroughMargin;
    }

    /// <summary>
    /// A floor near what the center of the view shows, else the top of the model's middle.
    /// </summary>
    private bool TryFindStart(out Vector3 feet)
    {
        var ray = viewCamera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
        if (Raycast(ray.origin, ray.direction, float.PositiveInfinity, out var hit)
            && TryStandNear(hit, out feet))
        {
            return true;
        }

        // Starts 1 above the top and reaches 1 below the bottom, so any surface over the model's
        // middle is found. The slope limit is not checked here.
        var origin = new Vector3(modelBounds.center.x, modelBounds.max.y + 1f, modelBounds.center.z);
        if (Raycast(origin, Vector3.down, modelBounds.size.y + 2f, out var below))
        {
            feet = below.point;
            return true;
        }

        feet = default;
        return false;
    }

    /// <summary>
    /// Puts the feet on a real floor near what was hit: the hit itself if it is a floor, else the
    /// floor below a point stepped out from the surface.
    /// </summary>
    private bool TryStandNear(RaycastHit hit, out Vector3 feet)
    {
        // Only something the body can stand on.
        if (hit.normal.y >= FloorNormalY)
        {
            feet = hit.point;
            return true;
        }

        // Steps two radii out from a wall along its normal, then looks for a floor below that
        // point.
        var from = hit.point + hit.normal * (radius * 2f);
        if (Raycast(from, Vector3.down, float.PositiveInfinity, out var floor)
            && floor.normal.y >= FloorNormalY)
        {
            feet = floor.point;
            return true;
        }

        feet = default;
        return false;
    }

    private Vector3 EyeAbove(Vector3 feet)
    {
        // The extra skin width leaves the capsule just clear of the floor when it is enabled.
        return feet + Vector3.up * (eyeHeight + body.skinWidth);
    }

    /// <summary>
    /// Slides the body to a clicked place on a straight line and keeps the heading — the camera
    /// never turns, whatever lies between the old spot and the new one.
    /// </summary>
    private void GlideTo(Vector3 feet)
    {
        StartGlide(EyeAbove(feet), null, GlideMinTime);
    }

    private void StartGlide(Vector3 eye, Vector3? lookTarget, float minTime)
    {
        glideFrom = transform.position;
        glideTo = eye;
        // Average speed is walkSpeed × 1.5 = 3.75 at defaults. The minimum of 0.01 keeps a zero
        // walk speed from dividing by zero. A 10-unit glide gives 2.67 s, clamped to 2. A 0.5-unit
        // glide gives 0.13 s, raised to 0.35 (or 0.5 when focusing).
        var closing = Mathf.Max(walkSpeed * glideSpeedMultiplier, 0.01f);
        glideDuration = Mathf.Clamp(Vector3.Distance(glideFrom, glideTo) / closing, minTime, GlideMaxTime);
        glideTime = 0f;
        glideTurn = lookTarget != null;
        if (lookTarget != null)
        {
            var direction = (lookTarget.Value - eye).normalized;
            glideYawFrom = yaw;
            glidePitchFrom = pitch;
            glideYawTo = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
            glidePitchTo = Mathf.Clamp(
                -Mathf.Asin(Mathf.Clamp(direction.y, -1f, 1f)) * Mathf.Rad2Deg,
                -maxPitch, maxPitch);
        }
        gliding = true;
        // The body stays off for the whole glide, so the transform moves in a straight line
        // through anything in between.
        body.enabled = false;
        velocity = Vector3.zero;
    }

    private void Glide(float dt)
    {
        glideTime += dt;
        var fraction = Mathf.Clamp01(glideTime / glideDuration);
        var eased = Mathf.SmoothStep(0f, 1f, fraction);
        transform.position = Vector3.Lerp(glideFrom, glideTo, eased);
        if (glideTurn)
        {
            yaw = Mathf.LerpAngle(glideYawFrom, glideYawTo, eased);
            pitch = Mathf.Lerp(glidePitchFrom, glidePitchTo, eased);
        }
        if (fraction >= 1f)
        {
            // SetEyePosition clears gliding and turns the body back on at the exact end point.
            SetEyePosition(glideTo);
        }
    }

    private void SetEyePosition(Vector3 eye)
    {
        // CharacterController only adopts a teleport while disabled, so the body must be off while
        // the transform is set.
        gliding = false;
        body.enabled = false;
        transform.position = eye;
        body.enabled = true;
        velocity = Vector3.zero;
        voidTime = 0f;
        stuckTime = 0f;
        // The ground level is reset to the new feet, so a teleport down is not taken for sinking
        // through a floor.
        groundFeetY = eye.y - eyeHeight;
    }

    private const float VoidFallTime = 0.6f;
    private const float SafeMargin = 2f;
    private const int SafeTrailLength = 32;
    private const float UnstickDistance = 4f;
    private const float SinkMargin = 0.2f;
    private const float StuckShrink = 0.8f;
    private const float StuckTime = 0.5f;

    private const float FocusFill = 0.6f;
    private const float FocusSlack = 1.3f;
    private const float FocusTurnTime = 0.5f;
    private const int FocusTries = 4;
    private const float SeeThroughMargin = 0.05f;

    /// <summary>How far, in degrees, the current outward direction may be from the front and still
    /// count as facing it.</summary>
    private const float FocusFrontAngle = 30f;

    /// <summary>
    /// The nominal distance is tried first, then farther, nearer and farthest.
    /// </summary>
    private static readonly float[] FocusFrontScales = { 1f, 1.25f, 0.8f, 1.5f };

    private static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
    {
        return Physics.Raycast(origin, direction, out hit, maxDistance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
    }

    // ---- Colliders --------------------------------------------------------

    private async UniTask EnsureCollidersAsync(GameObject model, CancellationToken ct)
    {
        // Colliders are built only once per model instance. Re-entering the same model skips the
        // wait.
        if (colliderModel == model)
        {
            return;
        }

        var added = await ModelColliders.AddAsync(model, ct);

        // The model may have been destroyed while the colliders were being built.
        if (model == null)
        {
            return;
        }

        var renderers = model.GetComponentsInChildren<Renderer>();
        // A model with no renderers gets zero-size bounds at its origin, so the fall limit below
        // it still has a value.
        modelBounds = renderers.Length > 0 ? renderers[0].bounds : new Bounds(model.transform.position, Vector3.zero);
        for (var i = 1; i < renderers.Length; i++)
        {
            modelBounds.Encapsulate(renderers[i].bounds);
        }
        colliderModel = model;
        Debug.Log($"[Walk] Gắn {added} MeshCollider.", this);
    }
}
