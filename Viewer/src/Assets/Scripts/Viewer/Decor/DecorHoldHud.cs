using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Lớp 2D khi đang cầm vật 3D: gợi ý thao tác, nút mở thông tin (tiêu đề + nội dung HTML
/// đổi sang Rich Text) và nút thả vật.
/// </summary>
public sealed class DecorHoldHud
{
    private const string NoInfo = "Chưa có thông tin.";

    /// <summary>Thẻ xuống dòng và thẻ đóng khối.</summary>
    private static readonly Regex Breaks = new Regex(@"<\s*br\s*/?\s*>|<\s*/\s*(p|div|li|h[1-6])\s*>", RegexOptions.IgnoreCase);
    /// <summary>Thẻ đậm / nghiêng, đổi thành <c>&lt;b&gt;</c> / <c>&lt;i&gt;</c> của Rich Text.</summary>
    private static readonly Regex Bold = new Regex(@"<\s*(/?)\s*(strong|b)\b[^>]*>", RegexOptions.IgnoreCase);
    private static readonly Regex Italic = new Regex(@"<\s*(/?)\s*(em|i)\b[^>]*>", RegexOptions.IgnoreCase);
    /// <summary>Mọi thẻ khác ngoài &lt;b&gt; / &lt;i&gt;.</summary>
    private static readonly Regex OtherTags = new Regex(@"<(?!/?[bi]>)[^>]*>", RegexOptions.IgnoreCase);
    private static readonly Regex ExtraLines = new Regex(@"\n{3,}");

    private readonly VisualElement hud;
    private readonly VisualElement panel;
    private readonly Button infoButton;
    private readonly Label title;
    private readonly Label text;

    public event Action ReleaseRequested;

    public DecorHoldHud(VisualElement root)
    {
        hud = root.Q("holdHud");
        panel = root.Q("holdInfo");
        infoButton = root.Q<Button>("holdInfoButton");
        title = root.Q<Label>("holdInfoTitle");
        text = root.Q<Label>("holdInfoText");
        root.Q<Label>("holdHint").text = Application.isMobilePlatform
            ? "Kéo để xoay · chụm hai ngón để phóng to"
            : "Kéo để xoay · cuộn để phóng to";

        // Toggle: opens the panel when it is currently hidden and closes it otherwise.
        infoButton.clicked += () => SetInfoOpen(panel.ClassListContains("info-panel--hidden"));
        root.Q<Button>("holdInfoClose").clicked += () => SetInfoOpen(false);
        root.Q<Button>("holdReleaseButton").clicked += () => ReleaseRequested?.Invoke();
    }

    public void Show(DecorInteractive item)
    {
        title.text = string.IsNullOrWhiteSpace(item.Title) ? "Thông tin" : item.Title.Trim();
        var rich = ToRichText(item.Info);
        text.text = string.IsNullOrWhiteSpace(rich) ? NoInfo : rich;
        // Each newly held item starts with its info panel closed.
        SetInfoOpen(false);
        hud.RemoveFromClassList("hold-hud--hidden");
    }

    public void Hide()
    {
        SetInfoOpen(false);
        hud.AddToClassList("hold-hud--hidden");
    }

    private void SetInfoOpen(bool open)
    {
        panel.EnableInClassList("info-panel--hidden", !open);
        infoButton.EnableInClassList("icon-button--active", open);
    }

    /// <summary>
    /// HTML → Rich Text: xuống dòng và cuối khối thành dòng mới; chỉ giữ &lt;b&gt; / &lt;i&gt;,
    /// mọi thẻ khác bỏ đi; giải mã vài thực thể HTML thường gặp.
    /// </summary>
    private static string ToRichText(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            // Null makes Show() display NoInfo.
            return null;
        }

        // Order matters. Breaks become newlines, and bold and italic are rewritten to bare
        // <b>/<i>, before OtherTags runs. OtherTags keeps only the exact forms <b>, </b>, <i> and
        // </i>.
        var value = Breaks.Replace(html, "\n");
        value = Bold.Replace(value, m => "<" + m.Groups[1].Value + "b>");
        value = Italic.Replace(value, m => "<" + m.Groups[1].Value + "i>");
        value = OtherTags.Replace(value, "");
        // &lt; and &gt; become angle quotes, so decoded text cannot form Rich Text tags. &amp; is
        // decoded last, so "&amp;lt;" ends as the literal "&lt;".
        value = value.Replace("&nbsp;", " ").Replace("&lt;", "‹").Replace("&gt;", "›").Replace("&quot;", "\"")
            .Replace("&#39;", "'").Replace("&amp;", "&");
        // Runs of three or more newlines collapse to a single blank line.
        return ExtraLines.Replace(value, "\n\n").Trim();
    }
}
