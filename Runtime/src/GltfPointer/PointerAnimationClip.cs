using System.Collections.Generic;

namespace GltfPointer
{
    /// <summary>
    /// Một clip đọc bằng tay từ GLB: các quỹ đạo tô màu/nháy cùng độ dài —
    /// đúng là một clip của glTF. Khung xương do GLTFast đọc và bind sẵn;
    /// clip ở đây chỉ ghép với nó theo cùng tên.
    /// </summary>
    public sealed class PointerAnimationClip
    {
        /// <summary>Tên clip trong GLB — cùng tên mới ghép được với bản GLTFast.</summary>
        public string Name { get; }
        /// <summary>Độ dài theo giây.</summary>
        public float Duration { get; internal set; }
        /// <summary>Quỹ đạo tô màu.</summary>
        public List<PointerTrack> Tracks { get; } = new();

        /// <summary>
        /// Duration stays 0 until internal code sets it. Tracks starts empty and is filled after
        /// construction.
        /// </summary>
        public PointerAnimationClip(string name)
        {
            Name = name;
        }
    }
}
