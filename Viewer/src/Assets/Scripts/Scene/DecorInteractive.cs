using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Đánh dấu decor có tương tác: tiêu đề, thông tin và link web (nếu có); gắn lúc dựng decor.
/// </summary>
public sealed class DecorInteractive : MonoBehaviour
{
    public string Url { get; set; }

    public bool HasLink => Url != null;

    public string Title { get; set; }

    public string Info { get; set; }

    /// <summary>Chỉ nhận URL tuyệt đối http/https.</summary>
    public static bool IsWebUrl(string url)
    {
        return Uri.TryCreate(url?.Trim(), UriKind.Absolute, out Uri parsed)
            && (parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps);
    }

    /// <summary>
    /// Hướng phía trước của decor trên mặt bằng; null nếu decor gần như nằm ngang.
    /// </summary>
    public Vector3? Front => FrontOf(transform);

    /// <summary>Cách tính Front dùng chung.</summary>
    public static Vector3? FrontOf(Transform decor)
    {
        Vector3 front = Vector3.ProjectOnPlane(decor.forward, Vector3.up);
        // The threshold 0.1 on the squared length means a horizontal length above about 0.316.
        // Forward tilted more than about 71.6° from horizontal gives null.
        return front.sqrMagnitude > 0.1f ? (Vector3?)front.normalized : null;
    }

    /// <summary>Hộp bao toàn bộ renderer của decor, tính theo trạng thái mới nhất.</summary>
    public Bounds GetBounds()
    {
        // With no renderer, the result is a zero-size box at the decor's position. The first
        // renderer seeds the box so that position is not forced in.
        Bounds bounds = new Bounds(transform.position, Vector3.zero);
        bool found = false;
        // The list overload refills the shared static buffer, so this must not run re-entrantly.
        GetComponentsInChildren(renderers);
        foreach (Renderer renderer in renderers)
        {
            if (!found)
            {
                bounds = renderer.bounds;
            }
            else
            {
                bounds.Encapsulate(renderer.bounds);
            }
            found = true;
        }
        return bounds;
    }

    // Khoảng chặn mở link lặp lại — một chạm có thể trúng nhiều decor cùng lúc.
    private const float RepeatBlockTime = 1f;

    // Đồng hồ tĩnh: dùng chung cho mọi decor.
    private static float lastOpenTime = float.NegativeInfinity;

    // Buffer dùng lại mỗi lần tính bounds.
    private static readonly List<Renderer> renderers = new List<Renderer>();

    /// <summary>Mở link của decor nếu có; chặn mở lặp lại trong RepeatBlockTime.</summary>
    public void OpenLink()
    {
        // The clock is static, so one open blocks every decor for 1 s. Unscaled time keeps the
        // block length independent of timeScale. The first open passes because of the
        // negative-infinity start.
        if (!HasLink || Time.unscaledTime - lastOpenTime < RepeatBlockTime)
        {
            return;
        }
        lastOpenTime = Time.unscaledTime;
        Debug.Log($"[Decor] Mở link của {name}: {Url}", this);
        ReactNativeLessonBridge.OpenLink(Url);
    }
}
