// Stand-in for the meshoptimizer package (Meshoptimizer.Decode): plain, it does not decode (a decoder would outgrow its
// one caller, GlbBuffer's EXT_meshopt_compression path) and returns a non-zero code so the caller reports its own error.
using Unity.Collections;

namespace Meshoptimizer
{
    public enum Mode { Attributes, Triangles, Indices }
    public enum Filter { None, Octahedral, Quaternion, Exponential }

    public static class Decode
    {
        public const int NotSupported = -1;
        public static int DecodeGltfBufferSync(NativeArray<byte> destination, int count, int size, NativeArray<byte>.ReadOnly source, Mode mode, Filter filter) => NotSupported;
    }
}
