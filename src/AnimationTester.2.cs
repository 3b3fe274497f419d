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

        public void AddChildren(IHierarchyUiElement children)
        {
            // The child list is created on the first add, so an element that never gets children
            // holds no list.
            m_children ??= new List<IHierarchyUiElement>();
            m_children.Add(children);
        }
        
        public void Draw()
        {
        }
    }
}
