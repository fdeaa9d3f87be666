/*
 * Checks HDR environment loading without the UI. Each test serves a Radiance file built by
 * Lesson.Hdr, starts LoadEnvironment as the viewer does, and steps the loop until IsDone. A good
 * file must become the skybox texture, set skybox ambient at the given intensity and add a
 * reflection probe. When pixels rise above the cap, it must also add a directional sun, whose
 * direction, colour and intensity the test works out again on its own. Bad or missing files must
 * leave no skybox and no sun.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace Viewer.Tests.Viewer
{
    public sealed class EnvironmentTests : IDisposable
    {
        readonly LocalServer server = new();
        readonly ViewerScene scene;

        public EnvironmentTests()
        {
            PlayerLoopHost.Reset();
            PlayerLoopHost.Install();
            scene = new ViewerScene(server, ui: false, hdrUrl: server.Base + "env.hdr");
        }

        public void Dispose() { PlayerLoopHost.Reset(); server.Dispose(); }

        void Load(byte[] hdr)
        {
            if (hdr != null) server.Add("env.hdr", hdr);
            // The 1.2 appears again as the ambient intensity and as a factor in the expected sun
            // intensity.
            scene.Environment.LoadEnvironment(null, 1.2f, 0f); // as ViewerUI calls it
            Assert.True(PlayerLoopHost.RunUntil(() => scene.Environment.IsDone));
        }

        /// <summary>
        /// Null when the environment has no "HDR Sun" child.
        /// </summary>
        Light Sun => scene.Environment.transform.Find("HDR Sun")?.GetComponent<Light>();

        [Theory]
        [InlineData(true, true)]   // RLE scanlines, a bright spot above the cap becomes the sun
        [InlineData(false, true)]  // flat scanlines: the same sun
        [InlineData(true, false)]  // nothing above the cap: no sun
        public void DecodesScanlinesIntoSkyboxAndFindsTheSun(bool rle, bool bright)
        {
            // over maxRadiance 24: A at (2,1) and (3,1) (RLE runs), B at (5,2) (RLE literals)
            byte[] A = { 200, 100, 150, 136 }, B = { 40, 160, 40, 136 }, dim = { 128, 64, 32, 129 };
            // All pixels are dim when bright is false. Otherwise row 1 holds A at x 2 and 3, and
            // row 2 holds B at x 5.
            Load(Lesson.Hdr(8, 4, (x, y) => !bright ? dim : y == 1 && x is 2 or 3 ? A : y == 2 && x == 5 ? B : dim, rle));
            var tex = (Texture2D)RenderSettings.skybox.GetTexture("_MainTex");
            Assert.Equal((8, 4), (tex.width, tex.height));
            Assert.Equal(AmbientMode.Skybox, RenderSettings.ambientMode);
            Assert.Equal(1.2f, RenderSettings.ambientIntensity);
            Assert.NotNull(scene.Environment.GetComponent<ReflectionProbe>());
            // With environment rotation 0 the skybox reads 180, and after Rotation = 90 it reads
            // 270, so the skybox is always 180 ahead.
            Assert.Equal(180f, RenderSettings.skybox.GetFloat("_Rotation"));
            if (!bright) { Assert.True(Sun == null || !Sun.enabled); return; }
            // the sun: each pixel's excess over the cap times its solid angle, toward that pixel of the latlong map
            Vector3 toSun = default, excess = default;
            foreach (var (x, y, p) in new[] { (2, 1, A), (3, 1, A), (5, 2, B) })
            {
                // Uses pixel centres. For example, row 1 gives polar (1.5/4)π = 0.375π, and column
                // 2 gives yaw (0.5 − 2.5/8)·2π = 0.375π.
                float polar = (y + 0.5f) / 4 * Mathf.PI, yaw = (0.5f - (x + 0.5f) / 8) * 2 * Mathf.PI;
                // The solid angle is one 8×4 latlong cell: 2π/8 wide, π/4 tall, scaled by sin of
                // the polar angle.
                float omega = 2 * Mathf.PI / 8 * (Mathf.PI / 4) * Mathf.Sin(polar), peak = MathF.Max(p[0], MathF.Max(p[1], p[2]));
                var e = new Vector3(p[0], p[1], p[2]) * (1 - 24f / peak) * omega;
                excess += e;
                // Each pixel's direction is weighted by the Rec. 709 luminance of its excess.
                toSun += new Vector3(-Mathf.Sin(polar) * Mathf.Cos(yaw), Mathf.Cos(polar), -Mathf.Sin(polar) * Mathf.Sin(yaw)) * Vector3.Dot(e, new Vector3(0.2126f, 0.7152f, 0.0722f));
            }
            toSun.Normalize();
            Assert.True(Sun.enabled);
            Assert.Equal(LightType.Directional, Sun.type);
            // The light points away from the sun, so its forward must lie within half a degree of
            // −toSun.
            Assert.True(Vector3.Angle(-toSun, Sun.transform.forward) < 0.5f, $"{Sun.transform.forward} vs {-toSun}");
            float irradiance = MathF.Max(excess.x, MathF.Max(excess.y, excess.z));
            // The colour is the excess divided by its largest channel, then converted to gamma,
            // and must match within 0.003 summed over the channels.
            var c = new Color(excess.x / irradiance, excess.y / irradiance, excess.z / irradiance).gamma;
            Assert.True(Mathf.Abs(Sun.color.r - c.r) + Mathf.Abs(Sun.color.g - c.g) + Mathf.Abs(Sun.color.b - c.b) < 3e-3f, $"{Sun.color} vs {c}");
            Assert.Equal(irradiance / Mathf.PI * 1.2f, Sun.intensity, 3);
            scene.Environment.Rotation = 90f;
            Assert.Equal(270f, RenderSettings.skybox.GetFloat("_Rotation"));
            // Rotating the environment by 90 turns the expected sun by −90° about y.
            Assert.True(Vector3.Angle(Quaternion.Euler(0, -90, 0) * -toSun, Sun.transform.forward) < 0.5f);
        }

        [Theory]
        [InlineData("#?RADIANCE\nFORMAT=32-bit_rle_xyze\n")]
        [InlineData("P6\n")]
        [InlineData("orientation")]
        [InlineData("truncated")]
        [InlineData("run past width")]
        [InlineData("404")]
        public void BadFileLeavesNoSkybox(string fault)
        {
            byte[] px(int x, int y) => new byte[] { 128, 64, 32, 129 };
            // Set takes an Index, so ^8 writes the eighth byte from the end.
            byte[] Set(byte[] b, Index i, byte v) { b[i] = v; return b; }
            byte[] hdr = fault switch
            {
                "404" => null,
                "orientation" => Encoding.ASCII.GetBytes("#?RADIANCE\n\n+Y 4 +X 8\n" + new string('x', 200)),
                "truncated" => Lesson.Hdr(8, 4, px, false)[..^40],
                "run past width" => Set(Lesson.Hdr(8, 1, px, true), ^8, 255),
                _ => Lesson.Hdr(8, 4, px, true, fault),
            };
            Load(hdr);
            Assert.Null(RenderSettings.skybox);
            Assert.Null(Sun);
        }
    }
}
