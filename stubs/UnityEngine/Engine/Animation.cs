// Stand-in for Unity's legacy animation: UnityEngine.Animation, AnimationState, AnimationClip, AnimationCurve and Keyframe.
// Clips keep curves by path/type/property; enabled states advance each frame (PlayerLoopHost.FrameStarted) and are
// sampled onto the transforms (hermite/linear/step keys), also right away when a state's time is set.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;
public struct Keyframe {
    public float time, value, inTangent, outTangent;
    public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
}

public class AnimationCurve {
    Keyframe[] k;
    public AnimationCurve(params Keyframe[] keys) { k = keys == null ? Array.Empty<Keyframe>() : (Keyframe[])keys.Clone(); Array.Sort(k, (a, b) => a.time.CompareTo(b.time)); }
    public AnimationCurve() : this(Array.Empty<Keyframe>()) { }
    public int length => k.Length;
    public Keyframe this[int index] => k[index];
    public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;
    public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;
    public float Evaluate(float time) {
        if (k.Length == 0) return 0f;
        if (k.Length == 1) return k[0].value;
        float t0 = k[0].time, t1 = k[k.Length - 1].time, span = t1 - t0;
        var wrap = time < t0 ? preWrapMode : postWrapMode;
        if (span > 0f && (time < t0 || time > t1)) {
            if (wrap == WrapMode.Loop) time = t0 + Mathf.Repeat(time - t0, span);
            else if (wrap == WrapMode.PingPong) time = t0 + Mathf.PingPong(time - t0, span);
        }
        if (time <= t0) return k[0].value;
        if (time >= t1) return k[k.Length - 1].value;
        int hi = 1;
        while (k[hi].time < time) hi++;
        Keyframe a = k[hi - 1], b = k[hi];
        float dt = b.time - a.time;
        if (dt <= 0f) return b.value;
        if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
        float s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
        return (2f * s3 - 3f * s2 + 1f) * a.value + (s3 - 2f * s2 + s) * a.outTangent * dt
             + (-2f * s3 + 3f * s2) * b.value + (s3 - s2) * b.inTangent * dt;
    }
}

public sealed class AnimationClip : Object {
    sealed class Group {
        public string path, property;
        public Type type;
        public readonly AnimationCurve[] parts = new AnimationCurve[4]; // x,y,z,w (or [0] for a scalar)
    }
    readonly List<(string path, Type type, string property, AnimationCurve curve)> curves = new List<(string, Type, string, AnimationCurve)>();
    List<Group> groups;
    public AnimationClip() { name = ""; }
    /// <summary>
    /// The value is only stored here, and clips play in Animation whatever it holds; Unity's
    /// Animation component refuses to play clips not marked legacy and warns instead.
    /// </summary>
    public bool legacy { get; set; }
    public WrapMode wrapMode { get; set; }
    public float length {
        get {
            float len = 0f;
            foreach (var c in curves) if (c.curve.length > 0) len = Mathf.Max(len, c.curve[c.curve.length - 1].time);
            return len;
        }
    }
    public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve) {
        curves.RemoveAll(c => c.path == relativePath && c.type == type && c.property == propertyName);
        if (curve != null) curves.Add((relativePath ?? "", type, propertyName, curve));
        groups = null;
    }
    static string Normalize(string p) => p.StartsWith("m_") ? char.ToLowerInvariant(p[2]) + p.Substring(3) : p;
    List<Group> Groups() {
        if (groups != null) return groups;
        groups = new List<Group>();
        foreach (var c in curves) {
            string prop = Normalize(c.property);
            int part = -1, dot = prop.LastIndexOf('.');
            if (dot > 0 && prop.Length == dot + 2 && "xyzw".IndexOf(prop[dot + 1]) >= 0 && c.type == typeof(Transform)) {
                part = "xyzw".IndexOf(prop[dot + 1]);
                prop = prop.Substring(0, dot);
            }
            var g = groups.Find(x => x.path == c.path && x.type == c.type && x.property == prop);
            if (g == null) groups.Add(g = new Group { path = c.path, type = c.type, property = prop });
            g.parts[Math.Max(part, 0)] = c.curve;
        }
        return groups;
    }
    static float Mix(float from, AnimationCurve c, float time, float w) => c == null ? from : w >= 1f ? c.Evaluate(time) : Mathf.Lerp(from, c.Evaluate(time), w);
    /// <summary>
    /// Only these properties take effect in this stub: local position, scale, rotation and Euler
    /// angles of transforms, GameObject isActive, blend-shape weights, and enabled on Behaviour
    /// components. Curves on any other property are kept but change nothing, unlike Unity's legacy
    /// animation, which also drives other float fields of components.
    /// </summary>
    internal void Apply(Transform root, float time, float weight) {
        if (root == null || weight <= 0f) return;
        foreach (var g in Groups()) {
            var t = string.IsNullOrEmpty(g.path) ? root : root.Find(g.path);
            if (t == null) continue;
            var p = g.parts;
            if (g.type == typeof(Transform)) {
                switch (g.property) {
                    case "localPosition":
                        var v = t.localPosition;
                        t.localPosition = new Vector3(Mix(v.x, p[0], time, weight), Mix(v.y, p[1], time, weight), Mix(v.z, p[2], time, weight));
                        break;
                    case "localScale":
                        var s = t.localScale;
                        t.localScale = new Vector3(Mix(s.x, p[0], time, weight), Mix(s.y, p[1], time, weight), Mix(s.z, p[2], time, weight));
                        break;
                    case "localRotation":
                        var q = t.localRotation;
                        var r = new Quaternion(Mix(q.x, p[0], time, 1f), Mix(q.y, p[1], time, 1f), Mix(q.z, p[2], time, 1f), Mix(q.w, p[3], time, 1f));
                        float len = Mathf.Sqrt(r.x * r.x + r.y * r.y + r.z * r.z + r.w * r.w);
                        if (len > 1e-8f) r = new Quaternion(r.x / len, r.y / len, r.z / len, r.w / len);
                        t.localRotation = weight >= 1f ? r : Quaternion.Slerp(q, r, weight);
                        break;
                    case "localEulerAngles":
                    case "localEulerAnglesRaw":
                    case "localEulerAnglesBaked":
                        var e = t.localEulerAngles;
                        t.localEulerAngles = new Vector3(Mix(e.x, p[0], time, weight), Mix(e.y, p[1], time, weight), Mix(e.z, p[2], time, weight));
                        break;
                }
            }
            else if (g.type == typeof(GameObject) && g.property == "isActive") {
                bool on = p[0].Evaluate(time) > 0.5f;
                if (t.gameObject.activeSelf != on) t.gameObject.SetActive(on);
            }
            else if (g.type == typeof(SkinnedMeshRenderer) && g.property.StartsWith("blendShape.")) {
                var smr = t.GetComponent<SkinnedMeshRenderer>();
                if (smr == null || smr.sharedMesh == null) continue;
                int i = smr.sharedMesh.GetBlendShapeIndex(g.property.Substring(11));
                if (i >= 0) smr.SetBlendShapeWeight(i, Mix(smr.GetBlendShapeWeight(i), p[0], time, weight));
            }
            else if (g.property == "enabled") {
                var c = t.GetComponent(g.type);
                if (c is Behaviour b) b.enabled = p[0].Evaluate(time) > 0.5f;
            }
        }
    }
}

