// Stand-in for UnityEngine.GameObject: a named, activatable holder of components with a Transform.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;
        private readonly Transform m_transform;

        public GameObject(string name)
        {
            this.name = name;
            m_transform = new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            Messages.GameObjects.Add(this);
        }

        public Transform transform
        {
            get { return m_transform; }
        }

        /// <summary>
        /// This stub accepts any int. Unity allows only layers 0 to 31 and logs an error for a
        /// value outside that range.
        /// </summary>
        public int layer { get; set; }

        public bool activeSelf
        {
            get { return m_activeSelf; }
        }

        public bool activeInHierarchy
        {
            get
            {
                if (!m_activeSelf)
                    return false;
                Transform parent = m_transform.parent;
                return ReferenceEquals(parent, null) || parent.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (value == m_activeSelf)
                return;
            ChangeHierarchy(this, () => m_activeSelf = value);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (require.m_Type0 != null && GetComponent(require.m_Type0) == null)
                    AddComponent(require.m_Type0);
            }

            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.m_gameObject = this;
            m_components.Add(component);
            if (component is Behaviour behaviour)
            {
                Messages.Behaviours.Add(behaviour);
                if (activeInHierarchy)
                    behaviour.Activate();
            }
            return component;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component component in m_components)
            {
                if (!component.m_destroyed && type.IsInstanceOfType(component))
                    return component;
            }
            return null;
        }

        public T GetComponent<T>()
        {
            return (T)(object)GetComponent(typeof(T));
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            CollectInChildren(this, includeInactive, result);
            return result.ToArray();
        }

        private static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeInHierarchy)
                return;
            go.CollectComponents(result);
            foreach (Transform child in go.m_transform.m_children.ToArray())
                CollectInChildren(child.gameObject, includeInactive, result);
        }

        private void CollectComponents<T>(List<T> result)
        {
            foreach (Component component in m_components)
            {
                if (!component.m_destroyed && component is T typed)
                    result.Add(typed);
            }
        }

        // Awake (once) and OnEnable for the behaviours of an object that became active in the hierarchy.
        internal void Activate()
        {
            foreach (Component component in m_components.ToArray())
            {
                if (component is Behaviour behaviour && !behaviour.m_destroyed && activeInHierarchy)
                    behaviour.Activate();
            }
        }

        internal void Deactivate()
        {
            foreach (Component component in m_components.ToArray())
            {
                if (component is Behaviour behaviour && !behaviour.m_destroyed)
                    behaviour.ForceDisable();
            }
        }

        private static void CollectSubtree(GameObject go, List<GameObject> result)
        {
            result.Add(go);
            foreach (Transform child in go.m_transform.m_children)
                CollectSubtree(child.gameObject, result);
        }

        // Runs a change of activity or parenting and then the OnEnable/OnDisable it causes.
        internal static void ChangeHierarchy(GameObject go, Action change)
        {
            var subtree = new List<GameObject>();
            CollectSubtree(go, subtree);
            var wasActive = new bool[subtree.Count];
            for (int i = 0; i < subtree.Count; i++)
                wasActive[i] = subtree[i].activeInHierarchy;
            change();
            for (int i = 0; i < subtree.Count; i++)
            {
                GameObject g = subtree[i];
                if (g.m_destroyed)
                    continue;
                bool isActive = g.activeInHierarchy;
                if (isActive && !wasActive[i])
                    g.Activate();
                else if (!isActive && wasActive[i])
                    g.Deactivate();
            }
        }

        internal override void DestroyInternal()
        {
            var subtree = new List<GameObject>();
            CollectSubtree(this, subtree);
            foreach (GameObject g in subtree)
                g.Deactivate();
            foreach (GameObject g in subtree)
            {
                foreach (Component component in g.m_components.ToArray())
                {
                    if (component is Behaviour behaviour && !behaviour.m_destroyed && behaviour.m_awoken)
                        Messages.Send(behaviour, "OnDestroy");
                }
            }
            foreach (GameObject g in subtree)
            {
                foreach (Component component in g.m_components.ToArray())
                {
                    component.m_destroyed = true;
                    if (component is Behaviour behaviour)
                        Messages.Behaviours.Remove(behaviour);
                }
                g.m_destroyed = true;
                Messages.GameObjects.Remove(g);
            }
            m_transform.DetachFromParent();
        }

        // Deep copy for Instantiate: the hierarchy, component fields copied, references inside the copy remapped.
        internal static GameObject CloneHierarchy(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject root = CloneObject(original, map);
            root.name = original.name + "(Clone)";

            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Value is Component component && !(component is Transform))
                    RemapFields(component, map);
            }

            if (!ReferenceEquals(parent, null))
                root.m_transform.SetParent(parent, false);

            var subtree = new List<GameObject>();
            CollectSubtree(root, subtree);
            foreach (GameObject g in subtree)
            {
                if (!g.m_destroyed && g.activeInHierarchy)
                    g.Activate();
            }
            return root;
        }

        private static GameObject CloneObject(GameObject original, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(original.name);
            map[original] = clone;
            map[original.m_transform] = clone.m_transform;
            clone.m_activeSelf = original.m_activeSelf;
            clone.layer = original.layer;
            clone.m_transform.CopyLocalFrom(original.m_transform);

            foreach (Component component in original.m_components)
            {
                if (component is Transform || component.m_destroyed)
                    continue;
                Component copy = (Component)component.CloneFields();
                copy.m_gameObject = clone;
                if (copy is Behaviour behaviour)
                {
                    behaviour.m_awakeCalled = false;
                    behaviour.m_awoken = false;
                    behaviour.m_started = false;
                    behaviour.m_onEnableCalled = false;
                    Messages.Behaviours.Add(behaviour);
                }
                clone.m_components.Add(copy);
                map[component] = copy;
            }

            foreach (Transform child in original.m_transform.m_children)
            {
                GameObject childClone = CloneObject(child.gameObject, map);
                childClone.m_transform.AttachTo(clone.m_transform);
            }
            return clone;
        }

        /// <summary>
        /// This stub remaps instance fields of every access level, serialized or not, but only
        /// fields that hold an Object directly. An Object held in an array, a list or a struct
        /// field keeps pointing at the original. Unity also remaps references inside serialized
        /// arrays and lists.
        /// </summary>
        private static void RemapFields(Component component, Dictionary<Object, Object> map)
        {
            for (Type t = component.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.FieldType.IsValueType)
                        continue;
                    if (field.GetValue(component) is Object value && map.TryGetValue(value, out Object mapped))
                        field.SetValue(component, mapped);
                }
            }
        }
    }
}
