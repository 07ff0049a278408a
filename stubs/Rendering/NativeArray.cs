// Stand-in for Unity.Collections: NativeArray as a plain managed array (what AsyncGPUReadback hands back).
using System;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
    public struct NativeArray<T> : IDisposable, System.Collections.Generic.IEnumerable<T> where T : struct
    {
        T[] items;
        /// <summary>
        /// The allocator argument is ignored here and the items live in a managed array, so Dispose
        /// only drops the reference.
        /// </summary>
        public NativeArray(int length, Allocator allocator) { items = new T[length]; }
        public NativeArray(T[] array, Allocator allocator) { items = (T[])array.Clone(); }
        public int Length => items?.Length ?? 0;
        public bool IsCreated => items != null;
        public T this[int i] { get => items[i]; set => items[i] = value; }
        public T[] ToArray() => items == null ? new T[0] : (T[])items.Clone();
        public void CopyTo(T[] dst) => Array.Copy(items, dst, Length);
        public void Dispose() { items = null; }
        public System.Collections.Generic.IEnumerator<T> GetEnumerator() => ((System.Collections.Generic.IEnumerable<T>)(items ?? new T[0])).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
