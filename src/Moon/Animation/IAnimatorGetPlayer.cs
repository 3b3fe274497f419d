/*
 * Lets a component hand over the postprocess player it holds.
 */
using UnityEngine;

namespace Moon.Animation
{
    public interface IAnimatorGetPlayer
    {
        IAnimatorPostprocessPlayerCompatible GetPlayer();
    }
}
