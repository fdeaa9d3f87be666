/*
 * Reads a binary GLB held fully in memory and turns its accessors into flat float arrays. TryParse
 * finds the JSON chunk and the start of the BIN chunk. ReadFloats then locates each accessor's
 * bytes through GetView and converts every component with ReadComponent. Sparse overrides are
 * applied afterwards by ApplySparse. Buffer views that use EXT_meshopt_compression are
 * decompressed by DecodeMeshopt the first time they are read and cached in decodedViews, so later
 * accessors on the same view reuse those bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Meshoptimizer;
using Newtonsoft.Json.Linq;
using Unity.Collections;

namespace GltfPointer
{
    /// <summary>
    /// Đọc một GLB nhị phân nguyên gốc (chưa nạp): lấy tay dữ liệu BIN và
    /// giải nén meshoptimizer nếu file dùng nén (EXT_meshopt_compression).
    /// </summary>
    public sealed class GlbBuffer
    {
        const uint Magic = 0x46546C67; // "glTF"
        const uint ChunkJson = 0x4E4F534A;
        const uint ChunkBin = 0x004E4942;

        readonly byte[] glb;
        readonly int binStart;
        /// <summary>
        /// Maps a bufferView index to its decompressed bytes. In these arrays the view's data
        /// starts at offset 0.
        /// </summary>
        readonly Dictionary<int, byte[]> decodedViews = new();

        /// <summary>Phần JSON của GLB.</summary>
        public JObject Json { get; }

        GlbBuffer(byte[] glb, JObject json, int binStart)
        {
            this.glb = glb;
            Json = json;
            this.binStart = binStart;
        }

        /// <summary>Tách GLB. Trả về <c>false</c> nếu không phải GLB nhị phân.</summary>
        public static bool TryParse(byte[] bytes, out GlbBuffer buffer)
        {
            buffer = null;
            // The 20-byte minimum is the 12-byte file header plus one 8-byte chunk header. Only
            // the magic is checked; the version and total-length fields are not read.
            if (bytes == null || bytes.Length < 20 || BitConverter.ToUInt32(bytes, 0) != Magic)
            {
                return false;
            }
            JObject json = null;
            var binStart = -1;
            var offset = 12;
            // Each pass reads one chunk header, with the length at +0 and the type at +4, then
            // jumps past the payload. Only the first JSON chunk and the first BIN chunk are kept;
            // any other chunk is skipped.
            while (offset + 8 <= bytes.Length)
            {
                var length = BitConverter.ToInt32(bytes, offset);
                var type = BitConverter.ToUInt32(bytes, offset + 4);
                var start = offset + 8;
                if (type == ChunkJson && json == null)
                {
                    json = JObject.Parse(Encoding.UTF8.GetString(bytes, start, length));
                }
                else if (type == ChunkBin && binStart < 0)
                {
                    // binStart points at the first payload byte of BIN, not at its header. It
                    // stays -1 when there is no BIN chunk, and GetView and DecodeMeshopt reject
                    // that case.
                    binStart = start;
                }
                offset = start + length;
            }
            // A file with no JSON chunk is rejected. A file with JSON but no BIN still parses, and
            // only fails later when data is read.
            if (json == null)
            {
                return false;
            }
            buffer = new GlbBuffer(bytes, json, binStart);
            return true;
        }

        /// <summary>Đọc một accessor thành mảng số thực (trình tự phẳng).</summary>
        public float[] ReadFloats(int accessorIndex)
        {
            var accessor = (JObject)Json["accessors"][accessorIndex];
            int count = (int)accessor["count"];
            int components = ComponentCount((string)accessor["type"]);
            int componentType = (int)accessor["componentType"];
            int componentSize = ComponentSize(componentType);
            bool normalized = (bool?)accessor["normalized"] ?? false;

            // The layout is flat and element-major. For example, count 3 with type VEC3 gives 9
            // floats ordered x0,y0,z0,x1…. With no bufferView the array stays all zeros, and only
            // sparse values can fill it.
            var result = new float[count * components];
            if (accessor["bufferView"] != null)
            {
                GetView((int)accessor["bufferView"], out var data, out var start, out var stride);
                // With no stride, elements are tightly packed. For example, VEC3 of 5126 is 3*4 =
                // 12 bytes, so element 2 starts 24 bytes after start plus byteOffset.
                int elementSize = stride ?? components * componentSize;
                int offset = start + ((int?)accessor["byteOffset"] ?? 0);
                for (var i = 0; i < count; i++)
                {
                    int itemOffset = offset + i * elementSize;
                    for (var c = 0; c < components; c++)
                    {
                        result[i * components + c] =
                            ReadComponent(data, itemOffset + c * componentSize, componentType, normalized);
                    }
                }
            }

            var sparse = accessor["sparse"] as JObject;
            if (sparse != null)
            {
                ApplySparse(sparse, result, components, componentType, componentSize, normalized);
            }
            return result;
        }

        void ApplySparse(JObject sparse, float[] result, int components, int componentType, int componentSize,
            bool normalized)
        {
            int count = (int)sparse["count"];
            var indices = (JObject)sparse["indices"];
            var values = (JObject)sparse["values"];
            // Any stride returned for the sparse views is discarded. Both indices and values are
            // read as tightly packed arrays.
            GetView((int)indices["bufferView"], out var idxData, out var idxStart, out _);
            idxStart += (int?)indices["byteOffset"] ?? 0;
            int idxType = (int)indices["componentType"];
            int idxSize = ComponentSize(idxType);
            GetView((int)values["bufferView"], out var valData, out var valStart, out _);
            valStart += (int?)values["byteOffset"] ?? 0;

            for (var i = 0; i < count; i++)
            {
                // The sparse index counts whole elements, not floats. For example, index 5 of a
                // VEC3 accessor overwrites result[15..17].
                int index = (int)ReadComponent(idxData, idxStart + i * idxSize, idxType, false);
                for (var c = 0; c < components; c++)
                {
                    int offset = valStart + (i * components + c) * componentSize;
                    result[index * components + c] = ReadComponent(valData, offset, componentType, normalized);
                }
            }
        }

        /// <summary>Khung nhìn của một bufferView, đã giải nén nếu là nén meshopt.</summary>
        void GetView(int index, out byte[] data, out int start, out int? stride)
        {
            var view = (JObject)Json["bufferViews"][index];
            stride = (int?)view["byteStride"];
            // For compressed views the stride comes from the extension, replacing the view's own
            // byteStride. Start is 0 because the decoded array holds only this view.
            if (view["extensions"]?["EXT_meshopt_compression"] is JObject ext)
            {
                if (!decodedViews.TryGetValue(index, out data))
                {
                    data = DecodeMeshopt(ext);
                    decodedViews[index] = data;
                }
                start = 0;
                stride = (int)ext["byteStride"];
                return;
            }
            // Uncompressed data must live in buffer 0, the BIN chunk. The caller gets the whole
            // GLB array plus an absolute offset, and no bytes are copied.
            if (((int?)view["buffer"] ?? 0) != 0 || binStart < 0)
            {
                throw new NotSupportedException("Chỉ đọc được dữ liệu nằm trong chunk BIN của GLB.");
            }
            data = glb;
            start = binStart + ((int?)view["byteOffset"] ?? 0);
        }

        byte[] DecodeMeshopt(JObject ext)
        {
            if (((int?)ext["buffer"] ?? 0) != 0 || binStart < 0)
            {
                throw new NotSupportedException("Dữ liệu meshopt phải nằm trong chunk BIN của GLB.");
            }
            int start = binStart + ((int?)ext["byteOffset"] ?? 0);
            int length = (int)ext["byteLength"];
            int stride = (int)ext["byteStride"];
            int count = (int)ext["count"];
            // An unknown mode throws, but an unknown or missing filter falls back to Filter.None.
            var mode = (string)ext["mode"] switch
            {
                "ATTRIBUTES" => Mode.Attributes,
                "TRIANGLES" => Mode.Triangles,
                "INDICES" => Mode.Indices,
                _ => throw new NotSupportedException("Mode meshopt lạ: " + ext["mode"]),
            };
            var filter = ((string)ext["filter"] ?? "NONE") switch
            {
                "OCTAHEDRAL" => Filter.Octahedral,
                "QUATERNION" => Filter.Quaternion,
                "EXPONENTIAL" => Filter.Exponential,
                _ => Filter.None,
            };

            // Both native buffers use Allocator.TempJob and are freed in finally blocks, including
            // when decoding throws. The result is copied to a managed array before destination is
            // disposed. The output size is count*stride bytes.
            var source = new NativeArray<byte>(length, Allocator.TempJob);
            try
            {
                NativeArray<byte>.Copy(glb, start, source, 0, length);
                var destination = new NativeArray<byte>(count * stride, Allocator.TempJob);
                try
                {
                    // Any nonzero return from the decoder is treated as failure and reported with
                    // its code.
                    int result = Decode.DecodeGltfBufferSync(destination, count, stride, source.AsReadOnly(), mode, filter);
                    if (result != 0)
                    {
                        throw new Exception("Giải nén meshopt thất bại (mã " + result + ").");
                    }
                    return destination.ToArray();
                }
                finally
                {
                    destination.Dispose();
                }
            }
            finally
            {
                source.Dispose();
            }
        }

        static float ReadComponent(byte[] data, int offset, int componentType, bool normalized)
        {
            // The six glTF componentTypes are read as float, unsigned/signed byte, unsigned/signed
            // short and unsigned int. Normalized unsigned values map to 0..1, e.g. byte 255
            // becomes 1 and 128 becomes about 0.502. Signed values are clamped at -1, so -128/127
            // ≈ -1.008 becomes -1. 5125 ignores normalized.
            return componentType switch
            {
                5126 => BitConverter.ToSingle(data, offset),
                5121 => normalized ? data[offset] / 255f : data[offset],
                5120 => normalized ? Math.Max(((sbyte)data[offset]) / 127f, -1f) : (sbyte)data[offset],
                5123 => normalized
                    ? BitConverter.ToUInt16(data, offset) / 65535f
                    : BitConverter.ToUInt16(data, offset),
                5122 => normalized
                    ? Math.Max(BitConverter.ToInt16(data, offset) / 32767f, -1f)
                    : BitConverter.ToInt16(data, offset),
                5125 => BitConverter.ToUInt32(data, offset),
                _ => throw new NotSupportedException("componentType lạ: " + componentType),
            };
        }

        /// <summary>
        /// The byte sizes here set both the element size and the per-component step in ReadFloats
        /// and ApplySparse.
        /// </summary>
        static int ComponentSize(int componentType) => componentType switch
        {
            5120 or 5121 => 1,
            5122 or 5123 => 2,
            5125 or 5126 => 4,
            _ => throw new NotSupportedException("componentType lạ: " + componentType),
        };

        /// <summary>
        /// Matrix types count all their components flat. For example, MAT4 yields 16 consecutive
        /// floats per element.
        /// </summary>
        static int ComponentCount(string type) => type switch
        {
            "SCALAR" => 1,
            "VEC2" => 2,
            "VEC3" => 3,
            "VEC4" => 4,
            "MAT2" => 4,
            "MAT3" => 9,
            "MAT4" => 16,
            _ => throw new NotSupportedException("Kiểu accessor lạ: " + type),
        };
    }
}