public sealed class AnimationState {
    internal Animation owner;
    float t;
    public AnimationClip clip { get; internal set; }
    public string name { get; set; }
    public bool enabled { get; set; }
    public float speed { get; set; } = 1f;
    public float weight { get; set; }
    public int layer { get; set; }
    public WrapMode wrapMode { get; set; }
    public float length => clip != null ? clip.length : 0f;
    public float time {
        get => t;
        set { t = value; if (enabled && owner != null) owner.SampleState(this); }
    }
    internal void SetTimeSilently(float value) => t = value;
}

public sealed class Animation : Behaviour, IEnumerable {
    readonly List<AnimationState> states = new List<AnimationState>();
    bool started;
    public Animation() { PlayerLoopHost.FrameStarted += Tick; }
    internal override void OnDestroyed() => PlayerLoopHost.FrameStarted -= Tick;
    public AnimationClip clip { get; set; }
    public bool playAutomatically { get; set; } = true;
    public WrapMode wrapMode { get; set; }
    public bool isPlaying => states.Exists(s => s.enabled);
    public AnimationState this[string name] => states.Find(s => s.name == name);
    public IEnumerator GetEnumerator() => new List<AnimationState>(states).GetEnumerator();
    public void AddClip(AnimationClip clip, string newName) {
        var s = this[newName];
        if (s == null) states.Add(s = new AnimationState { owner = this, name = newName });
        s.clip = clip;
        s.wrapMode = clip != null ? clip.wrapMode : WrapMode.Default;
    }
    public void RemoveClip(string clipName) => states.RemoveAll(s => s.name == clipName);
    public bool Play(PlayMode mode = PlayMode.StopSameLayer) => clip != null && Play(PlayName(), mode);
    public bool Play(string animation, PlayMode mode = PlayMode.StopSameLayer) {
        var s = this[animation];
        if (s == null) return false;
        foreach (var o in states)
            if (o != s && (mode == PlayMode.StopAll || o.layer == s.layer)) { o.enabled = false; o.SetTimeSilently(0f); }
        if (!s.enabled) s.SetTimeSilently(0f);
        s.enabled = true;
        s.weight = 1f;
        return true;
    }
    string PlayName() { var s = states.Find(x => x.clip == clip); return s != null ? s.name : clip.name; }
    public void Sample() {
        var on = states.FindAll(s => s.enabled);
        on.Sort((a, b) => a.layer.CompareTo(b.layer));
        foreach (var s in on) SampleState(s);
    }
    WrapMode Wrap(AnimationState s) => s.wrapMode != WrapMode.Default ? s.wrapMode : wrapMode;
    internal void SampleState(AnimationState s) {
        if (s.clip == null || gameObject == null) return;
        float len = s.length, t = s.time;
        var wrap = Wrap(s);
        t = len <= 0f ? 0f : wrap == WrapMode.Loop ? Mathf.Repeat(t, len) : wrap == WrapMode.PingPong ? Mathf.PingPong(t, len) : Mathf.Clamp(t, 0f, len);
        s.clip.Apply(transform, t, s.weight);
    }
    void Tick() {
        if (this == null) { PlayerLoopHost.FrameStarted -= Tick; return; }
        if (!enabled || gameObject == null || !gameObject.activeInHierarchy) return;
        if (!started) { started = true; if (playAutomatically && clip != null && !isPlaying) Play(); }
        float dt = Time.deltaTime;
        foreach (var s in states) {
            if (!s.enabled || s.speed == 0f) continue;
            s.SetTimeSilently(s.time + dt * s.speed);
            var wrap = Wrap(s);
            if ((wrap == WrapMode.Once || wrap == WrapMode.Default) && (s.time >= s.length || s.time < 0f)) {
                s.SetTimeSilently(Mathf.Clamp(s.time, 0f, s.length));
                SampleState(s);
                s.enabled = false;
                s.SetTimeSilently(0f);
            }
        }
        Sample();
    }
}
