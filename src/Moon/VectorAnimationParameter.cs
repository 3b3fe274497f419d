/*
 * Describes a menu-creatable vector animation parameter: the asset holds a default value and a
 * smoothing time, and each Instance keeps its own target and current values. The owner sets
 * TargetValue, and every Update eases CurrentValue toward it.
 */
using System;
using UnityEngine;

namespace Moon
{
    [Serializable]
    [CreateAssetMenu(menuName = "MoonAnimation/Parameters/Vector")]
    public class VectorAnimationParameter : AnimationParameter
    {
        public class Instance : AnimationParameter.Instance
        {
            private VectorAnimationParameter m_parameter;
            private Vector3 m_targetValue;
            private Vector3 m_currentValue;
            private bool m_previewMode;

            public Vector3 TargetValue { get => m_targetValue; set => m_targetValue = value; }
            public Vector3 CurrentValue => m_currentValue;
            /// <summary>
            /// Setting Value changes only the current value, so the next Update eases it back
            /// toward the unchanged target.
            /// </summary>
            public Vector3 Value { get => m_currentValue; set => m_currentValue = value; }
            public VectorAnimationParameter Parameter => m_parameter;
            public override bool PreviewMode { get => m_previewMode; set => m_previewMode = value; }

            /// <summary>
            /// Sets both values, leaving no gap for Update to ease.
            /// </summary>
            public void SetValueNoBlend(Vector3 value)
            {

                m_targetValue = value;
                m_currentValue = value;
            }

            public Instance(VectorAnimationParameter parameter)
            {
                m_parameter = parameter;
                m_targetValue = parameter.DefaultValue;
                m_currentValue = parameter.DefaultValue;
            }

            public override void Update(float dt)
            {
                // With dt equal to SmoothTime, k = 1 - e^-1 ≈ 0.63, so the current value covers
                // about 63% of the remaining gap. A SmoothTime of zero gives k = 1, which snaps to
                // the target.
                float k = 1f - Mathf.Exp(-dt / Mathf.Max(m_parameter.SmoothTime, 1E-45f)); // exponential decay
                m_currentValue = Vector3.Lerp(m_currentValue, m_targetValue, k);
            }
        }

        public Vector3 DefaultValue;

        public float SmoothTime = 0.05f;

        /// <summary>
        /// Readers take the target value directly instead of the eased one.
        /// </summary>
        public bool UseDirectValue;

        public VectorAnimationParameter()
        {
        }
    }
}
