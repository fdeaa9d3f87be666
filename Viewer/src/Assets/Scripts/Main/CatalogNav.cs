/*
 * Builds a horizontal category bar from UI elements found by name under the given root, where a
 * null code stands for the all-items entry. SetCategories stores the list and rebuilds the buttons
 * in up to three divided groups: the all entry, the K12 codes, then every other code. If the
 * selected code is no longer listed, it falls back to null. A button click goes through Select,
 * which moves the active class and raises SelectionChanged. The wheel and the arrow buttons scroll
 * the same offset and share one animation slot, and UpdateArrows hides each fade edge once that
 * end is reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;

#nullable enable

/// <summary>
/// Thanh điều hướng danh mục ngang (học liệu). Cuộn ngang bằng con lăn chuột và nút mũi tên (có hoạt ảnh);
/// mép mờ hai bên báo còn nội dung để cuộn.
/// </summary>
public sealed class CatalogNav
{
    /// <summary>
    /// Shown for the null code; LabelOf returns it whenever the code is null.
    /// </summary>
    public const string AllLabel = "Tất cả học liệu";
    /// <summary>
    /// Pixels per unit of wheel delta; a delta of 3 moves the offset 72 px.
    /// </summary>
    private const float WheelStep = 24f;
    /// <summary>
    /// Fraction of the viewport width moved per arrow click; a 500 px viewport pages by 350 px.
    /// </summary>
    private const float ArrowPage = 0.7f;
    private const int ArrowScrollMs = 320;

    /// <summary>
    /// Both fade edges blend from this colour to the same colour at zero alpha.
    /// </summary>
    private static readonly Color EdgeColor = new Color32(11, 20, 21, 255);

    /// <summary>code API → nhãn UI.</summary>
    private static readonly Dictionary<string, string> Labels = new Dictionary<string, string>
    {
        ["natural_science"] = "Khoa học tự nhiên",
        ["social_science"] = "Khoa học xã hội",
        ["teaching_support"] = "Cảnh 3D theo bài",
        ["virtual_lab"] = "Kho thí nghiệm",
        ["question_bank"] = "Ngân hàng câu hỏi",
        ["sandbox"] = "Sandbox & STEM 3D",
        ["technology_science"] = "Khoa học công nghệ",
        ["culture_history"] = "Văn hóa lịch sử",
        ["community_space"] = "Cộng đồng Dormenia",
    };

    /// <summary>Các mã thuộc nhóm K12; các mã còn lại xếp vào nhóm sau.</summary>
    private static readonly HashSet<string> K12 = new HashSet<string> { "natural_science", "social_science", "teaching_support", "virtual_lab", "question_bank" };

    private readonly ScrollView scroll;
    private readonly VisualElement groups;
    private readonly Label status;
    private readonly Button retryButton;
    private readonly VisualElement prevEdge;
    private readonly VisualElement nextEdge;
    /// <summary>
    /// Pairs each button with its code; the all entry is stored with a null code even though the
    /// tuple type says string, and Highlight compares against Selected to match it.
    /// </summary>
    private readonly List<(Button, string)> items = new List<(Button, string)>();
    /// <summary>
    /// Starts empty, so the constructor's Build shows only the all button.
    /// </summary>
    private IReadOnlyList<CatalogCategoryDto> categories = Array.Empty<CatalogCategoryDto>();
    /// <summary>
    /// The running arrow animation; both scroll paths stop it first so it cannot keep overwriting
    /// the offset afterwards.
    /// </summary>
    private ValueAnimation<float>? scrollAnimation;

    /// <summary>Mã đang chọn (null = "Tất cả học liệu").</summary>
    public string? Selected { get; private set; }
    public event Action<string?>? SelectionChanged;
    /// <summary>
    /// Only raised here; reloading the categories is left to the subscriber.
    /// </summary>
    public event Action? RetryRequested;

    /// <summary>
    /// Every named element must exist under root, or the subscriptions below fail on a null result
    /// from Q.
    /// </summary>
    public CatalogNav(VisualElement root)
    {
        scroll = root.Q<ScrollView>("homeNav");
        groups = root.Q("homeNavGroups");
        status = root.Q<Label>("homeNavStatus");
        retryButton = root.Q<Button>("homeNavRetry");
        prevEdge = root.Q("homeNavPrevEdge");
        nextEdge = root.Q("homeNavNextEdge");
        retryButton.clicked += () => RetryRequested?.Invoke();
        root.Q<Button>("homeNavPrev").clicked += () => ScrollByPage(-1);
        root.Q<Button>("homeNavNext").clicked += () => ScrollByPage(1);
        root.Q("homeNavPrevIcon").generateVisualContent = ctx => DrawChevron(ctx, false);
        root.Q("homeNavNextIcon").generateVisualContent = ctx => DrawChevron(ctx, true);
        prevEdge.generateVisualContent = ctx => DrawEdge(ctx, true);
        nextEdge.generateVisualContent = ctx => DrawEdge(ctx, false);
        // Registered for the trickle-down phase so this handler sees the wheel event before the
        // bubble phase and can stop it there.
        scroll.RegisterCallback<WheelEvent>(OnWheel, TrickleDown.TrickleDown);
        // Fires for wheel, animation and drag changes alike, keeping the edges in sync with any
        // offset change.
        scroll.horizontalScroller.valueChanged += _ => UpdateArrows();
        // Cập nhật mũi tên khi viewport hoặc nội dung đổi kích thước.
        scroll.RegisterCallback<GeometryChangedEvent>(_ => UpdateArrows(), TrickleDown.NoTrickleDown);
        scroll.contentContainer.RegisterCallback<GeometryChangedEvent>(_ => UpdateArrows(), TrickleDown.NoTrickleDown);
        Build();
    }

    /// <summary>
    /// A known code maps to its label, an unknown code such as "foo" is shown as is, and null gives
    /// AllLabel.
    /// </summary>
    public static string LabelOf(string? code) => code != null && Labels.TryGetValue(code, out var label) ? label : (code ?? AllLabel);

    public void ShowLoading() => SetStatus("Đang tải danh mục…", false);
    public void ShowError() => SetStatus("Không tải được danh mục", true);

    /// <summary>
    /// Build runs before the check, so the rebuilt buttons exist when Select(null) re-highlights
    /// them and raises SelectionChanged(null). An empty list leaves only the all button and resets
    /// any selection.
    /// </summary>
    public void SetCategories(IReadOnlyList<CatalogCategoryDto> list)
    {
        categories = list;
        SetStatus(null, false);
        Build();
        if (Selected != null && categories.All(category => category.Code != Selected)) Select(null);
    }

    /// <summary>
    /// Groups keep the list's order within each group, and a code listed twice gets two buttons,
    /// both highlighted when it is selected.
    /// </summary>
    private void Build()
    {
        groups.Clear();
        items.Clear();
        AddGroup(new[] { (string?)null });
        AddGroup(categories.Where(category => K12.Contains(category.Code)).Select(category => category.Code));
        AddGroup(categories.Where(category => !K12.Contains(category.Code)).Select(category => category.Code));
        Highlight();
    }

    /// <summary>
    /// The group is created lazily on the first code, so an empty sequence adds nothing. A divider
    /// goes in only when something already precedes it, so the first group has none: with only K12
    /// codes the result is all group, divider, K12 group.
    /// </summary>
    private void AddGroup(IEnumerable<string?> codes)
    {
        VisualElement? group = null;
        foreach (var code in codes)
        {
            if (group == null)
            {
                if (groups.childCount > 0)
                {
                    var divider = new VisualElement { pickingMode = PickingMode.Ignore };
                    divider.AddToClassList("home-nav-divider");
                    groups.Add(divider);
                }
                group = new VisualElement();
                group.AddToClassList("home-nav-group");
                groups.Add(group);
            }
            // Each iteration captures its own code, so every button selects its own entry;
            // focusable is off, so clicks don't take keyboard focus.
            var button = new Button(() => Select(code)) { text = LabelOf(code), focusable = false };
            button.AddToClassList("home-nav-item");
            group.Add(button);
            items.Add((button, code!));
        }
    }

    private void Select(string? code)
    {
        // Clicking the active button again changes nothing and raises no event.
        if (code == Selected) return;
        Selected = code;
        Highlight();
        SelectionChanged?.Invoke(code);
    }

    private void Highlight()
    {
        foreach (var (button, code) in items)
            button.EnableInClassList("home-nav-item--active", code == Selected);
    }

    private void SetStatus(string? text, bool retry)
    {
        // A null text clears the label and hides it through the USS class on the next line.
        status.text = text ?? "";
        status.EnableInClassList("home-nav-status--hidden", text == null);
        retryButton.EnableInClassList("home-nav-retry--hidden", !retry);
    }

    // MARK: - Trôi cuộn

    private float MaxOffset => Mathf.Max(0f, scroll.contentContainer.layout.width - scroll.contentViewport.layout.width);

    /// <summary>
    /// When the content fits, the event is left untouched, so other handlers still receive it.
    /// </summary>
    private void OnWheel(WheelEvent evt)
    {
        var max = MaxOffset;
        if (max <= 0f) return;
        // The dominant axis drives horizontal scrolling, so a plain vertical wheel with delta (0,
        // 3) moves the offset right by 72 px.
        var delta = Mathf.Abs(evt.delta.x) > Mathf.Abs(evt.delta.y) ? evt.delta.x : evt.delta.y;
        scrollAnimation?.Stop();
        SetOffset(Mathf.Clamp(scroll.scrollOffset.x + delta * WheelStep, 0f, max));
        evt.StopPropagation();
    }

    private void ScrollByPage(int direction)
    {
        var from = scroll.scrollOffset.x;
        // The target is clamped to the scrollable range: at offset 100 with a 500 px viewport,
        // direction -1 gives 100 - 350 = -250, clamped to 0.
        var to = Mathf.Clamp(from + direction * scroll.contentViewport.layout.width * ArrowPage, 0f, MaxOffset);
        scrollAnimation?.Stop();
        // Eases from the current offset to the target over ArrowScrollMs, writing the offset each
        // frame through SetOffset.
        scrollAnimation = scroll.experimental.animation
            .Start(from, to, ArrowScrollMs, (_, value) => SetOffset(value))
            .Ease(Easing.OutCubic);
    }

    /// <summary>
    /// Keeps the vertical offset unchanged.
    /// </summary>
    private void SetOffset(float x) => scroll.scrollOffset = new Vector2(x, scroll.scrollOffset.y);

    private void UpdateArrows()
    {
        var max = MaxOffset;
        var offset = scroll.scrollOffset.x;
        // The 1 px tolerance absorbs fractional offsets at the ends; when the content fits, max is
        // 0 and both edges are hidden.
        prevEdge.EnableInClassList("home-nav-edge--hidden", offset <= 1f);
        nextEdge.EnableInClassList("home-nav-edge--hidden", offset >= max - 1f);
    }

    // MARK: - Vẽ mép mờ và mũi tên

    private static void DrawEdge(MeshGenerationContext ctx, bool opaqueOnLeft)
    {
        // Skips zero-sized elements. Otherwise it draws one quad of four vertices as two triangles
        // (0,1,2) and (1,3,2) spanning the element's layout size. The tint is interpolated across
        // the width from opaque on one side to clear on the other, and the previous edge is opaque
        // on its left.
        var rect = ctx.visualElement.contentRect;
        if (rect.width <= 0f || rect.height <= 0f) return;
        var width = ctx.visualElement.layout.width;
        var height = ctx.visualElement.layout.height;
        var z = Vertex.nearZ;
        var opaque = EdgeColor;
        var clear = new Color(EdgeColor.r, EdgeColor.g, EdgeColor.b, 0f);
        var leftColor = opaqueOnLeft ? opaque : clear;
        var rightColor = opaqueOnLeft ? clear : opaque;
        var write = ctx.Allocate(4, 6);
        write.SetNextVertex(new Vertex { position = new Vector3(0f, 0f, z), tint = leftColor });
        write.SetNextVertex(new Vertex { position = new Vector3(width, 0f, z), tint = rightColor });
        write.SetNextVertex(new Vertex { position = new Vector3(0f, height, z), tint = leftColor });
        write.SetNextVertex(new Vertex { position = new Vector3(width, height, z), tint = rightColor });
        write.SetNextIndex(0);
        write.SetNextIndex(1);
        write.SetNextIndex(2);
        write.SetNextIndex(1);
        write.SetNextIndex(3);
        write.SetNextIndex(2);
    }

    private static void DrawChevron(MeshGenerationContext ctx, bool pointsRight)
    {
        // Strokes a three-point polyline inside the content rect, from edgeX at 20% of the height
        // to the tip at 50% and back to edgeX at 80%. For a 20 px wide icon pointing right, edgeX
        // is 7.2 and the tip is 13.6.
        var rect = ctx.visualElement.contentRect;
        if (rect.width <= 0f || rect.height <= 0f) return;
        var width = rect.width;
        var height = rect.height;
        var tipX = pointsRight ? width * 0.68f : width * 0.32f;
        var edgeX = pointsRight ? width * 0.36f : width * 0.64f;
        var painter = ctx.painter2D;
        painter.strokeColor = new Color(0.95f, 0.96f, 0.95f, 1f);
        painter.lineWidth = 2f;
        painter.lineCap = LineCap.Round;
        painter.lineJoin = LineJoin.Round;
        painter.BeginPath();
        painter.MoveTo(new Vector2(edgeX, height * 0.2f));
        painter.LineTo(new Vector2(tipX, height * 0.5f));
        painter.LineTo(new Vector2(edgeX, height * 0.8f));
        painter.Stroke();
    }
}
