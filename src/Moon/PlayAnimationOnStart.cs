/*
 * When Unity calls Start, plays the assigned animation on the MoonAnimator that RequireComponent
 * keeps on the same object.
 */
using Moon.AnimationSystem;
using UnityEngine;

namespace Moon
{
    [RequireComponent(typeof(MoonAnimator))]
    public class PlayAnimationOnStart : MonoBehaviour
    {
        public MoonAnimation Animation;

        private void Start()
        {
            var moonAnimator = GetComponent<MoonAnimator>();
            moonAnimator.Play(Animation);
        }
    }
}
