/*
 * Thin wrappers convert System.Math results to float where needed, beside two tolerance and limit
 * constants.
 */
namespace Moon
{
    /// <summary>
    /// Float helpers of the animation code; it stands in for System.Math in namespace Moon.
    /// </summary>
    public static class Math
    {
        /// <summary>
        /// This is the threshold below which MixerPlayableExtensions treats an input weight as
        /// zero.
        /// </summary>
        public const float ZeroTolerance = 1e-6f;
        public const float MaxValue_Float = float.MaxValue;

        public static float Abs(float value) => System.Math.Abs(value);
        public static float Max(float a, float b) => System.Math.Max(a, b);
        public static float Floor(float value) => (float)System.Math.Floor(value);
        public static double Clamp(double value, double min, double max) => System.Math.Clamp(value, min, max);
        public static float Clamp(float value, float min, float max) => System.Math.Clamp(value, min, max);
        /// <summary>
        /// t is not clamped, so Lerp(2, 4, 1.5) gives 5.
        /// </summary>
        public static float Lerp(float a, float b, float t) => a + (b - a) * t;
        /// <summary>
        /// System.Math.Round rounds halves to even by default, so 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        public static int RoundToInt(float value) => (int)System.Math.Round(value);
    }
}
