/*
 * Checks the decor the viewer builds around a lesson model, using the shared DecoratedLesson data
 * and helpers. Each test enters a fresh scene with Enter. It finds items under the SpaceDecor root
 * by names such as "DecorModel 101" and drives the mouse and keyboard with Point, Click, Press and
 * Frames. The tests cover building each decor kind, hover glow and hint text, selection and camera
 * focus on click, gestures that must not select, link filtering, and the action bar's link button
 * and how it follows the decor on screen.
 */
using System.Linq;
using GLTFast.Materials;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;
using static Viewer.Tests.Viewer.DecoratedLesson;

namespace Viewer.Tests.Viewer
{
    public sealed class DecorTests : DecoratedLessonTest
    {
        [Fact] // ViewerUI loads the lesson's decor after the model: each category built, unknown ones skipped
        public void DecorOfEachCategoryIsBuilt()
        {
            // Enter waits for the start button, presses it and waits for the start overlay to
            // hide, so these checks run against the entered scene.
            var s = Enter(server);
            var root = Decor(s).transform;
            // Only children named "Decor…" are compared, in order. There are four decor items and
            // hotspot 201. Decor 105 has no position and goes onto a model material. Decor 106 and
            // hotspot 202 have unknown types and must be skipped.
            Assert.Equal(new[] { "DecorModel 101", "DecorImage 102", "DecorVideo 103", "DecorText 104", "DecorIconMove 201" },
                Enumerable.Range(0, root.childCount).Select(i => root.GetChild(i).name).Where(n => n.StartsWith("Decor")));
            var model = Item(s, "DecorModel 101");
            // The model decor is loaded through its own RuntimeModelLoader and gets a MeshCollider
            // below it, so rays can hit its mesh.
            Assert.NotNull(model.GetComponent<RuntimeModelLoader>().Model);
            Assert.NotNull(model.GetComponentInChildren<MeshCollider>());
            var info = model.GetComponent<DecorInteractive>();
            // The title comes from the decor label, and the URL is the configured link with its
            // surrounding spaces trimmed.
            Assert.Equal(("Mái chèo", "https://viewer.example/l/1"), (info.Title, info.Url));
            // The space data places decor 101 at x 2, and the item ends up at x -2 in the scene.
            Assert.Equal(new Vector3(-2, 0, 0), model.transform.position);
            var image = Item(s, "DecorImage 102");
            // The served poster is 64×32, so a width of 64 shows the image decor's material really
            // carries it as base colour.
            Assert.Equal(64, image.GetComponent<MeshRenderer>().sharedMaterial.GetTexture(MaterialProperty.BaseColorTexture).width);
            Assert.True(image.GetComponent<BoxCollider>().isTrigger);
            // The hotspot icon has no collider, so it offers nothing to a physics ray.
            Assert.Null(Item(s, "DecorIconMove 201").GetComponent<Collider>());
            Assert.True(Item(s, "DecorVideo 103").GetComponent<DecorVideo>().IsDone);
            var text = Item(s, "DecorText 104").GetComponent<TextMesh>();
            Assert.Equal(("Thân thuyền", Color.red), (text.text, text.color));
            // Worked number: font size 0.3 × 10 / 64 = 0.046875, compared to five decimal places.
            Assert.Equal(0.3f * 10 / 64, text.characterSize, 5);
            // Decor 105 has no coordinates. It puts the 64-wide poster on the lesson model's
            // material named "Hull", which keeps its name.
            var hull = s.Loader.Model.GetComponentInChildren<Renderer>().sharedMaterial;
            Assert.Equal(("Hull", 64), (hull.name, hull.GetTexture(MaterialProperty.BaseColorTexture).width));
            // Counting server requests shows that oar.glb was fetched only once.
            Assert.Equal(1, server.Count("files/oar.glb"));
        }

