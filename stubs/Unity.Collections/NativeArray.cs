// Stand-in for Unity.Collections.NativeArray<T>: a fixed-length array, here over a managed array.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    /// <summary>
    /// NativeArray wraps a managed array and ignores the allocator and options, so its memory is
    /// always zeroed; after Dispose, indexing throws NullReferenceException.
    /// </summary>
    public enum Allocator
    {
        Persistent = 4,
    }

    public enum NativeArrayOptions
    {
        ClearMemory = 1,
    }

    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        private T[] m_array;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            m_array = new T[length];
        }

        public int Length
        {
            get { return m_array == null ? 0 : m_array.Length; }
        }

        public bool IsCreated
        {
            get { return m_array != null; }
        }

        public T this[int index]
        {
            get { return m_array[index]; }
            set { m_array[index] = value; }
        }

        public void Dispose()
        {
            m_array = null;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>)m_array).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
