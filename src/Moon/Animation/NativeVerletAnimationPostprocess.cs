using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Animations;

namespace Moon.Animation
{
    #if UNITY_EDITOR
    [ExecuteInEditMode]
    #endif
    public class NativeVerletAnimationPostprocess : MonoBehaviour, IAnimatorGetPlayer
    {    
        public IAnimatorPostprocessPlayerCompatible GetPlayer()
        {
            return null;
        }
    }
    
}
