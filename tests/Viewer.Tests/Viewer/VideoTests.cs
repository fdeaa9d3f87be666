using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using UnityEngine.Video;
using Xunit;
using static Viewer.Tests.Viewer.DecoratedLesson;

namespace Viewer.Tests.Viewer
{
    public sealed class VideoTests : DecoratedLessonTest
    {
        /// <summary>
        /// True when the element carries the given hidden class.
        /// </summary>
        static bool Hidden(VisualElement e, string cls) => e.ClassListContains(cls);

        /// Clicks the decor video until it is paused and its action bar is up, then opens it fullscreen.
        static DecorVideo OpenFullscreen(ViewerScene s)
        {
            var video = Item(s, "DecorVideo 103").GetComponent<DecorVideo>();
            // The first click starts the orbit move to the video. Only after it settles does the
            // second click pause it, which shows the action bar.
            Click(OnScreen(s, video.transform.position));
            Assert.True(PlayerLoopHost.RunUntil(() => s.Orbit.IsSettled, 3f));
            Click(OnScreen(s, video.transform.position));
            Assert.False(video.IsPlaying);
            Frames();
            Assert.Equal(DisplayStyle.Flex, s.Q("decorFullscreenButton").style.display.value);
            Assert.True(PanelHost.Click(s.Q("decorFullscreenButton")));
            return video;
        }

        [Fact] // the fullscreen button opens the modal playing the decor video; time/progress follow, play pauses, the slider seeks, Esc closes
        public void FullscreenModalPlaysSeeksAndCloses()
        {
            var s = Enter(server);
            var video = OpenFullscreen(s);
            var modal = s.Q("videoModal");
            Assert.False(Hidden(modal, "video-modal--hidden"));
            Assert.True(video.IsPlaying);
            double t0 = video.PlaybackTime;
            Frames(30);
            // Thirty frames should advance about half a second, with one frame of slack either
            // side.
            Assert.InRange(video.PlaybackTime - t0, 29 / 60.0, 31 / 60.0);
            Assert.True(Hidden(s.Q("videoStatus"), "video-status--hidden"));
            // The test clip is 10 s long. The label shows m:ss for the current time and the
            // length.
            Assert.Equal($"0:{(int)video.PlaybackTime:00} / 0:10", s.Q<Label>("videoTime").text);
            // Progress runs from 0 to 1 over the 10 s clip, so value * 10 is in seconds. It may
            // trail the playback time by up to 0.02 s.
            Assert.InRange(s.Q<Slider>("videoProgress").value * 10, video.PlaybackTime - 0.02, video.PlaybackTime);
            Assert.True(PanelHost.Click(s.Q("videoPlayButton")));
            Frames();
            Assert.False(video.IsPlaying);
            Assert.True(s.Q("videoPlayIcon").ClassListContains("icon--play"));
            // Setting 0.5 must seek to 5 s of the 10 s clip at once, without a frame in between.
            s.Q<Slider>("videoProgress").value = 0.5f;
            Assert.Equal(5, video.PlaybackTime, 3);
            Press(Key.Escape);
            Assert.True(Hidden(modal, "video-modal--hidden"));
            Assert.Same(video, Decor(s).Selected);
            OpenFullscreen(s);
            PanelHost.Click(modal);
            Assert.True(Hidden(modal, "video-modal--hidden"));
            Assert.True(PanelHost.Click(s.Q("decorFullscreenButton")));
            // Removing the owner while the modal is open must close the modal within two frames.
            Object.Destroy(video.gameObject); // the model holding the video goes while the modal is open
            Frames(2);
            Assert.True(Hidden(modal, "video-modal--hidden"));
        }

        [Fact] // a decor video that cannot be fetched opens with the error status and does not play
        public void UnreachableVideoShowsError()
        {
            var space = Space();
            // Index 2 must stay the decor video entry of Space(), or another item gets the missing
            // file.
            space["decor"][2]["fileUrl"] = "{base}files/missing.mp4";
            server.Add("spaces/4961", space.ToString());
            var s = Enter(server);
            var video = OpenFullscreen(s);
            Assert.True(video.IsFailed);
            Frames();
            Assert.Equal((false, "Không phát được video"), (Hidden(s.Q("videoStatus"), "video-status--hidden"), s.Q<Label>("videoStatus").text));
            Assert.False(video.IsPlaying);
        }

        [Fact] // issue 5: the toolbar's video button opens the lesson's sample video (preloaded while loading) playing; close pauses and hides it
        public void SampleVideoOpensFromToolbarAndCloses()
        {
            var s = Enter(server);
            // The sample video is fetched once while the lesson loads, before any click.
            Assert.Equal(1, server.Count("files/sample.mp4"));
            var sample = s.Q("sampleVideo");
            var modal = sample.Q("videoModal");
            Assert.True(PanelHost.Click(s.Q("videoButton")));
            Assert.False(Hidden(modal, "video-modal--hidden"));
            // Q returns the first match, which is the decor modal rather than the one inside
            // sampleVideo; it must stay hidden.
            Assert.True(Hidden(s.Q("videoModal"), "video-modal--hidden"));
            Assert.True(Hidden(sample.Q("videoStatus"), "video-status--hidden"));
            // Seventy frames is a little over one second, so the time reads 0:01.
            Frames(70);
            Assert.Equal("0:01", sample.Q<Label>("videoTime").text);
            Assert.True(PanelHost.Click(sample.Q("videoCloseButton")));
            Assert.True(Hidden(modal, "video-modal--hidden"));
            // Closing must pause the sample player, not only hide the popup; opening again resumes
            // it.
            var player = s.UI.GetComponent<VideoPlayer>();
            Assert.False(player.isPlaying);
            Assert.True(PanelHost.Click(s.Q("videoButton")));
            Assert.True(player.isPlaying);
            Press(Key.Escape);
            Assert.True(Hidden(modal, "video-modal--hidden"));
        }

        [Fact] // issue 5: a sample video that failed to preload is fetched again on open and shows the error in the popup
        public void UnreachableSampleVideoShowsError()
        {
            // Without the route the preload fails, and opening the popup makes the second request.
            server.Routes.TryRemove("files/sample.mp4", out _);
            var s = Enter(server);
            Assert.True(PanelHost.Click(s.Q("videoButton")));
            var status = s.Q("sampleVideo").Q<Label>("videoStatus");
            Assert.Equal("Đang tải video…", status.text);
            Assert.True(PlayerLoopHost.RunUntil(() => status.text == "Không phát được video"));
            Assert.False(Hidden(status, "video-status--hidden"));
            Assert.Equal(2, server.Count("files/sample.mp4"));
        }

        [Fact] // issue 5 with ViewerUI's Esc rule (one thing closed per Esc): Esc closes the sample video and leaves the settings drawer open
        public void EscClosesSampleVideoOnly()
        {
            var s = Enter(server);
            Assert.True(PanelHost.Click(s.Q("settingsButton")));
            Assert.True(PanelHost.Click(s.Q("videoButton")));
            // One Esc closes only the sample video, which opened last.
            Press(Key.Escape);
            Assert.True(Hidden(s.Q("sampleVideo").Q("videoModal"), "video-modal--hidden"));
            Assert.True(s.Q("settingsDrawer").ClassListContains("settings-drawer--open"));
        }
    }
}
