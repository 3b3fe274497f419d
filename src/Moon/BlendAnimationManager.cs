namespace Moon
{
    /// <summary>
    /// Limits shared by the blend animation kinds.
    /// </summary>
    public static class BlendAnimationManager
    {
        /// <summary>
        /// The most inputs a 2D blend keeps connected at once; inputs beyond it are left out.
        /// </summary>
        public const int MaxTransitionsPerBlend = 6;
    }
}
