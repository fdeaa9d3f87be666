// Stand-in for Unity's UI Toolkit controls (UnityEngine.UIElements): TextElement, Label, Button, ScrollView/Scroller, BaseField, Slider.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }

    public class TextElement : VisualElement
    {
        private string m_Text = string.Empty;
        public TextElement() { AddToClassList("unity-text-element"); }
        public virtual string text { get => m_Text; set { m_Text = value ?? string.Empty; MarkDirtyRepaint(); } }
    }

    public class Label : TextElement
    {
        public Label() : this(string.Empty) { }
        public Label(string text) { AddToClassList("unity-label"); this.text = text; }
    }

    public class Button : TextElement
    {
        public event Action clicked;
        public Button() : this(null) { }
        public Button(Action clickEvent)
        {
            AddToClassList("unity-button");
            focusable = true;
            clicked = clickEvent;
            // The innermost button under the click handles it (a stand-in for Clickable's pointer tracking).
            RegisterCallback<ClickEvent>(e =>
            {
                if (e.button != 0 || e.buttonHandled) return;
                e.buttonHandled = true;
                clicked?.Invoke();
            });
        }
    }

    public class Scroller : VisualElement
    {
        private float m_Value;
        internal float highValue;
        public event Action<float> valueChanged;
        public Scroller() { AddToClassList("unity-scroller"); }
        public float value
        {
            get => m_Value;
            set
            {
                var v = Math.Max(0f, Math.Min(highValue, value));
                if (v == m_Value) return;
                m_Value = v;
                valueChanged?.Invoke(v);
            }
        }
    }

    public class ScrollView : VisualElement
    {
        private readonly VisualElement m_Content;
        public VisualElement contentViewport { get; }
        public Scroller horizontalScroller { get; }
        private readonly Scroller verticalScroller;
        public override VisualElement contentContainer => m_Content;
        public ScrollViewMode mode { get; set; }

        public ScrollView()
        {
            AddToClassList("unity-scroll-view");
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            contentViewport.AddToClassList("unity-scroll-view__content-viewport");
            m_Content = new VisualElement { name = "unity-content-container", scrollOwner = this };
            m_Content.AddToClassList("unity-scroll-view__content-container");
            contentViewport.HAdd(m_Content);
            HAdd(contentViewport);
            horizontalScroller = new Scroller { name = "unity-horizontal-scroller" };
            verticalScroller = new Scroller { name = "unity-vertical-scroller" };
            // Both scrollers stay hidden in this stub whatever the content size, unlike Unity,
            // where the default Auto visibility shows a scroller once content overflows its axis.
            horizontalScroller.style.display = DisplayStyle.None;
            verticalScroller.style.display = DisplayStyle.None;
            HAdd(horizontalScroller);
            HAdd(verticalScroller);
            RegisterCallback<WheelEvent>(OnWheel);
        }

        public Vector2 scrollOffset
        {
            get => new Vector2(horizontalScroller.value, verticalScroller.value);
            set
            {
                Rect c = m_Content.layout, v = contentViewport.layout;
                horizontalScroller.highValue = float.IsNaN(c.width) || float.IsNaN(v.width) ? 0f : Math.Max(0f, c.width - v.width);
                verticalScroller.highValue = float.IsNaN(c.height) || float.IsNaN(v.height) ? 0f : Math.Max(0f, c.height - v.height);
                horizontalScroller.value = value.x;
                verticalScroller.value = value.y;
            }
        }

        // 18 panel points per wheel step; a horizontal view takes the larger axis.
        private void OnWheel(WheelEvent e)
        {
            var before = scrollOffset;
            var d = (Vector2)e.delta * 18f;
            if (mode == ScrollViewMode.Horizontal) scrollOffset = new Vector2(before.x + (Math.Abs(d.x) > Math.Abs(d.y) ? d.x : d.y), before.y);
            else scrollOffset = before + d;
            if (scrollOffset != before) e.StopPropagation();
        }
    }

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        protected TValueType m_Value;
        public virtual TValueType value
        {
            get => m_Value;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(m_Value, value)) return;
                var previous = m_Value;
                SetValueWithoutNotify(value);
                // Only newValue is filled in this stub; Unity's ChangeEvent also carries
                // previousValue.
                if (panel != null && !EqualityComparer<TValueType>.Default.Equals(previous, m_Value))
                    SendEvent(new ChangeEvent<TValueType> { newValue = m_Value });
            }
        }
        public virtual void SetValueWithoutNotify(TValueType newValue) { m_Value = newValue; MarkDirtyRepaint(); }
    }

    // Horizontal slider: a pointer press captures the pointer and sets the value from its x until released.
    public class Slider : BaseField<float>
    {
        private float low, high = 10f;
        private int dragPointer = -1;
        public float lowValue { get => low; set { low = value; SetValueWithoutNotify(m_Value); } }
        public float highValue { get => high; set { high = value; SetValueWithoutNotify(m_Value); } }

        public Slider()
        {
            AddToClassList("unity-base-slider");
            AddToClassList("unity-slider");
            RegisterCallback<PointerDownEvent>(e =>
            {
                if (e.button != 0) return;
                dragPointer = e.pointerId;
                this.CapturePointer(e.pointerId);
                Drag(e.localPosition);
            });
            RegisterCallback<PointerMoveEvent>(e => { if (e.pointerId == dragPointer && this.HasPointerCapture(e.pointerId)) Drag(e.localPosition); });
            RegisterCallback<PointerUpEvent>(e => { if (e.pointerId == dragPointer) { dragPointer = -1; this.ReleasePointer(e.pointerId); } });
        }

        private void Drag(Vector2 local)
        {
            var w = contentRect.width;
            value = low + (high - low) * Math.Max(0f, Math.Min(1f, w > 0 ? local.x / w : 0f));
        }

        public override void SetValueWithoutNotify(float newValue)
        {
            float min = Math.Min(low, high), max = Math.Max(low, high);
            base.SetValueWithoutNotify(newValue.CompareTo(min) < 0 ? min : newValue.CompareTo(max) > 0 ? max : newValue);
        }
    }
}
