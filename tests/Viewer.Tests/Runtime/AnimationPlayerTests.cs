/*
 * Drives ModelAnimationPlayer over a small generated glTF model whose two clips pair with legacy
 * Animation states by name. The constructor resets and installs PlayerLoopHost before building the
 * model. Both tests then advance time in fixed 0.25 s frames through PlayerLoopHost.Step and read
 * channel times, material floats and the node position.
 */
using System.Linq;
using GltfPointer;
using UnityEngine;
using Xunit;

namespace Viewer.Tests.Runtime
{
    public class AnimationPlayerTests
    {
        LoadedModel m;
        ModelAnimationPlayer player;
        Material mat;

        public AnimationPlayerTests()
        {
            PlayerLoopHost.Reset();
            PlayerLoopHost.Install();
            // "Spin": a TRS channel glTFast plays + a pointer; "Fade": a pointer only, twice as long.
            var g = new Glb();
            g.Add("materials", new { name = "M" });
            g.Mesh(1, 0);
            g.Add("nodes", new { name = "Box", mesh = 0 });
            g.Node("Spin", 0, "translation", new[] { 0f, 1 }, new float[] { 0, 0, 0, 2, 0, 0 });
            g.Pointer("Spin", "/materials/0/pbrMetallicRoughness/metallicFactor", new[] { 0f, 1 }, new[] { 0f, 1 });
            g.Pointer("Fade", "/materials/0/pbrMetallicRoughness/roughnessFactor", new[] { 0f, 2 }, new[] { 0f, 1 });
            m = new LoadedModel(g.ToBytes());
            mat = m.Import.GetMaterial(0);
            player = m.Root.AddComponent<ModelAnimationPlayer>();
            player.Init(m.Clips(new()), m.Instantiator.SceneInstance.LegacyAnimation);
        }

        /// <summary>
        /// Each frame advances 0.25 s, so Frames(4) moves a looping one-second channel through
        /// exactly one full loop.
        /// </summary>
        static void Frames(int n) { for (var i = 0; i < n; i++) PlayerLoopHost.Step(0.25f); }

        [Fact]
        public void PlayAllDrivesPointerTracksAndPairedLegacyStates()
        {
            var legacy = m.Instantiator.SceneInstance.LegacyAnimation;
            // Spin lasts 1 s and Fade 2 s because their pointer keys end at 1 and 2.
            Assert.Equal(new[] { ("Spin", 1f), ("Fade", 2f) }, player.Channels.Select(c => (c.Name, c.Duration)));
            var spin = player.Find("Spin");
            Assert.Same(legacy["Spin"], spin.State);
            Assert.Same(legacy["Fade"], player.Find("Fade").State);
            Assert.Equal((0f, false, 1), (spin.State.speed, spin.State.enabled, player.Find("Fade").State.layer));

            player.PlayAll(loop: true);
            Frames(1);
            // After one frame both channels are at 0.25 s. Spin's metallic track runs from 0 to 1
            // over 1 s, so it reads 0.25.
            Assert.Equal((0.25f, 0.25f), (mat.GetFloat("metallicFactor"), player.Find("Fade").Time));
            // Fade's roughness track runs from 0 to 1 over 2 s, so 0.25 s gives 0.125.
            Assert.Equal(0.125f, mat.GetFloat("roughnessFactor"));
            // A quarter of the way along the 0→2 translation key gives 0.5, which shows as -0.5
            // after glTF's x axis is mirrored into Unity space.
            Assert.Equal(-0.5f, m.Node(0).transform.localPosition.x, 4);
            Frames(4);
            // At 1.25 s looping Spin wraps to 0.25 and so never reports Finished, while Fade is
            // still inside its 2 s.
            Assert.Equal((0.25f, 1.25f, false), (spin.Time, player.Find("Fade").Time, spin.Finished));
            Assert.Equal(-0.5f, m.Node(0).transform.localPosition.x, 4);
        }

        [Fact]
        public void PlayOnlyOncePauseSeekStopAndLegacyOnlyInit()
        {
            ModelAnimationPlayer.Channel spin = player.Find("Spin"), fade = player.Find("Fade");
            player.PlayAll(true);
            Frames(1);
            // PlayOnly returns the named channel, restarts it at time 0, and deactivates every
            // other channel along with its legacy state.
            Assert.Same(fade, player.PlayOnly("Fade", loop: false));
            Assert.Equal((false, false, true, 0f), (spin.Active, spin.State.enabled, fade.State.enabled, fade.Time));
            player.Paused = true;
            Frames(2);
            Assert.Equal(0f, fade.Time);
            player.Paused = false;
            // Ten frames are 2.5 s, so Fade clamps at its 2 s end. Because it does not loop, it
            // stops there as Finished with roughness at the last key of 1.
            Frames(10);
            Assert.Equal((2f, false, true, 1f), (fade.Time, fade.Playing, fade.Finished, mat.GetFloat("roughnessFactor")));
            Assert.Equal(0.25f, spin.Time);
            mat.SetFloat("roughnessFactor", 7);
            Frames(1);
            Assert.Equal(7f, mat.GetFloat("roughnessFactor")); // time stood still: the track is not re-applied

            player.SetTimeAll(0.5f);
            Frames(1);
            // Only Fade moves to 0.5, which gives roughness 0.5 / 2 = 0.25. Inactive Spin keeps
            // 0.25.
            Assert.Equal((0.5f, 0.25f, 0.25f), (fade.Time, spin.Time, mat.GetFloat("roughnessFactor")));
            player.SetPlaying(fade, true);
            player.SetPlaying(spin, true);
            Frames(1);
            // Fade resumes from 0.5 and gains one frame to reach 0.75, but Spin stays not playing
            // even after SetPlaying.
            Assert.Equal((0.75f, false), (fade.Time, spin.Playing));
            player.SetPlayingAll(false);
            Frames(1);
            Assert.Equal(0.75f, fade.Time);
            player.Stop(fade);
            Assert.Equal((false, false), (fade.Active, fade.State.enabled));

            var legacy = m.Instantiator.SceneInstance.LegacyAnimation;
            // With no clips, the channels come from the legacy states alone, and Fade then reports
            // a duration of 0.
            player.Init(null, legacy);
            Assert.Equal(new[] { ("Spin", 1f), ("Fade", 0f) }, player.Channels.Select(c => (c.Name, c.Duration)));
            legacy.RemoveClip("Spin"); // counts differ: states pair by name only
            player.Init(m.Clips(new()), legacy);
            Assert.Equal((null, legacy["Fade"]), (player.Find("Spin").State, player.Find("Fade").State));
        }
    }
}
