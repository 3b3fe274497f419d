/*
 * A MonoBehaviour base whose subclasses supply IsSuspended; it does not itself implement
 * ISuspendable.
 */
using UnityEngine;

namespace Moon
{
    public abstract class Suspendable : MonoBehaviour
    {
        public abstract bool IsSuspended { get; set; }
    }
}
