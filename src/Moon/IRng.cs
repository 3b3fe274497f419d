namespace Moon
{
    /// <summary>
    /// Source of random numbers.
    /// </summary>
    public interface IRng
    {
        /// <summary>
        /// Uniform value in [min, max).
        /// </summary>
        float Range(float min, float max);
    }
}
