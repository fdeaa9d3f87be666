// Stand-in for Unity's UnityEngine.Shader and UnityEngine.Material (nothing is rendered): property ids, a small table of
// known shaders whose property lists decide HasProperty and defaults, values, textures, render queue.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine;
public sealed class Shader : Object {
    static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
    static readonly Dictionary<string, Shader> cache = new Dictionary<string, Shader>();
    // Render states the URP and Shader Graph materials carry.
    const string States = " _Surface:F _Blend:F _Cull:F=2 _CullMode:F=2 _AlphaClip:F _SrcBlend:F=1 _DstBlend:F _SrcBlendAlpha:F=1 _DstBlendAlpha:F _ZWrite:F=1 _ZTest:F=4 _AlphaToMask:F _QueueOffset:F _QueueControl:F=-1 _CastShadows:F=1 _ReceiveShadows:F=1";
    const string GltfPbr = "baseColorFactor:C=1,1,1,1 baseColorTexture:TT metallicFactor:F=1 roughnessFactor:F=1 metallicRoughnessTexture:TT normalTexture:TT normalTexture_scale:F=1 occlusionTexture:TT occlusionTexture_strength:F=1 emissiveFactor:C=0,0,0,1 emissiveTexture:TT alphaCutoff:F=0.5 transmissionFactor:F transmissionTexture:TT" + States;
    const string GltfUnlit = "baseColorFactor:C=1,1,1,1 baseColorTexture:TT alphaCutoff:F=0.5" + States;
    const string UrpUnlit = "_BaseMap:T _BaseMap_ST:V=1,1,0,0 _BaseColor:C=1,1,1,1 _Cutoff:F=0.5 _MainTex:T _MainTex_ST:V=1,1,0,0 _Color:C=1,1,1,1" + States;
    const string UrpLit = UrpUnlit + " _Smoothness:F=0.5 _Metallic:F _MetallicGlossMap:T _SpecColor:C=0.2,0.2,0.2,1 _SpecGlossMap:T _BumpScale:F=1 _BumpMap:T _OcclusionStrength:F=1 _OcclusionMap:T _EmissionColor:C=0,0,0,1 _EmissionMap:T _WorkflowMode:F=1 _SpecularHighlights:F=1 _EnvironmentReflections:F=1";
    const string Panoramic = "_Tint:C=0.5,0.5,0.5,0.5 _Exposure:F=1 _Rotation:F _MainTex:T _Mapping:F=1 _ImageType:F _MirrorOnBack:F _Layout:F";
    // name -> (properties, render queue)
    static readonly Dictionary<string, (string spec, int queue)> known = new Dictionary<string, (string, int)> {
        ["Universal Render Pipeline/Lit"] = (UrpLit, 2000),
        ["Universal Render Pipeline/Unlit"] = (UrpUnlit, 2000),
        ["Skybox/Panoramic"] = (Panoramic, 1000),
        ["Skybox/Cubemap"] = ("_Tint:C=0.5,0.5,0.5,0.5 _Exposure:F=1 _Rotation:F _Tex:T", 1000),
        ["Shader Graphs/glTF-pbrMetallicRoughness"] = (GltfPbr, 2000),
        ["Shader Graphs/glTF-unlit"] = (GltfUnlit, 2000),
        ["glTF/PbrMetallicRoughness"] = (GltfPbr, 2000),
        ["glTF/Unlit"] = (GltfUnlit, 2000),
        ["GUI/Text Shader"] = ("_MainTex:T _MainTex_ST:V=1,1,0,0 _Color:C=1,1,1,1", 3000),
    };
    internal readonly List<(int id, ShaderPropertyType type, Vector4 value)> properties = new List<(int, ShaderPropertyType, Vector4)>();
    readonly Dictionary<int, int> index = new Dictionary<int, int>();
    public int renderQueue { get; }
    Shader(string name, (string spec, int queue) def) {
        this.name = name;
        renderQueue = def.queue;
        foreach (var item in def.spec.Split(' ', StringSplitOptions.RemoveEmptyEntries)) {
            var parts = item.Split(':');
            var rest = parts[1].Split('=');
            var v = Vector4.zero;
            if (rest.Length > 1) {
                var n = Array.ConvertAll(rest[1].Split(','), s => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture));
                v = n.Length == 1 ? new Vector4(n[0], 0, 0, 0) : new Vector4(n[0], n[1], n[2], n[3]);
            }
            switch (rest[0]) {
                case "F": Add(parts[0], ShaderPropertyType.Float, v); break;
                case "C": Add(parts[0], ShaderPropertyType.Color, v); break;
                case "V": Add(parts[0], ShaderPropertyType.Vector, v); break;
                case "T": Add(parts[0], ShaderPropertyType.Texture, v); break;
                default: // texture with glTF transform properties
                    Add(parts[0], ShaderPropertyType.Texture, v);
                    Add(parts[0] + "_ST", ShaderPropertyType.Vector, new Vector4(1, 1, 0, 0));
                    Add(parts[0] + "_Rotation", ShaderPropertyType.Vector, Vector4.zero);
                    Add(parts[0] + "_texCoord", ShaderPropertyType.Float, Vector4.zero);
                    break;
            }
        }
    }
    void Add(string name, ShaderPropertyType type, Vector4 value) {
        int id = PropertyToID(name);
        if (index.ContainsKey(id)) return;
        index[id] = properties.Count;
        properties.Add((id, type, value));
    }
    internal bool Has(int id) => index.ContainsKey(id);
    internal bool TryGet(int id, out (int id, ShaderPropertyType type, Vector4 value) p) {
        bool ok = index.TryGetValue(id, out int i);
        p = ok ? properties[i] : default;
        return ok;
    }
    /// <summary>
    /// Only names in the known table resolve, and any other name gives null; Unity finds any shader
    /// that is included in the build.
    /// </summary>
    public static Shader Find(string name) {
        if (name == null) return null;
        lock (cache) {
            if (cache.TryGetValue(name, out var s) && s != null) return s;
            if (!known.TryGetValue(name, out var def)) return null;
            return cache[name] = new Shader(name, def);
        }
    }
    public static int PropertyToID(string name) {
        lock (ids) {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = 1000 + ids.Count;
            return id;
        }
    }
}

