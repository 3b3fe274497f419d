/*
 * Starts an additive animation when the postprocess's total weight rises above WeightThreshold,
 * and requests a stop when weight drops to or below it, holding at most one handle.
 */
using UnityEngine;

namespace Moon {
    public class AdditiveAnimationPostprocess : AnimationPostprocess {
        [Header("Settings")]
        public int OrderNumber;
        public MoonAnimation Animation;
        [Tooltip("Play animation when total weight is greater than this, otherwise request stop.")]
        public float WeightThreshold;

        private IActiveAnimation m_activeAnimation;

        public override int Order => OrderNumber;

        public override void Process(float deltaTime) {
            if (TotalWeight > WeightThreshold) {
                // Replays when there is no handle or the previous one went inactive, so it
                // restarts while weight stays high.
                if (m_activeAnimation == null || !m_activeAnimation.IsActive) {
                    m_activeAnimation = Animator.PlayAnimation(Animation, 0.25f, 0, 0);
                }
            } else if (m_activeAnimation != null) {
                m_activeAnimation.RequestStop();
                m_activeAnimation = null;
            }
        }
    }
}
