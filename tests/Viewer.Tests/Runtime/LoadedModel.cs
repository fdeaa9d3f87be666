// Test helper: loads a GLB as RuntimeModelLoader does (GltfImport.Load, GameObjectInstantiator under "Model" feeding a
// GltfSceneBinding, GlbBuffer over the same bytes) and builds its pointer clips with the importer's materials.
using System;
using System.Collections.Generic;
using GLTFast;
using GltfPointer;
using UnityEngine;
using Xunit;

namespace Viewer.Tests.Runtime
{
    /// <summary>
    /// Holds one loaded model; the constructor asserts the load, the scene instantiation and the
    /// GLB parse, so a test that gets an instance can rely on Import, Binding and Glb being filled.
    /// </summary>
    sealed class LoadedModel
    {
        public GltfImport Import = new();
        public GameObject Root = new("Model");
        public GameObjectInstantiator Instantiator;
        public GltfSceneBinding Binding;
        public GlbBuffer Glb;

        public LoadedModel(byte[] bytes, string uri = "file:///tmp/model.glb")
        {
            // PlayerLoopHost.Run drives the async call to its end and yields the bool it returned;
            // false fails the test here.
            Assert.True(PlayerLoopHost.Run(Import.Load(bytes, new Uri(uri), null, default)));
            Instantiator = new GameObjectInstantiator(Import, Root.transform);
            Binding = new GltfSceneBinding(Instantiator);
            Assert.True(PlayerLoopHost.Run(Import.InstantiateMainSceneAsync(Instantiator, default)));
            Assert.True(GlbBuffer.TryParse(bytes, out Glb));
        }

        public List<PointerAnimationClip> Clips(List<string> problems) =>
            PointerAnimationBuilder.Build(Glb, Binding, i => Import.GetMaterial(i), problems);

        public GameObject Node(int index) => Binding.GetNode(index);

        public static void Near(Vector4 expected, Vector4 actual)
        {
            // Vector3 and Color arguments convert to Vector4, so two Vector3 values compare with w
            // 0 on both sides; each component must be within 1e-4.
            for (var i = 0; i < 4; i++) Assert.True(Mathf.Abs(expected[i] - actual[i]) < 1e-4f, $"expected {expected}, got {actual}");
        }

        public static Vector4 Q(Quaternion q) => new(q.x, q.y, q.z, q.w);
    }
}
