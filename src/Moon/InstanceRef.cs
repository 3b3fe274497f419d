namespace Moon
{
    /// <summary>
    /// Handle of an entry registered with a system; Index 0 is the unset handle.
    /// </summary>
    public struct InstanceRef<T> where T : struct
    {
        public int Index;
    }
}
