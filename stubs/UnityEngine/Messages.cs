// Stand-in for the engine's message dispatch: finds Awake, OnEnable, Update... by name through reflection and keeps the live objects.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    /// <summary>
    /// Calls engine messages by name through cached reflection and keeps the lists of live objects.
    /// </summary>
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_cache = new Dictionary<(Type, string), MethodInfo>();

        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        internal static readonly List<Behaviour> Behaviours = new List<Behaviour>();

        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        // The most derived parameterless instance method of that name, private ones of base classes included.
        internal static MethodInfo Find(Type type, string message)
        {
            var key = (type, message);
            if (s_cache.TryGetValue(key, out MethodInfo method))
                return method;
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                method = t.GetMethod(message, Flags, null, Type.EmptyTypes, null);
                if (method != null)
                    break;
            }
            s_cache[key] = method;
            return method;
        }

        internal static bool Send(object target, string message)
        {
            MethodInfo method = Find(target.GetType(), message);
            if (method == null)
                return false;
            Invoke(method, target, null);
            return true;
        }

        private static void Invoke(MethodInfo method, object target, object[] args)
        {
            try
            {
                method.Invoke(target, args);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                // The script's exception reaches Send's caller. The engine instead logs it and
                // carries on.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }
}
