/*
 * Tests for building animation clips from KHR_animation_pointer channels and for the sampler
 * behind them. The first two tests start from Scene(), add channels and load the bytes through
 * LoadedModel. They then build clips with the importer's materials, apply tracks at chosen times
 * and read the values back from transforms, renderers, materials, lights and cameras. The third
 * test drives PointerSampler directly. The constructor resets and installs the player loop before
 * each test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GltfPointer;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using static Viewer.Tests.Runtime.LoadedModel;

namespace Viewer.Tests.Runtime
{
    public class PointerAnimationTests
    {
        static readonly float[] T = { 0, 1 };

        public PointerAnimationTests()
        {
            PlayerLoopHost.Reset();
            PlayerLoopHost.Install();
        }

        // Box (morph mesh, textured material with static transform and emissive), camera, spot light, empty node.
        static Glb Scene()
        {
            var g = new Glb();
            g.Texture(4, 4);
            g.Add("materials", JObject.Parse("{'pbrMetallicRoughness':{'baseColorTexture':{'index':0,'extensions':{'KHR_texture_transform':{'scale':[2,2]}}}},"
                + "'emissiveFactor':[1,0.5,0],'extensions':{'KHR_materials_emissive_strength':{'emissiveStrength':2}}}"));
            g.Mesh(1, 0, targets: 2);
            g.Add("nodes", new { name = "Box", mesh = 0 });
            g.Add("nodes", new { name = "Cam", camera = 0 });
            g.Add("nodes", JObject.Parse("{'name':'Lamp','extensions':{'KHR_lights_punctual':{'light':0}}}"));
            g.Add("nodes", new { name = "Flag" });
            g.Add("cameras", JObject.Parse("{'type':'perspective','perspective':{'yfov':0.5,'znear':0.1}}"));
            g.Json["extensions"] = JObject.Parse("{'KHR_lights_punctual':{'lights':[{'type':'spot','intensity':10,'spot':{'outerConeAngle':0.5}}]}}");
            return g;
        }

        [Fact]
        public void BuiltClipMovesTheInstantiatedScene()
        {
            var g = Scene();
            g.Pointer("Show", "/nodes/0/translation", T, new float[] { 0, 0, 0, 2, 4, 6 });
            g.Pointer("Show", "/nodes/0/rotation", T, new float[] { 0, 0, 0, 1, 0, 1, 0, 0 });
            g.Pointer("Show", "/nodes/0/scale", T, new float[] { 1, 1, 1, 3, 3, 3 }, "STEP");
            g.Pointer("Show", "/nodes/3/extensions/KHR_node_visibility/visible", T, new float[] { 1, 0 }, "STEP");
            g.Pointer("Show", "/nodes/0/weights", T, new float[] { 0, 0, 1, 0.5f });
            g.Pointer("Show", "/materials/0/pbrMetallicRoughness/baseColorFactor", T, new float[] { 1, 1, 1, 1, 0, 0, 0, 0 });
            g.Pointer("Show", "/materials/0/pbrMetallicRoughness/metallicFactor", T, new float[] { 0, 0.4f });
            g.Pointer("Show", "/materials/0/emissiveFactor", T, new float[] { 0, 0, 0, 1, 1, 1 });
            g.Pointer("Show", "/materials/0/extensions/KHR_materials_emissive_strength/emissiveStrength", T, new float[] { 1, 5 });
            g.Pointer("Show", "/materials/0/pbrMetallicRoughness/baseColorTexture/extensions/KHR_texture_transform/offset", T, new float[] { 0, 0, 1, 0 });
            g.Pointer("Show", "/extensions/KHR_lights_punctual/lights/0/color", T, new float[] { 0, 0, 0, 1, 1, 1 });
            g.Pointer("Show", "/extensions/KHR_lights_punctual/lights/0/intensity", T, new float[] { 0, 4 });
            g.Pointer("Show", "/extensions/KHR_lights_punctual/lights/0/spot/outerConeAngle", T, new float[] { 0, 1 });
            g.Pointer("Show", "/cameras/0/perspective/yfov", T, new float[] { 0, 2 });
            var m = new LoadedModel(g.ToBytes());
            var light = m.Binding.FindOnNode<Light>(2);
            light.intensity = 20; // as if the importer converted units: the clip keeps that ratio
            var problems = new List<string>();

            var clip = Assert.Single(m.Clips(problems));
            Assert.Empty(problems);
            // Fourteen pointer channels give thirteen tracks in one clip of length 1.
            Assert.Equal(("Show", 1f, 13), (clip.Name, clip.Duration, clip.Tracks.Count));
            clip.Tracks.ForEach(t => t.Apply(0.5f));

            var box = m.Node(0).transform;
            // Halfway, translation (1,2,3) comes back with x negated. The 180° turn about y,
            // slerped halfway to (0, 0.70711, 0, 0.70711), comes back with y negated. STEP scale
            // still holds 1.
            Near(new Vector3(-1, 2, 3), box.localPosition);
            Near(new Vector4(0, -0.70711f, 0, 0.70711f), Q(box.localRotation));
            Near(Vector3.one, box.localScale);
            Assert.True(m.Node(3).activeSelf);
            var skinned = Assert.Single(m.Binding.GetSkinnedRenderers(0));
            // Halfway weights are 0.5 and 0.25, set unscaled on the morph mesh's single
            // SkinnedMeshRenderer; the second target moves z by 2, hence max z of 2.
            Assert.Equal((0.5f, 0.25f), (skinned.GetBlendShapeWeight(0), skinned.GetBlendShapeWeight(1)));
            Assert.Equal(2f, skinned.localBounds.max.z, 4); // bounds grown by the morph deltas
            var mat = m.Import.GetMaterial(0);
            // baseColorFactor 1→0 gives linear 0.5, which the material holds in gamma space;
            // metallicFactor 0→0.4 gives 0.2.
            Near(new Color(0.5f, 0.5f, 0.5f, 0.5f).gamma, mat.GetColor("baseColorFactor"));
            Assert.Equal(0.2f, mat.GetFloat("metallicFactor"), 4);
            // Emissive 0.5 per channel times strength 3 (1→5 halfway) gives 1.5, while alpha stays
            // 1.
            Near(new Color(1.5f, 1.5f, 1.5f, 1), mat.GetColor("emissiveFactor"));
            // The static scale (2,2) is kept. Offset (0,0)→(1,0) gives x 0.5, and y −1 matches 1 −
            // scale y − offset y = 1 − 2 − 0.
            Near(new Vector4(2, 2, 0.5f, -1), mat.GetVector("baseColorTexture_ST"));
            Near(new Color(0.5f, 0.5f, 0.5f).gamma, light.color);
            // Intensity 0→4 gives 2, doubled to 4 by the 20/10 ratio set above. The outer cone of
            // 0.5 rad becomes a full spotAngle of 1 rad (57.2958°), and yfov 0→2 also gives 1 rad.
            Assert.Equal((4f, 57.2958f), (light.intensity, MathF.Round(light.spotAngle, 4)));
            Assert.Equal(57.2958f, MathF.Round(m.Binding.FindOnNode<Camera>(1).fieldOfView, 4));

            clip.Tracks.ForEach(t => t.Apply(1f));
            Assert.False(m.Node(3).activeSelf);
            Near(new Vector3(3, 3, 3), box.localScale);
        }

        [Fact]
        public void SparseTrsChannelOverridesAndUnboundPointersLandInProblems()
        {
            var g = Scene();
            // Two zero VEC3 elements, with a sparse entry that replaces element 1 by (4,5,6).
            var sparse = g.Accessor(g.View(Glb.Bytes(new float[6])), 5126, "VEC3", 2, new
            {
                sparse = new { count = 1, indices = new { bufferView = g.View(new byte[] { 1 }), componentType = 5121 }, values = new { bufferView = g.View(Glb.Bytes(4f, 5f, 6f)) } },
            });
            g.Channel("Fix", new JObject { ["node"] = 0, ["path"] = "translation" }, g.Floats(1, T), sparse);
            // A plain node scale channel with keys at 0 and 3.
            g.Node("Fix", 0, "scale", new float[] { 0, 3 }, new float[] { 1, 1, 1, 2, 2, 2 });
            // A pointer-path channel with no extension adds no problem. The next one names a real
            // pointer but output accessor 99, which does not exist, and becomes the first problem.
            g.Channel("Fix", JObject.Parse("{'path':'pointer'}"), g.Floats(1, T), g.Floats(1, T));
            g.Channel("Fix", new JObject { ["path"] = "pointer", ["extensions"] = JObject.Parse("{'KHR_animation_pointer':{'pointer':'/nodes/0/scale'}}") }, g.Floats(1, T), 99);
            // Node 9, material 5 and light 1 do not exist, and rotation gets 3 components (6
            // values over 2 keys); texCoord and /animations/0/foo are rejected.
            string[] bad =
            {
                "/nodes/9/translation", "/materials/5/emissiveFactor", "/nodes/0/rotation",
                "/materials/0/pbrMetallicRoughness/baseColorTexture/extensions/KHR_texture_transform/texCoord",
                "/extensions/KHR_lights_punctual/lights/1/intensity", "/animations/0/foo",
            };
            foreach (var pointer in bad)
                g.Pointer("Fix", pointer, T, new float[] { 0, 1, 2, 3, 4, 5 });
            var m = new LoadedModel(g.ToBytes());
            var problems = new List<string>();

            var clip = Assert.Single(m.Clips(problems));
            Assert.Equal(3f, clip.Duration); // a sampler glTFast plays still lengthens the clip
            Assert.Equal(bad.Prepend("/nodes/0/scale"), problems.Select(p => p.Substring(0, p.IndexOf(" ("))));
            // Only the sparse translation becomes a track, flagged OverridesLegacy; at t 1 its
            // (4,5,6) applies with x negated.
            var track = Assert.Single(clip.Tracks);
            Assert.True(track.OverridesLegacy);
            track.Apply(1f);
            Near(new Vector3(-4, 5, 6), m.Node(0).transform.localPosition);
        }

        [Fact]
        public void SamplerStepsLerpsSlerpsCubicsAndClamps()
        {
            var r = new float[4];
            float At(PointerSampler s, float time, int c = 0, bool quaternion = false) { s.Sample(time, r, quaternion); return r[c]; }
            var step = new PointerSampler(new[] { 0f, 1, 2 }, new[] { 10f, 20, 30 }, Interpolation.Step);
            // STEP holds each key until the next one and clamps outside the range: −1 gives the
            // first value and 5 the last.
            Assert.Equal(new[] { 10f, 10, 20, 20, 30 }, new[] { -1f, 0.5f, 1, 1.5f, 5 }.Select(t => At(step, t)));
            var linear = new PointerSampler(new[] { 0f, 2 }, new[] { 0f, 10, 4, 20 }, Interpolation.Linear);
            // Two components per key (4 values, 2 times); t 0.5 is a quarter of the span, so 0 +
            // 4/4 = 1 and 10 + 10/4 = 12.5.
            Assert.Equal((2, 1f, 12.5f), (linear.Components, At(linear, 0.5f), At(linear, 0.5f, 1)));
            var turn = new PointerSampler(T, new float[] { 0, 0, 0, 1, 0, 1, 0, 0 }, Interpolation.Linear);
            // With quaternion true the halfway turn is slerped (y 0.70711); without it, the same
            // keys lerp to 0.5.
            Assert.Equal(0.70711f, At(turn, 0.5f, 1, true), 4);
            Assert.Equal(0.5f, At(turn, 0.5f, 1), 4);
            var cubic = new PointerSampler(new[] { 0f, 2 }, new float[] { 0, 0, 3, 0, 2, 0 }, Interpolation.CubicSpline);
            // Cubic keys are in-tangent, value, out-tangent: (0,0,3) and (0,2,0). At t 1, s is 0.5
            // over a span of 2, giving 0.125 × (3 × 2) + 0.5 × 2 = 1.75; outside the range the
            // value clamps to 0 and 2.
            Assert.Equal(new[] { 0f, 1.75f, 2, 2 }, new[] { -1f, 1, 2, 9 }.Select(t => At(cubic, t)));
            // Rejected cases: no keys, 3 values that do not split over 2 times, and 4 cubic values
            // where 2 times need a multiple of 6.
            Assert.Throws<ArgumentException>(() => new PointerSampler(new float[0], new float[0], Interpolation.Linear));
            Assert.Throws<ArgumentException>(() => new PointerSampler(T, new float[3], Interpolation.Linear));
            Assert.Throws<ArgumentException>(() => new PointerSampler(T, new float[4], Interpolation.CubicSpline));
        }
    }
}
