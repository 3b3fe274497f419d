using Moon.Forsaken;

using UnityEngine;

namespace Moon.Animation
{
    /// <summary>
    /// Adds a recoil offset to Joint along a hit direction, shaped over time by Curve.
    /// </summary>
    public class DirectionalHitReactionPostprocess : AnimationPostprocess
    {
        public int PostprocessOrder;

        public Transform Joint;

        public AnimationCurve Curve;

        public float Strength;

        private DirectionalHitReactionPostprocessState m_state;

        private Vector3 m_direction;

        private float m_strengthMultiplier;

        /// <summary>
        /// Elapsed time since the last Play, used to sample Curve.
        /// </summary>
        private float m_playTime;

        public override int Order => PostprocessOrder;

        /// <summary>
        /// The time of Curve's last key.
        /// </summary>
        public float Duration => Curve != null && Curve.length > 0 ? Curve[Curve.length - 1].time : 0f;

        /// <summary>
        /// Starts a reaction; the final magnitude scales with both Strength and strengthMultiplier.
        /// </summary>
        public void Play(Vector3 direction, float strengthMultiplier)
        {
            m_direction = direction.normalized;
            m_strengthMultiplier = strengthMultiplier;
            m_playTime = 0f;
            m_state = DirectionalHitReactionPostprocessState.Playing;
        }

        /// <summary>
        /// While playing, moves Joint along the hit direction by Curve at the elapsed time times
        /// Strength, the strength multiplier and TotalWeight; the reaction ends after Duration.
        /// </summary>
        public override void Process(float deltaTime)
        {
            if (m_state != DirectionalHitReactionPostprocessState.Playing || Joint == null)
                return;

            m_playTime += deltaTime;
            if (m_playTime > Duration)
            {
                m_state = DirectionalHitReactionPostprocessState.Inactive;
                return;
            }

            Joint.position += m_direction * (Curve.Evaluate(m_playTime) * Strength * m_strengthMultiplier * TotalWeight);
        }
    }
}
