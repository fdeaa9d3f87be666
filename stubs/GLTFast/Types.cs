// Replacement for glTFast's small types (not served here): defer agent, settings, material property ids, logger, download provider, schema.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace GLTFast
{
    public interface IDeferAgent
    {
        bool ShouldDefer();
        bool ShouldDefer(float duration);
        Task BreakPoint();
        Task BreakPoint(float duration);
    }

    public enum AnimationMethod { None, Legacy }
    public enum SceneObjectCreation { Never, Always, WhenMultipleRootNodes }

    public class ImportSettings
    {
        public AnimationMethod AnimationMethod = AnimationMethod.Legacy;
        public bool GenerateMipMaps;
        public int AnisotropicFilterLevel = 1;
    }

    public class InstantiationSettings
    {
        public SceneObjectCreation SceneObjectCreation = SceneObjectCreation.WhenMultipleRootNodes;
        public float LightIntensityFactor = 1f;
        public bool SkinUpdateWhenOffscreen = true;
    }

    public readonly struct MeshResult
    {
        public readonly int meshIndex;
        public readonly int[] primitiveIndices, materialIndices;
        public readonly Mesh mesh;
        public MeshResult(int meshIndex, int[] primitiveIndices, int[] materialIndices, Mesh mesh)
        {
            this.meshIndex = meshIndex; this.primitiveIndices = primitiveIndices; this.materialIndices = materialIndices; this.mesh = mesh;
        }
    }

    public class GameObjectSceneInstance
    {
        public Transform SceneTransform { get; internal set; }
        public List<Camera> Cameras { get; } = new();
        public List<Light> Lights { get; } = new();
        public Animation LegacyAnimation { get; internal set; }
    }
}

namespace GLTFast.Materials
{
    public static class MaterialProperty
    {
        static int Id(string name) => Shader.PropertyToID(name);
        public static readonly int BaseColor = Id("baseColorFactor"), BaseColorTexture = Id("baseColorTexture"),
            BaseColorTextureScaleTransform = Id("baseColorTexture_ST"), BaseColorTextureRotation = Id("baseColorTexture_Rotation"),
            BaseColorTextureTexCoord = Id("baseColorTexture_texCoord"), Metallic = Id("metallicFactor"), RoughnessFactor = Id("roughnessFactor"),
            MetallicRoughnessMap = Id("metallicRoughnessTexture"), NormalTexture = Id("normalTexture"), NormalTextureScale = Id("normalTexture_scale"),
            OcclusionTexture = Id("occlusionTexture"), OcclusionTextureStrength = Id("occlusionTexture_strength"),
            EmissiveFactor = Id("emissiveFactor"), EmissiveTexture = Id("emissiveTexture"), AlphaCutoff = Id("alphaCutoff"),
            Cull = Id("_Cull"), Surface = Id("_Surface"), ZWrite = Id("_ZWrite");
    }
}

namespace GLTFast.Logging
{
    public interface ICodeLogger
    {
        void Error(string message);
        void Warning(string message);
        void Info(string message);
    }

    public class ConsoleLogger : ICodeLogger
    {
        public void Error(string message) => Debug.LogError("[glTF] " + message);
        public void Warning(string message) => Debug.LogWarning("[glTF] " + message);
        public void Info(string message) => Debug.Log("[glTF] " + message);
    }
}

namespace GLTFast.Loading
{
    public interface IDownload : IDisposable
    {
        bool Success { get; }
        string Error { get; }
        byte[] Data { get; }
    }

    public interface IDownloadProvider
    {
        Task<IDownload> RequestAsync(Uri url);
    }
}

namespace GLTFast.Schema
{
    /// <summary>
    /// Node keeps only name, mesh, skin, camera and children here, while glTFast's Node also
    /// carries translation, rotation, scale, matrix and extensions. Its Root likewise holds the
    /// meshes, materials, accessors and other glTF arrays besides nodes.
    /// </summary>
    public class Node { public string name; public int mesh = -1, skin = -1, camera = -1; public int[] children; }
    public class Root { public List<Node> Nodes { get; } = new(); }
}
