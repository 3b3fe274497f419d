// Stand-in for UnityEngine.Component: something attached to a GameObject.
using System;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject
        {
            get { return m_gameObject; }
        }

        public Transform transform
        {
            get { return m_gameObject != null ? m_gameObject.transform : null; }
        }

        internal override string GetNameInternal()
        {
            return ReferenceEquals(m_gameObject, null) ? base.GetNameInternal() : m_gameObject.name;
        }

        internal override void SetNameInternal(string value)
        {
            if (ReferenceEquals(m_gameObject, null))
                base.SetNameInternal(value);
            else
                m_gameObject.name = value;
        }

        public T GetComponent<T>()
        {
            return m_gameObject.GetComponent<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return m_gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        internal override void DestroyInternal()
        {
            if (this is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            if (this is Behaviour behaviour)
            {
                behaviour.ForceDisable();
                if (behaviour.m_awoken)
                    Messages.Send(behaviour, "OnDestroy");
                Messages.Behaviours.Remove(behaviour);
            }
            m_gameObject.m_components.Remove(this);
            base.DestroyInternal();
        }
    }
}
