// Stands in for Unity's AvatarMask: a list of transform paths, each active or not, limiting a layer.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AvatarMask : Object
    {
        private readonly List<string> m_Paths = new List<string>();
        private readonly List<bool> m_Active = new List<bool>();

        public AvatarMask()
        {
        }

        public int transformCount
        {
            get => m_Paths.Count;
            set
            {
                while (m_Paths.Count > value)
                {
                    m_Paths.RemoveAt(m_Paths.Count - 1);
                    m_Active.RemoveAt(m_Active.Count - 1);
                }
                while (m_Paths.Count < value)
                {
                    m_Paths.Add("");
                    m_Active.Add(true);
                }
            }
        }

        /// <summary>
        /// Adds the path of transform relative to the top of its hierarchy (the top itself is ""),
        /// active, and with recursive also every transform below it.
        /// </summary>
        public void AddTransformPath(Transform transform, bool recursive = true)
        {
            AddPath(PathFromTop(transform), transform, recursive);
        }

        private void AddPath(string path, Transform transform, bool recursive)
        {
            m_Paths.Add(path);
            m_Active.Add(true);
            if (!recursive)
                return;
            for (int i = 0; i < transform.childCount; i++)
            {
                var child = transform.GetChild(i);
                AddPath(path.Length == 0 ? child.name : path + "/" + child.name, child, true);
            }
        }

        public string GetTransformPath(int index) => m_Paths[index];

        public void SetTransformPath(int index, string path) => m_Paths[index] = path;

        public bool GetTransformActive(int index) => m_Active[index];

        public void SetTransformActive(int index, bool value) => m_Active[index] = value;

        /// <summary>
        /// An empty mask lets every transform through; otherwise a transform passes when an entry
        /// with its path (relative to the animator, or to the top of the hierarchy) is active.
        /// </summary>
        internal bool IsActive(string animatorPath, string topPath)
        {
            if (m_Paths.Count == 0)
                return true;
            for (int i = 0; i < m_Paths.Count; i++)
                if (m_Paths[i] == animatorPath || m_Paths[i] == topPath)
                    return m_Active[i];
            return false;
        }

        internal static string PathFromTop(Transform transform)
        {
            string path = "";
            for (var t = transform; t.parent != null; t = t.parent)
                path = path.Length == 0 ? t.name : t.name + "/" + path;
            return path;
        }
    }
}
