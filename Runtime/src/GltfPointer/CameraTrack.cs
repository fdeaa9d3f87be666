/*
 * Drives cameras from one sampled scalar. The constructor rejects an empty camera array and
 * requires a single component, and each Apply samples the time into the inherited value buffer and
 * writes the result to every non-null camera.
 */
using UnityEngine;

namespace GltfPointer
{
    /// <summary>
    /// Áp yfov (radian, đổi sang độ) vào <see cref="Camera.fieldOfView"/>, hoặc ymag vào
    /// <see cref="Camera.orthographicSize"/> với camera trực giao.
    /// </summary>
    public sealed class CameraTrack : SingleSamplerTrack
    {
        private readonly Camera[] cameras;
        private readonly bool orthographic;

        public CameraTrack(PointerSampler sampler, Camera[] cameras, bool orthographic)
            : base(sampler)
        {
            if (cameras.Length == 0)
                throw new System.ArgumentException("Không tìm thấy Camera nào dùng camera này.");
            RequireComponents(1, orthographic ? "ymag" : "yfov");
            this.cameras = cameras;
            this.orthographic = orthographic;
        }

        public override void Apply(float time)
        {
            sampler.Sample(time, value, false);
            foreach (Camera camera in cameras)
            {
                if (camera == null) continue;
                // Perspective samples are radians while fieldOfView takes degrees, so 0.7854
                // becomes about 45; orthographic samples are used unchanged.
                if (orthographic) camera.orthographicSize = value[0];
                else camera.fieldOfView = value[0] * Mathf.Rad2Deg;
            }
        }
    }
}
