using System.Collections.Generic;
using Newtonsoft.Json;

/// <summary>Một danh mục học liệu từ API; nhãn UI lấy theo mã (<see cref="CatalogNav.LabelOf"/>).</summary>
public sealed class CatalogCategoryDto
{
    /// <summary>
    /// Key for the UI label lookup; the displayed category name is not read from this JSON.
    /// </summary>
    [JsonProperty("code")] public string Code { get; set; }

    /// <summary>Bài học thuộc danh mục, màn hình chính liệt kê để mở.</summary>
    [JsonProperty("lessons")] public List<CatalogLessonDto> Lessons { get; set; }
}

/// <summary>Một bài học trong danh mục: id project để mở và tên hiển thị.</summary>
public sealed class CatalogLessonDto
{
    /// <summary>
    /// Project id passed on when the lesson is opened.
    /// </summary>
    [JsonProperty("id")] public int Id { get; set; }

    [JsonProperty("label")] public string Label { get; set; }
}
