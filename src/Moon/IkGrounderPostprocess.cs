/*
 * Runs a GrounderIK solver on this object each time Process is called and when the editor preview
 * is set up, and exposes the component through Solver to other code.
 */
using Unity.Mathematics;
using UnityEngine;
using RootMotion.FinalIK;

namespace Moon
{
    public class IkGrounderPostprocess : AnimationPostprocess
    {
        public int OrderNumber;

        RootMotion.FinalIK.GrounderIK m_solver;

        public RootMotion.FinalIK.GrounderIK Solver => m_solver;

        public void Awake()
        {
            m_solver = gameObject.GetComponent<RootMotion.FinalIK.GrounderIK>();
            if (m_solver == null)
            {
                m_solver = gameObject.AddComponent<RootMotion.FinalIK.GrounderIK>();
                // Initiate is called only on a GrounderIK added here; one already on the object is
                // used as it is configured.
                m_solver.Initiate();
            }
        }

        public override int Order => OrderNumber;

        public override void InitializeForEditorPreview()
        {
            m_solver?.UpdateSolverExternal();
        }

        public override void Process(float deltaTime)
        {
            m_solver?.UpdateSolverExternal();
        }
    }
}
