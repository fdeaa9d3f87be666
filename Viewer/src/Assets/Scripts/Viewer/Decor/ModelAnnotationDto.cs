using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Nhãn chú thích của model từ API, tọa độ three.js: pin theo node (index + tên) hoặc nhãn cố định.
/// </summary>
public sealed class ModelAnnotationDto
{
    [JsonProperty("label")] public string Label { get; set; }

    /// <summary>"step" = nhãn của một bước (sáng lên ở bước StepIndex).</summary>
    [JsonProperty("type")] public string Type { get; set; }

    /// <summary>
    /// Nullable, so a missing "stepIndex" stays null instead of reading as step 0, which is a real
    /// step index.
    /// </summary>
    [JsonProperty("stepIndex")] public int? StepIndex { get; set; }

    /// <summary>Index node trong glTF; null = nhãn cố định tại LabelPosition.</summary>
    [JsonProperty("node")] public int? Node { get; set; }

    /// <summary>
    /// Carried next to Node. Only the JSON supplies both, so nothing here checks that they name the
    /// same node.
    /// </summary>
    [JsonProperty("nodeName")] public string NodeName { get; set; }

    /// <summary>Pin, trong hệ tọa độ local của node.</summary>
    [JsonProperty("position")] public float[] Position { get; set; }

    /// <summary>Hướng từ pin tới nhãn.</summary>
    [JsonProperty("direction")] public float[] Direction { get; set; }

    /// <summary>Độ dài đường pin → nhãn; mặc định 1.</summary>
    [JsonProperty("length")] public float? Length { get; set; }

    /// <summary>Vị trí nhãn cố định (world).</summary>
    [JsonProperty("labelPosition")] public float[] LabelPosition { get; set; }

    /// <summary>Tỉ lệ nhãn: số hoặc mảng số.</summary>
    [JsonProperty("scale")] public JToken Scale { get; set; }

    /// <summary>Các bước nhãn hiện; null = mọi bước.</summary>
    [JsonProperty("phases")] public List<int> Phases { get; set; }

    /// <summary>Nhãn chạy theo node khi node chuyển động.</summary>
    [JsonProperty("follow")] public bool? Follow { get; set; }

    /// <summary>
    /// Nullable like Follow. Null means the JSON left the flag out, which a plain bool could not
    /// tell apart from an explicit false.
    /// </summary>
    [JsonProperty("showLine")] public bool? ShowLine { get; set; }
}
