/*
 * Names four aim modes: aim toward, or match orientation on one axis.
 */
using UnityEngine;
using UnityEngine.Animations;
using Unity.Collections;

namespace Moon.Animation
{
    public enum AimType
    {
        aimTowards,
        matchOrientX,
        matchOrientY,
        matchOrientZ
    }
}
