// Stand-in for Unity.Mathematics.math: the math functions src calls.
namespace Unity.Mathematics
{
#pragma warning disable CS8981
    public static class math
#pragma warning restore CS8981
    {
        // x limited to [a, b].
        public static float clamp(float x, float a, float b)
        {
            return System.Math.Max(a, System.Math.Min(b, x));
        }
    }
}
