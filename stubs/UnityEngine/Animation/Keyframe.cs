// Stands in for Unity's Keyframe: one key of an AnimationCurve (time, value and the slopes around it).
namespace UnityEngine
{
    public struct Keyframe
    {
        private float m_Time;
        private float m_Value;
        private float m_InTangent;
        private float m_OutTangent;

        public Keyframe(float time, float value)
            : this(time, value, 0f, 0f)
        {
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            m_Time = time;
            m_Value = value;
            m_InTangent = inTangent;
            m_OutTangent = outTangent;
        }

        public float time { get => m_Time; set => m_Time = value; }

        public float value { get => m_Value; set => m_Value = value; }

        /// <summary>Slope (value per second) arriving at the key.</summary>
        public float inTangent { get => m_InTangent; set => m_InTangent = value; }

        /// <summary>Slope (value per second) leaving the key.</summary>
        public float outTangent { get => m_OutTangent; set => m_OutTangent = value; }
    }
}
