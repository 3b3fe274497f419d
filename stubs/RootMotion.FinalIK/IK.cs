// Stand-in for RootMotion.FinalIK's IK component base, written from the project's calls.
using UnityEngine;

namespace RootMotion.FinalIK
{
    /// <summary>
    /// Base of the IK components.
    /// </summary>
    public abstract class IK : MonoBehaviour
    {
    }
}
