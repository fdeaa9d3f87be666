/*
 * Checks lesson deep links. LessonLink.TryParse turns a URL into a lesson id, and links raised
 * through Application.RaiseDeepLink open, ignore or switch lessons in a ViewerScene. The server
 * serves lesson 77 and a copy of its space retitled for lesson 78, so a switch shows in the title
 * label and in per-route fetch counts. The hosted test sets the static hosted flag on
 * ReactNativeLessonBridge and captures Console output, where messages to the host appear with an
 * "@host" prefix. Both are restored in finally so later tests see neither.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Viewer.Tests.Viewer
{
    public sealed class LessonLinkTests : IDisposable
    {
        /// <summary>
        /// Lesson 78 reuses the same space JSON with only its label changed.
        /// </summary>
        readonly LocalServer server = Lesson.Serve(id: 77).Add("spaces/78", Lesson.Space().Replace("Con thuyền", "Bài 78"));

        public LessonLinkTests() { PlayerLoopHost.Reset(); PlayerLoopHost.Install(); }
        public void Dispose() { PlayerLoopHost.Reset(); server.Dispose(); }

        /// <summary>
        /// An id is read only when a lesson path segment is followed by a positive integer.
        /// Surrounding spaces, a trailing slash and a query are accepted. A zero, non-numeric,
        /// missing or differently named segment, a bare path and null all fail and leave parsed at
        /// 0.
        /// </summary>
        [Theory]
        [InlineData("viewer3d://lesson/4961", 4961)]
        [InlineData(" https://viewer.example/app/lesson/12/?from=mail ", 12)]
        [InlineData("viewer3d://lesson/0", 0)]
        [InlineData("viewer3d://lesson/abc", 0)]
        [InlineData("viewer3d://lesson", 0)]
        [InlineData("https://viewer.example/lessons/5", 0)]
        [InlineData("lesson/5", 0)]
        [InlineData(null, 0)]
        public void TryParseReadsAPositiveIdAfterLesson(string url, int id)
        {
            // Success is expected exactly when the id is positive.
            Assert.Equal(id > 0, LessonLink.TryParse(url, out int parsed));
            Assert.Equal(id, parsed);
        }

        [Fact]
        public void LaunchLinkOpensItsLessonAndALaterLinkReloadsTheScene()
        {
            Application.RaiseDeepLink("viewer3d://lesson/77");
            int builds = 0; // the launch link is read on the first scene only
            // configure runs on every scene build; clearing the static launchRead flag only on the
            // first build lets the launch link be read once, so the reload after a later link does
            // not reopen lesson 77.
            var scene = new ViewerScene(server, env: false, configure: _ => { if (builds++ == 0) Serialized.Set(typeof(LessonLink), "launchRead", false); });
            var start = scene.Q<Button>("startButton");
            Assert.True(PlayerLoopHost.RunUntil(() => start.enabledSelf));
            Assert.Equal((1, "Con thuyền"), (server.Count("spaces/77"), scene.Q<Label>("titleLabel").text));
            var first = scene.UI;

            Application.RaiseDeepLink("https://viewer.example/lesson/77"); // the lesson already open: ignored
            // Runs the loop for 0.3 s with no exit condition, giving the link time to act if it
            // were not ignored.
            PlayerLoopHost.RunUntil(() => false, 0.3f);
            Assert.Same(first, scene.UI);
            Application.RaiseDeepLink("viewer3d://lesson/78");
            Assert.True(PlayerLoopHost.RunUntil(() => scene.UI != first && scene.Q<Label>("titleLabel").text == "Bài 78"));
            // The old UI object compares equal to null once the reload has destroyed it.
            Assert.True(first == null);
            // Each lesson is fetched exactly once: neither the ignored link nor the reload fetches
            // 77 again.
            Assert.Equal((1, 1), (server.Count("spaces/77"), server.Count("spaces/78")));
        }
        [Fact]
        public void HostedViewerWaitsForTheHostReportsLoadsAndHandsBackTheList()
        {
            Serialized.Set(typeof(ReactNativeLessonBridge), "hosted", (bool?)true);
            var console = Console.Out;
            var sent = new System.IO.StringWriter();
            Console.SetOut(sent);
            try
            {
                var scene = new ViewerScene(server, env: false, home: true, configure: s => Serialized.Set(s.UI, "projectId", 77)); // 77: the scene's own lesson
                PlayerLoopHost.RunUntil(() => false, 0.2f);
                // While hosted, the scene waits for the host: no home screen and no fetch of its
                // own lesson 77.
                Assert.Equal(("ĐANG CHỜ BÀI HỌC", false, 0), (scene.Q<Label>("startStatus").text, HomeScreen.Showing, server.Count("spaces/77")));
                string[] Relaunch() => Serialized.Get<UpdateDialog>(scene.UI, "updateDialog").RelaunchArgs();
                // RelaunchArgs names the lesson to reopen after an update, and it is empty while
                // no lesson is loaded.
                Assert.Empty(Relaunch()); // an update installed while waiting opens no lesson
                Application.RaiseDeepLink("viewer3d://lesson/77");
                Assert.True(PlayerLoopHost.RunUntil(() => sent.ToString().Contains("@host {\"type\":\"lessonLoaded\",\"lessonId\":77,\"error\":null}")));
                Assert.Equal(new[] { "--lesson", "77" }, Relaunch());
                var ui = scene.UI;
                Assert.True(PanelHost.Click(scene.Q<Button>("startBackButton")));
                PlayerLoopHost.RunUntil(() => false, 0.2f);
                Assert.Contains("@host {\"type\":\"openList\"}", sent.ToString());
                Assert.Same(ui, scene.UI); // the host shows its own list: no reload
            }
            finally
            {
                Console.SetOut(console);
                Serialized.Set(typeof(ReactNativeLessonBridge), "hosted", (bool?)false);
            }
        }
    }
}
