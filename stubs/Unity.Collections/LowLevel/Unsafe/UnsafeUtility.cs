// Stand-in for Unity.Collections.LowLevel.Unsafe.UnsafeUtility: raw addresses of values.

namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe class UnsafeUtility
    {
        public static void* AddressOf<T>(ref T output) where T : struct
        {
            return System.Runtime.CompilerServices.Unsafe.AsPointer(ref output);
        }
    }
}
