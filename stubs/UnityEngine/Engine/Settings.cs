// Stand-in for Unity's immediate-mode GUI (GUI, GUIStyle, GUISkin, GUIContent, RectOffset; nothing is drawn, sizes are
// estimated from text), QualitySettings, RenderSettings, DynamicGI, ReflectionProbe, FrameTimingManager and TextMesh:
// they hold their values; GI updates and probe renders are counted. Also Font and Resources.GetBuiltinResource (the legacy runtime font).
using System;
using UnityEngine.Rendering;

namespace UnityEngine;
public class RectOffset {
    public int left, right, top, bottom;
    public RectOffset() { }
    public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    public int horizontal => left + right;
    public int vertical => top + bottom;
}

public class GUIContent {
    public string text;
    public GUIContent() : this("") { }
    public GUIContent(string text) { this.text = text; }
}

public class GUIStyleState {
    public Color textColor = Color.black;
    public Texture2D background;
}

public class GUIStyle {
    public string name = "";
    public int fontSize;
    public TextAnchor alignment;
    public RectOffset padding = new RectOffset();
    public GUIStyleState normal = new GUIStyleState();
    public GUIStyle() { }
    public GUIStyle(GUIStyle other) {
        if (other == null) return;
        name = other.name; fontSize = other.fontSize; alignment = other.alignment; padding = Copy(other.padding);
        normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
    }
    static RectOffset Copy(RectOffset o) => new RectOffset(o.left, o.right, o.top, o.bottom);
    float Size => fontSize > 0 ? fontSize : 13f;
    float lineHeight => Mathf.Round(Size * 1.2f);
    // Estimate: average glyph width half the font size, lines of 1.2 × font size.
    public Vector2 CalcSize(GUIContent content) {
        // Unlike Unity, which measures the font's glyphs, this is a rough estimate: with fontSize
        // 0 and no padding, "abcd" gives 4 × 13 × 0.5 = 26 wide and Round(15.6) = 16 high, and
        // null content counts as one empty line.
        var lines = (content?.text ?? "").Split('\n');
        int longest = 0;
        foreach (var l in lines) longest = Math.Max(longest, l.Length);
        return new Vector2(longest * Size * 0.5f + padding.horizontal, lines.Length * lineHeight + padding.vertical);
    }
}

public class GUISkin {
    public GUIStyle box = new GUIStyle { name = "box", padding = new RectOffset(4, 4, 4, 4), alignment = TextAnchor.UpperCenter };
}

public static class GUI {
    static GUI() { Reset(); PlayerLoopHost.Resetting += Reset; }
    static void Reset() => skin = new GUISkin();
    public static GUISkin skin { get; set; }
    public static void Box(Rect position, GUIContent content, GUIStyle style) { }
}

public static class QualitySettings {
    static QualitySettings() { Reset(); PlayerLoopHost.Resetting += Reset; }
    static void Reset() { vSyncCount = 1; realtimeReflectionProbes = true; }
    public static int vSyncCount { get; set; }
    public static bool realtimeReflectionProbes { get; set; }
}

public static class RenderSettings {
    static RenderSettings() { Reset(); PlayerLoopHost.Resetting += Reset; }
    static void Reset() { skybox = null; ambientMode = AmbientMode.Skybox; ambientIntensity = 1f; }
    public static Material skybox { get; set; }
    public static AmbientMode ambientMode { get; set; }
    public static float ambientIntensity { get; set; }
}

public static class DynamicGI {
    public static void UpdateEnvironment() { } // nothing is lit here
}

public sealed class ReflectionProbe : Behaviour {
    static int lastId;
    public ReflectionProbeMode mode { get; set; } = ReflectionProbeMode.Baked;
    public ReflectionProbeRefreshMode refreshMode { get; set; }
    public ReflectionProbeTimeSlicingMode timeSlicingMode { get; set; }
    public ReflectionProbeClearFlags clearFlags { get; set; } = ReflectionProbeClearFlags.Skybox;
    public int cullingMask { get; set; } = -1;
    public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);
    public bool boxProjection { get; set; }
    public int resolution { get; set; } = 128;
    public bool hdr { get; set; } = true;
    public float intensity { get; set; } = 1f;
    public int RenderProbe(RenderTexture targetTexture = null) => ++lastId; // nothing is drawn: a new render id only
}

public struct FrameTiming {
    public double cpuFrameTime, gpuFrameTime;
}

// No GPU here: no timings are ever captured, GetLatestTimings returns 0.
public static class FrameTimingManager {
    public static void CaptureFrameTimings() { }
    public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
}

public sealed class Font : Object {
    public Font() : this("Font") { }
    public Font(string name) { this.name = name; material = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" }; }
    public Material material { get; set; }
}

public static class Resources {
    static readonly System.Collections.Generic.Dictionary<string, Font> fonts = new System.Collections.Generic.Dictionary<string, Font>();
    // Built-in resources of the player: only the legacy runtime font exists here.
    public static T GetBuiltinResource<T>(string path) where T : Object {
        if (typeof(T) != typeof(Font) || (path != "LegacyRuntime.ttf" && path != "Arial.ttf")) return null;
        lock (fonts) { if (!fonts.TryGetValue(path, out var f) || f == null) fonts[path] = f = new Font(System.IO.Path.GetFileNameWithoutExtension(path)); return (T)(Object)f; }
    }
}

public sealed class TextMesh : Component {
    public Font font { get; set; }
    public string text { get; set; } = "";
    public Color color { get; set; } = Color.white;
    public int fontSize { get; set; }
    public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
    public TextAlignment alignment { get; set; }
    public float characterSize { get; set; } = 1f;
}