public class Material : Object {
    Shader shaderRef;
    readonly Dictionary<int, Vector4> numbers = new Dictionary<int, Vector4>();
    readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
    int queue = -1;
    public Material(Shader shader) { shaderRef = shader; name = ""; }
    public Shader shader { get => shaderRef; set => shaderRef = value; }
    public int renderQueue { get => queue >= 0 ? queue : shaderRef != null ? shaderRef.renderQueue : 2000; set => queue = value; }
    public bool HasProperty(int id) => shaderRef != null
        ? shaderRef.Has(id)
        : numbers.ContainsKey(id) || textures.ContainsKey(id);
    Vector4 Number(int id) => numbers.TryGetValue(id, out var v) ? v
        : shaderRef != null && shaderRef.TryGet(id, out var p) ? p.value : Vector4.zero;
    public void SetVector(int id, Vector4 value) => numbers[id] = value;
    public Vector4 GetVector(int id) => Number(id);
    public void SetColor(int id, Color c) => numbers[id] = new Vector4(c.r, c.g, c.b, c.a);
    public Color GetColor(int id) { var v = Number(id); return new Color(v.x, v.y, v.z, v.w); }
    public void SetFloat(int id, float value) => numbers[id] = new Vector4(value, 0, 0, 0);
    public float GetFloat(int id) => Number(id).x;
    public void SetTexture(int id, Texture value) => textures[id] = value;
    public Texture GetTexture(int id) => textures.TryGetValue(id, out var t) ? t : null;
    public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
    public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
    public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
    public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
    public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
    public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
    public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
    public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
    public int[] GetTexturePropertyNameIDs() { var list = new List<int>(); GetTexturePropertyNameIDs(list); return list.ToArray(); }
    public void GetTexturePropertyNameIDs(List<int> outNames) {
        outNames.Clear();
        if (shaderRef != null)
            foreach (var p in shaderRef.properties)
                if (p.type == ShaderPropertyType.Texture) outNames.Add(p.id);
        foreach (var id in textures.Keys)
            if (!outNames.Contains(id)) outNames.Add(id);
    }
    readonly HashSet<string> keywords = new();
    public void EnableKeyword(string keyword) => keywords.Add(keyword);
    public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
}
