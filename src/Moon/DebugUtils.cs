/*
 * Sends error messages to Unity's console through Debug.LogError.
 */
using UnityEngine;

namespace Moon
{
    public static class DebugUtils
    {
        public static void Error(string message)
        {
            Debug.LogError(message);
        }
    }
}
