// Replacement for glTFast's GltfImport (not served here): reads glTF/GLB for real (buffers, accessors incl. sparse,
// meshes in Unity axes, textures, materials with glTF property names, legacy animation clips).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GLTFast.Loading;
using GLTFast.Logging;
using GLTFast.Schema;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GLTFast
{
    public class GltfImport : IDisposable
    {
        static readonly HttpClient Http = new();
        /// <summary>
        /// A required extension outside this set fails the whole load in this stub, whereas glTFast
        /// also accepts others, such as KHR_draco_mesh_compression or KHR_texture_basisu when their
        /// decoder packages are installed.
        /// </summary>
        static readonly HashSet<string> Supported = new() { "KHR_lights_punctual", "KHR_materials_unlit", "KHR_texture_transform",
            "KHR_materials_emissive_strength", "KHR_mesh_quantization" };
        /// <summary>
        /// Every material here uses one of these two shader names, whereas glTFast chooses its
        /// shaders by render pipeline.
        /// </summary>
        public static string PbrShaderName = "Shader Graphs/glTF-pbrMetallicRoughness", UnlitShaderName = "Shader Graphs/glTF-unlit";

        readonly IDownloadProvider download;
        readonly IDeferAgent defer;
        readonly ICodeLogger logger;
        internal JObject Json;
        internal ImportSettings Settings = new();
        Uri baseUri;
        byte[][] buffers;
        Texture2D[] textures = Array.Empty<Texture2D>();
        Material[] materials = Array.Empty<Material>();
        Material defaultMaterial;
        internal List<(Mesh mesh, int[] prims, int[] mats)>[] Meshes = Array.Empty<List<(Mesh, int[], int[])>>();
        internal AnimationClip[] Clips = Array.Empty<AnimationClip>();
        Root root;

        public GltfImport(IDownloadProvider downloadProvider = null, IDeferAgent deferAgent = null, ICodeLogger logger = null)
        {
            download = downloadProvider;
            defer = deferAgent;
            this.logger = logger ?? new ConsoleLogger();
        }

        public bool LoadingDone { get; private set; }
        public int MaterialCount => materials.Length;

        public Task<bool> Load(string url, ImportSettings importSettings = null, CancellationToken cancellationToken = default) =>
            Load(Uri.TryCreate(url, UriKind.Absolute, out var u) ? u : new Uri(Path.GetFullPath(url)), importSettings, cancellationToken);

        public async Task<bool> Load(Uri url, ImportSettings importSettings = null, CancellationToken cancellationToken = default)
        {
            byte[] data;
            try { data = await Fetch(url, cancellationToken); }
            catch (Exception e) when (e is not OperationCanceledException) { return Fail(url + ": " + e.Message); }
            return await Load(data, url, importSettings, cancellationToken);
        }

        public async Task<bool> Load(byte[] data, Uri uri = null, ImportSettings importSettings = null, CancellationToken cancellationToken = default)
        {
            Settings = importSettings ?? new ImportSettings();
            baseUri = uri;
            try
            {
                byte[] bin = null;
                string text = null;
                if (data.Length >= 12 && BitConverter.ToUInt32(data, 0) == 0x46546C67)
                {
                    for (var o = 12; o + 8 <= data.Length;)
                    {
                        int len = BitConverter.ToInt32(data, o), type = BitConverter.ToInt32(data, o + 4);
                        if (type == 0x4E4F534A && text == null) text = Encoding.UTF8.GetString(data, o + 8, len);
                        else if (type == 0x004E4942 && bin == null) bin = data.AsSpan(o + 8, len).ToArray();
                        o += 8 + len;
                    }
                    if (text == null) throw new Exception("GLB without JSON chunk");
                }
                else text = Encoding.UTF8.GetString(data).TrimStart('\uFEFF');
                Json = JObject.Parse(text);
                foreach (var ext in Json["extensionsRequired"] ?? new JArray())
                    if (!Supported.Contains((string)ext)) throw new Exception("required extension not supported: " + ext);
                var bufs = Arr("buffers");
                buffers = new byte[bufs.Count][];
                for (var i = 0; i < bufs.Count; i++)
                    buffers[i] = bufs[i]["uri"] is JToken bu ? await Fetch((string)bu, cancellationToken) : i == 0 ? bin : null;
                // Only nodes are copied into this Root, each with just its name, mesh, skin,
                // camera and children, whereas glTFast's GetSourceRoot returns the whole parsed
                // glTF schema.
                root = new Root();
                var nodes = Arr("nodes");
                for (var i = 0; i < nodes.Count; i++)
                    root.Nodes.Add(new Node { name = (string)nodes[i]["name"], mesh = (int?)nodes[i]["mesh"] ?? -1, skin = (int?)nodes[i]["skin"] ?? -1,
                        camera = (int?)nodes[i]["camera"] ?? -1, children = nodes[i]["children"]?.ToObject<int[]>() });
                await LoadTextures(cancellationToken);
                materials = new Material[Arr("materials").Count];
                for (var i = 0; i < materials.Length; i++) materials[i] = CreateMaterial((JObject)Arr("materials")[i], i);
                var meshes = Arr("meshes");
                Meshes = new List<(Mesh, int[], int[])>[meshes.Count];
                for (var i = 0; i < meshes.Count; i++)
                {
                    Meshes[i] = BuildMeshes((JObject)meshes[i], i);
                    if (defer != null) await defer.BreakPoint();
                    cancellationToken.ThrowIfCancellationRequested();
                }
                // Clips are built only for the Legacy method in this stub, whereas glTFast also
                // creates non-legacy clips when AnimationMethod is Mecanim.
                if (Settings.AnimationMethod == AnimationMethod.Legacy) BuildClips();
                LoadingDone = true;
                return true;
            }
            catch (Exception e) when (e is not OperationCanceledException) { return Fail(e.Message); }
        }

        bool Fail(string message)
        {
            logger.Error(message);
            return false;
        }

        internal JArray Arr(string name) => Json?[name] as JArray ?? new JArray();

        Task<byte[]> Fetch(string uri, CancellationToken ct)
        {
            if (uri.StartsWith("data:"))
            {
                var comma = uri.IndexOf(',');
                var payload = uri.Substring(comma + 1);
                return Task.FromResult(uri.Substring(0, comma).EndsWith(";base64") ? Convert.FromBase64String(payload)
                    : Encoding.UTF8.GetBytes(Uri.UnescapeDataString(payload)));
            }
            return Fetch(baseUri != null ? new Uri(baseUri, uri) : new Uri(Path.GetFullPath(Uri.UnescapeDataString(uri))), ct);
        }

        async Task<byte[]> Fetch(Uri uri, CancellationToken ct)
        {
            if (download != null)
            {
                using var d = await download.RequestAsync(uri);
                return d.Success ? d.Data : throw new Exception(d.Error);
            }
            // With no download provider, this stub reads local files directly and fetches other
            // URIs with HttpClient, whereas glTFast falls back to its own UnityWebRequest-based
            // default provider.
            return uri.IsFile ? await File.ReadAllBytesAsync(uri.LocalPath, ct) : await Http.GetByteArrayAsync(uri, ct);
        }

        // ---- accessors ----
        static int Components(string type) => type switch { "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" or "MAT2" => 4, "MAT3" => 9, _ => 16 };
        static int Size(int type) => type switch { 5120 or 5121 => 1, 5122 or 5123 => 2, _ => 4 };

        static double Value(byte[] b, int o, int type, bool norm) => type switch
        {
            5120 => norm ? Math.Max((sbyte)b[o] / 127.0, -1) : (sbyte)b[o],
            5121 => norm ? b[o] / 255.0 : b[o],
            5122 => norm ? Math.Max(BitConverter.ToInt16(b, o) / 32767.0, -1) : BitConverter.ToInt16(b, o),
            5123 => norm ? BitConverter.ToUInt16(b, o) / 65535.0 : BitConverter.ToUInt16(b, o),
            5125 => BitConverter.ToUInt32(b, o),
            _ => BitConverter.ToSingle(b, o),
        };

        internal double[] Read(int index, out int n)
        {
            var a = Arr("accessors")[index];
            int count = (int)a["count"], type = (int)a["componentType"];
            n = Components((string)a["type"]);
            var norm = (bool?)a["normalized"] ?? false;
            var r = new double[count * n];
            if (a["bufferView"] != null) Copy(r, (int)a["bufferView"], (int?)a["byteOffset"] ?? 0, count, n, type, norm);
            if (a["sparse"] is JToken sp)
            {
                int sc = (int)sp["count"];
                var idx = new double[sc];
                var vals = new double[sc * n];
                Copy(idx, (int)sp["indices"]["bufferView"], (int?)sp["indices"]["byteOffset"] ?? 0, sc, 1, (int)sp["indices"]["componentType"], false);
                Copy(vals, (int)sp["values"]["bufferView"], (int?)sp["values"]["byteOffset"] ?? 0, sc, n, type, norm);
                for (var i = 0; i < sc; i++) Array.Copy(vals, i * n, r, (int)idx[i] * n, n);
            }
            return r;
        }

        void Copy(double[] r, int view, int offset, int count, int n, int type, bool norm)
        {
            var v = Arr("bufferViews")[view];
            var buf = buffers[(int)v["buffer"]] ?? throw new Exception("buffer " + v["buffer"] + " has no data");
            int start = ((int?)v["byteOffset"] ?? 0) + offset, size = Size(type), stride = (int?)v["byteStride"] ?? size * n;
            for (var e = 0; e < count; e++)
                for (var c = 0; c < n; c++)
                    r[e * n + c] = Value(buf, start + e * stride + c * size, type, norm);
        }

        static Vector3[] V3(double[] d)
        {
            var r = new Vector3[d.Length / 3];
            for (var i = 0; i < r.Length; i++) r[i] = new Vector3(-(float)d[i * 3], (float)d[i * 3 + 1], (float)d[i * 3 + 2]);
            return r;
        }

        // ---- textures ----
        async Task LoadTextures(CancellationToken ct)
        {
            var images = Arr("images");
            var imageBytes = new byte[images.Count][];
            for (var i = 0; i < images.Count; i++)
            {
                var im = images[i];
                try
                {
                    if (im["bufferView"] != null)
                    {
                        var v = Arr("bufferViews")[(int)im["bufferView"]];
                        imageBytes[i] = buffers[(int)v["buffer"]].AsSpan((int?)v["byteOffset"] ?? 0, (int)v["byteLength"]).ToArray();
                    }
                    else if (im["uri"] != null) imageBytes[i] = await Fetch((string)im["uri"], ct);
                }
                catch (Exception e) when (e is not OperationCanceledException) { logger.Error($"image {i}: {e.Message}"); }
            }
            var tex = Arr("textures");
            bool[] linear = new bool[tex.Count], color = new bool[tex.Count];
            foreach (var m in Arr("materials"))
            {
                void Mark(JToken info, bool[] use) { if ((int?)info?["index"] is int t && t < use.Length) use[t] = true; }
                Mark(m["pbrMetallicRoughness"]?["baseColorTexture"], color);
                Mark(m["emissiveTexture"], color);
                Mark(m["pbrMetallicRoughness"]?["metallicRoughnessTexture"], linear);
                Mark(m["normalTexture"], linear);
                Mark(m["occlusionTexture"], linear);
            }
            textures = new Texture2D[tex.Count];
            for (var i = 0; i < tex.Count; i++)
            {
                var src = (int?)tex[i]["source"];
                if (src == null || src >= images.Count || imageBytes[src.Value] == null) continue;
                var s = tex[i]["sampler"] != null ? Arr("samplers")[(int)tex[i]["sampler"]] : null;
                int min = (int?)s?["minFilter"] ?? 9987, mag = (int?)s?["magFilter"] ?? 9729;
                var t = new Texture2D(2, 2, TextureFormat.RGBA32, Settings.GenerateMipMaps || min >= 9984, linear[i] && !color[i]);
                if (!t.LoadImage(imageBytes[src.Value]))
                {
                    logger.Error($"image {src} could not be decoded");
                    Object.Destroy(t);
                    continue;
                }
                t.name = (string)images[src.Value]["name"] ?? (string)tex[i]["name"] ?? Path.GetFileNameWithoutExtension((string)images[src.Value]["uri"] ?? "") ?? "";
                t.wrapModeU = Wrap((int?)s?["wrapS"]);
                t.wrapModeV = Wrap((int?)s?["wrapT"]);
                t.filterMode = mag == 9728 && (min == 9728 || min == 9984) ? FilterMode.Point : min == 9986 || min == 9987 ? FilterMode.Trilinear : FilterMode.Bilinear;
                t.anisoLevel = Settings.AnisotropicFilterLevel;
                textures[i] = t;
            }
        }

        static TextureWrapMode Wrap(int? mode) => mode == 33071 ? TextureWrapMode.Clamp : mode == 33648 ? TextureWrapMode.Mirror : TextureWrapMode.Repeat;

        // ---- materials ----
        internal Material DefaultMaterial => defaultMaterial ??= CreateMaterial(new JObject { ["name"] = "glTF-Default" }, -1);

        Material CreateMaterial(JObject m, int index)
        {
            var unlit = m["extensions"]?["KHR_materials_unlit"] != null;
            var shader = Shader.Find(unlit ? UnlitShaderName : PbrShaderName);
            if (shader == null) logger.Warning($"shader {(unlit ? UnlitShaderName : PbrShaderName)} not found");
            var mat = new Material(shader) { name = (string)m["name"] ?? "Material-" + index };
            var pbr = m["pbrMetallicRoughness"];
            mat.SetVector(Materials.MaterialProperty.BaseColor, Col(pbr?["baseColorFactor"], Color.white).gamma);
            SetTexture(mat, pbr?["baseColorTexture"], "baseColorTexture");
            if (!unlit)
            {
                mat.SetFloat("metallicFactor", (float?)pbr?["metallicFactor"] ?? 1f);
                mat.SetFloat("roughnessFactor", (float?)pbr?["roughnessFactor"] ?? 1f);
                SetTexture(mat, pbr?["metallicRoughnessTexture"], "metallicRoughnessTexture");
                if (SetTexture(mat, m["normalTexture"], "normalTexture"))
                {
                    mat.SetFloat("normalTexture_scale", (float?)m["normalTexture"]["scale"] ?? 1f);
                    mat.EnableKeyword("_NORMALMAP");
                }
                if (SetTexture(mat, m["occlusionTexture"], "occlusionTexture"))
                {
                    mat.SetFloat("occlusionTexture_strength", (float?)m["occlusionTexture"]["strength"] ?? 1f);
                    mat.EnableKeyword("_OCCLUSION");
                }
                var e = Col(m["emissiveFactor"], Color.black);
                var strength = (float?)m["extensions"]?["KHR_materials_emissive_strength"]?["emissiveStrength"] ?? 1f;
                mat.SetColor("emissiveFactor", new Color(e.r * strength, e.g * strength, e.b * strength, 1f));
                if (SetTexture(mat, m["emissiveTexture"], "emissiveTexture") || e.r + e.g + e.b > 0f) mat.EnableKeyword("_EMISSIVE");
            }
            switch ((string)m["alphaMode"])
            {
                case "MASK":
                    mat.SetFloat("alphaCutoff", (float?)m["alphaCutoff"] ?? 0.5f);
                    mat.SetFloat("_AlphaClip", 1f);
                    mat.EnableKeyword("_ALPHATEST_ON");
                    mat.renderQueue = 2450;
                    break;
                case "BLEND":
                    mat.SetFloat("_Surface", 1f);
                    mat.SetFloat("_SrcBlend", 5f);
                    mat.SetFloat("_DstBlend", 10f);
                    mat.SetFloat("_ZWrite", 0f);
                    mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                    mat.renderQueue = 3000;
                    break;
            }
            if ((bool?)m["doubleSided"] == true)
            {
                mat.SetFloat("_Cull", 0f);
                mat.SetFloat("_CullMode", 0f);
                mat.EnableKeyword("_DOUBLESIDED_ON");
            }
            return mat;
        }

        static Color Col(JToken a, Color fallback) =>
            a is JArray f ? new Color((float)f[0], (float)f[1], (float)f[2], f.Count > 3 ? (float)f[3] : 1f) : fallback;

        bool SetTexture(Material mat, JToken info, string name)
        {
            if ((int?)info?["index"] is not int i || i >= textures.Length || textures[i] == null) return false;
            mat.SetTexture(name, textures[i]);
            var tt = info["extensions"]?["KHR_texture_transform"];
            var offset = tt?["offset"] is JArray o ? new Vector2((float)o[0], (float)o[1]) : Vector2.zero;
            var scale = tt?["scale"] is JArray s ? new Vector2((float)s[0], (float)s[1]) : Vector2.one;
            var rotation = (float?)tt?["rotation"] ?? 0f;
            var st = new Vector4(scale.x, scale.y, offset.x, 1f - offset.y);
            if (rotation != 0f)
            {
                float cos = Mathf.Cos(rotation), sin = Mathf.Sin(rotation);
                var rotated = new Vector2(st.x * sin, st.y * -sin);
                mat.SetVector(name + "_Rotation", rotated);
                st.x *= cos;
                st.y *= cos;
                st.z -= rotated.y;
            }
            st.w -= st.y;
            mat.SetVector(name + "_ST", st);
            mat.SetFloat(name + "_texCoord", (float?)(tt?["texCoord"] ?? info["texCoord"]) ?? 0f);
            if (tt != null) mat.EnableKeyword("_TEXTURE_TRANSFORM");
            return true;
        }

        // ---- meshes: primitives sharing their attributes become submeshes of one Mesh ----
        List<(Mesh, int[], int[])> BuildMeshes(JObject gm, int meshIndex)
        {
            var groups = new List<(string key, List<int> prims)>();
            var prims = gm["primitives"] as JArray ?? new JArray();
            for (var p = 0; p < prims.Count; p++)
            {
                var key = prims[p]["attributes"]?.ToString(Formatting.None) + prims[p]["targets"]?.ToString(Formatting.None);
                var g = groups.FindIndex(x => x.key == key);
                if (g < 0) groups.Add((key, new List<int> { p }));
                else groups[g].prims.Add(p);
            }
            var result = new List<(Mesh, int[], int[])>();
            var names = gm["extras"]?["targetNames"] as JArray;
            foreach (var (_, list) in groups)
            {
                var first = prims[list[0]];
                var at = first["attributes"];
                var mesh = new Mesh { name = (string)gm["name"] ?? "Mesh-" + meshIndex };
                var vertexCount = (int)Arr("accessors")[(int)at["POSITION"]]["count"];
                mesh.vertices = V3(Read((int)at["POSITION"], out _));
                if (at["NORMAL"] != null) mesh.normals = V3(Read((int)at["NORMAL"], out _));
                if (at["TANGENT"] != null)
                {
                    var d = Read((int)at["TANGENT"], out _);
                    var t = new Vector4[vertexCount];
                    for (var i = 0; i < t.Length; i++) t[i] = new Vector4(-(float)d[i * 4], (float)d[i * 4 + 1], (float)d[i * 4 + 2], (float)d[i * 4 + 3]);
                    mesh.tangents = t;
                }
                if (at["TEXCOORD_0"] != null) mesh.uv = Uv((int)at["TEXCOORD_0"]);
                if (at["TEXCOORD_1"] != null) mesh.uv2 = Uv((int)at["TEXCOORD_1"]);
                if (at["COLOR_0"] != null)
                {
                    var d = Read((int)at["COLOR_0"], out var n);
                    var c = new Color[vertexCount];
                    for (var i = 0; i < c.Length; i++) c[i] = new Color((float)d[i * n], (float)d[i * n + 1], (float)d[i * n + 2], n == 4 ? (float)d[i * n + 3] : 1f);
                    mesh.colors = c;
                }
                if (at["JOINTS_0"] != null && at["WEIGHTS_0"] != null)
                {
                    double[] j = Read((int)at["JOINTS_0"], out _), w = Read((int)at["WEIGHTS_0"], out _);
                    var bw = new BoneWeight[vertexCount];
                    for (var i = 0; i < bw.Length; i++)
                        bw[i] = new BoneWeight
                        {
                            boneIndex0 = (int)j[i * 4], boneIndex1 = (int)j[i * 4 + 1], boneIndex2 = (int)j[i * 4 + 2], boneIndex3 = (int)j[i * 4 + 3],
                            weight0 = (float)w[i * 4], weight1 = (float)w[i * 4 + 1], weight2 = (float)w[i * 4 + 2], weight3 = (float)w[i * 4 + 3],
                        };
                    mesh.boneWeights = bw;
                }
                if (vertexCount > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.subMeshCount = list.Count;
                var mats = new int[list.Count];
                for (var s = 0; s < list.Count; s++)
                {
                    var p = prims[list[s]];
                    mats[s] = (int?)p["material"] ?? -1;
                    var mode = (int?)p["mode"] ?? 4;
                    var idx = Indices(p, vertexCount);
                    if (mode >= 4) mesh.SetTriangles(Triangles(idx, mode), s);
                    else mesh.SetIndices(mode == 2 && idx.Length > 0 ? new List<int>(idx) { idx[0] }.ToArray() : idx,
                        mode == 0 ? MeshTopology.Points : mode == 1 ? MeshTopology.Lines : MeshTopology.LineStrip, s);
                }
                if (first["targets"] is JArray targets)
                    for (var t = 0; t < targets.Count; t++)
                    {
                        Vector3[] Delta(string attr) => targets[t][attr] != null ? V3(Read((int)targets[t][attr], out _)) : null;
                        mesh.AddBlendShapeFrame(names != null && t < names.Count ? (string)names[t] : t.ToString(), 1f,
                            Delta("POSITION") ?? new Vector3[vertexCount], Delta("NORMAL"), Delta("TANGENT"));
                    }
                mesh.RecalculateBounds();
                result.Add((mesh, list.ToArray(), mats));
            }
            return result;
        }

        Vector2[] Uv(int accessor)
        {
            var d = Read(accessor, out _);
            var r = new Vector2[d.Length / 2];
            for (var i = 0; i < r.Length; i++) r[i] = new Vector2((float)d[i * 2], 1f - (float)d[i * 2 + 1]);
            return r;
        }

        int[] Indices(JToken p, int vertexCount)
        {
            var idx = new int[p["indices"] != null ? (int)Arr("accessors")[(int)p["indices"]]["count"] : vertexCount];
            if (p["indices"] == null)
                for (var i = 0; i < idx.Length; i++) idx[i] = i;
            else
            {
                var d = Read((int)p["indices"], out _);
                for (var i = 0; i < d.Length; i++) idx[i] = (int)d[i];
            }
            return idx;
        }

        // Triangles (strips and fans converted) with winding reversed for the mirrored x axis.
        static int[] Triangles(int[] idx, int mode)
        {
            var tris = new List<int>();
            if (mode == 4)
                for (var i = 0; i + 2 < idx.Length; i += 3) tris.AddRange(new[] { idx[i], idx[i + 2], idx[i + 1] });
            else if (mode == 5)
                for (var i = 0; i + 2 < idx.Length; i++)
                    tris.AddRange(i % 2 == 0 ? new[] { idx[i], idx[i + 2], idx[i + 1] } : new[] { idx[i], idx[i + 1], idx[i + 2] });
            else
                for (var i = 1; i + 1 < idx.Length; i++) tris.AddRange(new[] { idx[0], idx[i + 1], idx[i] });
            return tris.ToArray();
        }

        // ---- animations: one legacy clip per glTF animation, curves on node TRS and blend shape weights ----
        internal string NodeName(int i) => root.Nodes[i].name ?? "Node-" + i;

        internal string MeshObjectName(int mesh, int numeration) =>
            numeration == 0 ? null : $"{(string)Arr("meshes")[mesh]["name"] ?? "Mesh-" + mesh}_{numeration}";

        static readonly string[] Xyz = { "x", "y", "z" };

        void BuildClips()
        {
            var anims = Arr("animations");
            var parent = new int[root.Nodes.Count];
            Array.Fill(parent, -1);
            for (var i = 0; i < parent.Length; i++)
                foreach (var c in root.Nodes[i].children ?? Array.Empty<int>()) parent[c] = i;
            string PathOf(int n) => parent[n] < 0 ? NodeName(n) : PathOf(parent[n]) + "/" + NodeName(n);
            Clips = new AnimationClip[anims.Count];
            for (var a = 0; a < anims.Count; a++)
            {
                var clip = Clips[a] = new AnimationClip { name = (string)anims[a]["name"] ?? "Clip_" + a, legacy = true };
                var samplers = anims[a]["samplers"] as JArray ?? new JArray();
                foreach (var ch in anims[a]["channels"] ?? new JArray())
                {
                    var node = (int?)ch["target"]?["node"];
                    var prop = (string)ch["target"]?["path"];
                    if (node == null || node >= parent.Length) continue;
                    var s = samplers[(int)ch["sampler"]];
                    var times = Read((int)s["input"], out _);
                    var values = Read((int)s["output"], out _);
                    var interp = (string)s["interpolation"] ?? "LINEAR";
                    var path = PathOf(node.Value);
                    switch (prop)
                    {
                        case "translation": Curves(clip, path, typeof(Transform), times, values, interp, "localPosition.", Xyz, new[] { -1f, 1, 1 }); break;
                        case "rotation": Curves(clip, path, typeof(Transform), times, values, interp, "localRotation.", new[] { "x", "y", "z", "w" }, new[] { 1f, -1, -1, 1 }); break;
                        case "scale": Curves(clip, path, typeof(Transform), times, values, interp, "localScale.", Xyz, new[] { 1f, 1, 1 }); break;
                        case "weights":
                            var meshIndex = root.Nodes[node.Value].mesh;
                            if (meshIndex < 0) break;
                            var names = Arr("meshes")[meshIndex]["extras"]?["targetNames"] as JArray;
                            var count = (Arr("meshes")[meshIndex]["primitives"]?[0]?["targets"] as JArray)?.Count ?? 0;
                            var props = new string[count];
                            for (var t = 0; t < count; t++) props[t] = names != null && t < names.Count ? (string)names[t] : t.ToString();
                            for (var k = 0; k < Meshes[meshIndex].Count; k++)
                                Curves(clip, k == 0 ? path : path + "/" + MeshObjectName(meshIndex, k), typeof(SkinnedMeshRenderer), times, values, interp,
                                    "blendShape.", props, null);
                            break;
                    }
                }
            }
        }

        static void Curves(AnimationClip clip, string path, Type type, double[] t, double[] v, string interp, string prefix, string[] comps, float[] signs)
        {
            int n = comps.Length, keys = t.Length;
            bool cubic = interp == "CUBICSPLINE", step = interp == "STEP";
            if (n == 0 || v.Length < keys * n * (cubic ? 3 : 1)) return;
            for (var c = 0; c < n; c++)
            {
                var sign = signs?[c] ?? 1f;
                float Val(int k, int part) => sign * (float)v[((cubic ? k * 3 + part : k) * n) + c];
                var frames = new Keyframe[keys];
                for (var k = 0; k < keys; k++)
                {
                    float value = Val(k, 1), inT, outT;
                    if (cubic) { inT = Val(k, 0); outT = Val(k, 2); }
                    else if (step) inT = outT = float.PositiveInfinity;
                    else
                    {
                        inT = k > 0 ? (value - Val(k - 1, 1)) / (float)(t[k] - t[k - 1]) : 0f;
                        outT = k < keys - 1 ? (Val(k + 1, 1) - value) / (float)(t[k + 1] - t[k]) : 0f;
                    }
                    frames[k] = new Keyframe((float)t[k], value, inT, outT);
                }
                clip.SetCurve(path, type, prefix + comps[c], new AnimationCurve(frames));
            }
        }

        // ---- access ----
        public Material GetMaterial(int index = 0) => index >= 0 && index < materials.Length ? materials[index] : null;
        public Texture2D GetTexture(int index) => index >= 0 && index < textures.Length ? textures[index] : null;
        public bool IsTextureYFlipped(int index = 0) => false; // only KTX images load flipped; PNG/JPEG are read here
        public int GetMeshCount(int meshIndex) => meshIndex >= 0 && meshIndex < Meshes.Length ? Meshes[meshIndex].Count : 0;
        public Mesh GetMesh(int meshIndex, int meshNumeration) => meshNumeration < GetMeshCount(meshIndex) ? Meshes[meshIndex][meshNumeration].mesh : null;
        public Root GetSourceRoot() => root;
        public Node GetSourceNode(int index = 0) => root != null && index >= 0 && index < root.Nodes.Count ? root.Nodes[index] : null;

        internal Material MaterialOrDefault(int index) => index >= 0 && index < materials.Length ? materials[index] : DefaultMaterial;

        public Task<bool> InstantiateMainSceneAsync(Transform parent, CancellationToken cancellationToken = default) =>
            InstantiateMainSceneAsync(new GameObjectInstantiator(this, parent), cancellationToken);

        public Task<bool> InstantiateMainSceneAsync(GameObjectInstantiator instantiator, CancellationToken cancellationToken = default) =>
            InstantiateSceneAsync(instantiator, (int?)Json?["scene"] ?? 0, cancellationToken);

        public async Task<bool> InstantiateSceneAsync(GameObjectInstantiator instantiator, int sceneIndex = 0, CancellationToken cancellationToken = default)
        {
            if (!LoadingDone) return false;
            await instantiator.Build(sceneIndex, defer, cancellationToken);
            return true;
        }

        public void Dispose()
        {
            void Kill(Object o) { if (o != null) Object.Destroy(o); }
            foreach (var t in textures) Kill(t);
            foreach (var m in materials) Kill(m);
            Kill(defaultMaterial);
            foreach (var list in Meshes) foreach (var (mesh, _, _) in list) Kill(mesh);
            foreach (var c in Clips) Kill(c);
            textures = Array.Empty<Texture2D>();
            materials = Array.Empty<Material>();
            Meshes = Array.Empty<List<(Mesh, int[], int[])>>();
            Clips = Array.Empty<AnimationClip>();
            defaultMaterial = null;
        }
    }
}
