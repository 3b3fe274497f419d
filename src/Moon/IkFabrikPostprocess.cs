/*
 * Runs a FABRIK solver from the FinalIK library on this object each time Process is called and
 * once when the editor preview is set up.
 */
using Unity.Mathematics;
using UnityEngine;
using RootMotion.FinalIK;

namespace Moon
{
    public class IkFabrikPostprocess : AnimationPostprocess
    {
        public int OrderNumber;

        RootMotion.FinalIK.FABRIK m_fabrik;

        public void Awake()
        {
            m_fabrik = gameObject.GetComponent<RootMotion.FinalIK.FABRIK>();
            if (m_fabrik == null)
            {
                m_fabrik = gameObject.AddComponent<RootMotion.FinalIK.FABRIK>();
                // Initiate with this transform runs only on a FABRIK component added here; one
                // already on the object is used as it is configured.
                m_fabrik.Initiate(transform);
            }
        }

        public override int Order => OrderNumber;

        public override void InitializeForEditorPreview()
        {
            m_fabrik?.UpdateSolverExternal();
        }

        public override void Process(float deltaTime)
        {
            m_fabrik?.UpdateSolverExternal();
        }
    }
}
