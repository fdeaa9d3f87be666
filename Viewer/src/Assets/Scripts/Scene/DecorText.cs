using UnityEngine;

/// <summary>
/// Decor chữ: chữ nổi trong không gian (TextMesh) với nội dung của decor, cỡ và màu chữ lấy từ DecorConfig.
/// </summary>
public static class DecorText
{
    /// <summary>Chiều cao chữ mặc định, theo đơn vị thế giới như fontSize bên three.js.</summary>
    private const float DefaultSize = 0.1f;

    /// <summary>Cỡ font dựng glyph cho nét; chiều cao thật chỉnh bằng characterSize.</summary>
    private const int FontPixels = 64;

    /// <summary>Dựng chữ từ decor; null nếu decor thiếu content hoặc tọa độ.</summary>
    public static GameObject Create(SpaceDecorDto data, DecorConfig config, Transform parent)
    {
        if (string.IsNullOrWhiteSpace(data.Content))
        {
            Debug.LogWarning($"[Decor] Text {data.Id} không có content, bỏ qua.");
            return null;
        }
        if (!DecorPlacement.TryRead(data, out DecorPlacement placement))
        {
            Debug.LogWarning($"[Decor] Text {data.Id} không có coordinates, bỏ qua.");
            return null;
        }

        GameObject go = new GameObject($"DecorText {data.Id}");
        go.transform.SetParent(parent, false);
        placement.ApplyTo(go.transform);
        // TextMesh đọc đúng chiều từ phía -Z: xoay nửa vòng để chữ quay ra +Z như tấm ảnh decor.
        go.transform.localRotation *= Quaternion.AngleAxis(180f, Vector3.up);

        // The built-in legacy font needs no font asset. Its material is shared with every text
        // that uses this font.
        Font font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        go.AddComponent<MeshRenderer>().sharedMaterial = font.material;
        TextMesh text = go.AddComponent<TextMesh>();
        text.font = font;
        text.text = data.Content;
        text.anchor = TextAnchor.MiddleCenter;
        text.alignment = TextAlignment.Center;
        text.fontSize = FontPixels;
        // Chữ TextMesh cao khoảng characterSize * fontSize / 10 đơn vị.
        text.characterSize = (config?.FontSize ?? DefaultSize) * 10f / FontPixels;
        // If the color is missing or cannot be parsed, the TextMesh keeps its default color.
        if (config != null && ColorUtility.TryParseHtmlString(config.Color, out Color color))
        {
            text.color = color;
        }
        return go;
    }
}
