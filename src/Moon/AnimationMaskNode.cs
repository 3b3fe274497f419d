using UnityEngine;

namespace Moon
{
    #if UNITY_EDITOR
    [ExecuteInEditMode]
    #endif
    public class AnimationMaskNode : MonoBehaviour
    {
        public bool Included;
        public float Weight;

        #if UNITY_EDITOR
        private void Update()
        {
            Debug.DrawLine(transform.position, transform.position + transform.forward * .3f, Color.blue);
            Debug.DrawLine(transform.position, transform.position + transform.up * .3f, Color.green);
            Debug.DrawLine(transform.position, transform.position + transform.right * .3f, Color.red);
        }
        #endif
    }
}
