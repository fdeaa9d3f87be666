// Stand-in for Unity's UI Toolkit VisualElement (UnityEngine.UIElements): tree, names, class lists, style cascade, rects (no layout engine), schedule, queries.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UIElements.Experimental;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Keeps the element tree, class lists and a per-element style cascade, which is cached against
    /// the shared StyleVersion counter that tree, name, class, enabled-state and sheet changes
    /// bump. Rects are worked out on each read from the parent's rect and length styles instead of
    /// by a layout engine. Scheduled callbacks fire only when RunTimers ticks an element.
    /// </summary>
    public enum PickingMode { Position, Ignore }

    public abstract class Focusable : CallbackEventHandler
    {
        public virtual bool focusable { get; set; }
    }

    public class VisualElement : Focusable, IExperimentalFeatures
    {
        internal static int StyleVersion;
        private static readonly Rect NaNRect = new Rect(float.NaN, float.NaN, float.NaN, float.NaN);

        private string m_Name;
        private readonly List<string> classes = new List<string>();
        internal readonly List<VisualElement> kids = new List<VisualElement>();
        internal VisualElement hparent;
        internal RuntimePanel m_Panel;
        internal ScrollView scrollOwner;
        private InlineStyle inline;
        private VisualElementStyleSheetSet sheets;
        private int styleVersion = -1;
        private Dictionary<string, object> matched;
        internal Dictionary<string, string> customProps;
        internal string customSig, sentCustomSig;
        internal Rect lastLayout = NaNRect;
        internal bool repaint = true;
        internal List<Scheduled> scheduled;
        internal List<IValueAnimationUpdate> animations;

        public string name { get => m_Name; set { m_Name = value; StyleVersion++; } }
        public PickingMode pickingMode { get; set; }
        public object userData { get; set; }
        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (hparent == null || hparent.enabledInHierarchy);
        public void SetEnabled(bool value) { if (enabledSelf != value) { enabledSelf = value; StyleVersion++; } }
        public IStyle style => inline ??= new InlineStyle();
        public IResolvedStyle resolvedStyle => new ResolvedStyle(this);
        public VisualElementStyleSheetSet styleSheets => sheets ??= new VisualElementStyleSheetSet();
        public Action<MeshGenerationContext> generateVisualContent { get; set; }
        public void MarkDirtyRepaint() => repaint = true;
        public IPanel panel => m_Panel;
        public virtual VisualElement contentContainer => this;
        public IVisualElementScheduler schedule => new Scheduler(this);
        public IExperimentalFeatures experimental => this;
        ITransitionAnimations IExperimentalFeatures.animation => new TransitionAnimations(this);

        public IEnumerable<string> GetClasses() => classes.ToArray();
        public void AddToClassList(string className) { if (!string.IsNullOrEmpty(className) && !classes.Contains(className)) { classes.Add(className); StyleVersion++; } }
        public void RemoveFromClassList(string className) { if (classes.Remove(className)) StyleVersion++; }
        public void EnableInClassList(string className, bool enable) { if (enable) AddToClassList(className); else RemoveFromClassList(className); }
        public bool ClassListContains(string cls) => classes.Contains(cls);

        // Logical children go through contentContainer (a ScrollView's content); kids are the physical ones.
        public int childCount => contentContainer.kids.Count;
        public VisualElement this[int key] => contentContainer.kids[key];
        public IEnumerable<VisualElement> Children() => contentContainer.kids.ToArray();
        public void Add(VisualElement child)
        {
            if (child == null) throw new ArgumentException("Cannot insert null element");
            contentContainer.HAdd(child);
        }
        public void Clear() { foreach (var c in contentContainer.kids.ToArray()) contentContainer.HRemove(c); }
        public void RemoveFromHierarchy() => hparent?.HRemove(this);
        public bool Contains(VisualElement child)
        {
            for (; child != null; child = child.hparent) if (child.hparent == this) return true;
            return false;
        }

        internal void HAdd(VisualElement child)
        {
            if (child == this || child.Contains(this)) throw new ArgumentException("Cannot insert an element into itself or its child");
            if (child.hparent == this) { kids.Remove(child); kids.Add(child); StyleVersion++; return; }
            child.RemoveFromHierarchy();
            kids.Add(child);
            child.hparent = this;
            StyleVersion++;
            child.SetPanel(m_Panel);
        }

        internal void HRemove(VisualElement child)
        {
            if (child == null || !kids.Remove(child)) return;
            child.hparent = null;
            StyleVersion++;
            child.SetPanel(null);
        }

        internal void SetPanel(RuntimePanel p)
        {
            if (m_Panel == p) return;
            m_Panel?.OnDetach(this);
            m_Panel = p;
            sentCustomSig = null;
            lastLayout = NaNRect;
            repaint = true;
            foreach (var c in kids.ToArray()) c.SetPanel(p);
        }

        // Style cascade: inline value, else the matched USS rules (specificity, then order), else null (default).
        internal object Raw(string n)
        {
            if (inline != null && inline.v.TryGetValue(n, out var o)) return o;
            EnsureStyle();
            return matched.TryGetValue(n, out o) ? o : null;
        }

        internal void EnsureStyle()
        {
            if (styleVersion == StyleVersion && matched != null) return;
            styleVersion = StyleVersion;
            var list = new List<StyleSheet>();
            for (var e = this; e != null; e = e.hparent) if (e.sheets != null) list.InsertRange(0, e.sheets.list);
            var hits = new List<(int spec, int seq, Uss.Rule rule)>();
            int seq = 0;
            foreach (var sheet in list)
                foreach (var rule in sheet.rules)
                {
                    seq++;
                    int best = -1;
                    foreach (var s in rule.selectors) if (s.specificity > best && s.Matches(this)) best = s.specificity;
                    if (best >= 0) hits.Add((best, seq, rule));
                }
            matched = new Dictionary<string, object>();
            customProps = new Dictionary<string, string>();
            foreach (var h in hits.OrderBy(h => h.spec).ThenBy(h => h.seq))
            {
                foreach (var kv in h.rule.custom) customProps[kv.Key] = kv.Value;
                foreach (var kv in h.rule.typed) matched[kv.Key] = kv.Value;
            }
            customSig = customProps.Count == 0 ? null : string.Join(";", customProps.Select(kv => kv.Key + ":" + kv.Value));
        }

        internal bool DisplayedSelf => !(Raw("display") is StyleEnum<DisplayStyle> d && d.value == DisplayStyle.None);

        // Rects: no layout engine. Parent's rect unless left/top/right/bottom/width/height (px or %) say otherwise;
        // in a row (flex-direction: row) the children that are not position: absolute follow one another.
        private float? Len(string n, float basis) => Raw(n) is StyleLength s && s.keyword == StyleKeyword.Undefined ? s.value.Resolve(basis) : null;

        /// <summary>
        /// Children that are not in a row all start at the parent's top-left, whereas Unity's
        /// default column flow stacks them one under another.
        /// </summary>
        public Rect layout
        {
            get
            {
                if (hparent == null) return m_Panel != null && m_Panel.visualTree == this ? m_Panel.PanelRect : NaNRect;
                var pr = hparent.layout;
                if (float.IsNaN(pr.width)) return NaNRect;
                if (!DisplayedSelf) return new Rect(0, 0, 0, 0);
                float pw = pr.width, ph = pr.height;
                float? l = Len("left", pw), t = Len("top", ph), r = Len("right", pw), b = Len("bottom", ph);
                float w = Width(pw);
                float h = Len("height", ph) ?? Math.Max(0f, ph - (t ?? 0f) - (b ?? 0f));
                float x = l ?? (r.HasValue ? pw - r.Value - w : 0f);
                if (InRow)
                    foreach (var before in hparent.kids.TakeWhile(k => k != this))
                        if (before.InRow && before.DisplayedSelf) x += before.Width(pw);
                return new Rect(x, t ?? (b.HasValue ? ph - b.Value - h : 0f), w, h);
            }
        }

        // Width in a parent pw wide; a row child's x adds up the widths of the ones before it (not their rects, which would add up theirs).
        private float Width(float pw) => Len("width", pw) ?? Math.Max(0f, pw - (Len("left", pw) ?? 0f) - (Len("right", pw) ?? 0f));

        private bool InRow => hparent?.Raw("flex-direction") as string == "row" && Raw("position") as string != "absolute";

        internal Vector2 ScrollShift => scrollOwner != null ? -scrollOwner.scrollOffset : Vector2.zero;

        public Rect worldBound
        {
            get
            {
                var l = layout;
                if (hparent == null) return l;
                var p = hparent.worldBound;
                var s = ScrollShift;
                return new Rect(p.x + l.x + s.x, p.y + l.y + s.y, l.width, l.height);
            }
        }

        public Rect contentRect { get { var l = layout; return new Rect(0, 0, l.width, l.height); } }

        internal Vector2 WorldToLocal(Vector2 p) { var w = worldBound; return new Vector2(p.x - w.x, p.y - w.y); }

        internal virtual void DefaultAction(EventBase e) { }

        // Runs once per frame for elements in a panel: scheduled items and animations.
        internal void RunTimers(long now)
        {
            if (scheduled != null) foreach (var s in scheduled.ToArray()) s.Tick(now);
            if (animations != null) foreach (var a in animations.ToArray()) a.Tick(now);
        }

        internal static long NowMs => (long)(Time.unscaledTime * 1000.0);

        public override string ToString() => GetType().Name + (m_Name != null ? " #" + m_Name : "") + (classes.Count > 0 ? " ." + string.Join(".", classes) : "");
    }

    public class TemplateContainer : VisualElement { }

    /// <summary>
    /// Unity's scheduled items also offer Every, Until, Pause and Resume, while here an item runs
    /// only once.
    /// </summary>
    public interface IVisualElementScheduledItem { IVisualElementScheduledItem StartingIn(long delayMs); }

    public interface IVisualElementScheduler { IVisualElementScheduledItem Execute(Action updateEvent); }

    internal sealed class Scheduler : IVisualElementScheduler
    {
        private readonly VisualElement e;
        internal Scheduler(VisualElement e) { this.e = e; }
        public IVisualElementScheduledItem Execute(Action a) => new Scheduled(e, a);
    }

    // Runs once, delayMs after it was created (the element must be in a panel to be ticked).
    internal sealed class Scheduled : IVisualElementScheduledItem
    {
        private readonly Action action;
        private readonly VisualElement element;
        private readonly long created;
        private long next;

        internal Scheduled(VisualElement e, Action a)
        {
            element = e; action = a; next = created = VisualElement.NowMs;
            (e.scheduled ??= new List<Scheduled>()).Add(this);
        }

        public IVisualElementScheduledItem StartingIn(long delayMs) { next = created + delayMs; return this; }

        internal void Tick(long now)
        {
            if (now < next) return;
            element.scheduled.Remove(this);
            try { action(); } catch (Exception x) { Debug.LogException(x); }
        }
    }

    public static class UQueryExtensions
    {
        /// <summary>
        /// There is no class-name filter here, unlike Unity's Q, which also takes class names.
        /// </summary>
        public static T Q<T>(this VisualElement e, string name = null) where T : VisualElement
        {
            if (e is T t && (name == null || e.name == name)) return t;
            foreach (var c in e.kids) if (c.Q<T>(name) is T f) return f;
            return null;
        }
        public static VisualElement Q(this VisualElement e, string name = null) => e.Q<VisualElement>(name);
    }
}
