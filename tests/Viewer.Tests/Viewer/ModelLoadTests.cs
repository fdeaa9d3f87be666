/*
 * Loads GLB files from a temporary directory into a ViewerScene built without server, UI or
 * environment. It checks where the model is placed under the loader, that animations play, how the
 * camera frames it, how nodes are looked up and how progressive LODs switch. Load writes the bytes
 * to disk, hands the path to the loader and steps the player loop until IsDone, so every test
 * reads the model only after loading ends. Dispose deletes the directory and everything written to
 * it.
 */
using System;
using System.IO;
using GltfLod;
using UnityEngine;
using Xunit;

namespace Viewer.Tests.Viewer
{
    public sealed class ModelLoadTests : IDisposable
    {
        readonly string dir = Directory.CreateTempSubdirectory("viewer-model-").FullName;
        readonly ViewerScene scene;

        public ModelLoadTests()
        {
            PlayerLoopHost.Reset();
            PlayerLoopHost.Install();
            scene = new ViewerScene(null, ui: false, env: false);
        }

        public void Dispose() { PlayerLoopHost.Reset(); Directory.Delete(dir, true); }

        GameObject Load(string file, byte[] bytes)
        {
            string path = Path.Combine(dir, file);
            File.WriteAllBytes(path, bytes);
            scene.Loader.Load(path, true);
            Assert.True(PlayerLoopHost.RunUntil(() => scene.Loader.IsDone));
            return scene.Loader.Model;
        }

        [Fact]
        public void LoadsFilePathPlaysAnimationsAndFramesTheModel()
        {
            scene.Orbit.UseLessonView = false; // as ViewerUI sets it for a lesson without an initial view
            var model = Load("boat.glb", Lesson.Glb());
            var center = model.GetComponentInChildren<Renderer>().bounds.center;
            var cam = scene.Camera.transform;
            // The camera must look at the center of the model's renderer bounds within 1°.
            Assert.True(Vector3.Angle(cam.forward, center - cam.position) < 1f, $"camera looks {cam.forward}, model at {center - cam.position}");
            Assert.Same(scene.Loader.transform, model.transform.parent);
            var hull = scene.Loader.FindNode(0, "");
            Assert.Equal("Hull", hull.name);
            Assert.Equal("Bob", Assert.Single(scene.Loader.Animations.Channels).Name);
            float y0 = hull.localPosition.y;
            // At the 1/60 s default step that the PerfHud average also assumes, 30 steps are half
            // a second, so Bob's 0→1 rise should be near 0.5.
            for (int i = 0; i < 30; i++) PlayerLoopHost.Step();
            Assert.InRange(hull.localPosition.y - y0, 0.3f, 0.7f);
        }

        /// <summary>
        /// FindNode takes the node at the index when the name is empty or matches it, otherwise the
        /// only node with that name; Part is on nodes 1 and 2, so a bad index with Part finds
        /// nothing.
        /// </summary>
        [Theory]
        [InlineData(0, "", "Hull")]
        [InlineData(3, "Mast", "Mast")]  // index and name agree
        [InlineData(9, "Mast", "Mast")]  // bad index: unique name
        [InlineData(1, "Mast", "Mast")]  // name differs at the index: by name
        [InlineData(9, "Part", null)]    // name not unique
        [InlineData(9, "Sail", null)]
        public void FindNodeByIndexElseUniqueName(int index, string name, string found)
        {
            Load("boat.glb", Lesson.Glb());
            Assert.Equal(found, scene.Loader.FindNode(index, name)?.name);
            if (found != null) Assert.True(scene.Loader.FindNode(index, name).IsChildOf(scene.Loader.Model.transform));
        }

        /// <summary>
        /// Builds a NEEDLE_progressive mesh extension: a guid plus the list of LOD files with their
        /// index counts.
        /// </summary>
        static object P(string guid, params object[] lods) => new { NEEDLE_progressive = new { guid, lods } };

        /// <summary>
        /// A standalone LOD file: one mesh with the given triangle count, tagged with the same guid
        /// m0 and no further levels.
        /// </summary>
        static byte[] LodFile(int triangles)
        {
            var g = new Glb();
            g.Mesh(triangles, extensions: P("m0"));
            return g.ToBytes();
        }

        [Fact]
        public void LodQualityPicksTheLevelAndLowRestoresTheRoot()
        {
            File.WriteAllBytes(Path.Combine(dir, "hi.glb"), LodFile(10));
            File.WriteAllBytes(Path.Combine(dir, "mid.glb"), LodFile(4));
            var g = new Glb();
            // The root mesh has 1 triangle (3 indices); its LOD list names hi.glb at 30 indices
            // (10 triangles) first, then mid.glb at 12 (4 triangles).
            g.Add("nodes", new { name = "Box", mesh = g.Mesh(1, extensions: P("m0", new { path = "hi.glb", indexCount = 30 }, new { path = "mid.glb", indexCount = 12 })) });
            scene.Loader.LodQuality = LodQuality.High;
            var filter = Load("root.glb", g.ToBytes()).GetComponentInChildren<MeshFilter>();
            // High loads the first listed level, so the filter's mesh reaches 30 indices.
            Assert.True(PlayerLoopHost.RunUntil(() => filter.sharedMesh.GetIndexCount(0) == 30));
            scene.Loader.LodQuality = LodQuality.Medium;
            Assert.True(PlayerLoopHost.RunUntil(() => filter.sharedMesh.GetIndexCount(0) == 12));
            scene.Loader.LodQuality = LodQuality.Low;
            // Low uses no LOD file and brings back the root's own 3 indices.
            Assert.True(PlayerLoopHost.RunUntil(() => filter.sharedMesh.GetIndexCount(0) == 3));
        }
    }
}