        [Fact] // hover: the model under the mouse glows and the hint follows; images never hover; leaving restores the colour
        public void HoverOutlinesModelAndShowsHint()
        {
            var s = Enter(server);
            var oar = Item(s, "DecorModel 101");
            var mat = oar.GetComponentInChildren<Renderer>().sharedMaterial;
            // The emissive colour is saved first, so the glow can be checked as an exact added
            // offset and its removal as an exact return.
            var before = mat.GetColor(MaterialProperty.EmissiveFactor);
            Point(OnScreen(s, oar.transform.position));
            Frames();
            Assert.Same(oar.GetComponent<DecorInteractive>(), Decor(s).Hovered);
            // The glow adds (0.12, 0.25, 0.5) to the emissive factor and leaves alpha unchanged.
            Assert.Equal(before + new Color(0.12f, 0.25f, 0.5f, 0f), mat.GetColor(MaterialProperty.EmissiveFactor));
            var hint = s.Q<Label>("decorHint");
            Assert.Equal((false, "Click để xem chi tiết"), (hint.ClassListContains("decor-hint--hidden"), hint.text));
            // Moving onto the image ends the oar's hover. Images never hover, so Hovered becomes
            // null, the colour returns and the hint hides.
            Point(OnScreen(s, Item(s, "DecorImage 102").transform.position));
            Frames();
            Assert.Null(Decor(s).Hovered);
            Assert.Equal(before, mat.GetColor(MaterialProperty.EmissiveFactor));
            Assert.True(hint.ClassListContains("decor-hint--hidden"));
            // The video decor does hover, and it has its own hint text.
            Point(OnScreen(s, Item(s, "DecorVideo 103").transform.position));
            Frames();
            Assert.Equal("Click để phát video", hint.text);
        }

        [Fact] // click: a model is selected and focused, then its action bar shows; an image is focused unselected; Esc and empty space clear
        public void ClickSelectsAndFocuses()
        {
            var s = Enter(server);
            var oar = Item(s, "DecorModel 101");
            SelectAndWaitBar(s, oar);
            Assert.Same(oar.GetComponent<DecorInteractive>(), Decor(s).Selected);
            // The camera starts at (0,0,6) and the oar sits at (-2,0,0), about 6.32 apart, so a
            // distance under 5 proves the focus moved the camera closer.
            Assert.True(s.Orbit.IsSettled);
            Near(new Vector2(0.5f, 0.5f), s.Camera.WorldToViewportPoint(oar.transform.position), 0.01f);
            Assert.True(Vector3.Distance(s.Camera.transform.position, oar.transform.position) < 5f);
            // This oar has a link, so only the link button shows and the info and fullscreen
            // buttons stay hidden.
            Assert.Equal(new[] { DisplayStyle.Flex, DisplayStyle.None, DisplayStyle.None },
                new[] { "decorLinkButton", "decorInfoButton", "decorFullscreenButton" }.Select(n => s.Q(n).style.display.value));
            Press(Key.Escape);
            Assert.Null(Decor(s).Selected);
            Assert.True(s.Q("decorActions").ClassListContains("decor-actions--hidden"));

            var image = Item(s, "DecorImage 102");
            Click(OnScreen(s, image.transform.position));
            Assert.Null(Decor(s).Selected);
            // An unselected image brings up no bar to wait for, so the test waits for the orbit to
            // settle instead.
            Assert.True(PlayerLoopHost.RunUntil(() => s.Orbit.IsSettled, 3f));
            Near(new Vector2(0.5f, 0.5f), s.Camera.WorldToViewportPoint(image.transform.position), 0.01f);
            Click(OnScreen(s, oar.transform.position));
            // The point (5,5) near the screen corner hits nothing, and clicking empty space clears
            // the selection made just before.
            Click(new Vector2(5, 5));
            Assert.Null(Decor(s).Selected);
        }

