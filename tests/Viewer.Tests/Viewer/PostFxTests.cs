/*
 * Checks how the camera's post-processing component sets up its volume, camera and pipeline. Each
 * test builds an inactive camera, adds the component, applies the named serialized fields and only
 * then activates the object, so enabling runs once with those values. The assertions read the
 * profile of the one child Volume, the camera's additional data and the current URP asset. The
 * player loop host is reset and installed first so that Step can advance frames in the lifecycle
 * test.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

namespace Viewer.Tests.Viewer
{
    public class PostFxTests
    {
        readonly GameObject cam;
        /// <summary>
        /// The active pipeline asset is read through this field after enabling, so MSAA and render
        /// scale are checked on that asset.
        /// </summary>
        readonly UniversalRenderPipelineAsset pipeline = (UniversalRenderPipelineAsset)GraphicsSettings.currentRenderPipeline;

        public PostFxTests()
        {
            PlayerLoopHost.Reset();
            PlayerLoopHost.Install();
            cam = new GameObject("Main Camera") { tag = "MainCamera" };
            // The object stays inactive until Enable has applied the fields; activating it earlier
            // would build the volume from default values.
            cam.SetActive(false);
            cam.AddComponent<Camera>();
        }

        ViewerPostFx Enable(params (string field, object value)[] fields)
        {
            var fx = cam.AddComponent<ViewerPostFx>();
            // Each (name, value) pair is applied before activation, so the first enable already
            // sees the options.
            foreach (var (f, v) in fields) Serialized.Set(fx, f, v);
            cam.SetActive(true);
            return fx;
        }

        Volume[] Volumes => cam.GetComponentsInChildren<Volume>();
        /// <summary>
        /// Single throws unless exactly one Volume exists, so every Get also checks that there is
        /// one volume. The result is null when the profile lacks that override, which the options
        /// test relies on.
        /// </summary>
        T Get<T>() where T : VolumeComponent => Volumes.Single().profile.TryGet(out T c) ? c : null;

        [Fact] // the camera's post FX builds one global volume with the scene's grading and sets up camera and pipeline
        public void EnablingBuildsGlobalVolumeAndSetsCameraAndPipeline()
        {
            Enable();
            var volume = Volumes.Single();
            Assert.True(volume.isGlobal);
            Assert.Equal(100f, volume.priority);
            Assert.Equal(TonemappingMode.ACES, Get<Tonemapping>().mode.value);
            Assert.Equal((0f, 1.1f), (Get<Bloom>().intensity.value, Get<Bloom>().threshold.value));
            Assert.True(Get<Bloom>().highQualityFiltering.value);
            Assert.Equal(0f, Get<MotionBlur>().intensity.value);
            Assert.Equal((8f, 5f), (Get<ColorAdjustments>().contrast.value, Get<ColorAdjustments>().saturation.value));
            Assert.Equal((0.2f, 0.4f), (Get<Vignette>().intensity.value, Get<Vignette>().smoothness.value));
            var data = cam.GetComponent<UniversalAdditionalCameraData>();
            Assert.True(cam.GetComponent<Camera>().allowHDR && data.renderPostProcessing);
            Assert.Equal(AntialiasingMode.SubpixelMorphologicalAntiAliasing, data.antialiasing);
            // These are the desktop defaults: 4x MSAA and render scale 1. The mobile case below
            // expects 1 and 0.75.
            Assert.Equal((4, 1f), (pipeline.msaaSampleCount, pipeline.renderScale));
        }

        [Fact] // options: no tonemapping, bloom on, no vignette, TAA; mobile takes its own MSAA/scale and cheap bloom
        public void OptionsAndMobileShapeTheProfile()
        {
            // The mobile flag is set before Enable so the component sees a mobile platform when it
            // builds the profile.
            Serialized.Set(typeof(Application), "<isMobilePlatform>k__BackingField", true); // no host setter in the stand-in
            Enable(("toneMapping", ViewerPostFx.ToneMap.None), ("bloom", true), ("vignette", false), ("useTemporalAA", true), ("mobileRenderScale", 0.75f));
            Assert.Null(Get<Tonemapping>());
            Assert.Null(Get<Vignette>());
            // With bloom switched on, intensity goes from the default 0 to 0.25, and mobile turns
            // off high-quality filtering.
            Assert.Equal(0.25f, Get<Bloom>().intensity.value);
            Assert.False(Get<Bloom>().highQualityFiltering.value);
            Assert.Equal(AntialiasingMode.TemporalAntiAliasing, cam.GetComponent<UniversalAdditionalCameraData>().antialiasing);
            // The 0.75 given in mobileRenderScale shows up as the pipeline's render scale, and
            // MSAA drops to a single sample.
            Assert.Equal((1, 0.75f), (pipeline.msaaSampleCount, pipeline.renderScale));
        }

        [Fact] // lifecycle: disable removes the volume, re-enable and OnValidate rebuild exactly one
        public void DisableRemovesAndRebuildKeepsOneVolume()
        {
            var fx = Enable();
            var first = Volumes.Single();
            fx.enabled = false;
            // A frame has to run before the destroyed volume is gone. `first == null` uses Unity's
            // equality, which reports destroyed objects as null.
            PlayerLoopHost.Step();
            Assert.True(first == null);
            Assert.Empty(Volumes);
            fx.enabled = true;
            fx.GetType().GetMethod("OnValidate", (System.Reflection.BindingFlags)36).Invoke(fx, null); // NonPublic | Instance, as the editor calls it
            PlayerLoopHost.Step();
            // Re-enabling and the OnValidate call happen in the same frame, yet only one volume
            // may remain, so the two rebuild paths must not stack volumes.
            Assert.Single(Volumes);
        }
    }
}
