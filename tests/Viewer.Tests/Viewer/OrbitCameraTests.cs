/*
 * Drives ViewerOrbitCamera with simulated mouse input and checks the resulting camera pose in
 * spherical terms around a target. Every input goes both to the input system through InputHost and
 * to the UI panel through PanelHost. Long runs of frames after each gesture let the camera come to
 * rest before View measures it. Open builds either a plain scene or, with lesson, a served lesson
 * whose initialView sets the orbit target. For a lesson it waits until the start overlay is hidden
 * before any input is sent.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;

namespace Viewer.Tests.Viewer
{
    public sealed class OrbitCameraTests : IDisposable
    {
        // The orbit's serialized lesson view (three.js target), in Unity axes.
        static readonly Vector3 Target = ViewerOrbitCamera.ThreeToUnity(new Vector3(0.168804f, 1.323995f, -0.195277f));
        LocalServer server;
        ViewerScene scene;

        public OrbitCameraTests() { PlayerLoopHost.Reset(); PlayerLoopHost.Install(); }
        public void Dispose() { PlayerLoopHost.Reset(); server?.Dispose(); }

        /// <summary>
        /// Without lesson the server field stays null and the scene has no UI.
        /// </summary>
        void Open(bool lesson = false)
        {
            if (lesson) server = Lesson.Serve(Lesson.Space(controls: "{\"controlsType\":1,\"controlsConfig\":{\"initialView\":{\"position\":[-30.57913,19.541985,29.67326],\"target\":[0.168804,1.323995,-0.195277]}}}"));
            scene = new ViewerScene(server, ui: lesson, env: false);
            PlayerLoopHost.Step();
            if (!lesson) return;
            var start = scene.Q<Button>("startButton");
            Assert.True(PlayerLoopHost.RunUntil(() => start.enabledSelf));
            PanelHost.Click(start);
            Assert.True(PlayerLoopHost.RunUntil(() => scene.Q("startOverlay").ClassListContains("start-overlay--hidden")));
        }

        /// (yaw, polar, distance) of the camera around a target, as the orbit measures them.
        (float yaw, float polar, float dist) View(Vector3? target = null)
        {
            // Yaw is the angle around Y from +Z toward +X, polar the angle down from +Y, and dist
            // the offset's length.
            var o = scene.Camera.transform.position - (target ?? Target);
            return (Mathf.Atan2(o.x, o.z) * Mathf.Rad2Deg, Mathf.Acos(o.y / o.magnitude) * Mathf.Rad2Deg, o.magnitude);
        }

        static void Frames(int n) { for (int i = 0; i < n; i++) PlayerLoopHost.Step(); }

        static void Drag(Vector2 from, Vector2 delta)
        {
            InputHost.SetMousePosition(from);
            PanelHost.PointerMove(from);
            Frames(1);
            InputHost.SetMouseButton(0, true);
            PanelHost.PointerDown(from, 0);
            Frames(1);
            // Moves in four equal steps of one frame each, ending at from + delta.
            for (int i = 1; i <= 4; i++) { InputHost.SetMousePosition(from + delta * i / 4); PanelHost.PointerMove(from + delta * i / 4); Frames(1); }
            InputHost.SetMouseButton(0, false);
            PanelHost.PointerUp(from + delta, 0);
            // Waits 180 frames after release so any easing has ended before measuring.
            Frames(180);
        }

        static void Wheel(Vector2 at, float notches)
        {
            for (int i = 0; i < Mathf.Abs(notches); i++)
            {
                InputHost.SetMousePosition(at);
                InputHost.Scroll(new Vector2(0, Mathf.Sign(notches)));
                // The panel wheel delta takes the opposite sign to the input scroll for the same
                // notch.
                PanelHost.Wheel(at, new Vector2(0, -Mathf.Sign(notches)));
                Frames(1);
            }
            Frames(180);
        }

        [Fact]
        public void DragRotatesAndWheelDollies()
        {
            Open();
            var v0 = View();
            Drag(new Vector2(640, 360), new Vector2(60, 40)); // 360°/screen height per pixel of yaw, half that of polar
            var v1 = View();
            Assert.Equal(v0.yaw + 30f, v1.yaw, 0.5f);
            Assert.Equal(v0.polar + 10f, v1.polar, 0.5f);
            Assert.Equal(v0.dist, v1.dist, 0.05f);
            Wheel(new Vector2(640, 360), 1);
            // One notch scales the distance by 0.95 to the power 10/3, about 0.843.
            Assert.Equal(v0.dist * Mathf.Pow(0.95f, 10f / 3f), View().dist, 0.05f);
        }

        [Theory]
        [InlineData("polar", 85f)]
        [InlineData("near", 7f)]
        [InlineData("far", 49f)]
        [InlineData("azimuth", 60f)]
        public void StaysWithinLimits(string limit, float expected)
        {
            Open();
            var at = new Vector2(640, 360);
            // The with expression copies the limits with only the azimuth bounds changed, and the
            // copy is assigned back.
            if (limit == "azimuth") scene.Orbit.CameraLimits = scene.Orbit.CameraLimits with { MinAzimuthAngle = -60f, MaxAzimuthAngle = 60f };
            // Each input overshoots its limit, e.g. 300 px of yaw at 0.5° per pixel is 150°, well
            // past 60°, so the value read is the limit itself.
            if (limit == "polar") Drag(at, new Vector2(0, 400));
            if (limit == "azimuth") Drag(at, new Vector2(300, 0));
            if (limit == "near") Wheel(at, 60);
            if (limit == "far") Wheel(at, -3);
            var v = View();
            Assert.Equal(expected, limit == "polar" ? v.polar : limit == "azimuth" ? v.yaw : v.dist, 0.1f);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FocusOnFitsBoundsFromCurrentSideOrFront(bool front)
        {
            Open();
            var b = new Bounds(new Vector3(5, 1, 5), Vector3.one * 6);
            // Direction from the box center to the camera and its pitch, both taken before
            // focusing.
            var from = (scene.Camera.transform.position - b.center).normalized;
            float pitch = Mathf.Asin(from.y);
            scene.Orbit.FocusOn(b, front ? Vector3.right : null);
            Frames(1);
            Assert.False(scene.Orbit.IsSettled);
            Assert.True(PlayerLoopHost.RunUntil(() => scene.Orbit.IsSettled));
            Frames(120);
            // With front given, the camera keeps its pitch but turns to the +X side; otherwise it
            // stays on its current side.
            var dir = front ? Vector3.right * Mathf.Cos(pitch) + Vector3.up * Mathf.Sin(pitch) : from;
            var offset = scene.Camera.transform.position - b.center;
            // Distance at which the box's bounding sphere, radius the extents' length (√27 ≈ 5.20
            // for this 6-unit cube), fits the vertical field of view, plus a 10% margin.
            float fit = b.extents.magnitude / Mathf.Sin(scene.Camera.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.1f;
            Assert.True(Vector3.Angle(dir, offset) < 1f, $"{offset} vs {dir}");
            Assert.Equal(fit, offset.magnitude, 0.1f);
            Assert.True(Vector3.Angle(scene.Camera.transform.forward, -offset) < 1f);
        }

        [Fact]
        public void PointerOverToolbarDoesNotOrbit()
        {
            Open(lesson: true);
            var r = scene.Q("settingsButton").worldBound;
            // worldBound is in panel space with y growing downwards, while input positions count y
            // from the bottom, hence Screen.height minus y.
            var button = new Vector2(r.center.x, Screen.height - r.center.y);
            var v0 = View();
            Drag(button, new Vector2(-100, -40));
            Wheel(button, 2);
            var v1 = View();
            Assert.True(Math.Abs(v1.yaw - v0.yaw) + Math.Abs(v1.polar - v0.polar) + Math.Abs(v1.dist - v0.dist) < 0.01f, $"{v0} -> {v1}");
            // A drag from open space still orbits: -100 px at 0.5° per pixel gives -50° of yaw.
            Drag(new Vector2(640, 300), new Vector2(-100, 0));
            Assert.Equal(v0.yaw - 50f, View().yaw, 0.5f);
        }
    }
}