        [Theory] // gestures that are not clicks: a drag, a long press, a press that starts on the UI
        [InlineData("drag")]
        [InlineData("long")]
        [InlineData("ui")]
        public void NonClicksDoNotSelect(string gesture)
        {
            var s = Enter(server);
            var oar = Item(s, "DecorModel 101");
            // The UI case opens the settings drawer and moves the oar 6 units along the camera ray
            // through the drawer's centre, so the oar lies behind the drawer on screen. The y
            // value is flipped because worldBound counts down from the top.
            if (gesture == "ui")
            {
                Assert.True(PanelHost.Click(s.Q("settingsButton")));
                var drawer = s.Q("settingsDrawer").worldBound;
                var ray = s.Camera.ScreenPointToRay(new Vector2(drawer.center.x, Screen.height - drawer.center.y));
                oar.transform.position = ray.origin + ray.direction * 6f;
            }
            var p = OnScreen(s, oar.transform.position);
            Point(p);
            // Behind the drawer the oar must not hover. For the other gestures it must hover, so a
            // missing selection is due to the gesture alone.
            Assert.Equal(gesture != "ui", Decor(s).Hovered != null);
            InputHost.SetMouseButton(0, true);
            // A long press holds the button for 40 frames, and the other gestures for one.
            Frames(gesture == "long" ? 40 : 1);
            // The drag goes 30 pixels right and back, so the release lands on the press point and
            // only the movement in between marks it as a drag.
            if (gesture == "drag") { Point(p + new Vector2(30, 0)); Point(p); }
            InputHost.SetMouseButton(0, false);
            Frames();
            Assert.Null(Decor(s).Selected);
        }

        /// <summary>
        /// Clicks the item, then waits up to 3 seconds for the action bar to lose its hidden class,
        /// failing the test if it doesn't.
        /// </summary>
        static void SelectAndWaitBar(ViewerScene s, GameObject item)
        {
            Click(OnScreen(s, item.transform.position));
            Assert.True(PlayerLoopHost.RunUntil(() => !s.Q("decorActions").ClassListContains("decor-actions--hidden"), 3f));
        }

        [Theory] // bad link: anything but an absolute http(s) url is dropped, so the bar offers pick-up instead of the link
        [InlineData("javascript:alert(1)")]
        [InlineData("viewer.example/l/1")]
        public void BadLinkIsIgnored(string link)
        {
            // Edits decor 101's config to carry the bad link and registers the space path again
            // with it before entering.
            var space = Space();
            space["decor"][0]["confixExpanded"] = Newtonsoft.Json.JsonConvert.SerializeObject(new { isShow = true, linkUrlDecor = link });
            server.Add("spaces/4961", space.ToString());
            var s = Enter(server);
            var oar = Item(s, "DecorModel 101");
            // A script scheme and a URL without a scheme both leave HasLink false.
            Assert.False(oar.GetComponent<DecorInteractive>().HasLink);
            SelectAndWaitBar(s, oar);
            Assert.Equal((DisplayStyle.None, DisplayStyle.Flex), (s.Q("decorLinkButton").style.display.value, s.Q("decorInfoButton").style.display.value));
        }

        [Fact] // the link button opens the decor's link (once per second); the bar sits over the decor and hides when it is behind the camera
        public void LinkButtonOpensOnceAndBarTracksDecor()
        {
            var s = Enter(server);
            var oar = Item(s, "DecorModel 101");
            SelectAndWaitBar(s, oar);
            var bar = s.Q("decorActions");
            // Panel turns the decor's world position into panel units. The bar's left must match
            // that x, and its top must lie at least 12 units above the decor's y.
            var at = Panel(s, oar.transform.position);
            Assert.Equal(at.x, bar.style.left.value.value, 0);
            Assert.InRange(bar.style.top.value.value, 0f, at.y - 12f);
            var link = s.Q("decorLinkButton");
            Assert.True(PanelHost.Click(link));
            // Two clicks in a row open the link only once.
            Assert.True(PanelHost.Click(link));
            Assert.Equal(new[] { "https://viewer.example/l/1" }, Application.OpenedUrls);
            // After 61 frames a third click opens it again, giving two entries.
            Frames(61);
            Assert.True(PanelHost.Click(link));
            Assert.Equal(2, Application.OpenedUrls.Count);
            var placed = oar.transform.position;
            // Three units behind the camera the decor is off screen, so the bar hides. Putting the
            // decor back shows the bar again.
            oar.transform.position = s.Camera.transform.position - s.Camera.transform.forward * 3f;
            Frames();
            Assert.True(bar.ClassListContains("decor-actions--hidden"));
            oar.transform.position = placed;
            Frames();
            Assert.False(bar.ClassListContains("decor-actions--hidden"));
        }
    }
}
