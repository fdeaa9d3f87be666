namespace GltfLod
{
    /// <summary>
    /// Quality levels, highest first.
    /// </summary>
    public enum LodQuality { High, Medium, Low }
}
