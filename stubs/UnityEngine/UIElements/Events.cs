// Stand-in for Unity's UI Toolkit events (UnityEngine.UIElements): callbacks, trickle-down/bubble-up dispatch, pointer/click/wheel/change/geometry/custom-style events, pointer capture.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public delegate void EventCallback<in TEventType>(TEventType evt);

    /// <summary>
    /// Unity's IEventHandler also declares HandleEvent, HasTrickleDownHandlers and
    /// HasBubbleUpHandlers; this stub keeps only SendEvent.
    /// </summary>
    public interface IEventHandler { void SendEvent(EventBase e); }

    public abstract class EventBase
    {
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        internal bool bubbles, tricklesDown, skipDisabled, buttonHandled, stopped;
        public void StopPropagation() => stopped = true;
    }

    /// <summary>
    /// Events are built with new in this stub; Unity also pools them through
    /// EventBase&lt;T&gt;.GetPooled, which is absent here.
    /// </summary>
    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new() { }

    public abstract class CallbackEventHandler : IEventHandler
    {
        private List<(Type type, Delegate cb, bool trickle, Action<EventBase> run)> regs;

        /// <summary>
        /// This stub has no UnregisterCallback, unlike Unity, so a registration lasts as long as
        /// the handler does.
        /// </summary>
        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null) throw new ArgumentException("callback parameter is null");
            regs ??= new();
            bool trickle = useTrickleDown == TrickleDown.TrickleDown;
            if (!regs.Exists(r => r.type == typeof(TEventType) && r.trickle == trickle && Equals(r.cb, callback))) regs.Add((typeof(TEventType), callback, trickle, e => callback((TEventType)e)));
        }

        public virtual void SendEvent(EventBase e) => EventDispatch.Send(e, this);

        internal void Invoke(EventBase e, bool trickle)
        {
            if (regs == null || e.skipDisabled && this is VisualElement ve && !ve.enabledInHierarchy) return;
            foreach (var r in regs.ToArray())
                if (r.type == e.GetType() && r.trickle == trickle)
                    try { r.run(e); } catch (Exception x) { Debug.LogException(x); }
        }
    }

    internal static class EventDispatch
    {
        // Trickle down from the root to the target, then bubble up from the target to the root.
        internal static void Send(EventBase e, IEventHandler to)
        {
            e.target ??= to;
            var target = e.target as CallbackEventHandler ?? to as CallbackEventHandler;
            var path = new List<VisualElement>();
            if (target is VisualElement ve) for (var p = ve.hparent; p != null; p = p.hparent) path.Add(p);
            if (e.tricklesDown) for (int i = path.Count - 1; i >= 0 && !e.stopped; i--) Run(e, path[i], true);
            if (!e.stopped) Run(e, target, true);
            if (!e.stopped) Run(e, target, false);
            if (e.bubbles) for (int i = 0; i < path.Count && !e.stopped; i++) Run(e, path[i], false);
            e.currentTarget = target;
            if (target is VisualElement t && (!e.skipDisabled || t.enabledInHierarchy)) t.DefaultAction(e);
        }

        private static void Run(EventBase e, CallbackEventHandler h, bool trickle) { e.currentTarget = h; h.Invoke(e, trickle); }
    }

    public interface IPointerEvent { int pointerId { get; } }

    public abstract class PointerEventBase<T> : EventBase<T>, IPointerEvent where T : PointerEventBase<T>, new()
    {
        protected PointerEventBase() { bubbles = tricklesDown = skipDisabled = true; }
        public int pointerId { get; set; }
        public int button { get; set; }
        public Vector3 position { get; set; }
        public Vector3 localPosition => currentTarget is VisualElement v ? (Vector3)v.WorldToLocal(position) : position;
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerCancelEvent : PointerEventBase<PointerCancelEvent> { }
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }

    public sealed class WheelEvent : EventBase<WheelEvent>
    {
        public WheelEvent() { bubbles = tricklesDown = skipDisabled = true; }
        public Vector3 delta { get; set; }
    }

    public sealed class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent>
    {
        public PointerCaptureOutEvent() { bubbles = tricklesDown = true; }
    }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public ChangeEvent() { bubbles = tricklesDown = true; }
        public T newValue { get; set; }
    }

    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent> { }

    public sealed class CustomStyleResolvedEvent : EventBase<CustomStyleResolvedEvent>
    {
        public ICustomStyle customStyle => target is VisualElement v ? new CustomStyle(v) : null;
    }

    public static class PointerCaptureHelper
    {
        static RuntimePanel P(IEventHandler h) => (h as VisualElement)?.m_Panel;
        public static bool HasPointerCapture(this IEventHandler handler, int pointerId) => P(handler)?.Captured(pointerId) == handler;
        public static void CapturePointer(this IEventHandler handler, int pointerId) => P(handler)?.Capture(pointerId, (VisualElement)handler);
        public static void ReleasePointer(this IEventHandler handler, int pointerId) { if (handler.HasPointerCapture(pointerId)) P(handler).Capture(pointerId, null); }
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler h) return false;
            h.RegisterCallback(callback);
            return true;
        }
    }
}
