namespace Moon
{
    /// <summary>
    /// The frame phase in which MoonUpdater calls a handler.
    /// </summary>
    public enum UpdateType
    {
        Update,
        LateUpdate,
    }
}
