/*
 * Draws stroked line icons defined on a 24-unit grid, scaled uniformly to fit and centred in the
 * element's content box. The colour starts as white and is replaced whenever the resolved style
 * supplies the --icon-color custom property, which triggers a repaint, as does setting Kind.
 */
using UnityEngine;
using UnityEngine.UIElements;

public sealed class LineIcon : VisualElement
{
    public enum Shape { ListChecks, Pencil, Undo, Redo, Trash, Close }

    private static readonly CustomStyleProperty<Color> IconColorProperty = new("--icon-color");
    private Shape shape;
    private Color color = Color.white;

    public Shape Kind
    {
        get => shape;
        set { shape = value; MarkDirtyRepaint(); }
    }

    public LineIcon(Shape shape)
    {
        this.shape = shape;
        // Ignores picking so clicks pass to the button that holds the icon.
        pickingMode = PickingMode.Ignore;
        AddToClassList("line-icon");
        generateVisualContent += Draw;
        RegisterCallback<CustomStyleResolvedEvent>(evt =>
        {
            if (evt.customStyle.TryGetValue(IconColorProperty, out Color value))
            {
                color = value;
                MarkDirtyRepaint();
            }
        });
    }

    private void Draw(MeshGenerationContext ctx)
    {
        Rect rect = contentRect;
        if (rect.width <= 0 || rect.height <= 0)
        {
            return;
        }

        // The smaller side sets the scale so the square grid fits; a 48x32 box gives scale 32/24,
        // about 1.33, and offset (8, 0), centring it horizontally.
        float scale = Mathf.Min(rect.width, rect.height) / 24f;
        Vector2 offset = new Vector2(rect.width - 24f * scale, rect.height - 24f * scale) * 0.5f;
        Vector2 P(float x, float y) => offset + new Vector2(x, y) * scale;

        Painter2D painter = ctx.painter2D;
        painter.strokeColor = color;
        // The line width of 2 grid units scales with the icon.
        painter.lineWidth = 2f * scale;
        painter.lineCap = LineCap.Round;
        painter.lineJoin = LineJoin.Round;
        // Every segment of a shape goes into one path that is stroked once at the end; each MoveTo
        // starts a separate segment.
        painter.BeginPath();
        switch (shape)
        {
            case Shape.ListChecks:
                painter.MoveTo(P(3f, 7f)); painter.LineTo(P(5f, 9f)); painter.LineTo(P(9f, 5f));
                painter.MoveTo(P(3f, 17f)); painter.LineTo(P(5f, 19f)); painter.LineTo(P(9f, 15f));
                painter.MoveTo(P(13f, 6f)); painter.LineTo(P(21f, 6f));
                painter.MoveTo(P(13f, 12f)); painter.LineTo(P(21f, 12f));
                painter.MoveTo(P(13f, 18f)); painter.LineTo(P(21f, 18f));
                break;
            case Shape.Pencil:
                painter.MoveTo(P(17f, 3f)); painter.LineTo(P(21f, 7f)); painter.LineTo(P(7.5f, 20.5f)); painter.LineTo(P(2f, 22f));
                // ClosePath joins the pencil tip back to the start of its outline.
                painter.LineTo(P(3.5f, 16.5f)); painter.ClosePath();
                painter.MoveTo(P(15f, 5f)); painter.LineTo(P(19f, 9f));
                break;
            case Shape.Undo:
                painter.MoveTo(P(9f, 14f)); painter.LineTo(P(4f, 9f)); painter.LineTo(P(9f, 4f));
                painter.MoveTo(P(4f, 9f)); painter.LineTo(P(14.5f, 9f));
                // The radius is scaled on its own because P maps only positions, not lengths.
                painter.Arc(P(14.5f, 14.5f), 5.5f * scale, -90f, 90f); painter.LineTo(P(11f, 20f));
                break;
            case Shape.Redo:
                painter.MoveTo(P(15f, 14f)); painter.LineTo(P(20f, 9f)); painter.LineTo(P(15f, 4f));
                painter.MoveTo(P(20f, 9f)); painter.LineTo(P(9.5f, 9f));
                // The counter-clockwise arc from 270 to 90 degrees mirrors the Undo curve onto the
                // left side.
                painter.Arc(P(9.5f, 14.5f), 5.5f * scale, 270f, 90f, ArcDirection.CounterClockwise); painter.LineTo(P(13f, 20f));
                break;
            case Shape.Trash:
                painter.MoveTo(P(3f, 6f)); painter.LineTo(P(21f, 6f));
                painter.MoveTo(P(19f, 6f)); painter.LineTo(P(19f, 21f)); painter.LineTo(P(5f, 21f)); painter.LineTo(P(5f, 6f));
                painter.MoveTo(P(8f, 6f)); painter.LineTo(P(8f, 3f)); painter.LineTo(P(16f, 3f)); painter.LineTo(P(16f, 6f));
                painter.MoveTo(P(10f, 11f)); painter.LineTo(P(10f, 17f));
                painter.MoveTo(P(14f, 11f)); painter.LineTo(P(14f, 17f));
                break;
            case Shape.Close:
                painter.MoveTo(P(18f, 6f)); painter.LineTo(P(6f, 18f));
                painter.MoveTo(P(6f, 6f)); painter.LineTo(P(18f, 18f));
                break;
        }
        painter.Stroke();
    }
}
