using UnityEngine;

namespace Utils3D
{
    public static class QuaternionExtensions
    {
        /// <summary>
        /// Rotation-only matrix of the quaternion.
        /// </summary>
        public static Matrix4x4 ToMatrix(this Quaternion rotation)
        {
            return Matrix4x4.Rotate(rotation);
        }
    }
}
