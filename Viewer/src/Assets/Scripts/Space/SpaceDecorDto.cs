using Newtonsoft.Json;

/// <summary>Loại vật phẩm trang trí (trường type của decor).</summary>
public enum DecorCategory
{
    Model3D = 1,
    Image = 2,
    Video = 3,
    Text = 4,
    Materials = 5,
}

/// <summary>Loại hotspot; viewer chỉ dựng hotspot icon.</summary>
public enum HotspotType
{
    Icon = 1,
}

/// <summary>
/// Một vật phẩm trang trí của space: file, nhãn, nội dung, tọa độ three.js và config dạng JSON.
/// </summary>
public sealed class SpaceDecorDto
{
    [JsonProperty("id")] public int Id { get; set; }

    /// <summary>Giá trị của <see cref="DecorCategory"/>.</summary>
    [JsonProperty("type")] public int? Type { get; set; }

    [JsonProperty("label")] public string Label { get; set; }

    [JsonProperty("content")] public string Content { get; set; }

    [JsonProperty("fileUrl")] public string FileUrl { get; set; }

    [JsonProperty("coordinates")] public SpaceCoordinatesDto Coordinates { get; set; }

    /// <summary>Chuỗi JSON đọc bằng <see cref="DecorConfig.Read"/>.</summary>
    [JsonProperty("confixExpanded")] public string ConfixExpanded { get; set; }
}

/// <summary>Tọa độ three.js của decor: vị trí, góc xoay Euler (radian, thứ tự XYZ) và tỉ lệ, mỗi cái [x, y, z].</summary>
public sealed class SpaceCoordinatesDto
{
    /// <summary>
    /// Position, Rotation and Scale may each be null or shorter than three when the payload omits
    /// values, so readers must check the length.
    /// </summary>
    [JsonProperty("position")] public float[] Position { get; set; }

    [JsonProperty("rotation")] public float[] Rotation { get; set; }

    [JsonProperty("scale")] public float[] Scale { get; set; }
}

/// <summary>Hotspot của space: loại, ảnh icon và vị trí three.js [x, y, z].</summary>
public sealed class SpaceHotspotDto
{
    [JsonProperty("id")] public int Id { get; set; }

    /// <summary>Giá trị của <see cref="HotspotType"/>.</summary>
    [JsonProperty("type")] public int? Type { get; set; }

    [JsonProperty("imageUrl")] public string ImageUrl { get; set; }

    [JsonProperty("position")] public float[] Position { get; set; }
}
