/*
 * Drives an on-screen walk stick built from two UI Toolkit elements found under a root. It sizes
 * and places the touch zone from screen DPI and the safe area, and re-runs the layout on every
 * geometry change. One captured pointer at a time drags the knob, and `Value` gives a direction
 * scaled past a dead zone. Hiding it, or ending or losing the pointer, resets `Value` to zero.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// On-screen walk joystick anchored bottom-left inside the safe area: drag the knob to set a direction.
/// Value is zero while released.
/// </summary>
public sealed class WalkJoystick
{
    private const float DiameterInches = 0.6f; // same physical size across screen densities
    private const float MinScreenFraction = 0.08f;
    private const float MaxScreenFraction = 0.22f;
    private const float NoDpiScreenFraction = 0.13f;
    private const float Margin = 0.3f; // inside the safe area

    private const float ZonePadding = 0.25f; // touch slop ring around the base, as multiple of base size

    private readonly VisualElement root, zone, knob;
    /// <summary>
    /// Half the base diameter. It stays 0 until the first valid layout, and `MoveKnob` ignores
    /// input until then.
    /// </summary>
    private float radius; // knob travel, in panel-resolution pixels
    private bool visible;

    public Vector2 Value { get; private set; }

    public bool Visible
    {
        get => visible;
        set
        {
            if (visible == value)
                return;
            visible = value;
            zone.EnableInClassList("joystick--hidden", !value);
            // Hiding mid-drag releases the pointer so `Value` cannot stay non-zero.
            if (!value)
                Release();
        }
    }

    /// <summary>
    /// -1 means no pointer is tracking the stick.
    /// </summary>
    private int pointerId = -1;
    private const float Deadzone = 0.15f;

    public WalkJoystick(VisualElement root)
    {
        this.root = root;
        zone = root.Q("joystick");
        knob = root.Q("joystickKnob");

        zone.RegisterCallback<PointerDownEvent>(OnPointerDown);
        zone.RegisterCallback<PointerMoveEvent>(OnPointerMove);
        zone.RegisterCallback<PointerUpEvent>(OnPointerEnd);
        zone.RegisterCallback<PointerCancelEvent>(OnPointerEnd);
        zone.RegisterCallback<PointerCaptureOutEvent>(_ => Release());
        // Rotation or resize changes panel geometry, so size and position are recomputed.
        root.RegisterCallback<GeometryChangedEvent>(_ => Layout());
        Layout();
    }

    private void Layout()
    {
        float width = root.layout.width;
        // Before the first layout, width is NaN; no sizing is done until real geometry exists.
        if (float.IsNaN(width) || width <= 0f || Screen.width <= 0)
            return;
        float scale = width / Screen.width; // device px -> panel px

        float shorter = Mathf.Min(Screen.width, Screen.height);
        // For example, at 400 dpi the target is 240 px. On a 1080 px short side that is clamped to
        // the 237.6 px maximum, then scaled to panel pixels.
        float diameter = Mathf.Clamp(Screen.dpi > 0f ? DiameterInches * Screen.dpi
                                         : shorter * NoDpiScreenFraction,
                                     shorter * MinScreenFraction,
                                     shorter * MaxScreenFraction) * scale;
        Rect safe = Screen.safeArea;

        // The zone extends 0.25 diameter past the base on each side, so its corner sits 0.05
        // diameter in and the base edge stays 0.3 diameter from the safe edge.
        float px = safe.xMin * scale + diameter * (Margin - ZonePadding);
        float py = safe.yMin * scale + diameter * (Margin - ZonePadding);
        float size = diameter * (1f + 2f * ZonePadding);
        zone.style.left = px;
        // `safeArea` has a bottom-left origin, so `yMin` is the bottom inset and maps onto
        // `bottom`.
        zone.style.bottom = py;
        zone.style.width = size;
        zone.style.height = size;
        radius = diameter * 0.5f;
    }

    private void OnPointerDown(PointerDownEvent evt)
    {
        // Ignores a second finger while one is dragging, and ignores non-primary buttons.
        if (pointerId >= 0 || evt.button != 0)
            return;
        pointerId = evt.pointerId;
        // Capture keeps move and up events arriving after the finger leaves the zone.
        PointerCaptureHelper.CapturePointer(zone, pointerId);
        zone.AddToClassList("joystick--active");
        MoveKnob(evt.localPosition);
        evt.StopPropagation();
    }

    private void OnPointerMove(PointerMoveEvent evt)
    {
        if (evt.pointerId == pointerId)
            MoveKnob(evt.localPosition);
    }

    private void OnPointerEnd(IPointerEvent evt)
    {
        if (evt.pointerId == pointerId)
            Release();
    }

    private void MoveKnob(Vector2 local)
    {
        if (radius <= 0f)
            return;

        Vector2 offset = local - zone.contentRect.center;
        float magnitude = offset.magnitude;
        if (magnitude > radius)
        {
            // Clamps the knob to the base rim while keeping its direction.
            offset *= radius / magnitude;
            magnitude = radius;
        }

        knob.style.translate = new Translate(offset.x, offset.y);
        float dead = radius * Deadzone;
        // For example, with radius 100 the dead zone is 15. A 50 px drag gives (50 - 15) / 85,
        // about 0.41.
        float live = Mathf.Clamp01((magnitude - dead) / (radius - dead));
        Value = live > 0f
            ? new Vector2(offset.x, -offset.y) / magnitude * live // screen up = forward
            : Vector2.zero;
    }

    private void Release()
    {
        int id = pointerId;
        // Cleared before releasing capture, so any nested `Release` from the capture-out callback
        // sees -1 and skips a second release.
        pointerId = -1;
        if (id >= 0 && PointerCaptureHelper.HasPointerCapture(zone, id))
            PointerCaptureHelper.ReleasePointer(zone, id);
        Value = Vector2.zero;
        knob.style.translate = new Translate(0, 0);
        zone.RemoveFromClassList("joystick--active");
    }
}
