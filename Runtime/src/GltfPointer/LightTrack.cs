using UnityEngine;

namespace GltfPointer
{
    /// <summary>
    /// Áp giá trị animation vào các <see cref="Light"/>: màu, cường độ (nhân tỉ lệ riêng của
    /// từng light), tầm chiếu và góc nón.
    ///
    /// Góc nón đầu vào là nửa góc theo radian; <see cref="Light.innerSpotAngle"/>/
    /// <see cref="Light.spotAngle"/> là cả góc theo độ.
    /// </summary>
    public sealed class LightTrack : SingleSamplerTrack
    {
        public enum Property { Color, Intensity, Range, InnerConeAngle, OuterConeAngle }

        private readonly Light[] lights;
        private readonly float[] intensityScale;
        private readonly Property property;

        public LightTrack(PointerSampler sampler, Light[] lights, float[] intensityScale,
            Property property) : base(sampler)
        {
            if (lights.Length == 0)
                throw new System.ArgumentException("Không tìm thấy Light nào dùng light này.");
            // Color takes three components and every other property takes one.
            RequireComponents(property == Property.Color ? 3 : 1, property.ToString());
            this.lights = lights;
            this.intensityScale = intensityScale;
            this.property = property;
        }

        public override void Apply(float time)
        {
            sampler.Sample(time, value, false);
            for (int i = 0; i < lights.Length; ++i)
            {
                Light light = lights[i];
                if (light == null) continue;
                switch (property)
                {
                    case Property.Color:
                        // .gamma converts the sampled linear RGB to gamma space before assigning
                        // it.
                        light.color = new Color(value[0], value[1], value[2]).gamma;
                        break;
                    case Property.Intensity:
                        // intensityScale is indexed in step with lights, so it needs at least as
                        // many entries.
                        light.intensity = value[0] * intensityScale[i];
                        break;
                    case Property.Range:
                        // Zero or negative range samples are ignored, leaving the previous range
                        // in place.
                        if (value[0] > 0f) light.range = value[0];
                        break;
                    case Property.InnerConeAngle:
                        // A half-angle in radians becomes a full angle in degrees: 0.5236 rad is
                        // 30 degrees, so 60 is set.
                        light.innerSpotAngle = value[0] * Mathf.Rad2Deg * 2f;
                        break;
                    case Property.OuterConeAngle:
                        light.spotAngle = value[0] * Mathf.Rad2Deg * 2f;
                        break;
                }
            }
        }
    }
}
