using System.Collections.Generic;
using GLTFast.Materials;
using UnityEngine;

#nullable enable

/// <summary>
/// Làm nổi vật đang trỏ / đang chọn: cộng thêm ánh sáng tự phát (emissiveFactor) vào material các renderer của Target;
/// material không có emissive (unlit: ảnh, video) thì pha màu nền. Đổi Target là trả lại màu cũ.
/// </summary>
public sealed class DecorOutline : MonoBehaviour
{
    /// <summary>
    /// Alpha 0, so adding Glow leaves the emissive alpha unchanged.
    /// </summary>
    private static readonly Color Glow = new Color(0.12f, 0.25f, 0.5f, 0f);
    private static readonly Color Tint = new Color(0.55f, 0.75f, 1f);
    private const float TintAmount = 0.35f;

    // Màu gốc của từng material đã đổi, để trả lại y hệt.
    private readonly List<(Material material, int property, Color color)> saved = new List<(Material, int, Color)>();
    private GameObject? target;

    /// <summary>Vật được làm nổi; null là không làm nổi gì.</summary>
    public GameObject? Target
    {
        set
        {
            // Setting the same target again is a no-op, so glow is never added twice.
            if (value == target) return;
            Restore();
            target = value;
            if (target != null) Highlight(target);
        }
    }

    private void Highlight(GameObject item)
    {
        foreach (var renderer in item.GetComponentsInChildren<Renderer>())
        {
            foreach (var material in renderer.sharedMaterials)
            {
                // These are shared materials, so every object using them lights up too. The saved
                // check changes a material used by several renderers only once.
                if (material == null || saved.Exists(s => s.material == material)) continue;
                if (material.HasProperty(MaterialProperty.EmissiveFactor))
                {
                    var emissive = material.GetColor(MaterialProperty.EmissiveFactor);
                    saved.Add((material, MaterialProperty.EmissiveFactor, emissive));
                    material.SetColor(MaterialProperty.EmissiveFactor, emissive + Glow);
                }
                else if (material.HasProperty(MaterialProperty.BaseColor))
                {
                    var color = material.GetColor(MaterialProperty.BaseColor);
                    saved.Add((material, MaterialProperty.BaseColor, color));
                    var tinted = Color.Lerp(color, Tint, TintAmount);
                    // Alpha is kept so transparent images keep their transparency while tinted.
                    tinted.a = color.a;
                    material.SetColor(MaterialProperty.BaseColor, tinted);
                }
            }
        }
    }

    /// <summary>Trả màu gốc cho mọi material đã đổi (material đã bị hủy thì bỏ qua).</summary>
    private void Restore()
    {
        foreach (var (material, property, color) in saved)
            if (material != null) material.SetColor(property, color);
        saved.Clear();
    }

    private void OnDestroy()
    {
        // Shared materials would otherwise stay tinted after this component is gone.
        Restore();
    }
}
