using System.Collections.Generic;
using UnityEngine;

partial class AnimationTester
{
    public interface IHierarchyUiElement
    {
        IToogleGroup ToogleGroup { get; }
        void AddChildren(IHierarchyUiElement children);
        void Draw();
    }
    
    public class ToggleElementButton : IHierarchyUiElement
    {
        private List<IHierarchyUiElement> m_children;
        private bool m_expanded;
        public IToogleGroup ToogleGroup { get; private set; }

        public ToggleElementButton(IToogleGroup toogleGroup)
        {
            ToogleGroup = toogleGroup;
        }

        public void AddChildren(IHierarchyUiElement children)
        {
            // The child list is created on the first add, so an element that never gets children
            // holds no list.
            m_children ??= new List<IHierarchyUiElement>();
            m_children.Add(children);
        }
        
        /// <summary>
        /// An expand button ("+ name" or "- name") when there are children, then the toggle named
        /// after the group, then the children while expanded.
        /// </summary>
        public void Draw()
        {
            if (m_children != null && GUILayout.Button((m_expanded ? "- " : "+ ") + ToogleGroup.ToogleName))
            {
                m_expanded = !m_expanded;
            }

            if (GUILayout.Toggle(ToogleGroup.IsEnabled, ToogleGroup.ToogleName) != ToogleGroup.IsEnabled)
            {
                ToogleGroup.Toogle();
            }

            // Only an element with children can be expanded.
            if (m_expanded)
            {
                foreach (var child in m_children)
                {
                    child.Draw();
                }
            }
        }
    }
}
