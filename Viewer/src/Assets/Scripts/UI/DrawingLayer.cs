/*
 * Lets the user sketch freehand strokes over a UI Toolkit panel, with a toolbar for toggling the
 * pen, picking colour and width from popovers, and for undo, redo, clear and close. The
 * constructor finds named elements under the given root, wires the buttons and pointer callbacks,
 * and builds option buttons from the fixed palette and width tables. Pointer down starts a Stroke
 * child of the layer, and moves append points stored as fractions of the layer size. Pointer up or
 * lost capture commits the stroke to the stroke list and the undo stack. Undo and redo move
 * HistoryEntry records between two stacks, and turning the pen off, including through Open and
 * Close, discards all strokes and history.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

public sealed class DrawingLayer
{
    /// <summary>
    /// Panel-space distance below which a pointer move is dropped, so slow drags do not pile up
    /// near-duplicate points.
    /// </summary>
    private const float MinPointDistance = 1.5f;
    private static readonly Color[] Palette =
    {
        new Color32(0xE5, 0x39, 0x35, 0xFF),
        new Color32(0xFD, 0xD8, 0x35, 0xFF),
        new Color32(0x43, 0xA0, 0x47, 0xFF),
        new Color32(0x1E, 0x88, 0xE5, 0xFF),
        Color.white,
        new Color32(0x21, 0x21, 0x21, 0xFF)
    };
    /// <summary>
    /// Stroke widths in panel pixels; the starting width is the middle entry, 6.
    /// </summary>
    private static readonly float[] Widths = { 3f, 6f, 12f };
    private readonly VisualElement layer;
    private readonly VisualElement toolbar;
    private readonly VisualElement colorPopover;
    private readonly VisualElement widthPopover;
    private readonly VisualElement colorSwatch;
    private readonly VisualElement widthPreview;
    private readonly Button penButton;
    private readonly Button undoButton;
    private readonly Button redoButton;
    private readonly Button clearButton;
    /// <summary>
    /// Holds committed strokes currently shown; the stroke being drawn lives only in current until
    /// EndStroke adds it here.
    /// </summary>
    private readonly List<Stroke> strokes = new();
    /// <summary>
    /// Each entry records either one added stroke or the list removed by Clear; pushing a new entry
    /// empties redo.
    /// </summary>
    private readonly Stack<HistoryEntry> undo = new();
    private readonly Stack<HistoryEntry> redo = new();
    private Stroke current;
    private Color color = Palette[0];
    private float width = Widths[1];
    /// <summary>
    /// Pointer captured for the stroke in progress, or -1 when none is active.
    /// </summary>
    private int pointerId = -1;

    public event Action CloseRequested;
    public event Action<bool> PenChanged;

    /// <summary>
    /// Visibility follows the toolbar's hidden class, which Open removes and Close adds.
    /// </summary>
    public bool IsOpen => !toolbar.ClassListContains("draw-toolbar--hidden");
    public bool PenActive { get; private set; }

    public DrawingLayer(VisualElement root)
    {
        layer = root.Q("drawLayer");
        toolbar = root.Q("drawToolbar");
        colorPopover = root.Q("drawColors");
        widthPopover = root.Q("drawWidths");
        colorSwatch = root.Q("drawColorSwatch");
        widthPreview = root.Q("drawWidthPreview");
        penButton = root.Q<Button>("drawPenButton");
        undoButton = root.Q<Button>("drawUndoButton");
        redoButton = root.Q<Button>("drawRedoButton");
        clearButton = root.Q<Button>("drawClearButton");

        // The pen button toggles; SetPen ignores a request that matches the current state.
        AddIcon(penButton, LineIcon.Shape.Pencil).clicked += () => SetPen(!PenActive);
        AddIcon(undoButton, LineIcon.Shape.Undo).clicked += Undo;
        AddIcon(redoButton, LineIcon.Shape.Redo).clicked += Redo;
        AddIcon(clearButton, LineIcon.Shape.Trash).clicked += Clear;
        // Close only raises CloseRequested; hiding happens only when a subscriber calls Close.
        AddIcon(root.Q<Button>("drawCloseButton"), LineIcon.Shape.Close).clicked += () => CloseRequested?.Invoke();
        root.Q<Button>("drawColorButton").clicked += () => TogglePopover(colorPopover);
        root.Q<Button>("drawWidthButton").clicked += () => TogglePopover(widthPopover);
        BuildColorOptions();
        BuildWidthOptions();
        layer.RegisterCallback<PointerDownEvent>(OnPointerDown);
        layer.RegisterCallback<PointerMoveEvent>(OnPointerMove);
        layer.RegisterCallback<PointerUpEvent>(OnPointerUp);
        // Losing capture commits the stroke just as a pointer up would.
        layer.RegisterCallback<PointerCaptureOutEvent>(_ => EndStroke());
        // The defaults are applied after the options are built so the matching option receives its
        // selected class.
        ApplyColor(color);
        ApplyWidth(width);
    }

    public void Open()
    {
        layer.RemoveFromClassList("draw-layer--hidden");
        toolbar.RemoveFromClassList("draw-toolbar--hidden");
        // Opening always starts with the pen off, which wipes strokes and history left from an
        // earlier session.
        ApplyPen(false);
        ClosePopovers();
        RefreshButtons();
    }

    public void Close()
    {
        ApplyPen(false);
        ClosePopovers();
        layer.AddToClassList("draw-layer--hidden");
        toolbar.AddToClassList("draw-toolbar--hidden");
    }

    public void SetPen(bool active)
    {
        ClosePopovers();
        // Popovers close even when the state is unchanged, but PenChanged fires only on an actual
        // change.
        if (active == PenActive)
        {
            return;
        }
        ApplyPen(active);
        PenChanged?.Invoke(active);
    }

    private void ApplyPen(bool active)
    {
        if (!active)
        {
            // Capture is released before EndStroke, so an unfinished stroke is committed and then
            // removed with the rest by ClearAll.
            if (pointerId >= 0 && layer.HasPointerCapture(pointerId))
            {
                layer.ReleasePointer(pointerId);
            }
            EndStroke();
            // Both history stacks are emptied here, so turning the pen off cannot be undone.
            ClearAll();
        }
        PenActive = active;
        // With the pen off the layer ignores picking, so pointer input reaches the elements
        // beneath it.
        layer.pickingMode = active ? PickingMode.Position : PickingMode.Ignore;
        penButton.EnableInClassList("draw-button--active", active);
        RefreshButtons();
    }

    private void ClearAll()
    {
        foreach (Stroke stroke in strokes)
        {
            stroke.RemoveFromHierarchy();
        }
        strokes.Clear();
        undo.Clear();
        redo.Clear();
    }

    public void HandleShortcuts(Keyboard keyboard)
    {
        // Requires the layer to be open and Ctrl or either Command key held; Z undoes, while
        // Shift+Z or Y redoes.
        if (keyboard == null || !IsOpen || (!keyboard.ctrlKey.isPressed && !keyboard.leftMetaKey.isPressed && !keyboard.rightMetaKey.isPressed))
        {
            return;
        }

        if (keyboard.zKey.wasPressedThisFrame)
        {
            if (keyboard.shiftKey.isPressed)
            {
                Redo();
            }
            else
            {
                Undo();
            }
        }
        else if (keyboard.yKey.wasPressedThisFrame)
        {
            Redo();
        }
    }

    private void OnPointerDown(PointerDownEvent evt)
    {
        // Only the primary button starts a stroke, and only while no other stroke is in progress.
        if (!PenActive || current != null || evt.button != 0)
        {
            return;
        }
        ClosePopovers();
        current = new Stroke(color, width);
        layer.Add(current);
        // The first point is stored at once, so a click without movement still leaves a stroke
        // that draws as a dot.
        current.Add(Normalize(evt.localPosition));
        pointerId = evt.pointerId;
        // Capture routes later move and up events to the layer even outside its bounds;
        // StopPropagation keeps the press from reaching other handlers.
        layer.CapturePointer(pointerId);
        evt.StopPropagation();
    }

    private void OnPointerMove(PointerMoveEvent evt)
    {
        if (current == null || evt.pointerId != pointerId)
        {
            return;
        }
        Vector2 point = evt.localPosition;
        // The last stored fraction is scaled back by the stroke's content size to compare in
        // pixels; at 400x300, a last point of (0.5, 0.5) is (200, 150), and a move to (201, 150)
        // is 1 pixel away and skipped.
        if (Vector2.Distance(current.ToPanel(current.Points[current.Points.Count - 1]), point) < MinPointDistance)
        {
            return;
        }
        current.Add(Normalize(point));
    }

    private void OnPointerUp(PointerUpEvent evt)
    {
        if (evt.pointerId != pointerId)
        {
            return;
        }
        if (layer.HasPointerCapture(pointerId))
        {
            layer.ReleasePointer(pointerId);
        }
        EndStroke();
    }

    private void EndStroke()
    {
        // pointerId is reset before the null check, so a capture-out with no stroke still clears
        // it.
        pointerId = -1;
        if (current == null)
        {
            return;
        }
        strokes.Add(current);
        // Push also clears redo, so drawing after an undo discards the redo history.
        Push(new HistoryEntry { Added = current });
        current = null;
    }

    private Vector2 Normalize(Vector2 position)
    {
        Vector2 size = layer.contentRect.size;
        // Returns fractions of the layer size, e.g. (100, 75) on a 400x300 layer gives (0.25,
        // 0.25), so strokes follow the layer when it resizes; a zero-sized layer maps every point
        // to the origin.
        return size.x > 0 && size.y > 0 ? new Vector2(position.x / size.x, position.y / size.y) : Vector2.zero;
    }

    private void Push(HistoryEntry entry)
    {
        undo.Push(entry);
        redo.Clear();
        RefreshButtons();
    }

    private void Undo()
    {
        // Undo, redo and Clear are refused mid-stroke, so history entries never refer to the live
        // stroke.
        if (current != null || undo.Count == 0)
        {
            return;
        }
        HistoryEntry entry = undo.Pop();
        if (entry.Added != null)
        {
            Remove(entry.Added);
        }
        else
        {
            // Undoing a clear re-adds the saved strokes in their original order.
            entry.Cleared.ForEach(Restore);
        }
        redo.Push(entry);
        RefreshButtons();
    }

    private void Redo()
    {
        if (current != null || redo.Count == 0)
        {
            return;
        }
        HistoryEntry entry = redo.Pop();
        if (entry.Added != null)
        {
            Restore(entry.Added);
        }
        else
        {
            // Redoing a clear removes the same stroke objects again.
            entry.Cleared.ForEach(Remove);
        }
        undo.Push(entry);
        RefreshButtons();
    }

    private void Clear()
    {
        if (current != null || strokes.Count == 0)
        {
            return;
        }
        // A copy is needed because Remove edits strokes while the list is being walked, and the
        // copy becomes the history record.
        List<Stroke> cleared = new(strokes);
        cleared.ForEach(Remove);
        Push(new HistoryEntry { Cleared = cleared });
    }

    private void Remove(Stroke stroke)
    {
        stroke.RemoveFromHierarchy();
        strokes.Remove(stroke);
    }

    private void Restore(Stroke stroke)
    {
        // Restore appends, so a restored stroke draws above the strokes already present.
        layer.Add(stroke);
        strokes.Add(stroke);
    }

    private void RefreshButtons()
    {
        undoButton.SetEnabled(undo.Count > 0);
        redoButton.SetEnabled(redo.Count > 0);
        clearButton.SetEnabled(strokes.Count > 0);
    }

    private void BuildColorOptions()
    {
        colorPopover.Clear();
        foreach (Color value in Palette)
        {
            // Each closure captures its own loop value, and userData tags the option so ApplyColor
            // can mark the selected one.
            Button option = CreateOption(() => ApplyColor(value));
            VisualElement swatch = new() { pickingMode = PickingMode.Ignore };
            swatch.AddToClassList("draw-swatch");
            swatch.style.backgroundColor = value;
            option.Add(swatch);
            option.userData = value;
            colorPopover.Add(option);
        }
    }

    private void BuildWidthOptions()
    {
        widthPopover.Clear();
        foreach (float value in Widths)
        {
            Button option = CreateOption(() => ApplyWidth(value));
            VisualElement preview = new() { pickingMode = PickingMode.Ignore };
            preview.AddToClassList("draw-width-preview");
            preview.style.height = value;
            option.Add(preview);
            option.userData = value;
            widthPopover.Add(option);
        }
    }

    private Button CreateOption(Action onPick)
    {
        // Picking an option applies it and then closes both popovers.
        Button button = new(() =>
        {
            onPick();
            ClosePopovers();
        });
        button.AddToClassList("icon-button");
        button.AddToClassList("draw-option");
        return button;
    }

    private void ApplyColor(Color value)
    {
        color = value;
        colorSwatch.style.backgroundColor = value;
        foreach (VisualElement child in colorPopover.Children())
        {
            // Exact equality suffices because the tagged values and the applied value both come
            // from Palette.
            child.EnableInClassList("draw-option--selected", child.userData is Color option && option == value);
        }
    }

    private void ApplyWidth(float value)
    {
        width = value;
        widthPreview.style.height = value;
        foreach (VisualElement child in widthPopover.Children())
        {
            // Mathf.Approximately is used for the float match against the tagged width.
            child.EnableInClassList("draw-option--selected", child.userData is float option && Mathf.Approximately(option, value));
        }
    }

    private void TogglePopover(VisualElement popover)
    {
        // The state is read before ClosePopovers hides both, so a hidden popover opens alone and
        // an open one ends up closed.
        bool hidden = popover.ClassListContains("draw-popover--hidden");
        ClosePopovers();
        popover.EnableInClassList("draw-popover--hidden", !hidden);
    }

    private void ClosePopovers()
    {
        colorPopover.AddToClassList("draw-popover--hidden");
        widthPopover.AddToClassList("draw-popover--hidden");
    }

    private static Button AddIcon(Button button, LineIcon.Shape shape)
    {
        LineIcon icon = new(shape);
        icon.AddToClassList("draw-icon");
        button.Add(icon);
        return button;
    }

    /// <summary>
    /// EndStroke sets only Added and Clear sets only Cleared; Undo and Redo tell the kinds apart by
    /// Added being null.
    /// </summary>
    private sealed class HistoryEntry
    {
        public Stroke Added;
        public List<Stroke> Cleared;
    }

    /// <summary>
    /// Points are kept as fractions and rescaled in Draw, so a repaint after a resize keeps the
    /// shape.
    /// </summary>
    private sealed class Stroke : VisualElement
    {
        public readonly List<Vector2> Points = new();
        private readonly Color color;
        private readonly float width;

        public Stroke(Color color, float width)
        {
            this.color = color;
            this.width = width;
            pickingMode = PickingMode.Ignore;
            AddToClassList("draw-stroke");
            generateVisualContent += Draw;
        }

        public Vector2 ToPanel(Vector2 point) => Vector2.Scale(point, contentRect.size);

        public void Add(Vector2 point)
        {
            Points.Add(point);
            MarkDirtyRepaint();
        }

        private void Draw(MeshGenerationContext ctx)
        {
            // Draws nothing without points or with a zero-sized content box.
            if (Points.Count == 0 || contentRect.width <= 0 || contentRect.height <= 0)
            {
                return;
            }
            Painter2D painter = ctx.painter2D;
            // A single point has no segment, so it is filled as a circle whose diameter equals the
            // stroke width.
            if (Points.Count == 1)
            {
                painter.fillColor = color;
                painter.BeginPath();
                painter.Arc(ToPanel(Points[0]), width * 0.5f, 0f, 360f);
                painter.Fill();
                return;
            }
            painter.strokeColor = color;
            painter.lineWidth = width;
            painter.lineCap = LineCap.Round;
            painter.lineJoin = LineJoin.Round;
            painter.BeginPath();
            painter.MoveTo(ToPanel(Points[0]));
            // Each interior point is a control point, and each curve ends at the midpoint to the
            // next point; for points A, B, C the path runs from A, curves via B to the midpoint of
            // B and C, then lines to C, and two points give a straight line.
            for (int i = 1; i < Points.Count - 1; i++)
            {
                Vector2 midpoint = ToPanel(Points[i]);
                painter.QuadraticCurveTo(midpoint, (midpoint + ToPanel(Points[i + 1])) * 0.5f);
            }
            painter.LineTo(ToPanel(Points[Points.Count - 1]));
            painter.Stroke();
        }
    }
}
