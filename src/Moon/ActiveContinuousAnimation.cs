namespace Moon
{
    /// <summary>
    /// An active animation that plays one animation on its own.
    /// </summary>
    public interface ActiveContinuousAnimation : IActiveAnimation
    {
    }
}
