namespace Moon
{
    /// <summary>
    /// A suspended object is skipped by MoonUpdater.
    /// </summary>
    public interface ISuspendable
    {
        bool IsSuspended { get; set; }

        SuspendableMask Mask { get; set; }
    }
}
