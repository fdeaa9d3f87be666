// Stand-in for Unity's UnityEngine.Mesh, MeshFilter, Renderer, MeshRenderer, SkinnedMeshRenderer and BoneWeight (nothing is
// drawn): vertex data, sub-meshes, blend shapes and bind poses kept as given; bounds, normals and world bounds computed for real.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine;
public struct BoneWeight {
    public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    public float weight0, weight1, weight2, weight3;
}

public sealed class Mesh : Object {
    Vector3[] verts = Array.Empty<Vector3>(), norms = Array.Empty<Vector3>();
    Vector4[] tans = Array.Empty<Vector4>();
    Color[] cols = Array.Empty<Color>();
    readonly Vector2[][] uvs = new Vector2[8][];
    BoneWeight[] weights = Array.Empty<BoneWeight>();
    Matrix4x4[] binds = Array.Empty<Matrix4x4>();
    readonly List<(int[] indices, MeshTopology topology)> subs = new List<(int[], MeshTopology)> { (Array.Empty<int>(), MeshTopology.Triangles) };
    readonly List<(string name, List<(float weight, Vector3[] dv, Vector3[] dn, Vector3[] dt)> frames)> shapes =
        new List<(string, List<(float, Vector3[], Vector3[], Vector3[])>)>();
    bool readable = true;
    internal int version; // bumped when positions or indices change (colliders rebuild)
    TriangleTree tree;
    int treeVersion = -1;
    // Triangles of the mesh for ray and overlap tests (built once per change, shared by its MeshColliders).
    internal TriangleTree ColliderTree() {
        if (tree != null && treeVersion == version) return tree;
        var idx = new List<int>();
        foreach (var s in subs) {
            if (s.topology != MeshTopology.Triangles) continue;
            for (int i = 0; i + 2 < s.indices.Length; i += 3) {
                int a = s.indices[i], b = s.indices[i + 1], c = s.indices[i + 2];
                bool ok = a < verts.Length && b < verts.Length && c < verts.Length;
                idx.Add(ok ? a : 0); idx.Add(ok ? b : 0); idx.Add(ok ? c : 0);
            }
        }
        treeVersion = version;
        return tree = new TriangleTree(verts, idx.ToArray());
    }
    public Mesh() { name = ""; }
    static T[] Copy<T>(T[] a) => a == null ? Array.Empty<T>() : (T[])a.Clone();
    public int vertexCount => verts.Length;
    /// <summary>
    /// Always true in this stub, since nothing ever sets readable to false; in Unity, isReadable is
    /// false for a mesh whose data was uploaded with UploadMeshData(true) or imported without
    /// Read/Write enabled.
    /// </summary>
    public bool isReadable => readable;
    public IndexFormat indexFormat { get; set; }
    public Bounds bounds { get; set; }
    public Vector3[] vertices { get => Copy(verts); set { verts = Copy(value); version++; } }
    /// <summary>
    /// Arrays of any length are stored here, and the same holds for tangents, colors, uv and uv2;
    /// Unity logs an error and ignores a per-vertex array whose length differs from vertexCount.
    /// </summary>
    public Vector3[] normals { get => Copy(norms); set => norms = Copy(value); }
    public Vector4[] tangents { get => Copy(tans); set => tans = Copy(value); }
    public Color[] colors { get => Copy(cols); set => cols = Copy(value); }
    public Vector2[] uv { get => Copy(uvs[0]); set => uvs[0] = Copy(value); }
    public Vector2[] uv2 { get => Copy(uvs[1]); set => uvs[1] = Copy(value); }
    public BoneWeight[] boneWeights { get => Copy(weights); set => weights = Copy(value); }
    public Matrix4x4[] bindposes { get => Copy(binds); set => binds = Copy(value); }
    public int bindposeCount => binds.Length;
    public bool HasVertexAttribute(VertexAttribute a) {
        switch (a) {
            case VertexAttribute.Position: return verts.Length > 0;
            case VertexAttribute.Normal: return norms.Length > 0;
            case VertexAttribute.Tangent: return tans.Length > 0;
            case VertexAttribute.Color: return cols.Length > 0;
            case VertexAttribute.BlendWeight:
            case VertexAttribute.BlendIndices: return weights.Length > 0;
            default: var u = uvs[a - VertexAttribute.TexCoord0]; return u != null && u.Length > 0;
        }
    }
    public int subMeshCount {
        get => subs.Count;
        set {
            while (subs.Count > Math.Max(value, 0)) subs.RemoveAt(subs.Count - 1);
            while (subs.Count < value) subs.Add((Array.Empty<int>(), MeshTopology.Triangles));
            version++;
        }
    }
    public int[] triangles {
        get {
            var all = new List<int>();
            foreach (var s in subs) if (s.topology == MeshTopology.Triangles) all.AddRange(s.indices);
            return all.ToArray();
        }
        set { subMeshCount = 1; SetTriangles(value, 0); }
    }
    public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) {
        if (submesh < 0 || submesh >= subs.Count) throw new IndexOutOfRangeException("Mesh.SetIndices: sub-mesh index out of range.");
        // Indices are stored without a check against vertexCount, whereas Unity logs an error for
        // triangles that reference out-of-bounds vertices; ColliderTree later turns such a
        // triangle into index 0.
        var copy = Copy(indices);
        if (baseVertex != 0) for (int i = 0; i < copy.Length; i++) copy[i] += baseVertex;
        subs[submesh] = (copy, topology);
        version++;
        if (calculateBounds) RecalculateBounds();
    }
    public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
        SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
    public uint GetIndexCount(int submesh) => (uint)subs[submesh].indices.Length;
    public void RecalculateBounds() {
        if (verts.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
        Vector3 min = verts[0], max = verts[0];
        foreach (var v in verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
        var b = new Bounds();
        b.SetMinMax(min, max);
        bounds = b;
    }
    public int blendShapeCount => shapes.Count;
    /// <summary>
    /// Unlike Unity, nothing checks that the delta arrays match vertexCount or that frame weights
    /// increase; frames are appended in call order.
    /// </summary>
    public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents) {
        int i = GetBlendShapeIndex(shapeName);
        if (i < 0) { shapes.Add((shapeName, new List<(float, Vector3[], Vector3[], Vector3[])>())); i = shapes.Count - 1; }
        shapes[i].frames.Add((frameWeight, Copy(deltaVertices), deltaNormals == null ? null : Copy(deltaNormals), deltaTangents == null ? null : Copy(deltaTangents)));
    }
    public int GetBlendShapeIndex(string blendShapeName) => shapes.FindIndex(s => s.name == blendShapeName);
    public int GetBlendShapeFrameCount(int shapeIndex) => shapes[shapeIndex].frames.Count;
    public void GetBlendShapeFrameVertices(int shapeIndex, int frameIndex, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents) {
        var f = shapes[shapeIndex].frames[frameIndex];
        Fill(f.dv, deltaVertices); Fill(f.dn, deltaNormals); Fill(f.dt, deltaTangents);
    }
    static void Fill(Vector3[] from, Vector3[] to) {
        if (to == null) return;
        for (int i = 0; i < to.Length; i++) to[i] = from != null && i < from.Length ? from[i] : Vector3.zero;
    }
    // World AABB of a local box through a matrix (rotation/scale aware).
    internal static Bounds TransformBounds(Matrix4x4 m, Bounds b) {
        var c = m.MultiplyPoint3x4(b.center);
        var e = b.extents;
        var x = Mathf.Abs(m.m00) * e.x + Mathf.Abs(m.m01) * e.y + Mathf.Abs(m.m02) * e.z;
        var y = Mathf.Abs(m.m10) * e.x + Mathf.Abs(m.m11) * e.y + Mathf.Abs(m.m12) * e.z;
        var z = Mathf.Abs(m.m20) * e.x + Mathf.Abs(m.m21) * e.y + Mathf.Abs(m.m22) * e.z;
        return new Bounds(c, new Vector3(x, y, z) * 2f);
    }
}

