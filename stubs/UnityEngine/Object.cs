// Stand-in for UnityEngine.Object: the base of every engine object (name, instance id, Destroy, Instantiate, null-when-destroyed).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// The base engine object, with instance ids, names, equality and bool conversion that treat
    /// destroyed objects as null, and cloning through Instantiate.
    /// </summary>
    public class Object
    {
        private static int s_nextInstanceId;

        private int m_instanceId;
        private string m_name;
        internal bool m_destroyed;

        public Object()
        {
            m_instanceId = ++s_nextInstanceId;
        }

        public string name
        {
            get { return GetNameInternal(); }
            set { SetNameInternal(value); }
        }

        internal virtual string GetNameInternal() { return m_name ?? ""; }
        internal virtual void SetNameInternal(string value) { m_name = value; }

        public int GetInstanceID()
        {
            return m_instanceId;
        }

        public override int GetHashCode()
        {
            return m_instanceId;
        }

        public override bool Equals(object other)
        {
            Object otherObject = other as Object;
            if (otherObject == null && other != null && !(other is Object))
                return false;
            return CompareBaseObjects(this, otherObject);
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        private static bool IsAlive(Object o)
        {
            return !ReferenceEquals(o, null) && !o.m_destroyed;
        }

        private static bool CompareBaseObjects(Object lhs, Object rhs)
        {
            bool lhsNull = ReferenceEquals(lhs, null);
            bool rhsNull = ReferenceEquals(rhs, null);
            if (lhsNull && rhsNull)
                return true;
            if (rhsNull)
                return !IsAlive(lhs);
            if (lhsNull)
                return !IsAlive(rhs);
            return ReferenceEquals(lhs, rhs);
        }

        public static implicit operator bool(Object exists)
        {
            return IsAlive(exists);
        }

        public static bool operator ==(Object x, Object y)
        {
            return CompareBaseObjects(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !CompareBaseObjects(x, y);
        }

        // Destruction takes effect at once (Unity defers Destroy to the end of the frame).
        public static void Destroy(Object obj)
        {
            DestroyImmediate(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!IsAlive(obj))
                return;
            obj.DestroyInternal();
        }

        internal virtual void DestroyInternal()
        {
            m_destroyed = true;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)CloneInternal(original, parent);
        }

        private static Object CloneInternal(Object original, Transform parent)
        {
            if (!IsAlive(original))
                throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go)
                return GameObject.CloneHierarchy(go, parent);
            if (original is Component component)
            {
                GameObject clone = GameObject.CloneHierarchy(component.gameObject, parent);
                int index = component.gameObject.m_components.IndexOf(component);
                return clone.m_components[index];
            }
            Object copy = original.CloneFields();
            copy.name = original.name + "(Clone)";
            if (copy is ScriptableObject so)
                so.RunCreateMessages();
            return copy;
        }

        // A copy with a fresh identity. As in the engine, a script's fields that are not saved
        // (neither public nor [SerializeField]) start as in a new instance.
        internal Object CloneFields()
        {
            // MemberwiseClone is shallow, so a saved list or array field of the copy is the same
            // instance the original holds. Unity's serialization-based copy gives the clone its
            // own list or array.
            Object copy = (Object)MemberwiseClone();
            if (GetType().Assembly != typeof(Object).Assembly)
            {
                object fresh = Activator.CreateInstance(GetType(), true);
                for (Type t = GetType(); t.Assembly != typeof(Object).Assembly; t = t.BaseType)
                    foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!(field.IsPublic && !field.IsDefined(typeof(NonSerializedAttribute))) && !field.IsDefined(typeof(SerializeField)))
                            field.SetValue(copy, field.GetValue(fresh));
            }
            copy.m_instanceId = ++s_nextInstanceId;
            copy.m_destroyed = false;
            return copy;
        }
    }
}
