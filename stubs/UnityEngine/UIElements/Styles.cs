// Stand-in for Unity's UI Toolkit styles (UnityEngine.UIElements): style values, inline style, resolved style, USS sheets and rule matching.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Holds inline style values per element, parses USS text into rules whose selectors are
    /// matched against elements, and turns declarations into typed values or custom-property
    /// strings. VisualElement reads these through its cascade: inline values first, then matched
    /// rules. Changes to a sheet set bump the shared style version so cached matches are rebuilt.
    /// </summary>
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum DisplayStyle { Flex, None }

    internal interface IStyleValue { StyleKeyword keyword { get; } }

    public struct Length : IEquatable<Length>
    {
        public float value { get; set; }
        public LengthUnit unit { get; set; }
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
        public bool Equals(Length o) => value == o.value && unit == o.unit;
        public override bool Equals(object o) => o is Length l && Equals(l);
        public override int GetHashCode() => value.GetHashCode() ^ (int)unit;
        internal float Resolve(float basis) => unit == LengthUnit.Percent ? basis * value / 100f : value;
    }

    public struct Angle
    {
        public float value { get; set; }
        public static implicit operator Angle(float v) => new Angle { value = v };
    }

    public struct Translate
    {
        public Length x { get; set; }
        public Length y { get; set; }
        public Translate(Length x, Length y) { this.x = x; this.y = y; }
    }

    public struct Scale
    {
        public Vector3 value { get; set; }
        public Scale(Vector3 scale) { value = scale; }
    }

    public struct Background
    {
        public RenderTexture renderTexture { get; set; }
        public static Background FromRenderTexture(RenderTexture t) => new Background { renderTexture = t };
    }

    public struct StyleLength : IStyleValue
    {
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
    }

    public struct StyleColor : IStyleValue
    {
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
    }

    public struct StyleBackground : IStyleValue
    {
        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground(k);
    }

    public struct StyleEnum<T> : IStyleValue where T : struct, IConvertible
    {
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
    }

    public struct StyleTranslate : IStyleValue
    {
        public Translate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
        public static implicit operator StyleTranslate(StyleKeyword k) => new StyleTranslate(k);
    }

    public struct StyleScale : IStyleValue
    {
        public Scale value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleScale(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
        public static implicit operator StyleScale(StyleKeyword k) => new StyleScale(k);
    }

    public interface IStyle
    {
        StyleEnum<DisplayStyle> display { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength bottom { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleTranslate translate { get; set; }
        StyleScale scale { get; set; }
    }

    public interface IResolvedStyle
    {
        DisplayStyle display { get; }
        float width { get; }
        float height { get; }
    }

    // Inline style: values keyed by USS property name; StyleKeyword.Null removes the inline value.
    internal sealed class InlineStyle : IStyle
    {
        internal readonly Dictionary<string, object> v = new Dictionary<string, object>();
        private T G<T>(string n) where T : IStyleValue => v.TryGetValue(n, out var o) ? (T)o : (T)Activator.CreateInstance(typeof(T), StyleKeyword.Null);
        private void S<T>(string n, T value) where T : IStyleValue { if (value.keyword == StyleKeyword.Null) v.Remove(n); else v[n] = value; }
        public StyleEnum<DisplayStyle> display { get => G<StyleEnum<DisplayStyle>>("display"); set => S("display", value); }
        public StyleLength left { get => G<StyleLength>("left"); set => S("left", value); }
        public StyleLength top { get => G<StyleLength>("top"); set => S("top", value); }
        public StyleLength bottom { get => G<StyleLength>("bottom"); set => S("bottom", value); }
        public StyleLength width { get => G<StyleLength>("width"); set => S("width", value); }
        public StyleLength height { get => G<StyleLength>("height"); set => S("height", value); }
        public StyleColor backgroundColor { get => G<StyleColor>("background-color"); set => S("background-color", value); }
        public StyleBackground backgroundImage { get => G<StyleBackground>("background-image"); set => S("background-image", value); }
        public StyleTranslate translate { get => G<StyleTranslate>("translate"); set => S("translate", value); }
        public StyleScale scale { get => G<StyleScale>("scale"); set => S("scale", value); }
    }

    internal sealed class ResolvedStyle : IResolvedStyle
    {
        private readonly VisualElement e;
        internal ResolvedStyle(VisualElement e) { this.e = e; }
        public DisplayStyle display => e.Raw("display") is StyleEnum<DisplayStyle> s ? s.value : DisplayStyle.Flex;
        public float width => e.layout.width;
        public float height => e.layout.height;
    }

    public sealed class CustomStyleProperty<T>
    {
        public string name { get; }
        public CustomStyleProperty(string propertyName) { name = propertyName; }
    }

    /// <summary>
    /// Only the Color overload exists here, whereas Unity's ICustomStyle also has TryGetValue
    /// overloads for float, int, bool, string and textures.
    /// </summary>
    public interface ICustomStyle { bool TryGetValue(CustomStyleProperty<Color> property, out Color value); }

    internal sealed class CustomStyle : ICustomStyle
    {
        private readonly VisualElement e;
        internal CustomStyle(VisualElement e) { this.e = e; }
        public bool TryGetValue(CustomStyleProperty<Color> p, out Color value)
        {
            value = default;
            e.EnsureStyle();
            return p.name != null && e.customProps.TryGetValue(p.name, out var s) && Uss.TryColor(s, out value);
        }
    }

    public class StyleSheet : ScriptableObject
    {
        internal readonly List<Uss.Rule> rules = new List<Uss.Rule>();
        // Stand-in loader: USS read from a file.
        public static StyleSheet LoadFromFile(string path) { var s = new StyleSheet { name = Path.GetFileNameWithoutExtension(path) }; Uss.Parse(File.ReadAllText(path), s.rules); return s; }
    }

    public sealed class VisualElementStyleSheetSet
    {
        internal readonly List<StyleSheet> list = new List<StyleSheet>();
        public void Add(StyleSheet s) { if (s != null && !list.Contains(s)) { list.Add(s); VisualElement.StyleVersion++; } }
        public void Clear() { list.Clear(); VisualElement.StyleVersion++; }
    }

    // USS parsing and selector matching: class, type, descendant and child (>) selectors; display, position, flex-direction and lengths (px, %); --custom properties.
    internal static class Uss
    {
        internal sealed class Compound
        {
            public string type; public List<string> classes = new List<string>(); public bool child;
            public bool Matches(VisualElement e) => (type == null || e.GetType().Name == type) && classes.TrueForAll(e.ClassListContains);
        }

        internal sealed class Selector
        {
            public List<Compound> parts = new List<Compound>(); public int specificity;
            public bool Matches(VisualElement e) => Match(parts.Count - 1, e);
            private bool Match(int i, VisualElement e)
            {
                if (!parts[i].Matches(e)) return false;
                if (i == 0) return true;
                if (parts[i].child) return e.hparent != null && Match(i - 1, e.hparent);
                for (var a = e.hparent; a != null; a = a.hparent) if (Match(i - 1, a)) return true;
                return false;
            }
        }

        internal sealed class Rule { public List<Selector> selectors = new List<Selector>(); public Dictionary<string, string> custom = new Dictionary<string, string>(); public Dictionary<string, object> typed = new Dictionary<string, object>(); }

        internal static void Parse(string uss, List<Rule> into)
        {
            uss = Regex.Replace(uss, @"/\*.*?\*/", "", RegexOptions.Singleline);
            foreach (Match m in Regex.Matches(uss, @"([^{}]+)\{([^{}]*)\}"))
            {
                var rule = new Rule();
                foreach (var sel in m.Groups[1].Value.Split(','))
                {
                    var s = ParseSelector(sel.Trim());
                    if (s != null) rule.selectors.Add(s);
                }
                foreach (var decl in m.Groups[2].Value.Split(';'))
                {
                    int c = decl.IndexOf(':');
                    if (c <= 0) continue;
                    var n = decl.Substring(0, c).Trim().ToLowerInvariant();
                    var v = decl.Substring(c + 1).Trim();
                    if (n.StartsWith("--")) rule.custom[n] = v;
                    else if (Value(n, v) is object t) rule.typed[n] = t;
                }
                if (rule.selectors.Count > 0) into.Add(rule);
            }
        }

        private static Selector ParseSelector(string text)
        {
            var s = new Selector(); bool child = false;
            foreach (var word in text.Replace(">", " > ").Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                if (word == ">") { child = true; continue; }
                var c = new Compound { child = child }; child = false;
                // Pseudo-classes such as :hover and #name selectors are not told apart here: the
                // word after the sign is taken as a type name, so .btn:hover matches nothing,
                // unlike Unity.
                foreach (Match t in Regex.Matches(word, @"(\.?)([-\w]+)"))
                    if (t.Groups[1].Value == ".") { c.classes.Add(t.Groups[2].Value); s.specificity += 100; }
                    else { c.type = t.Groups[2].Value; s.specificity += 1; }
                s.parts.Add(c);
            }
            return s.parts.Count > 0 ? s : null;
        }

        // Typed value of a USS property (also inline style="..."), or null when nothing reads it.
        internal static object Value(string n, string v)
        {
            v = v.Trim();
            // Properties not listed here, such as background-color from a sheet, are dropped,
            // whereas Unity applies them.
            switch (n)
            {
                case "display": return Enum.TryParse<DisplayStyle>(v, true, out var d) ? new StyleEnum<DisplayStyle>(d) : null;
                case "position": case "flex-direction": return v; // read by the row placement in VisualElement.layout
                case "left": case "top": case "right": case "bottom": case "width": case "height":
                    var unit = LengthUnit.Pixel;
                    if (v.EndsWith("%")) { unit = LengthUnit.Percent; v = v[..^1]; }
                    else if (v.EndsWith("px")) v = v[..^2];
                    return float.TryParse(v.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? new StyleLength(new Length(f, unit)) : null;
            }
            return null;
        }

        internal static bool TryColor(string v, out Color c)
        {
            c = default; v = v.Trim();
            // Only #rrggbb and #rrggbbaa are read here, whereas Unity's USS also accepts #rgb,
            // rgb() and named colors.
            if (!v.StartsWith("#") || (v.Length != 7 && v.Length != 9) || !uint.TryParse(v.Substring(1), NumberStyles.HexNumber, null, out var n)) return false;
            if (v.Length == 7) n = (n << 8) | 0xff;
            c = new Color((n >> 24) / 255f, ((n >> 16) & 0xff) / 255f, ((n >> 8) & 0xff) / 255f, (n & 0xff) / 255f);
            return true;
        }
    }
}