public sealed class MeshFilter : Component {
    public Mesh sharedMesh { get; set; }
}

public class Renderer : Component {
    Material[] mats = Array.Empty<Material>();
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    public Material sharedMaterial {
        get => mats.Length > 0 ? mats[0] : null;
        set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; }
    }
    public Material[] sharedMaterials {
        get => (Material[])mats.Clone();
        set => mats = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
    }
    internal virtual bool TryLocalBounds(out Bounds b) { b = default; return false; }
    internal virtual Transform BoundsSpace => transform;
    public virtual Bounds localBounds {
        get => TryLocalBounds(out var b) ? b : new Bounds(Vector3.zero, Vector3.zero);
        set { }
    }
    public Bounds bounds => TryLocalBounds(out var b)
        ? Mesh.TransformBounds(BoundsSpace.localToWorldMatrix, b)
        : new Bounds(transform.position, Vector3.zero);
}

public class MeshRenderer : Renderer {
    Bounds? custom;
    internal override bool TryLocalBounds(out Bounds b) {
        if (custom.HasValue) { b = custom.Value; return true; }
        var filter = GetComponent<MeshFilter>();
        var mesh = filter != null ? filter.sharedMesh : null;
        b = mesh != null ? mesh.bounds : default;
        return mesh != null;
    }
    public override Bounds localBounds { get => base.localBounds; set => custom = value; }
}

public class SkinnedMeshRenderer : Renderer {
    Bounds? custom;
    float[] weights = Array.Empty<float>();
    public Mesh sharedMesh { get; set; }
    public Transform[] bones { get; set; } = Array.Empty<Transform>();
    public Transform rootBone { get; set; }
    public bool updateWhenOffscreen { get; set; }
    /// <summary>
    /// updateWhenOffscreen is only stored: bounds always come from localBounds or the mesh bounds,
    /// never from the posed bones as Unity computes them when it is set.
    /// </summary>
    internal override bool TryLocalBounds(out Bounds b) {
        b = custom ?? (sharedMesh != null ? sharedMesh.bounds : default);
        return custom.HasValue || sharedMesh != null;
    }
    internal override Transform BoundsSpace => rootBone != null ? rootBone : transform;
    public override Bounds localBounds { get => base.localBounds; set => custom = value; }
    public float GetBlendShapeWeight(int index) => index >= 0 && index < weights.Length ? weights[index] : 0f;
    public void SetBlendShapeWeight(int index, float value) {
        if (index < 0 || sharedMesh == null || index >= sharedMesh.blendShapeCount) return;
        if (weights.Length < sharedMesh.blendShapeCount) Array.Resize(ref weights, sharedMesh.blendShapeCount);
        weights[index] = value;
    }
}
