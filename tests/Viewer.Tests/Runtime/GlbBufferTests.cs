/*
 * Checks that GlbBuffer.TryParse and ReadFloats behave correctly on GLB files built with the Glb
 * helper. The first test reads float, interleaved, normalized-integer, sparse and buffer-less
 * accessors and compares the floats. The second feeds inputs that must be rejected, and buffer
 * views that ReadFloats must report by exception. Component types follow glTF: 5120 byte, 5121
 * unsigned byte, 5122 short, 5123 unsigned short, 5125 unsigned int and 5126 float.
 */
using System;
using System.Text;
using GltfPointer;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Viewer.Tests.Runtime
{
    public class GlbBufferTests
    {
        [Fact]
        public void ReadsFloatNormalizedStridedAndSparseAccessors()
        {
            var g = new Glb();
            int plain = g.Floats(2, 1, 2, 3, 4);
            var inter = new byte[32]; // per element: float3 + normalized ubyte4, stride 16
            Glb.Bytes(1f, 2f, 3f).CopyTo(inter, 0);
            // Normalized unsigned bytes divide by 255, so 255, 0, 51, 255 read back as 1, 0,
            // 51/255, 1.
            new byte[] { 255, 0, 51, 255 }.CopyTo(inter, 12);
            Glb.Bytes(4f, 5f, 6f).CopyTo(inter, 16);
            new byte[] { 0, 255, 102, 0 }.CopyTo(inter, 28);
            int view = g.View(inter, 16);
            int pos = g.Accessor(view, 5126, "VEC3", 2);
            // byteOffset 12 skips each element's float3, and the view's stride of 16 then reaches
            // the second element's colour at byte 28.
            int col = g.Accessor(view, 5121, "VEC4", 2, new { normalized = true, byteOffset = 12 });
            // Signed normalized values divide by the type's maximum and clamp at -1: -128/127
            // becomes -1 and 127/127 becomes 1.
            int sb = g.Accessor(g.View(Glb.Bytes<sbyte>(-128, 127)), 5120, "SCALAR", 2, new { normalized = true });
            int ss = g.Accessor(g.View(Glb.Bytes<short>(-32768, 16384)), 5122, "SCALAR", 2, new { normalized = true });
            int us = g.Accessor(g.View(Glb.Bytes<ushort>(65535, 7)), 5123, "VEC2", 1, new { normalized = true });
            // The same unsigned shorts without normalized come back as plain 65535 and 7.
            int raw = g.Accessor(g.View(Glb.Bytes<ushort>(65535, 7)), 5123, "VEC2", 1);
            int ui = g.Accessor(g.View(Glb.Bytes<uint>(70000)), 5125, "SCALAR", 1);
            int idx = g.View(Glb.Bytes<ushort>(9, 3, 0));
            // byteOffset 2 skips the first index, 9, so the indices are 3 and 0. Values 7 and 8
            // therefore land at elements 3 and 0, giving 8, 1, 1, 7.
            int sparse = g.Accessor(g.View(Glb.Bytes(1f, 1f, 1f, 1f)), 5126, "SCALAR", 4, new
            {
                sparse = new { count = 2, indices = new { bufferView = idx, byteOffset = 2, componentType = 5123 }, values = new { bufferView = g.View(Glb.Bytes(7f, 8f)) } },
            });
            // With no bufferView the base accessor is all zeros. The single sparse index 2 sets
            // the third VEC2 to the normalized pair 65535, 0, which reads as 1, 0.
            int zeros = g.Accessor(null, 5123, "VEC2", 3, new
            {
                normalized = true,
                sparse = new { count = 1, indices = new { bufferView = g.View(new byte[] { 2 }), componentType = 5121 }, values = new { bufferView = g.View(Glb.Bytes<ushort>(65535, 0)) } },
            });

            Assert.True(GlbBuffer.TryParse(g.ToBytes(), out var glb));
            Assert.Equal("2.0", (string)glb.Json["asset"]["version"]);
            Assert.Equal(new[] { 1f, 2, 3, 4 }, glb.ReadFloats(plain));
            Assert.Equal(new[] { 1f, 2, 3, 4, 5, 6 }, glb.ReadFloats(pos));
            Assert.Equal(new[] { 1f, 0, 51 / 255f, 1, 0, 1, 102 / 255f, 0 }, glb.ReadFloats(col));
            Assert.Equal(new[] { -1f, 1 }, glb.ReadFloats(sb));
            Assert.Equal(new[] { -1f, 16384 / 32767f }, glb.ReadFloats(ss));
            Assert.Equal(new[] { 1f, 7 / 65535f }, glb.ReadFloats(us));
            Assert.Equal(new[] { 65535f, 7 }, glb.ReadFloats(raw));
            Assert.Equal(new[] { 70000f }, glb.ReadFloats(ui));
            Assert.Equal(new[] { 8f, 1, 1, 7 }, glb.ReadFloats(sparse));
            Assert.Equal(new[] { 0f, 0, 0, 0, 1, 0 }, glb.ReadFloats(zeros));
        }

        [Fact]
        public void RejectsNonGlbAndReportsViewsItCannotRead()
        {
            // Builds a bare GLB header followed by one 4-byte binary chunk where the JSON chunk
            // must come first. TryParse must refuse this, just as it refuses null and plain JSON
            // text.
            var binOnly = new byte[24];
            BitConverter.GetBytes(0x46546C67u).CopyTo(binOnly, 0);
            BitConverter.GetBytes(4).CopyTo(binOnly, 12);
            BitConverter.GetBytes(0x004E4942u).CopyTo(binOnly, 16);
            Assert.False(GlbBuffer.TryParse(null, out _));
            Assert.False(GlbBuffer.TryParse(Encoding.UTF8.GetBytes("{\"asset\":{\"version\":\"2.0\"}}"), out _));
            Assert.False(GlbBuffer.TryParse(binOnly, out _));

            var g = new Glb();
            g.View(new byte[8]);
            // Each view is meshopt-compressed from buffer 0, and its own fallback buffer 1 holds
            // no data.
            JObject Meshopt(string mode) => JObject.Parse("{'buffer':1,'byteLength':8,'byteStride':4,'extensions':{'EXT_meshopt_compression':"
                + "{'buffer':0,'byteLength':8,'byteStride':4,'count':2,'mode':'" + mode + "'}}}");
            int packed = g.Accessor(g.Add("bufferViews", Meshopt("ATTRIBUTES")), 5126, "SCALAR", 2);
            int oddMode = g.Accessor(g.Add("bufferViews", Meshopt("BOGUS")), 5126, "SCALAR", 2);
            int outside = g.Accessor(g.Add("bufferViews", new { buffer = 1, byteLength = 8 }), 5126, "SCALAR", 2);
            Assert.True(GlbBuffer.TryParse(g.ToBytes(), out var glb));

            // A known meshopt mode is attempted and fails with an error naming meshopt. An unknown
            // mode, and a plain view on buffer 1, are both refused as NotSupportedException
            // instead.
            var failed = Assert.ThrowsAny<Exception>(() => glb.ReadFloats(packed));
            Assert.IsNotType<NotSupportedException>(failed);
            Assert.Contains("meshopt", failed.Message);
            Assert.Throws<NotSupportedException>(() => glb.ReadFloats(oddMode));
            Assert.Throws<NotSupportedException>(() => glb.ReadFloats(outside));
        }
    }
}
