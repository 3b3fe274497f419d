// Stand-in for UnityEngine.Assertions.Assert: checks compiled only when UNITY_ASSERTIONS is defined.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine.Assertions
{
    public class AssertionException : Exception
    {
        public AssertionException(string message, string userMessage)
            : base(userMessage == null ? message : message + "\n" + userMessage)
        {
        }
    }

    public static class Assert
    {
        [Conditional("UNITY_ASSERTIONS")]
        public static void IsTrue(bool condition)
        {
            IsTrue(condition, null);
        }

        [Conditional("UNITY_ASSERTIONS")]
        public static void IsTrue(bool condition, string message)
        {
            // This stub always throws on a failed check. Unity has no exception here while
            // Assert.raiseExceptions is false; it logs the failure instead.
            if (!condition)
                throw new AssertionException("Value was False", message);
        }

        [Conditional("UNITY_ASSERTIONS")]
        public static void IsFalse(bool condition)
        {
            IsFalse(condition, null);
        }

        [Conditional("UNITY_ASSERTIONS")]
        public static void IsFalse(bool condition, string message)
        {
            if (condition)
                throw new AssertionException("Value was True", message);
        }

        [Conditional("UNITY_ASSERTIONS")]
        public static void IsNotNull(object value)
        {
            IsNotNull(value, null);
        }

        [Conditional("UNITY_ASSERTIONS")]
        public static void IsNotNull(object value, string message)
        {
            if (value == null || (value is Object unityObject && unityObject == null))
                throw new AssertionException("Value was Null", message);
        }
    }
}
