// Stand-in for Unity.Collections (the host is not on this machine): only what the plugin uses.
using System;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        private T[] items;
        public NativeArray(T[] array, Allocator allocator) { items = (T[])array.Clone(); }

        public int Length => items != null ? items.Length : 0;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Dispose() { items = null; }
    }
}
