// Stand-in for Unity's UnityEngine.CharacterController: an upright capsule collider. Move sweeps it approximately with rays
// (sides at several heights above the step offset, up from the top, down for ground), stops at what it hits, slides along
// walls, climbs steps and walkable slopes, and reports CollisionFlags/isGrounded. It never hits itself.
namespace UnityEngine;
public class CharacterController : Collider {
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    public Vector3 center { get; set; }
    public float slopeLimit { get; set; } = 45f;
    public float stepOffset { get; set; } = 0.3f;
    public float skinWidth { get; set; } = 0.08f;
    public float minMoveDistance { get; set; } = 0.001f;
    public bool isGrounded { get; private set; }
    float R => Mathf.Max(radius, 1e-4f);
    float Half => Mathf.Max(height * 0.5f, R);
    /// <summary>
    /// The center is added to the position as it stands, and radius and height are used as given,
    /// whatever the transform's scale; Unity scales the controller's capsule with the transform's
    /// scale.
    /// </summary>
    Vector3 Center => transform.position + center;
    void Ends(out Vector3 bottom, out Vector3 top) {
        var c = Center;
        var k = Vector3.up * (Half - R);
        bottom = c - k; top = c + k;
    }
    public override Bounds bounds => new Bounds(Center, new Vector3(2f * R, 2f * Half, 2f * R));
    internal override bool Cast(Vector3 o, Vector3 d, float max, bool backfaces, out RaycastHit hit) {
        hit = default;
        Ends(out var a, out var b);
        float r = R, best = float.PositiveInfinity;
        if ((o - Physics.ClosestOnSegment(o, a, b)).sqrMagnitude <= r * r) return false;
        var n = Vector3.zero;
        var ba = b - a;
        float len = ba.magnitude;
        if (len > 1e-6f) {
            var axis = ba / len;
            Vector3 dp = d - axis * Vector3.Dot(d, axis), op = o - a - axis * Vector3.Dot(o - a, axis);
            float A = Vector3.Dot(dp, dp), B = Vector3.Dot(dp, op), C = Vector3.Dot(op, op) - r * r, h = B * B - A * C;
            if (A > 1e-12f && h >= 0f) {
                float t = (-B - Mathf.Sqrt(h)) / A, y = Vector3.Dot(o + d * t - a, axis);
                if (t >= 0f && y >= 0f && y <= len) { best = t; n = (o + d * t - a - axis * y).normalized; }
            }
        }
        foreach (var c in new[] { a, b }) {
            var oc = o - c;
            float bb = Vector3.Dot(oc, d), h = bb * bb - (oc.sqrMagnitude - r * r);
            if (h < 0f) continue;
            float t = -bb - Mathf.Sqrt(h);
            if (t >= 0f && t < best) { best = t; n = (o + d * t - c).normalized; }
        }
        if (best > max) return false;
        hit = Hit(o, d, best, n);
        return true;
    }
    internal override bool SphereHits(Vector3 p, float r) {
        Ends(out var a, out var b);
        return (p - Physics.ClosestOnSegment(p, a, b)).sqrMagnitude <= (r + R) * (r + R);
    }
    bool Ray(Vector3 o, Vector3 d, float max, out RaycastHit hit) =>
        Physics.Nearest(o, d, max, Physics.AllLayers, QueryTriggerInteraction.Ignore, false, this, out hit);
    static readonly Vector2[] Ring = { Vector2.zero, new Vector2(0.6f, 0f), new Vector2(-0.6f, 0f), new Vector2(0f, 0.6f), new Vector2(0f, -0.6f) };
    /// <summary>
    /// No OnControllerColliderHit messages are sent during a move in this stub, unlike Unity, which
    /// calls it on the controller's scripts for each collider touched while moving.
    /// </summary>
    public CollisionFlags Move(Vector3 motion) {
        if (!Live) return CollisionFlags.None;
        var flags = CollisionFlags.None;
        if (motion.magnitude >= minMoveDistance) {
            var pos = transform.position;
            float r = R, half = Half, skin = Mathf.Max(skinWidth, 1e-4f), step = Mathf.Clamp(stepOffset, 0f, 2f * half);
            float walkable = Mathf.Cos(slopeLimit * Mathf.Deg2Rad);
            var h = new Vector3(motion.x, 0f, motion.z);
            for (int pass = 0; pass < 3 && h.sqrMagnitude > 1e-12f; pass++) {
                float len = h.magnitude;
                var dir = h / len;
                float go = Side(pos, dir, len, r, half, skin, step, walkable, out var wall);
                if (go >= len) { pos += h; break; }
                flags |= CollisionFlags.Sides;
                go = Mathf.Max(go, 0f);
                pos += dir * go;
                var rest = dir * (len - go);
                var n = new Vector3(wall.x, 0f, wall.z);
                if (n.sqrMagnitude < 1e-8f) break;
                n = n.normalized;
                h = rest - n * Vector3.Dot(rest, n);
            }
            float dy = motion.y;
            if (dy > 0f) {
                float up = Up(pos, dy, r, half, skin);
                if (up < dy) { flags |= CollisionFlags.Above; dy = Mathf.Max(up, 0f); }
                pos.y += dy;
            }
            else {
                float feet = pos.y + center.y - half, want = feet + dy, probe = Mathf.Max(step, r * 0.25f);
                if (Ground(pos, feet, want, r, skin, probe, out float support)) {
                    flags |= CollisionFlags.Below;
                    pos.y += Mathf.Min(support, feet + probe) - feet;
                }
                else pos.y += dy;
            }
            transform.position = pos;
        }
        isGrounded = (flags & CollisionFlags.Below) != 0;
        return flags;
    }
    // How far the capsule can go along dir (horizontal) before its side (above the step) touches a non-walkable surface:
    // each ray's hit plane is met by the capsule's cross-section at that height.
    float Side(Vector3 pos, Vector3 dir, float len, float r, float half, float skin, float step, float walkable, out Vector3 normal) {
        normal = Vector3.zero;
        float best = float.PositiveInfinity;
        var c = pos + center;
        float feet = c.y - half, top = c.y + half, yb = feet + r, yt = top - r;
        float high = top - skin, low = Mathf.Min(feet + Mathf.Max(step, skin) + 0.01f, high);
        var perp = new Vector3(-dir.z, 0f, dir.x);
        for (int i = 0; i < 4; i++) {
            float y = Mathf.Lerp(low, high, i / 3f);
            float dc = y < yb ? yb - y : y > yt ? y - yt : 0f, rh2 = r * r - dc * dc;
            if (rh2 <= 1e-8f) continue;
            float rh = Mathf.Sqrt(rh2);
            for (int j = -1; j <= 1; j++) {
                float o = j * 0.7f * rh;
                if (!Ray(new Vector3(c.x, y, c.z) + perp * o, dir, len + 3f * rh + skin, out var hit) || hit.normal.y >= walkable) continue;
                var n = hit.normal;
                float cos = -Vector3.Dot(dir, n);
                if (cos < 1e-3f) continue;
                float axisDistance = hit.distance * cos - o * Vector3.Dot(perp, n);
                float go = (axisDistance - rh * new Vector2(n.x, n.z).magnitude - skin) / cos;
                if (go < best) { best = go; normal = n; }
            }
        }
        return best;
    }
    float Up(Vector3 pos, float dy, float r, float half, float skin) {
        var c = pos + center;
        float yt = c.y + half - r, best = float.PositiveInfinity;
        foreach (var k in Ring) {
            float s = r * Mathf.Sqrt(1f - k.sqrMagnitude);
            if (Ray(new Vector3(c.x + k.x * r, yt, c.z + k.y * r), Vector3.up, dy + s + skin, out var hit))
                best = Mathf.Min(best, hit.distance - s - skin);
        }
        return best;
    }
    // Highest feet height the ground under the capsule allows (support): the bottom sphere kept skinWidth off each hit plane.
    bool Ground(Vector3 pos, float feet, float want, float r, float skin, float probe, out float support) {
        var c = pos + center;
        support = float.NegativeInfinity;
        foreach (var k in Ring) {
            var q = new Vector3(c.x + k.x * r, feet + probe, c.z + k.y * r);
            if (!Ray(q, Vector3.down, probe + (feet - want) + skin + r, out var hit) || hit.normal.y < 0.05f) continue;
            var n = hit.normal;
            float centerY = hit.point.y + (r + skin - n.x * (c.x - hit.point.x) - n.z * (c.z - hit.point.z)) / n.y;
            support = Mathf.Max(support, centerY - r);
        }
        return support >= want;
    }
}
