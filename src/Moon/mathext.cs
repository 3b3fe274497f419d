using UnityEngine;

namespace Moon
{
    public static class mathext
    {
        const float Epsilon = 1e-6f;

        /// <summary>
        /// Whether the value is approximately zero.
        /// </summary>
        public static bool apporx(float value)
        {
            return Mathf.Abs(value) < Epsilon;
        }
    }
}
