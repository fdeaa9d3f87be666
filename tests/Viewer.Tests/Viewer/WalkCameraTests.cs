/*
 * Checks the walking camera against plain box colliders that serve as floors, platforms and walls.
 * A scene comes either from a served lesson whose walk controls start it, or directly from a local
 * GLB with the walk controller entered at a given eye point. Key and mouse input go through
 * InputHost, and time advances by player-loop steps of a sixtieth of a second. Positions are
 * checked against eye height above the top of the nearest box. The constructor and Dispose reset
 * the player loop; Dispose also removes the temp directory and any server a test created.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;

namespace Viewer.Tests.Viewer
{
    public sealed class WalkCameraTests : IDisposable
    {
        /// <summary>
        /// 1.625 in all. On a floor box centred at y -0.1 with height 0.2 the top is y 0, so the
        /// camera rests at y 1.625; on the platform with top y 1 it rests at 2.625.
        /// </summary>
        const float Eye = 1.6f + 0.025f; // eye height + skin width above the floor
        readonly string dir = Directory.CreateTempSubdirectory("viewer-walk-").FullName;
        LocalServer server;
        ViewerScene scene;

        public WalkCameraTests() { PlayerLoopHost.Reset(); PlayerLoopHost.Install(); }
        public void Dispose() { PlayerLoopHost.Reset(); server?.Dispose(); Directory.Delete(dir, true); }

        Transform Cam => scene.Camera.transform;

        /// <summary>
        /// Only a collider is added, with size as full extents around the centre.
        /// </summary>
        static void Box(Vector3 center, Vector3 size)
        {
            var go = new GameObject("Box");
            go.transform.position = center;
            go.AddComponent<BoxCollider>().size = size;
        }

        /// <summary>
        /// Runs about seconds × 60 steps; because of float accumulation, 1 s gives roughly 60
        /// frames.
        /// </summary>
        static void Frames(float seconds) { for (float t = 0; t < seconds; t += 1f / 60) PlayerLoopHost.Step(); }

        /// <summary>
        /// The extra 0.1 s after release gives the controller frames in which to see the key go up
        /// before the next assertion.
        /// </summary>
        static void Hold(Key key, float seconds) { InputHost.SetKey(key, true); Frames(seconds); InputHost.SetKey(key, false); Frames(0.1f); }

        /// A scene without UI, the lesson model loaded, walking entered at eye looking at look (the joins ViewerUI makes).
        void Enter(Vector3 eye, Vector3 look)
        {
            // No server, UI or environment: the model is written to the temp directory and loaded
            // from the file.
            scene = new ViewerScene(null, ui: false, env: false);
            string path = Path.Combine(dir, "boat.glb");
            File.WriteAllBytes(path, Lesson.Glb());
            scene.Loader.Load(path, true);
            Assert.True(PlayerLoopHost.RunUntil(() => scene.Loader.IsDone));
            scene.Walk.WalkOnly = true;
            // default is the cancellation token, and Run drives the task until it finishes.
            Assert.True(PlayerLoopHost.Run(scene.Walk.EnterAtAsync(eye, look, default).AsTask()));
            Assert.True(scene.Walk.IsActive);
        }

        [Fact]
        public void WalkLessonStandsOnTheFloorWalksAfterStartAndStopsAtAWall()
        {
            Box(new Vector3(0, -0.1f, 0), new Vector3(30, 0.2f, 30));
            Box(new Vector3(0, 1.5f, 6), new Vector3(30, 3, 0.2f));
            // The controls set a speed of 3 and a camera height of 1.7, so on the floor top y 0
            // the expected height is 1.7 + 0.025 = 1.725.
            server = Lesson.Serve(Lesson.Space(controls: "{\"controlsType\":2,\"controlsConfig\":{\"speedFps\":3,\"cameraHeight\":1.7,\"initialView\":{\"position\":[-3,5,-3],\"target\":[-3,1.7,5]}}}"));
            scene = new ViewerScene(server, env: false);
            var start = scene.Q<Button>("startButton");
            Assert.True(PlayerLoopHost.RunUntil(() => start.enabledSelf));
            Assert.True(scene.Walk.IsActive);
            Assert.False(scene.Orbit.enabled);
            Assert.True(Vector3.Distance(new Vector3(3, 1.725f, -3), Cam.position) < 0.01f, $"{Cam.position}");
            // Until Start is clicked, W must leave z at its starting -3.
            Hold(Key.W, 0.5f); // frozen until started
            Assert.Equal(-3f, Cam.position.z, 0.01f);
            PanelHost.Click(start);
            Hold(Key.W, 1f);
            // One second at 3 m/s from -3 would reach 0; the wider range allows for the ease-in.
            Assert.InRange(Cam.position.z, -1f, 0.2f); // 3 m/s, easing in
            Hold(Key.W, 4f);
            // The wall's near face is at 6 - 0.1 = 5.9, and the body must stop at least 0.25 short
            // of it.
            Assert.InRange(Cam.position.z, 5.4f, 5.9f - 0.25f);
            Assert.Equal(3f, Cam.position.x, 0.05f);
            Assert.Equal(1.725f, Cam.position.y, 0.05f);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void WalkingOffALedgeFallsToTheFloorBelowOrBackToTheLastSafeSpot(bool floorBelow)
        {
            // Without the lower floor, stepping past z 2 leaves nothing to stand on. With it, the
            // floor spans z 2 to 14 with its top at y 0.
            Box(new Vector3(3, 0.5f, -2), new Vector3(6, 1, 8)); // platform top y 1, edge at z 2
            if (floorBelow) Box(new Vector3(3, -0.1f, 8), new Vector3(6, 0.2f, 12));
            Enter(new Vector3(3, 5, 0), new Vector3(3, 1.6f, 10));
            // Dropped from y 5, the body lands on the platform at 1 + 1.625.
            Assert.Equal(1 + Eye, Cam.position.y, 0.01f);
            InputHost.SetKey(Key.W, true);
            Frames(2.5f);
            if (floorBelow)
            {
                Assert.Equal(Eye, Cam.position.y, 0.05f);
                Assert.True(Cam.position.z > 3f);
                return;
            }
            // With no floor below, the body returns to platform height somewhere between z -0.5
            // and the edge at 2.
            Assert.Equal(1 + Eye, Cam.position.y, 0.05f);
            float z = Cam.position.z;
            Assert.InRange(z, -0.5f, 2f);
            Frames(0.5f); // held after the respawn until the key is released
            Assert.Equal(z, Cam.position.z, 0.001f);
        }

        /// <summary>
        /// The wall box spans z 8.0 to 8.2, so clicking its face glides to z 7.5. Sky and drag
        /// inputs do not move the body, which stays at z 0.
        /// </summary>
        [Theory]
        [InlineData("floor", 3, 0, 5, 3, 5)]
        [InlineData("wall", 3, 1, 8, 3, 7.5f)]  // a wall: the floor half a metre out from it
        [InlineData("sky", 3, 5, 9, 3, 0)]
        [InlineData("drag", 3, 0, 5, 3, 0)]     // a drag looks around, it is no click
        public void ClickGlidesToTheFloorThere(string what, float x, float y, float z, float toX, float toZ)
        {
            Box(new Vector3(0, -0.1f, 0), new Vector3(30, 0.2f, 30));
            Box(new Vector3(0, 1.5f, 8.1f), new Vector3(30, 3, 0.2f));
            Enter(new Vector3(3, 5, 0), new Vector3(3, 5, 10));
            // The world point is projected to the screen, and the mouse is pressed and released
            // there with short gaps so the input system registers each change.
            Vector2 at = scene.Camera.WorldToScreenPoint(new Vector3(x, y, z));
            InputHost.SetMousePosition(at);
            Frames(0.05f);
            InputHost.SetMouseButton(0, true);
            Frames(0.05f);
            if (what == "drag") { InputHost.SetMousePosition(at + new Vector2(80, 0)); Frames(0.05f); }
            InputHost.SetMouseButton(0, false);
            // One step after release lets the click be handled before IsGliding is read.
            PlayerLoopHost.Step();
            Assert.Equal(what is "floor" or "wall", scene.Walk.IsGliding);
            Assert.True(PlayerLoopHost.RunUntil(() => !scene.Walk.IsGliding, 3f));
            Assert.True(Vector3.Distance(new Vector3(toX, Eye, toZ), Cam.position) < 0.05f, $"{Cam.position}");
            // Only the drag case may turn the heading more than 5° away from +z; clicks keep the
            // view direction.
            Assert.Equal(what == "drag", Vector3.Angle(Vector3.forward, new Vector3(Cam.forward.x, 0, Cam.forward.z)) > 5f);
        }

        [Fact]
        public void SinkingThroughTheFloorPutsTheBodyBackOnASafeSpotAway()
        {
            Box(new Vector3(0, -0.1f, 0), new Vector3(30, 0.2f, 30));
            Enter(new Vector3(3, 5, 0), new Vector3(3, 1.6f, 10));
            Hold(Key.W, 2f);
            var sunk = Cam.position + Vector3.down * 0.6f;
            // Moving the camera 0.6 m down puts the body below the floor top.
            Cam.position = sunk;
            Frames(0.2f);
            // Within 0.2 s the body is back at eye height, behind the point where it sank, since
            // it had been walking toward +z.
            Assert.Equal(Eye, Cam.position.y, 0.05f);
            Assert.InRange(sunk.z - Cam.position.z, 0.9f, 5f); // at least four body radii back along the trail
        }
    }
}
