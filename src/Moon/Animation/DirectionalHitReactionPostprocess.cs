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

        public override int Order => 0;

        public float Duration { get; }

        /// <summary>
        /// Starts a reaction; the final magnitude scales with both Strength and strengthMultiplier.
        /// </summary>
        public void Play(Vector3 direction, float strengthMultiplier)
        {
        }

        public override void Process(float deltaTime)
        {
        }
    }
}
