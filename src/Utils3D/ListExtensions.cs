using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Utils3D
{
    public static class ListExtensions
    {
        /// <summary>
        /// Reference to the element in the list's backing array. It stays valid only while the
        /// list is not resized.
        /// </summary>
        public static ref T ArrayElementAt<T>(this List<T> list, int index)
        {
            return ref CollectionsMarshal.AsSpan(list)[index];
        }
    }
}
