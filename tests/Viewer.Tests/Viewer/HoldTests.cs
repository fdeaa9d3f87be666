/*
 * Checks picking a decor up and holding it in front of the camera. The constructor serves the
 * lesson with decor 101's link removed, so the action bar offers the info button. PickUp presses
 * that button after a click has selected the oar and the bar has shown. The camera's DecorHolder
 * tracks the held object. The tests check the locked state and HUD, drag and wheel input while
 * holding, and the oar's return on release.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;
using static Viewer.Tests.Viewer.DecoratedLesson;

namespace Viewer.Tests.Viewer
{
    public sealed class HoldTests : DecoratedLessonTest
    {
        public HoldTests() : base(NoLink()) { }

        static Newtonsoft.Json.Linq.JObject NoLink()
        {
            var space = Space();
            // With only isShow in the config, the oar has no link, so the bar shows the info
            // button.
            space["decor"][0]["confixExpanded"] = "{\"isShow\":true}";
            return space;
        }

        static bool Hidden(ViewerScene s) => s.Q("holdHud").ClassListContains("hold-hud--hidden");
        static float Distance(ViewerScene s, GameObject o) => Vector3.Distance(s.Camera.transform.position, o.transform.position);

        ViewerScene PickUp(out GameObject oar)
        {
            var s = Enter(server);
            oar = Item(s, "DecorModel 101");
            Click(OnScreen(s, oar.transform.position));
            Assert.True(PlayerLoopHost.RunUntil(() => !s.Q("decorActions").ClassListContains("decor-actions--hidden"), 3f));
            Assert.True(PanelHost.Click(s.Q("decorInfoButton")));
            return s;
        }

        [Fact] // the info button lifts the decor to the screen centre (camera and decor locked, HUD with its info); release flies it back
        public void PickUpHoldsInFrontAndReleaseReturns()
        {
            var s = PickUp(out var oar);
            var holder = s.Camera.GetComponent<DecorHolder>();
            Assert.Same(oar.GetComponent<DecorInteractive>(), holder.Held);
            // While holding, both orbiting and decor interaction are off, and the selection is
            // cleared.
            Assert.False(s.Orbit.enabled || Decor(s).Interactable);
            Assert.Null(Decor(s).Selected);
            Assert.False(Hidden(s));
            // The info text is the decor's HTML content with strong turned into b, the closing
            // paragraph into a newline and &amp; into &.
            Assert.Equal(("Mái chèo", "Đẩy <b>thuyền</b>\nđi & về"), (s.Q<Label>("holdInfoTitle").text, s.Q<Label>("holdInfoText").text));
            Assert.True(PanelHost.Click(s.Q("holdInfoButton")));
            Assert.False(s.Q("holdInfo").ClassListContains("info-panel--hidden"));
            Frames(30);
            var vp = s.Camera.WorldToViewportPoint(oar.transform.position);
            Assert.Equal(0.5f, vp.x, 3);
            // After 30 frames the oar sits at the horizontal centre and just below the vertical
            // centre.
            Assert.InRange(vp.y, 0.4f, 0.499f);
            // While held, every collider is off and every transform is on layer 31. After release
            // the colliders come back and the layer returns to 0.
            Assert.All(oar.GetComponentsInChildren<Collider>(), c => Assert.False(c.enabled));
            Assert.All(oar.GetComponentsInChildren<Transform>(), t => Assert.Equal(31, t.gameObject.layer));
            Assert.True(PanelHost.Click(s.Q("holdReleaseButton")));
            // The HUD hides and the orbit returns as soon as release is pressed, before the 30
            // frames of the flight back.
            Assert.True(Hidden(s) && s.Orbit.enabled);
            Frames(30);
            Assert.Null(holder.Held);
            Assert.Equal((new Vector3(-2, 0, 0), Quaternion.identity), (oar.transform.position, oar.transform.rotation));
            Assert.All(oar.GetComponentsInChildren<Collider>(), c => Assert.True(c.enabled));
            Assert.All(oar.GetComponentsInChildren<Transform>(), t => Assert.Equal(0, t.gameObject.layer));
            Assert.True(Decor(s).Interactable);
        }

        [Fact] // gestures while held: a drag rotates, the wheel zooms within its limits, Esc releases
        public void DragRotatesWheelZoomsEscReleases()
        {
            var s = PickUp(out var oar);
            Frames(30);
            var rotation = oar.transform.rotation;
            float start = Distance(s, oar);
            Point(new Vector2(300, 300));
            InputHost.SetMouseButton(0, true);
            Frames();
            Point(new Vector2(400, 300));
            InputHost.SetMouseButton(0, false);
            Frames(30);
            // The angle between the two rotations is 2·acos|dot| in degrees, and a 100-pixel drag
            // must turn the oar 90–110°.
            Assert.InRange(2f * Mathf.Acos(Mathf.Abs(Quaternion.Dot(rotation, oar.transform.rotation))) * Mathf.Rad2Deg, 90f, 110f);
            InputHost.Scroll(new Vector2(0, 1));
            Frames(30);
            // One wheel step inward brings the oar to 0.9 of its starting distance.
            Assert.Equal(start * 0.9f, Distance(s, oar), 2);
            // Twenty outward steps reach the far limit, where the distance stops at 2.5 times the
            // start.
            for (int i = 0; i < 20; i++) { InputHost.Scroll(new Vector2(0, -1)); Frames(); }
            Frames(30);
            Assert.Equal(start * 2.5f, Distance(s, oar), 2);
            Press(Key.Escape);
            Assert.True(Hidden(s));
            Frames(30);
            Assert.Null(s.Camera.GetComponent<DecorHolder>().Held);
        }
    }
}
