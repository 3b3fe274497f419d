namespace Moon
{
    public static class HelperEx
    {
        /// <summary>
        /// Grows the array by one, stores the element in the new last slot and returns its index.
        /// A null array is treated as empty.
        /// </summary>
        public static int AddElementToEnd<T>(ref T[] array, T element)
        {
            int index = array == null ? 0 : array.Length;
            System.Array.Resize(ref array, index + 1);
            array[index] = element;
            return index;
        }
    }
}
