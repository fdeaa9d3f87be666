// Stand-in for Unity's UI Toolkit runtime panels (UnityEngine.UIElements): IPanel/Pick, PanelSettings, UIDocument, VisualTreeAsset (UXML read with System.Xml), RuntimePanelUtils, and PanelHost (host side: pointer input, per-frame update).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public interface IPanel { VisualElement Pick(Vector2 point); }

    /// <summary>
    /// Only scale is modelled, and it is used directly as panel points per screen pixel; Unity's
    /// PanelSettings also has a scale mode, reference resolution, sorting order and theme, none of
    /// which exist here.
    /// </summary>
    public class PanelSettings : ScriptableObject
    {
        public float scale { get; set; } = 1f;
    }

    // Panel points per screen pixel = PanelSettings.scale; the panel is the screen, y down, divided by it.
    internal sealed class RuntimePanel : IPanel
    {
        private readonly Dictionary<int, VisualElement> captures = new Dictionary<int, VisualElement>();
        internal readonly List<UIDocument> documents = new List<UIDocument>();
        /// <summary>
        /// Panels stack by this creation count, with later panels on top; Unity orders runtime
        /// panels by PanelSettings.sortingOrder instead.
        /// </summary>
        internal readonly int order = ++created;
        private static int created;
        internal readonly PanelSettings settings;
        internal readonly VisualElement visualTree;
        internal float Scale => settings.scale > 0 ? settings.scale : 1f;
        internal Rect PanelRect => new Rect(0, 0, Screen.width / Scale, Screen.height / Scale);
        internal Vector2 ScreenToPanel(Vector2 screenPos) => new Vector2(screenPos.x, Screen.height - screenPos.y) / Scale;

        internal RuntimePanel(PanelSettings s)
        {
            settings = s;
            visualTree = new VisualElement { name = s.name, pickingMode = PickingMode.Ignore, m_Panel = this };
        }

        public VisualElement Pick(Vector2 point) => Pick(visualTree, point, Vector2.zero);

        // Topmost (last child first) element whose rect holds the point; honours display and pickingMode.
        private static VisualElement Pick(VisualElement e, Vector2 point, Vector2 origin)
        {
            if (!e.DisplayedSelf) return null;
            var l = e.layout;
            var s = e.ScrollShift;
            var r = new Rect(origin.x + l.x + s.x, origin.y + l.y + s.y, l.width, l.height);
            for (int i = e.kids.Count - 1; i >= 0; i--) if (Pick(e.kids[i], point, r.position) is VisualElement hit) return hit;
            bool inside = point.x >= r.x && point.y >= r.y && point.x < r.x + r.width && point.y < r.y + r.height;
            return inside && e.pickingMode == PickingMode.Position ? e : null;
        }

        internal VisualElement Captured(int pointerId) => captures.TryGetValue(pointerId, out var e) ? e : null;

        internal void Capture(int pointerId, VisualElement e)
        {
            var old = Captured(pointerId);
            if (old == e) return;
            if (e == null) captures.Remove(pointerId); else captures[pointerId] = e;
            // Only the element losing capture is told here; Unity also sends a PointerCaptureEvent
            // to the element that gains capture.
            old?.SendEvent(new PointerCaptureOutEvent());
        }

        internal void OnDetach(VisualElement e) { foreach (var kv in captures.ToArray()) if (kv.Value == e) Capture(kv.Key, null); }

        // Once per frame: custom styles, geometry changes, scheduled items, animations, repaint of generateVisualContent.
        internal void Tick()
        {
            var all = new List<(VisualElement e, bool shown)>();
            void Walk(VisualElement e, bool shown) { shown &= e.DisplayedSelf; all.Add((e, shown)); foreach (var c in e.kids) Walk(c, shown); }
            Walk(visualTree, true);
            foreach (var (e, _) in all)
            {
                e.EnsureStyle();
                if (e.customSig == e.sentCustomSig) continue;
                e.sentCustomSig = e.customSig;
                if (e.customSig != null) e.SendEvent(new CustomStyleResolvedEvent());
            }
            foreach (var (e, _) in all)
            {
                if (e.m_Panel != this) continue;
                var r = e.layout;
                var old = e.lastLayout;
                if (Same(r.x, old.x) && Same(r.y, old.y) && Same(r.width, old.width) && Same(r.height, old.height)) continue;
                e.lastLayout = r;
                e.repaint = true;
                e.SendEvent(new GeometryChangedEvent());
            }
            var now = VisualElement.NowMs;
            foreach (var (e, _) in all) if (e.m_Panel == this) e.RunTimers(now);
            foreach (var (e, shown) in all)
            {
                if (!shown || !e.repaint || e.generateVisualContent == null || e.m_Panel != this) continue;
                e.repaint = false;
                try { e.generateVisualContent(new MeshGenerationContext(e)); }
                catch (Exception x) { Debug.LogException(x); }
            }
        }

        private static bool Same(float a, float b) => a == b || (float.IsNaN(a) && float.IsNaN(b));
    }

    public sealed class UIDocument : MonoBehaviour
    {
        [SerializeField] private PanelSettings m_PanelSettings;
        [SerializeField] private VisualTreeAsset sourceAsset;
        private TemplateContainer root;
        private VisualTreeAsset built;
        private RuntimePanel attached;

        public PanelSettings panelSettings
        {
            get => m_PanelSettings;
            set { if (m_PanelSettings == value) return; Detach(); m_PanelSettings = value; if (isActiveAndEnabled) Attach(); }
        }

        public VisualTreeAsset visualTreeAsset
        {
            get => sourceAsset;
            set { sourceAsset = value; if (isActiveAndEnabled) Build(); }
        }

        public VisualElement rootVisualElement => root ??= new TemplateContainer { name = name + "-container" };

        private void OnEnable() { Build(); Attach(); }
        private void OnDisable() => Detach();

        private void Build()
        {
            // This stub rebuilds only when the asset differs from the last one built, so disabling
            // and re-enabling keeps the existing tree and its state; Unity recreates the tree from
            // the asset each time the document is enabled.
            if (built == sourceAsset) return;
            built = sourceAsset;
            var r = rootVisualElement;
            foreach (var c in r.kids.ToArray()) r.HRemove(c);
            r.styleSheets.Clear();
            sourceAsset?.CloneTree(r);
        }

        private void Attach()
        {
            if (attached != null || m_PanelSettings == null) return;
            attached = PanelHost.Attach(this, m_PanelSettings);
        }

        private void Detach()
        {
            if (attached == null) return;
            PanelHost.Detach(this, attached);
            attached = null;
        }
    }

    public class VisualTreeAsset : ScriptableObject
    {
        private XElement doc;
        private string dir;

        // Stand-in loader: UXML read from a file (Style src paths relative to it).
        public static VisualTreeAsset LoadFromFile(string path) =>
            new VisualTreeAsset { doc = XDocument.Parse(File.ReadAllText(path)).Root, dir = Path.GetDirectoryName(Path.GetFullPath(path)), name = Path.GetFileNameWithoutExtension(path) };

        internal void CloneTree(VisualElement target) { foreach (var x in doc.Elements()) Build(x, target); }

        // Elements VisualElement, Button, Label, ScrollView, Slider (others become a VisualElement); <Style src>.
        private void Build(XElement x, VisualElement parent)
        {
            var tag = x.Name.LocalName;
            if (tag == "Style") { parent.styleSheets.Add(StyleSheet.LoadFromFile(Path.Combine(dir, (string)x.Attribute("src")))); return; }
            VisualElement e = tag switch { "Button" => new Button(), "Label" => new Label(), "ScrollView" => new ScrollView(), "Slider" => new Slider(), _ => new VisualElement() };
            foreach (var a in x.Attributes())
            {
                var v = a.Value;
                switch (a.Name.LocalName)
                {
                    case "name": e.name = v; break;
                    case "class": foreach (var c in v.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c); break;
                    case "style":
                        foreach (var decl in v.Split(';'))
                        {
                            int c = decl.IndexOf(':');
                            if (c <= 0) continue;
                            var n = decl.Substring(0, c).Trim().ToLowerInvariant();
                            if (Uss.Value(n, decl.Substring(c + 1)) is object s) ((InlineStyle)e.style).v[n] = s;
                        }
                        break;
                    case "picking-mode": e.pickingMode = Enum.Parse<PickingMode>(v, true); break;
                    case "text": if (e is TextElement t) t.text = v; break;
                    case "mode": if (e is ScrollView sv) sv.mode = Enum.Parse<ScrollViewMode>(v, true); break;
                }
            }
            float F(string n, float d) => x.Attribute(n) is XAttribute a ? float.Parse(a.Value, CultureInfo.InvariantCulture) : d;
            if (e is Slider sl) { sl.lowValue = F("low-value", sl.lowValue); sl.highValue = F("high-value", sl.highValue); sl.SetValueWithoutNotify(F("value", sl.value)); }
            parent.Add(e);
            foreach (var c in x.Elements()) Build(c, e);
        }
    }

    public static class RuntimePanelUtils
    {
        // Screen position with y already flipped (top-left origin) to panel coordinates.
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) => screenPosition / ((panel as RuntimePanel)?.Scale ?? 1f);

        public static Vector2 CameraTransformWorldToPanel(IPanel panel, Vector3 worldPosition, Camera camera)
        {
            var s = camera.WorldToScreenPoint(worldPosition);
            return ScreenToPanel(panel, new Vector2(s.x, Screen.height - s.y));
        }
    }

    // Host side (player/tests): drives pointer input into the UIDocument panels and updates them once per frame.
    // Screen positions are Unity's (origin bottom-left, y up); the mouse is pointer 0.
    public static class PanelHost
    {
        private static readonly List<RuntimePanel> panels = new List<RuntimePanel>();
        private static readonly VisualElement[] clickDown = new VisualElement[8];

        // Topmost first: the panel created last.
        private static List<RuntimePanel> Panels => panels.OrderByDescending(p => p.order).ToList();

        internal static RuntimePanel Attach(UIDocument d, PanelSettings s)
        {
            var p = panels.FirstOrDefault(x => x.settings == s);
            if (p == null)
            {
                panels.Add(p = new RuntimePanel(s));
                PlayerLoopHost.FrameStarted -= Update;
                PlayerLoopHost.FrameStarted += Update;
                PlayerLoopHost.Resetting -= ResetState;
                PlayerLoopHost.Resetting += ResetState;
            }
            p.documents.Add(d);
            p.visualTree.HAdd(d.rootVisualElement);
            return p;
        }

        internal static void Detach(UIDocument d, RuntimePanel p)
        {
            p.documents.Remove(d);
            d.rootVisualElement.RemoveFromHierarchy();
            if (p.documents.Count == 0) panels.Remove(p);
        }

        private static void ResetState() { panels.Clear(); Array.Clear(clickDown, 0, clickDown.Length); }

        private static void Update() { foreach (var p in panels.ToArray()) p.Tick(); }

        private static (VisualElement e, Vector2 pos) PickTop(Vector2 screen)
        {
            foreach (var p in Panels)
            {
                var pos = p.ScreenToPanel(screen);
                if (p.Pick(pos) is VisualElement e) return (e, pos);
            }
            return (null, default);
        }

        // The element capturing the mouse, else the one under it.
        private static (VisualElement e, Vector2 pos) Target(Vector2 screen)
        {
            foreach (var p in Panels) if (p.Captured(0) is VisualElement c) return (c, p.ScreenToPanel(screen));
            return PickTop(screen);
        }

        /// <summary>
        /// Unity's runtime panels receive pointer input from the input and event systems on their
        /// own, whereas in this stub pointer events reach panels only through these PanelHost
        /// calls.
        /// </summary>
        public static void PointerDown(Vector2 screenPos, int button = 0)
        {
            var (e, pos) = Target(screenPos);
            clickDown[button & 7] = PickTop(screenPos).e ?? e;
            e?.SendEvent(new PointerDownEvent { position = pos, button = button });
        }

        public static void PointerMove(Vector2 screenPos)
        {
            var (e, pos) = Target(screenPos);
            e?.SendEvent(new PointerMoveEvent { position = pos, button = -1 });
        }

        // A click follows when the release is over the pressed element or inside it.
        public static void PointerUp(Vector2 screenPos, int button = 0)
        {
            var (e, pos) = Target(screenPos);
            e?.SendEvent(new PointerUpEvent { position = pos, button = button });
            var down = clickDown[button & 7];
            clickDown[button & 7] = null;
            var under = PickTop(screenPos).e;
            if (down != null && under != null && (under == down || down.Contains(under))) SendClick(down, pos, button);
        }

        public static void Wheel(Vector2 screenPos, Vector2 delta) => PickTop(screenPos).e?.SendEvent(new WheelEvent { delta = new Vector3(delta.x, delta.y, 0) });

        // Clicks an element as a user would (pointer down, up and click at its centre). False when it is not in a panel,
        // not displayed (display: none, itself or an ancestor), pickingMode Ignore, or disabled.
        public static bool Click(VisualElement e)
        {
            if (e?.m_Panel == null || e.pickingMode == PickingMode.Ignore) return false;
            for (var a = e; a != null; a = a.hparent) if (!a.DisplayedSelf) return false;
            var r = e.worldBound;
            var pos = float.IsNaN(r.width) ? Vector2.zero : r.center;
            e.SendEvent(new PointerDownEvent { position = pos });
            (e.m_Panel.Captured(0) ?? e).SendEvent(new PointerUpEvent { position = pos });
            if (!e.enabledInHierarchy) return false;
            SendClick(e, pos, 0);
            return true;
        }

        private static void SendClick(VisualElement e, Vector2 pos, int button) => e.SendEvent(new ClickEvent { position = pos, button = button });

        // First element of that name in any panel (topmost panel first).
        public static VisualElement Find(string name)
        {
            foreach (var p in Panels) if (p.visualTree.Q(name) is VisualElement e) return e;
            return null;
        }
    }
}
