using Newtonsoft.Json;

/// <summary>
/// Per-decor behaviours, read from a JSON config.
/// </summary>
public sealed class DecorConfig
{
    public const int Image = 2;
    public const int Video = 3;

    public string Materials;
    /// <summary>
    /// Nullable so an absent key stays distinguishable from zero.
    /// </summary>
    public int? TypeDecor;
    public float? FontSize;
    public string Color;
    public bool? IsShow;
    public string LinkUrlDecor;

    /// <summary>
    /// Missing or malformed config reads as null.
    /// </summary>
    public static DecorConfig Read(string json)
    {
        // Blank input returns null without invoking the deserializer, same as malformed JSON.
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            return JsonConvert.DeserializeObject<DecorConfig>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
