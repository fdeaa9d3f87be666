/*
 * Animates a material's texture transform by rebuilding its tiling/offset vector on each Apply
 * from offset, scale and rotation. Each part comes from its sampler if one is set, or else from
 * the static values given at construction. The constructor checks that the _ST property exists,
 * records whether the material's existing _ST runs opposite in V, and enables the transform
 * keyword; Apply passes that flag to Compute. Duration is the longest of the three optional
 * samplers.
 */
using UnityEngine;

namespace GltfPointer
{
    /// <summary>
    /// Track cho texture transform: offset/scale/rotation được đưa vào vật liệu mỗi lần áp,
    /// qua <c>{texture}_ST</c> và <c>{texture}_Rotation</c>, và bật keyword
    /// <c>_TEXTURE_TRANSFORM</c>. Nếu <c>_ST</c> sẵn có của vật liệu ngược dấu Y so với giá trị
    /// tính ra thì trục V được lật theo.
    /// </summary>
    public sealed class TextureTransformTrack : PointerTrack
    {
        private readonly Material material;
        private readonly int stId;
        private readonly int rotationId;
        private readonly bool flipY;
        private readonly Vector2 staticOffset, staticScale;
        private readonly float staticRotation;
        /// <summary>
        /// Scratch space shared by all three samplers; each result is copied out before the next
        /// sample overwrites it.
        /// </summary>
        private readonly float[] buffer = new float[4];

        public PointerSampler OffsetSampler { get; set; }
        public PointerSampler ScaleSampler { get; set; }
        public PointerSampler RotationSampler { get; set; }

        public TextureTransformTrack(Material material, string textureName,
            Vector2 offset, Vector2 scale, float rotation)
        {
            stId = Shader.PropertyToID(textureName + "_ST");
            rotationId = Shader.PropertyToID(textureName + "_Rotation");
            if (!material.HasProperty(stId))
                throw new System.ArgumentException(
                    $"Shader {material.shader.name} không có {textureName}_ST.");

            this.material = material;
            staticOffset = offset;
            staticScale = scale;
            staticRotation = rotation;

            Vector4 current = material.GetVector(stId);
            Vector4 expected = Compute(offset, scale, rotation, false, out _);
            // Example: a material holding (1, -1, 0, 1) against an expected (1, 1, 0, 0) sets the
            // flag; a zero Y has no sign to compare, so the flag stays false.
            flipY = Mathf.Abs(current.y) > 1e-6f
                    && Mathf.Sign(current.y) != Mathf.Sign(expected.y);
            material.EnableKeyword("_TEXTURE_TRANSFORM");
        }

        public override float Duration => MaxDuration(OffsetSampler, ScaleSampler,
                                                      RotationSampler);

        public override void Apply(float time)
        {
            Vector2 offset = staticOffset;
            Vector2 scale = staticScale;
            float rotation = staticRotation;
            if (OffsetSampler != null)
            {
                OffsetSampler.Sample(time, buffer, false);
                offset = new Vector2(buffer[0], buffer[1]);
            }
            if (ScaleSampler != null)
            {
                ScaleSampler.Sample(time, buffer, false);
                scale = new Vector2(buffer[0], buffer[1]);
            }
            if (RotationSampler != null)
            {
                RotationSampler.Sample(time, buffer, false);
                rotation = buffer[0];
            }

            Vector4 st = Compute(offset, scale, rotation, flipY, out Vector2 rotated);
            // _Rotation is written only for an animated rotation on a shader that declares it,
            // while _ST is written on every call.
            if (RotationSampler != null && material.HasProperty(rotationId))
                material.SetVector(rotationId, rotated);
            material.SetVector(stId, st);
        }

        /// <summary>
        /// Tính <c>_ST</c> từ offset/scale/rotation; <paramref name="rotated"/> nhận phần quay
        /// dành cho <c>_Rotation</c> (bằng 0 khi không quay). Khi <paramref name="flipY"/> thì
        /// trục V được lật.
        /// </summary>
        private static Vector4 Compute(Vector2 offset, Vector2 scale, float rotation,
                                       bool flipY, out Vector2 rotated)
        {
            // The V offset starts at 1 minus offset Y and later has the final Y scale subtracted,
            // so offset (0, 0) with scale (1, 1) ends as (1, 1, 0, 0).
            var st = new Vector4(scale.x, scale.y, offset.x, 1f - offset.y);
            rotated = Vector2.zero;
            if (Mathf.Abs(rotation) >= float.Epsilon)
            {
                float cos = Mathf.Cos(rotation);
                float sin = Mathf.Sin(rotation);
                // The sine terms go to rotated, the cosine stays in the scale terms, and the U
                // offset gains scale Y times sine.
                rotated = new Vector2(st.x * sin, st.y * -sin);
                st.x *= cos;
                st.y *= cos;
                st.z -= rotated.y;
            }
            st.w -= st.y;

            if (flipY)
            {
                // Flipping mirrors V: (1, 1, 0, 0) becomes (1, -1, 0, 1).
                st.w = 1f - st.w;
                st.y = -st.y;
            }
            return st;
        }
    }
}
