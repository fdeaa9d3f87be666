using System.Collections.Generic;
using Newtonsoft.Json;

/// <summary>
/// Dữ liệu một space (bài học) từ Space API: model, điều khiển camera, decor, hotspot,
/// câu hỏi quiz, nhãn chú thích và video mẫu.
/// </summary>
public sealed class SpaceViewDto
{
    /// <summary>Loại project; viewer chỉ hỗ trợ type 4.</summary>
    [JsonProperty("type")] public int Type { get; set; }

    [JsonProperty("label")] public string Label { get; set; }

    /// <summary>Model gốc (glb).</summary>
    [JsonProperty("urlModel")] public string UrlModel { get; set; }

    /// <summary>Model đã cắt LOD; có thì dùng thay cho UrlModel.</summary>
    [JsonProperty("lodModelUrl")] public string LodModelUrl { get; set; }

    [JsonProperty("controls")] public SpaceControls Controls { get; set; }

    [JsonProperty("decor")] public List<SpaceDecorDto> Decor { get; set; }

    [JsonProperty("hotspots")] public List<SpaceHotspotDto> Hotspots { get; set; }

    /// <summary>Câu hỏi quiz của bài.</summary>
    [JsonProperty("quiz")] public List<QuizQuestionDto> Quiz { get; set; }

    /// <summary>Nhãn chú thích gắn vào model của bài.</summary>
    [JsonProperty("annotations")] public List<ModelAnnotationDto> Annotations { get; set; }

    /// <summary>Video mẫu của bài (popup video).</summary>
    [JsonProperty("videoUrl")] public string VideoUrl { get; set; }
}

/// <summary>Chế độ điều khiển camera của space: 2, 3 là đi bộ; còn lại là xoay quanh model.</summary>
public sealed class SpaceControls
{
    [JsonProperty("controlsType")] public int? ControlsType { get; set; }

    [JsonProperty("controlsConfig")] public SpaceControlsConfigDto ControlsConfig { get; set; }
}

/// <summary>Cấu hình camera: tốc độ đi, độ cao mắt, góc nhìn và góc nhìn ban đầu.</summary>
public sealed class SpaceControlsConfigDto
{
    [JsonProperty("speedFps")] public float? SpeedFps { get; set; }

    [JsonProperty("cameraHeight")] public float? CameraHeight { get; set; }

    [JsonProperty("fov")] public float? Fov { get; set; }

    [JsonProperty("initialView")] public SpaceInitialViewDto InitialView { get; set; }
}

/// <summary>Vị trí camera và điểm nhìn ban đầu, tọa độ three.js [x, y, z].</summary>
public sealed class SpaceInitialViewDto
{
    [JsonProperty("position")] public float[] Position { get; set; }

    [JsonProperty("target")] public float[] Target { get; set; }
}
