// Stand-in for Unity's Unity.Collections.NativeArray<T>: a managed array with the same API surface the project uses.
using System;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        T[] items;
        /// <summary>
        /// The allocator is ignored and the memory is managed, unlike Unity, which allocates native
        /// memory according to the allocator.
        /// </summary>
        public NativeArray(int length, Allocator allocator) { items = new T[length]; }
        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public T[] ToArray() => (T[])items.Clone();
        public ReadOnly AsReadOnly() => new ReadOnly(items);
        public void Dispose() { items = null; }
        public static void Copy(T[] src, int srcIndex, NativeArray<T> dst, int dstIndex, int length) => Array.Copy(src, srcIndex, dst.items, dstIndex, length);

        public readonly struct ReadOnly
        {
            readonly T[] items;
            internal ReadOnly(T[] items) { this.items = items; }
            public int Length => items.Length;
        }
    }
}
