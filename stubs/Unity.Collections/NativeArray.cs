// Stand-in for Unity.Collections.NativeArray<T>: a fixed-length array, here over a managed array.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4,
    }

    public enum NativeArrayOptions
    {
        UninitializedMemory = 0,
        ClearMemory = 1,
    }

    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        private T[] m_array;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            m_array = new T[length];
        }

        public NativeArray(T[] array, Allocator allocator)
        {
            m_array = (T[])array.Clone();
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

        public void CopyFrom(T[] array)
        {
            if (array.Length != Length)
                throw new ArgumentException("source and destination length must be the same");
            Array.Copy(array, m_array, array.Length);
        }

        public T[] ToArray()
        {
            return (T[])m_array.Clone();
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
