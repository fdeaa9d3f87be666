using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Thanh nút phía trên vật: link / thông tin / video toàn màn hình.
/// Neo vào đỉnh khung bao của vật như <see cref="AnnotationLayer"/>.
/// </summary>
public sealed class DecorActionBar
{
    /// <summary>Khoảng cách từ đỉnh vật đến thanh nút.</summary>
    private const float Gap = 12f;
    private const float Margin = 8f;

    private readonly VisualElement root;
    private readonly VisualElement bar;
    private readonly Button linkButton;
    private readonly Button infoButton;
    private readonly Button fullscreenButton;

    private MonoBehaviour target;

    /// <summary>Yêu cầu xem video toàn màn hình.</summary>
    public event Action<DecorVideo> FullscreenRequested;

    /// <summary>Yêu cầu cầm vật lên (vật có thông tin nhưng không có link).</summary>
    public event Action<DecorInteractive> PickUpRequested;

    public DecorActionBar(VisualElement root)
    {
        this.root = root;
        bar = root.Q("decorActions");
        linkButton = root.Q<Button>("decorLinkButton");
        infoButton = root.Q<Button>("decorInfoButton");
        fullscreenButton = root.Q<Button>("decorFullscreenButton");

        linkButton.clicked += () =>
        {
            // The `!= null` check uses Unity's overloaded equality, so a destroyed object is
            // rejected even though the type pattern still matches it.
            if (target is DecorInteractive interactive && interactive != null)
            {
                interactive.OpenLink();
            }
        };
        infoButton.clicked += () =>
        {
            if (target is DecorInteractive interactive && interactive != null)
            {
                PickUpRequested?.Invoke(interactive);
            }
        };
        fullscreenButton.clicked += () =>
        {
            if (target is DecorVideo video && video != null)
            {
                FullscreenRequested?.Invoke(video);
            }
        };
    }

    public bool IsShown => target != null;

    public void Show(MonoBehaviour item)
    {
        // This does not remove the hidden class. The bar appears on the next Update(), after its
        // position has been computed.
        target = item;
        // Ưu tiên link: vật có link thì hiện nút link, không hiện nút thông tin.
        var interactive = item as DecorInteractive;
        var linked = interactive != null && interactive.HasLink;
        SetShown(linkButton, linked);
        SetShown(infoButton, interactive != null && !linked);
        SetShown(fullscreenButton, item is DecorVideo);
    }

    public void Hide()
    {
        target = null;
        bar.AddToClassList("decor-actions--hidden");
    }

    /// <summary>Mỗi khung hình.</summary>
    public void Update(Camera camera)
    {
        // This is also true once the target has been destroyed, so the bar hides itself.
        if (target == null)
        {
            bar.AddToClassList("decor-actions--hidden");
            return;
        }

        var panel = root.panel;
        var bounds = target switch
        {
            DecorInteractive interactive => interactive.GetBounds(),
            DecorVideo video => video.GetBounds(),
            _ => new Bounds(target.transform.position, Vector3.zero),
        };
        // For any other type, the bounds have zero size, so `top` is the transform's pivot.
        var top = bounds.center + Vector3.up * bounds.extents.y;

        // Ẩn khi chưa có panel / camera hoặc đỉnh vật nằm sau camera.
        if (panel == null || camera == null || camera.WorldToViewportPoint(top).z <= 0f)
        {
            bar.AddToClassList("decor-actions--hidden");
            return;
        }

        bar.RemoveFromClassList("decor-actions--hidden");

        var anchor = RuntimePanelUtils.CameraTransformWorldToPanel(panel, top, camera);
        // resolvedStyle is NaN before the first layout pass, so the bar is clamped as if it were
        // zero-sized.
        var width = float.IsNaN(bar.resolvedStyle.width) ? 0f : bar.resolvedStyle.width;
        var height = float.IsNaN(bar.resolvedStyle.height) ? 0f : bar.resolvedStyle.height;
        var layout = root.layout;
        // `left` is clamped as the bar's centre. With Margin 8, width 100 and panel width 400, it
        // stays in [58, 342]. Max keeps the upper bound at least the lower when the panel is
        // narrower than the bar.
        bar.style.left = Mathf.Clamp(anchor.x, Margin + width * 0.5f, Mathf.Max(Margin + width * 0.5f, layout.width - Margin - width * 0.5f));
        // `top` is clamped as the bar's bottom edge, Gap pixels above the anchor. With height 40,
        // it is never below 48.
        bar.style.top = Mathf.Clamp(anchor.y - Gap, Margin + height, Mathf.Max(Margin + height, layout.height - Margin));
    }

    private static void SetShown(VisualElement element, bool shown)
    {
        element.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
    }
}
