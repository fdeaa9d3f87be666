// Stand-in for Unity's UI Toolkit drawing (MeshGenerationContext, Painter2D: nothing is drawn) and value animations (UnityEngine.UIElements.Experimental).
using System;
using System.Collections.Generic;
using UnityEngine.UIElements.Experimental;

namespace UnityEngine.UIElements
{
    public enum LineCap { Butt, Round }
    public enum LineJoin { Miter, Bevel, Round }
    public enum ArcDirection { Clockwise, CounterClockwise }

    public struct Vertex
    {
        public static readonly float nearZ = -1f;
        public Vector3 position;
        public Color32 tint;
    }

    public class MeshWriteData
    {
        private readonly Vertex[] vertices;
        private readonly ushort[] indices;
        private int nv, ni;
        internal MeshWriteData(int vertexCount, int indexCount) { vertices = new Vertex[vertexCount]; indices = new ushort[indexCount]; }
        public void SetNextVertex(Vertex vertex) => vertices[nv++] = vertex;
        public void SetNextIndex(ushort index) => indices[ni++] = index;
    }

    public class MeshGenerationContext
    {
        internal MeshGenerationContext(VisualElement e) { visualElement = e; }
        public VisualElement visualElement { get; }
        public Painter2D painter2D { get; } = new Painter2D();
        public MeshWriteData Allocate(int vertexCount, int indexCount) => new MeshWriteData(vertexCount, indexCount);
    }

    // Records nothing: the stand-in draws nothing.
    public class Painter2D
    {
        public float lineWidth { get; set; } = 1f;
        public Color strokeColor { get; set; } = new Color(0, 0, 0, 1);
        public Color fillColor { get; set; } = new Color(1, 1, 1, 1);
        public LineJoin lineJoin { get; set; }
        public LineCap lineCap { get; set; }
        public void BeginPath() { }
        public void ClosePath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise) { }
        public void QuadraticCurveTo(Vector2 p1, Vector2 p2) { }
        public void Stroke() { }
        public void Fill() { }
    }

    internal interface IValueAnimationUpdate { void Tick(long now); }

    internal sealed class TransitionAnimations : ITransitionAnimations
    {
        private readonly VisualElement e;
        internal TransitionAnimations(VisualElement e) { this.e = e; }
        public ValueAnimation<float> Start(float from, float to, int durationMs, Action<VisualElement, float> onValueChanged) =>
            new ValueAnimation<float>(e, from, to, durationMs, onValueChanged, (a, b, t) => a + (b - a) * t);
    }
}

namespace UnityEngine.UIElements.Experimental
{
    public interface IExperimentalFeatures { ITransitionAnimations animation { get; } }

    public interface ITransitionAnimations
    {
        ValueAnimation<float> Start(float from, float to, int durationMs, Action<VisualElement, float> onValueChanged);
    }

    // Advanced once per frame by the element's panel, from Time.unscaledTime; eases with OutQuad unless Ease says otherwise.
    public sealed class ValueAnimation<T> : IValueAnimationUpdate
    {
        private readonly long startMs = VisualElement.NowMs;
        private readonly VisualElement owner;
        private readonly T from, to;
        private readonly int durationMs;
        private readonly Action<VisualElement, T> valueUpdated;
        private readonly Func<T, T, float, T> interpolator;
        private Func<float, float> easingCurve = t => t * (2f - t);
        private bool isRunning = true;

        internal ValueAnimation(VisualElement e, T from, T to, int ms, Action<VisualElement, T> cb, Func<T, T, float, T> lerp)
        {
            owner = e; this.from = from; this.to = to; durationMs = ms; valueUpdated = cb; interpolator = lerp;
            (e.animations ??= new List<IValueAnimationUpdate>()).Add(this);
        }

        public ValueAnimation<T> Ease(Func<float, float> easing) { easingCurve = easing; return this; }

        public void Stop()
        {
            if (!isRunning) return;
            isRunning = false;
            owner.animations.Remove(this);
        }

        void IValueAnimationUpdate.Tick(long now)
        {
            float t = durationMs <= 0 ? 1f : Math.Min(1f, (now - startMs) / (float)durationMs);
            try { valueUpdated?.Invoke(owner, interpolator(from, to, easingCurve != null ? easingCurve(t) : t)); }
            catch (Exception x) { Debug.LogException(x); }
            if (t >= 1f) Stop();
        }
    }

    /// <summary>
    /// Only OutCubic exists in this stub, whereas Unity's Easing class offers many more curves,
    /// OutQuad among them.
    /// </summary>
    public static class Easing
    {
        public static float OutCubic(float t) { t -= 1f; return t * t * t + 1f; }
    }
}
