// Stand-in for UnityEngine.ScriptableObject: a data asset object, made with CreateInstance.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Creating an instance sends Awake, then OnEnable unless Awake destroyed it.
    /// </summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            instance.RunCreateMessages();
            return instance;
        }

        internal void RunCreateMessages()
        {
            Messages.Send(this, "Awake");
            if (!m_destroyed)
                Messages.Send(this, "OnEnable");
        }

        internal override void DestroyInternal()
        {
            Messages.Send(this, "OnDisable");
            Messages.Send(this, "OnDestroy");
            base.DestroyInternal();
        }
    }
}
