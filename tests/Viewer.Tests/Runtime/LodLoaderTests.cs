/*
 * Tests for GltfLodLoader swapping texture and mesh detail levels. Each test writes hi.glb (64 px
 * texture, 10-triangle meshes) and mid.glb (16 px texture, 4-triangle meshes) into its own temp
 * directory. Load then builds a root GLB whose NEEDLE_progressive extensions point at those files
 * and opens it through LoadedModel. Apply sets Quality and runs ApplyAsync through the player
 * loop, after which the tests check the counters, Problems and which assets the material, filters
 * and renderers hold.
 */
using System;
using System.IO;
using System.Linq;
using GltfLod;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Viewer.Tests.Runtime
{
    public class LodLoaderTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so every test gets its own directory, deleted with
        /// its contents in Dispose.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("testr-lod-").FullName;

        public LodLoaderTests()
        {
            PlayerLoopHost.Reset();
            PlayerLoopHost.Install();
            File.WriteAllBytes(Path.Combine(dir, "hi.glb"), LodFile(64, 10));
            File.WriteAllBytes(Path.Combine(dir, "mid.glb"), LodFile(16, 4));
        }

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// Builds the NEEDLE_progressive extension: level files give only a guid, while the root
        /// adds lods entries that point at those files.
        /// </summary>
        static object P(string guid, params object[] lods) => new { NEEDLE_progressive = new { guid, lods } };

        /// <summary>
        /// Mesh(triangles) writes triangles × 3 indices, so 10 triangles give the 30 and 4 give the
        /// 12 that the root's indexCount entries state.
        /// </summary>
        static byte[] LodFile(int size, int triangles)
        {
            var g = new Glb();
            g.Texture(size, size, new { extensions = P("t") });
            g.Mesh(triangles, extensions: P("m0"));
            g.Mesh(triangles, skinned: true, extensions: P("m1"));
            return g.ToBytes();
        }

        // Root model: a 4x4 texture with 64/16 px levels, on the material of every mesh.
        (LoadedModel, GltfLodLoader) Load(Action<Glb> meshes)
        {
            var g = new Glb();
            // wrapS 33071 on the root's sampler is what later shows up as TextureWrapMode.Clamp on
            // the 64 px texture swapped in.
            g.Texture(4, 4, new { sampler = 0, extensions = P("t", new { path = "hi.glb", width = 64, height = 64 }, new { path = "mid.glb", width = 16, height = 16 }) });
            g.Add("samplers", new { wrapS = 33071 });
            g.Add("materials", JObject.Parse("{'pbrMetallicRoughness':{'baseColorTexture':{'index':0}}}"));
            meshes(g);
            var uri = new Uri(Path.Combine(dir, "root.glb")).AbsoluteUri;
            var m = new LoadedModel(g.ToBytes(), uri);
            return (m, new GltfLodLoader(m.Import, m.Root, m.Glb.Json, uri));
        }

        static void Apply(GltfLodLoader lods, LodQuality quality)
        {
            lods.Quality = quality;
            PlayerLoopHost.Run(lods.ApplyAsync(default));
        }

        [Fact]
        public void QualitySwapsDetailedLevelsInAndRestoresTheRoot()
        {
            var (m, lods) = Load(g =>
            {
                g.Add("nodes", new { name = "Box", mesh = g.Mesh(1, 0, extensions: P("m0", new { path = "hi.glb", indexCount = 30 }, new { path = "mid.glb", indexCount = 12 })) });
                // Body is skinned to joint node 2 (Bone), so its level mesh must take over the
                // root mesh's bindposes, as checked below.
                g.Add("nodes", new { name = "Body", skin = 0, mesh = g.Mesh(1, 0, skinned: true, extensions: P("m1", new { path = "hi.glb", indexCount = 30 }, new { path = "mid.glb", indexCount = 12 })) });
                g.Add("nodes", new { name = "Bone" });
                g.Add("skins", new { joints = new[] { 2 } });
            });
            var mat = m.Import.GetMaterial(0);
            var filter = m.Node(0).GetComponent<MeshFilter>();
            var skinned = m.Node(1).GetComponent<SkinnedMeshRenderer>();
            Assert.True(lods.HasLods);

            Apply(lods, LodQuality.High);
            Assert.Empty(lods.Problems);
            Assert.Equal((3, 3, 1, 2), (lods.Total, lods.Completed, lods.TexturesChanged, lods.MeshesChanged));
            var texture = (Texture2D)mat.GetTexture("baseColorTexture");
            Assert.Equal((64, TextureWrapMode.Clamp), (texture.width, texture.wrapModeU));
            Assert.Equal((30u, 30u), (filter.sharedMesh.GetIndexCount(0), skinned.sharedMesh.GetIndexCount(0)));
            Assert.Equal(m.Import.GetMesh(1, 0).bindposes, skinned.sharedMesh.bindposes);
            var collider = m.Node(0).AddComponent<MeshCollider>(); // as walk mode adds them, on the mesh shown
            collider.sharedMesh = filter.sharedMesh;

            Apply(lods, LodQuality.Medium);
            Assert.Equal(16, mat.GetTexture("baseColorTexture").width);
            Assert.Equal((12u, 12u), (filter.sharedMesh.GetIndexCount(0), skinned.sharedMesh.GetIndexCount(0)));
            // The collider was pointed at the High mesh; after the switch it holds the Medium one
            // as well, so the collider follows the shown mesh.
            Assert.Same(filter.sharedMesh, collider.sharedMesh);

            Apply(lods, LodQuality.Low);
            // Low loads nothing (Total 0) but still counts the texture and both meshes as changed,
            // because each is put back to the importer's own object.
            Assert.Equal((0, 1, 2), (lods.Total, lods.TexturesChanged, lods.MeshesChanged));
            Assert.Same(m.Import.GetTexture(0), mat.GetTexture("baseColorTexture"));
            Assert.Same(m.Import.GetMesh(0, 0), filter.sharedMesh);
            Assert.Same(m.Import.GetMesh(1, 0), skinned.sharedMesh);
            Assert.Same(filter.sharedMesh, collider.sharedMesh);
        }

        [Fact]
        public void MaxTextureSizeSkipsLevelsAndBadLodFilesLandInProblems()
        {
            File.WriteAllText(Path.Combine(dir, "bad.glb"), "not a glb");
            var (m, lods) = Load(g =>
            {
                // Four single-level meshes: a file that does not exist, a guid hi.glb does not
                // hold (it has m0 and m1), a file that is not a GLB, and an indexCount of 3 where
                // hi.glb's m0 has 30.
                foreach (var (path, guid, count) in new[] { ("missing.glb", "m0", 30), ("hi.glb", "zz", 30), ("bad.glb", "m0", 30), ("hi.glb", "m0", 3) })
                    g.Add("nodes", new { mesh = g.Mesh(1, 0, extensions: P(guid, new { path, indexCount = count })) });
            });
            // The 64 px level exceeds 32 and is skipped, so the 16 px level from mid.glb is
            // applied instead.
            lods.MaxTextureSize = 32;

            Apply(lods, LodQuality.High);
            Assert.Equal((4, 4, 1, 0), (lods.Total, lods.Completed, lods.TexturesChanged, lods.MeshesChanged));
            Assert.Equal(16, m.Import.GetMaterial(0).GetTexture("baseColorTexture").width);
            Assert.Equal(new[] { "bad.glb", "hi.glb", "missing.glb" }, lods.Problems.Select(p => p.Split(' ')[0]).OrderBy(p => p));
            Assert.All(Enumerable.Range(0, 4), i => Assert.Same(m.Import.GetMesh(i, 0), m.Node(i).GetComponent<MeshFilter>().sharedMesh));
        }
    }
}
