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

        public void SetTransformPath(int index, string path) => m_Paths[index] = path;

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
