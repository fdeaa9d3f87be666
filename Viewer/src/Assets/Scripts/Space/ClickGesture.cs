using UnityEngine;

/// <summary>
/// Phân biệt một lần chạm/click với kéo (xoay camera, nhìn quanh) và nhấn giữ.
/// </summary>
public static class ClickGesture
{
    /// <summary>Quãng kéo tối đa (pixel màn hình) vẫn tính là click.</summary>
    private const float MaxDragPixels = 10f;

    /// <summary>Trên màn hình mật độ cao, ngón tay rung khoảng 1.5 mm: tính theo inch.</summary>
    private const float MaxDragInches = 0.06f;

    /// <summary>Giữ lâu hơn số giây này là nhấn giữ, không phải click.</summary>
    private const float MaxSeconds = 0.5f;

    /// <summary>True nếu con trỏ gần như không di chuyển và được nhả ra đủ nhanh.</summary>
    public static bool IsClick(float dragDistance, float seconds)
    {
        // Example: at 326 dpi the limit is about 19.6 px. When Screen.dpi is 0 (unknown), the 10
        // px floor applies.
        float maxDrag = Mathf.Max(MaxDragPixels, Screen.dpi * MaxDragInches);
        return dragDistance <= maxDrag && seconds <= MaxSeconds;
    }
}
