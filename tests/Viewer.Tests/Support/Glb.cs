// Test helper: builds a GLB (JSON + BIN chunk) from arrays: views (strided), accessors (any component type, normalized,
// sparse), strip meshes (morph targets, skin attributes), PNG-headed images, animation channels (pointer or node path).
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Viewer.Tests
{
    /// <summary>
    /// Tables grow in Json and binary data in bin as methods are called. Every Add returns the new
    /// item's index, which callers feed into later entries, and ToBytes packs both at the end.
    /// </summary>
    public sealed class Glb
    {
        public readonly JObject Json = new() { ["asset"] = new JObject { ["version"] = "2.0" } };
        readonly MemoryStream bin = new();

        /// <summary>
        /// Creates the named top-level array on first use.
        /// </summary>
        public JArray this[string name] => (JArray)(Json[name] ??= new JArray());

        public int Add(string array, object item)
        {
            var a = this[array];
            // JTokens go in as they are; anything else, such as an anonymous object, is serialized
            // first.
            a.Add(item as JToken ?? JToken.FromObject(item));
            return a.Count - 1;
        }

        /// <summary>
        /// Returns the raw bytes of the values in the host's byte order; for example, three floats
        /// give 12 bytes.
        /// </summary>
        public static byte[] Bytes<T>(params T[] v) where T : struct => MemoryMarshal.AsBytes(v.AsSpan()).ToArray();

        /// <summary>
        /// Pads bin to a multiple of 4 first so each view starts aligned: after a 1-byte view, the
        /// next one starts 3 bytes later.
        /// </summary>
        public int View(byte[] data, int? stride = null)
        {
            while (bin.Length % 4 != 0) bin.WriteByte(0);
            var view = new JObject { ["buffer"] = 0, ["byteOffset"] = bin.Length, ["byteLength"] = data.Length };
            if (stride != null) view["byteStride"] = stride;
            bin.Write(data);
            return Add("bufferViews", view);
        }

        /// componentType: 5120 byte, 5121 ubyte, 5122 short, 5123 ushort, 5125 uint, 5126 float; extra: normalized, byteOffset, sparse...
        public int Accessor(int? view, int componentType, string type, int count, object extra = null)
        {
            var a = new JObject { ["componentType"] = componentType, ["type"] = type, ["count"] = count };
            if (view != null) a["bufferView"] = view;
            // Extra properties are merged over the base ones; this is how sparse, normalized or
            // byteOffset get in.
            if (extra != null) a.Merge(JObject.FromObject(extra));
            return Add("accessors", a);
        }

        public static string Type(int components) => components == 1 ? "SCALAR" : "VEC" + components;

        /// <summary>
        /// Count is values divided by components, so 6 floats as VEC3 make 2 elements.
        /// </summary>
        public int Floats(int components, params float[] v) => Accessor(View(Bytes(v)), 5126, Type(components), v.Length / components);

        /// A strip of `triangles` triangles (material, morph targets moving z by 1, 2..., joint 0 weight 1 when skinned).
        public int Mesh(int triangles, int material = -1, int targets = 0, bool skinned = false, object extensions = null)
        {
            int n = triangles + 2;
            // Vertex k sits at (k/2, k%2, 0) with integer division: (0,0,0), (0,1,0), (1,0,0),
            // (1,1,0) and so on.
            var pos = Enumerable.Range(0, n * 3).Select(i => i % 3 == 0 ? i / 6 : i % 3 == 1 ? i / 3 % 2 : 0f).ToArray();
            // Triangle j uses vertices j, j+1 and j+2, so 2 triangles give indices 0,1,2,1,2,3.
            var idx = Enumerable.Range(0, triangles * 3).Select(i => (ushort)(i / 3 + i % 3)).ToArray();
            var attrs = new JObject { ["POSITION"] = Floats(3, pos) };
            if (skinned)
            {
                // Zeroed joint bytes put every vertex on joint 0, and weights (1,0,0,0) give it
                // all the weight.
                attrs["JOINTS_0"] = Accessor(View(new byte[n * 4]), 5121, "VEC4", n);
                attrs["WEIGHTS_0"] = Floats(4, Enumerable.Range(0, n * 4).Select(i => i % 4 == 0 ? 1f : 0f).ToArray());
            }
            var prim = new JObject { ["attributes"] = attrs, ["indices"] = Accessor(View(Bytes(idx)), 5123, "SCALAR", idx.Length) };
            if (material >= 0) prim["material"] = material;
            // Target t moves each vertex's z by t + 1 and leaves x and y at 0.
            if (targets > 0)
                prim["targets"] = new JArray(Enumerable.Range(0, targets).Select(t => new JObject
                    { ["POSITION"] = Floats(3, pos.Select((_, i) => i % 3 == 2 ? t + 1f : 0f).ToArray()) }));
            var mesh = new JObject { ["primitives"] = new JArray(prim) };
            if (extensions != null) mesh["extensions"] = JObject.FromObject(extensions);
            return Add("meshes", mesh);
        }

        /// PNG signature + IHDR (size, RGBA) + IEND: enough for the engine stand-in's header read.
        public static byte[] Png(int w, int h)
        {
            var d = new byte[45];
            new byte[] { 0x89, 0x50, 0x4E, 0x47, 13, 10, 26, 10, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52 }.CopyTo(d, 0);
            // Width and height are written high byte first, so w 64 becomes 0,0,0,64.
            for (var i = 0; i < 4; i++) { d[16 + i] = (byte)(w >> (24 - 8 * i)); d[20 + i] = (byte)(h >> (24 - 8 * i)); }
            d[24] = 8; d[25] = 6;
            new byte[] { 0, 0, 0, 0, 0x49, 0x45, 0x4E, 0x44 }.CopyTo(d, 33);
            return d;
        }

        public int Texture(int w, int h, object extra = null)
        {
            var t = new JObject { ["source"] = Add("images", new JObject { ["bufferView"] = View(Png(w, h)), ["mimeType"] = "image/png" }) };
            if (extra != null) t.Merge(JObject.FromObject(extra));
            return Add("textures", t);
        }

        /// Adds a sampler and a channel to the animation named `anim` (made on first use).
        public void Channel(string anim, JObject target, int input, int output, string interpolation = "LINEAR")
        {
            var a = this["animations"].FirstOrDefault(x => (string)x["name"] == anim) as JObject;
            if (a == null) Add("animations", a = new JObject { ["name"] = anim, ["samplers"] = new JArray(), ["channels"] = new JArray() });
            var samplers = (JArray)a["samplers"];
            // Each channel gets its own new sampler, and the channel points at that sampler's
            // index.
            samplers.Add(new JObject { ["input"] = input, ["output"] = output, ["interpolation"] = interpolation });
            ((JArray)a["channels"]).Add(new JObject { ["sampler"] = samplers.Count - 1, ["target"] = target });
        }

        /// <summary>
        /// Output components are values divided by times, then divided by 3 for CUBICSPLINE: 8
        /// values over 2 times give VEC4, and 6 cubic values over 2 times give SCALAR.
        /// </summary>
        public void Pointer(string anim, string pointer, float[] times, float[] values, string interpolation = "LINEAR") =>
            Channel(anim, new JObject { ["path"] = "pointer", ["extensions"] = new JObject { ["KHR_animation_pointer"] = new JObject { ["pointer"] = pointer } } },
                Floats(1, times), Floats(values.Length / times.Length / (interpolation == "CUBICSPLINE" ? 3 : 1), values), interpolation);

        /// <summary>
        /// Rotation outputs are VEC4, weights are SCALAR (one per morph target per key), and any
        /// other path is VEC3.
        /// </summary>
        public void Node(string anim, int node, string path, float[] times, float[] values, string interpolation = "LINEAR") =>
            Channel(anim, new JObject { ["node"] = node, ["path"] = path }, Floats(1, times), Floats(path == "rotation" ? 4 : path == "weights" ? 1 : 3, values), interpolation);

        public byte[] ToBytes()
        {
            while (bin.Length % 4 != 0) bin.WriteByte(0);
            // bin was just padded to a multiple of 4. The buffers entry appears only when there is
            // binary data; with none, no BIN chunk is written either.
            if (bin.Length > 0) Json["buffers"] = new JArray(new JObject { ["byteLength"] = bin.Length });
            var json = Encoding.UTF8.GetBytes(Json.ToString(Formatting.None));
            // JSON is padded with spaces to a multiple of 4, so 101 bytes gain 3.
            var padded = json.Concat(Enumerable.Repeat((byte)' ', (4 - json.Length % 4) % 4)).ToArray();
            var o = new MemoryStream();
            var w = new BinaryWriter(o);
            // The header is magic, version 2 and total length = 12 + 8 + JSON + (8 + BIN when
            // present); 100 JSON bytes and 40 BIN bytes give 168.
            w.Write(0x46546C67u); w.Write(2u); w.Write(12 + 8 + padded.Length + (bin.Length > 0 ? 8 + (int)bin.Length : 0));
            // Each chunk is written as its length, then its type, then its bytes.
            w.Write(padded.Length); w.Write(0x4E4F534Au); w.Write(padded);
            if (bin.Length > 0) { w.Write((int)bin.Length); w.Write(0x004E4942u); w.Write(bin.ToArray()); }
            return o.ToArray();
        }
    }
}
