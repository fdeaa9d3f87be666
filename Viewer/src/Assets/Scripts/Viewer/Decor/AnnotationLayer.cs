/*
 * Places annotation chips over a 3D model and draws a line from each pin to its chip.
 * SetAnnotations rebuilds the chip list from DTOs and converts their vectors to Unity axes once.
 * BindModel then attaches node-based entries to transforms of a loaded model, and SetStep and
 * SetSelected decide which chips are in phase and how they are styled. Update must run every
 * frame: it recomputes world points, projects them into panel space, positions and scales the
 * chips, and requests a repaint. DrawLines then strokes lines from the panel points that Update
 * cached. The current step survives SetAnnotations, but the selection is cleared by it and by
 * every SetStep.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Nhãn chú thích của model: mỗi nhãn là một chip trong layer toàn màn hình, đường pin → nhãn
/// vẽ chung bằng một <see cref="Painter2D"/>. Tọa độ three.js đổi sang Unity bằng cặp đổi trục của orbit camera;
/// mỗi khung hình project ra panel-space.
/// </summary>
public sealed class AnnotationLayer
{
    /// <summary>Đường kẻ đen #252525.</summary>
    private static readonly Color LineColor = new Color32(0x25, 0x25, 0x25, 0xff);

    /// <summary>
    /// Nhãn chú thích kèm model và bước (step âm = mọi bước).
    /// </summary>
    public readonly struct Entry
    {
        public readonly ModelAnnotationDto Data;
        public readonly string ModelKey;
        public readonly int Step;

        /// <summary>
        /// With the defaults, the entry is visible in every step and has a null key, which only
        /// matches a BindModel call that also passes a null key.
        /// </summary>
        public Entry(ModelAnnotationDto data, string modelKey = null, int step = -1)
        {
            Data = data;
            ModelKey = modelKey;
            Step = step;
        }
    }

    /// <summary>
    /// Per-chip state: the inputs converted in SetAnnotations, the world points recomputed by
    /// UpdatePoints, and the panel points cached by Update for DrawLines.
    /// </summary>
    private sealed class Item
    {
        public ModelAnnotationDto data;
        public string modelKey;
        public int onlyStep;

        // World space Unity.
        public Label chip;
        public float scale;
        public Vector3 offset;              // hiệu nhãn - pin, đã đổi trục
        public Vector3? fixedLabel;         // null = nhãn theo mũi tên
        public Transform target;
        public Vector3 localPoint;
        /// <summary>
        /// Set by BindModel when findNode returns null, so UpdatePoints leaves the chip unplaced
        /// until the model is bound again.
        /// </summary>
        public bool missing;
        /// <summary>
        /// First world anchor seen after binding; labels that do not follow stay offset from this
        /// point even if the node later moves.
        /// </summary>
        public Vector3? initialAnchor;
        public Vector3 anchor;              // mũi tên
        public Vector3 labelPoint;          // nhãn

        // Phase & hiển thị.
        public bool inPhase;
        /// <summary>
        /// True only when the item is placed and both of its points are in front of the camera;
        /// DrawLines skips the item otherwise.
        /// </summary>
        public bool onScreen;

        // Tọa độ panel.
        public Vector2 anchorPanel;
        public Vector2 labelPanel;
    }

    private readonly VisualElement layer;
    private readonly List<Item> items = new List<Item>();
    private readonly Camera camera;
    private readonly Action<ModelAnnotationDto> onClick;

    private Item selected;
    private int step;

    public AnnotationLayer(VisualElement layer, Camera camera, Action<ModelAnnotationDto> onClick)
    {
        this.layer = layer;
        this.camera = camera;
        this.onClick = onClick;

        // The layer ignores picking so clicks pass through it, while the chips are child labels
        // that keep their own click callbacks.
        layer.pickingMode = PickingMode.Ignore;
        // Lines are drawn by the layer's own mesh generation, which the MarkDirtyRepaint at the
        // end of Update triggers.
        layer.generateVisualContent += DrawLines;
    }

    /// <summary>Đổi bộ nhãn. Giữ lại bước hiện tại.</summary>
    public void SetAnnotations(IEnumerable<Entry> entries)
    {
        // Detach the old chips so that rebuilding leaves no stale labels in the panel.
        foreach (var item in items)
        {
            item.chip.RemoveFromHierarchy();
        }
        items.Clear();
        selected = null;

        foreach (var entry in entries)
        {
            var annotation = entry.Data;
            // A missing or short Direction gives zero, so fall back to up to keep normalized
            // defined; for example, Direction null with Length 2 gives an offset of
            // ThreeToUnity((0,2,0)).
            var normal = ToVector3(annotation.Direction);
            if (normal.sqrMagnitude == 0f)
            {
                normal = Vector3.up;
            }

            var item = new Item
            {
                data = annotation,
                modelKey = entry.ModelKey,
                onlyStep = entry.Step,
                chip = new Label(annotation.Label),
                scale = ReadScale(annotation.Scale),
            };
            // The offset is the unit direction times Length (default 1), converted to Unity axes
            // after scaling.
            item.offset = ViewerOrbitCamera.ThreeToUnity(normal.normalized * (annotation.Length ?? 1f));
            item.fixedLabel = annotation.LabelPosition is { Length: >= 3 }
                ? (Vector3?)ViewerOrbitCamera.ThreeToUnity(ToVector3(annotation.LabelPosition))
                : null;
            // The pin position is in the bound node's local space; UpdatePoints turns it into
            // world space with TransformPoint.
            item.localPoint = ViewerOrbitCamera.ThreeToUnity(ToVector3(annotation.Position));

            item.chip.AddToClassList("annotation-chip");
            // The callback passes the DTO rather than the item, so the caller can hand it back to
            // SetSelected, which matches by reference.
            item.chip.RegisterCallback<ClickEvent>(_ => onClick(annotation));
            layer.Add(item.chip);
            items.Add(item);
        }

        // Reapply the current step so the new items get their inPhase flag and selection styling.
        SetStep(step);
    }

    /// <summary>Gán node cho nhãn của model vừa nạp.</summary>
    public void BindModel(string modelKey, Func<int, string, Transform> findNode)
    {
        foreach (var item in items)
        {
            if (item.modelKey != modelKey)
            {
                continue;
            }
            // Entries without a Node index are placed from fixedLabel alone and are never bound.
            if (item.data.Node is not { } index)
            {
                continue;
            }

            item.target = findNode(index, item.data.NodeName);
            item.missing = item.target == null;
            // Cleared so the initial anchor is captured again from the new transform on the next
            // Update.
            item.initialAnchor = null;
            if (item.missing)
            {
                Debug.LogWarning($"[Annotation] Không tìm thấy node {index} \"{item.data.NodeName}\" cho nhãn \"{item.data.Label}\".");
            }
        }
    }

    public void SetStep(int value)
    {
        step = value;
        foreach (var item in items)
        {
            var phases = item.data.Phases;
            // Both filters must pass: a negative onlyStep means any step, and null Phases means
            // every phase. For example, with onlyStep -1 and Phases [1,3], step 3 is in phase and
            // step 2 is not.
            item.inPhase = (item.onlyStep < 0 || item.onlyStep == step) && (phases == null || phases.Contains(step));
        }
        SetSelected(null);
    }

    public void SetSelected(ModelAnnotationDto annotation)
    {
        // Matching is by reference, so null or a DTO outside the current set selects nothing.
        selected = items.Find(item => ReferenceEquals(item.data, annotation));
        foreach (var item in items)
        {
            // Step-type annotations whose StepIndex equals the current step are highlighted even
            // when nothing is selected.
            var isSelected = ReferenceEquals(item, selected) ||
                (item.data.Type == "step" && item.data.StepIndex == step);
            item.chip.EnableInClassList("annotation-chip--selected", isSelected);
            // Dimming applies only while something is selected, and then to every other chip,
            // including highlighted step chips.
            item.chip.EnableInClassList("annotation-chip--dimmed", selected != null && !ReferenceEquals(item, selected));
        }
    }

    /// <summary>Mỗi khung hình.</summary>
    public void Update()
    {
        var panel = layer.panel;
        var height = layer.layout.height;
        // Layout height is NaN before the first layout pass, so skip the frame until the panel and
        // a layout both exist.
        if (panel == null || camera == null || float.IsNaN(height))
        {
            return;
        }

        foreach (var item in items)
        {
            // Items that are not in phase skip UpdatePoints and keep stale points, but placed is
            // false, so they are hidden.
            var placed = item.inPhase && UpdatePoints(item);

            // CameraTransformWorldToPanel không lọc z: điểm SAU camera vẫn ra tọa độ. Chỉ giữ điểm trước mặt.
            var labelScreen = camera.WorldToScreenPoint(item.labelPoint);
            var anchorScreen = camera.WorldToScreenPoint(item.anchor);
            item.onScreen = placed && labelScreen.z > 0f && anchorScreen.z > 0f;
            item.chip.EnableInClassList("annotation-chip--hidden", !item.onScreen);
            if (!item.onScreen)
            {
                continue;
            }

            item.labelPanel = RuntimePanelUtils.CameraTransformWorldToPanel(panel, item.labelPoint, camera);
            item.anchorPanel = RuntimePanelUtils.CameraTransformWorldToPanel(panel, item.anchor, camera);

            // m11 * height / (2 * depth) is pixels per world unit at the label's depth, multiplied
            // by the fixed factor 9/400. For example, m11 1.732, height 800 and depth 10 give
            // 69.28 * 0.0225 ≈ 1.56 before the item's scale is applied.
            var perPixel = camera.projectionMatrix.m11 * height / (2f * labelScreen.z) * 9f / 400f;
            var zoom = perPixel * item.scale;

            // The chip's left and top edges are placed at the projected label point.
            item.chip.style.left = item.labelPanel.x;
            item.chip.style.top = item.labelPanel.y;
            item.chip.style.scale = new Scale(new Vector3(zoom, zoom, 1f));
        }

        // Repaint every frame so DrawLines uses the panel points just cached.
        layer.MarkDirtyRepaint();
    }

    /// <summary>Điểm mũi tên + nhãn của một frame, world Unity (theo node cha hoặc cố định).</summary>
    private static bool UpdatePoints(Item item)
    {
        // An unbound annotation is placed only when it has a fixed label position, and the anchor
        // is derived back from that position by subtracting the offset.
        if (item.data.Node == null)
        {
            if (item.fixedLabel is not { } point)
            {
                return false;
            }

            item.labelPoint = point;
            item.anchor = point - item.offset;
            return true;
        }

        // Node-based annotations are hidden while their node is missing, destroyed or inactive in
        // the hierarchy.
        if (item.missing || item.target == null || !item.target.gameObject.activeInHierarchy)
        {
            return false;
        }

        item.anchor = item.target.TransformPoint(item.localPoint);
        item.initialAnchor ??= item.anchor;
        // A fixed label wins; otherwise the label is (Follow true ? current anchor : initial
        // anchor) + offset, so a label that does not follow stays put while the pin end of its
        // line tracks the node.
        item.labelPoint = item.fixedLabel ?? (item.data.Follow != true ? item.initialAnchor.Value : item.anchor) + item.offset;
        return true;
    }

    private void DrawLines(MeshGenerationContext context)
    {
        var painter = context.painter2D;
        painter.lineWidth = 1.5f;
        painter.lineCap = LineCap.Round;

        foreach (var item in items)
        {
            // ShowLine false hides only the line; null counts as shown.
            if (!item.onScreen || item.data.ShowLine == false)
            {
                continue;
            }

            var color = LineColor;
            // While another chip is selected, this line is drawn at 30% opacity.
            if (selected != null && !ReferenceEquals(item, selected))
            {
                color.a = 0.3f;
            }
            painter.strokeColor = color;
            painter.BeginPath();

            painter.MoveTo(item.anchorPanel);
            painter.LineTo(item.labelPanel);

            painter.Stroke();
        }
    }

    private static Vector3 ToVector3(float[] values)
    {
        return values is { Length: >= 3 } ? new Vector3(values[0], values[1], values[2]) : Vector3.zero;
    }

    /// <summary>
    /// Tỉ lệ nhãn: số, hoặc phần tử đầu của mảng; mặc định 1.
    /// </summary>
    private static float ReadScale(JToken token)
    {
        // Arrays use their first element and numbers use their own value; null, empty arrays and
        // other token types give 1. For example, [2,3] gives 2.
        return token?.Type switch
        {
            JTokenType.Array when token.HasValues => (float)token[0],
            JTokenType.Float or JTokenType.Integer => (float)token,
            _ => 1f,
        };
    }
}
