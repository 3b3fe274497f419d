using UnityEngine;

namespace Moon
{
    [SerializeField]
    public class ClothCurveParam
    {
        public float startValue;
        public float endValue;
        public int mode;

        public void FromAnimationCurve(AnimationCurve animCurve)
        {
        }
    }
}
