namespace Moon
{
    /// <summary>
    /// The different animation blending modes available.
    /// An animation blend mode details how the values of several animations are blended together.
    /// </summary>
    public enum BlendAnimationMode
    {
        /// <summary>
        /// Use a weighted blend.
        /// </summary>
        Smooth,

        /// <summary>
        /// Use the animation that has the highest weight, then the second highest etc... down until the first child with a weight above zero
        /// that does not already have a weight above zero in any blend above it.
        /// </summary>
        Nearest,

        /// <summary>
        /// Use a weighted blend of the inputs around the parameter point (the 2D form of Smooth).
        /// </summary>
        Interpolate,

        /// <summary>
        /// Use only the input closest to the parameter point (the 2D form of Nearest).
        /// </summary>
        ClosestPoint
    }

    /// <summary>
    /// Matters when <see cref="BlendAnimationMode"/> is "Nearest".
    /// </summary>
    public enum BlendAnimationEventMode
    {
        /// <summary>
        /// All animation events are fired.
        /// </summary>
        All,

        /// <summary>
        /// Only fire the animation events of the animation that has the highest weight.
        /// </summary>
        HighestWeight
    }
}
