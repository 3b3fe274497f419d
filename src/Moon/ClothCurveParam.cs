using UnityEngine;

namespace Moon
{
    [SerializeField]
    public class ClothCurveParam
    {
        public float startValue;
        public float endValue;
        public int mode;

        /// <summary>
        /// Takes the curve's values at 0 (chain root) and 1 (chain tip); mode 0 when they are
        /// equal (constant), 1 otherwise (linear between them).
        /// </summary>
        public void FromAnimationCurve(AnimationCurve animCurve)
        {
            startValue = animCurve.Evaluate(0f);
            endValue = animCurve.Evaluate(1f);
            mode = startValue == endValue ? 0 : 1;
        }

        /// <summary>
        /// Value at t along the chain, 0 at the root and 1 at the tip.
        /// </summary>
        public float Evaluate(float t)
        {
            return mode == 0 ? startValue : Mathf.Lerp(startValue, endValue, t);
        }
    }
}
