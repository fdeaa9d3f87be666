namespace GltfPointer
{
    /// <summary>
    /// Kiểu nội suy giữa các khóa animation.
    /// </summary>
    public enum Interpolation { Linear, Step, CubicSpline }
}
