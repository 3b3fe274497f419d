/*
 * What a drive can set: rotation, position or scale on one axis, or a progress provider.
 */
using UnityEngine;
using UnityEngine.Animations;
using Unity.Collections;

namespace Moon.Animation
{
    public enum DriveAttribute
    {
        rotateX,
        rotateY,
        rotateZ,
        positionX,
        positionY,
        positionZ,
        scaleX,
        scaleY,
        scaleZ,
        progressProvider
    }
}
