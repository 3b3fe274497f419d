namespace Moon
{
    /// <summary>
    /// Limits shared by the blend animation kinds.
    /// </summary>
    public static class BlendAnimationManager
    {
        /// <summary>
        /// The most inputs a 2D blend keeps connected at once. The 2D evaluation fills at most six
        /// node slots (a triangle and its neighbours), so six covers every result.
        /// </summary>
        public const int MaxTransitionsPerBlend = 6;
    }
}
