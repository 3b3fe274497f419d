/*
 * Draws one labelled integer slider for the tester: each Draw reads the value through Getter,
 * shows a horizontal slider from m_min to m_max, and writes the rounded result back through
 * Setter.
 */
using System;
using UnityEngine;

partial class AnimationTester
{
    public interface IIntUiElement
    {
        string Name { get; }
        Action<int> Setter { get; }
        Func<int> Getter { get; }
        void Draw();
    }
    
    public class IntElement : IIntUiElement
    {
        private int m_min = 1;
        private int m_max = 10;
        public string Name { get; }
        public Action<int> Setter { get; }
        public Func<int> Getter { get; }

        public IntElement(string name, Action<int> setter, Func<int> getter)
        {
            Name = name;
            Setter = setter;
            Getter = getter;
        }

        /// <summary>
        /// The name, then a slider from m_min to m_max whose value goes to Setter.
        /// </summary>
        public void Draw()
        {
            GUILayout.Label(Name);
            // Setter runs on every Draw, changed or not; Mathf.RoundToInt returns the even
            // neighbour on a .5, so 2.5 becomes 2 and 3.5 becomes 4.
            Setter(Mathf.RoundToInt(GUILayout.HorizontalSlider(Getter(), m_min, m_max)));
        }
    }
}
