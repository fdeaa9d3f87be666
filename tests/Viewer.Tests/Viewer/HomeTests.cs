/*
 * Drives the viewer's home screen against a local server whose catalog route each test can
 * replace. Categories fetched from catalog/categories become navigation buttons and lesson
 * buttons, selecting a category filters the lessons, and opening a lesson fetches its space and
 * hides home. Every test builds the scene through Home, which also checks the waiting status.
 * Tests then wait on the player loop with RunUntil because the catalog arrives asynchronously. The
 * error test swaps the catalog route partway through, so the retry button must reload from the
 * server.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static Viewer.Tests.Viewer.DecoratedLesson;

namespace Viewer.Tests.Viewer
{
    public sealed class HomeTests : DecoratedLessonTest
    {
        /// <summary>
        /// Four categories: lesson 4961 sits in two of them, and the last has a code but no lessons
        /// list, so the first test can check that a lesson is listed once and that a bare code
        /// still gets an entry.
        /// </summary>
        const string Catalog = "[{\"code\":\"natural_science\",\"lessons\":[{\"id\":4961,\"label\":\"Con thuyền\"},{\"id\":4962,\"label\":\"Cối xay\"}]}," +
            "{\"code\":\"sandbox\",\"lessons\":[{\"id\":4963,\"label\":\"Hộp cát\"}]},{\"code\":\"teaching_support\",\"lessons\":[{\"id\":4961,\"label\":\"Con thuyền\"}]},{\"code\":\"mystery\"}]";
        /// <summary>
        /// Every test starts with the good catalog; a later Add on the same route replaces it,
        /// which the error test relies on.
        /// </summary>
        public HomeTests() => server.Add("catalog/categories", Catalog);

        /// <summary>
        /// Navigation entries are the buttons under homeNavGroups, so dividers are not counted;
        /// Lessons returns button names, which carry the lesson id.
        /// </summary>
        static Button[] Items(ViewerScene s) => All(s.Q("homeNavGroups")).OfType<Button>().ToArray();
        static string[] Lessons(ViewerScene s) => All(s.Q("homeLessons")).OfType<Button>().Select(b => b.name).ToArray();
        static bool HomeShown(ViewerScene s) => !s.Q("homeScreen").ClassListContains("home-screen--hidden");

        ViewerScene Home()
        {
            var s = new ViewerScene(server, env: false, home: true);
            Frames();
            Assert.True(HomeShown(s));
            Assert.Equal("ĐANG CHỜ BÀI HỌC", s.Q<Label>("startStatus").text);
            return s;
        }

        [Fact] // issue 5: with no lesson asked for, the home screen lists the API's categories; selecting one highlights it and filters; a lesson opens
        public void ListsCategoriesSelectsAndOpensLesson()
        {
            var s = Home();
            Assert.True(PlayerLoopHost.RunUntil(() => Lessons(s).Length > 0));
            // Five entries for four categories: an extra leading entry, then the known codes in a
            // fixed order rather than the catalog's, and the unknown code shown as its raw text.
            Assert.Equal(new[] { "Tất cả học liệu", "Khoa học tự nhiên", "Cảnh 3D theo bài", "Sandbox & STEM 3D", "mystery" }, Items(s).Select(b => b.text));
            Assert.Equal(2, s.Q("homeNavGroups").Children().Count(c => c.ClassListContains("home-nav-divider")));
            // Lesson 4961 belongs to two categories yet is listed once.
            Assert.Equal(new[] { "homeLesson4961", "homeLesson4962", "homeLesson4963" }, Lessons(s));
            // Listing lessons fetches no space; only opening one does.
            Assert.Equal(0, server.Count("spaces/4961"));
            // Index 3 is the sandbox entry, since selecting it leaves only 4963, the one sandbox
            // lesson.
            Assert.True(PanelHost.Click(Items(s)[3]));
            Assert.Equal(new[] { false, false, false, true, false }, Items(s).Select(b => b.ClassListContains("home-nav-item--active")));
            Assert.Equal(new[] { "homeLesson4963" }, Lessons(s));
            Assert.True(PanelHost.Click(Items(s)[2]));
            Assert.True(PanelHost.Click(s.Q("homeLesson4961")));
            Frames();
            Assert.False(HomeShown(s));
            Assert.True(PlayerLoopHost.RunUntil(() => s.Q<Button>("startButton").enabledSelf));
            Assert.Equal((1, "Con thuyền"), (server.Count("spaces/4961"), s.Q<Label>("titleLabel").text));
            Assert.False(s.Q("startBackButton").ClassListContains("icon-button--hidden"));
        }

        [Fact] // issue 5: a failed catalog shows the error and retry, which reloads it; leaving a lesson (confirmed) returns home
        public void CatalogErrorRetriesAndLeavingLessonReturnsHome()
        {
            server.Add("catalog/categories", "oops", 500);
            var s = Home();
            var status = s.Q<Label>("homeNavStatus");
            Assert.Equal("Đang tải danh mục…", status.text);
            Assert.True(PlayerLoopHost.RunUntil(() => status.text == "Không tải được danh mục"));
            Assert.False(s.Q("homeNavRetry").ClassListContains("home-nav-retry--hidden"));
            server.Add("catalog/categories", Catalog);
            Assert.True(PanelHost.Click(s.Q("homeNavRetry")));
            Assert.True(PlayerLoopHost.RunUntil(() => Items(s).Length == 5));
            Assert.True(status.ClassListContains("home-nav-status--hidden") && s.Q("homeNavRetry").ClassListContains("home-nav-retry--hidden"));

            Assert.True(PanelHost.Click(s.Q("homeLesson4961")));
            Assert.True(PlayerLoopHost.RunUntil(() => s.Q<Button>("startButton").enabledSelf));
            Assert.True(PanelHost.Click(s.Q("startButton")));
            Assert.True(PanelHost.Click(s.Q("backButton")));
            Assert.Equal("RỜI BÀI HỌC", s.Q<Label>("confirmTitle").text);
            Assert.True(PanelHost.Click(s.Q("confirmOkButton")));
            // Two frames let the confirmed leave take effect before home is checked.
            Frames(2);
            Assert.True(HomeShown(s));
            Assert.True(PlayerLoopHost.RunUntil(() => Lessons(s).Length == 3));
        }
    }
}
