/*
 * Sets up a LimbIK leg solver on this object with both effectors active, full rotation weight and
 * an optional bend goal found under Root, and registers the component in CurrentPoseStorage under
 * its Order. Each Process first runs another registered postprocess, then the leg solver.
 */
using Unity.Mathematics;
using UnityEngine;
using RootMotion.FinalIK;
using Debug = UnityEngine.Debug;


namespace Moon
{
    public class IkLegPostprocess : AnimationPostprocess
    {
        public int OrderNumber;

        public Transform Root;

        public float GroundDetectionSphereRadius;

        public float GroundDetectionRange;
      
        public float FootRotationAlignmentRange;

        public float MaxIkOffsetChangeSpeed;

        public float RestingFootHeight;

        public LayerMask GroundDetectionLayerMask;

        public Vector3 EndPointLocalSpaceNormal;

        public bool SetIKRotationWeight;

        RootMotion.FinalIK.LimbIK m_solver;

        float m_currentIkOffset;

        public override int Order => OrderNumber;
        
        public RootMotion.FinalIK.LimbIK Solver => m_solver;

        public void Awake()
        {
            m_solver = GetComponent<RootMotion.FinalIK.LimbIK>();
            if (m_solver == null)
                m_solver = gameObject.AddComponent<RootMotion.FinalIK.LimbIK>();
            m_solver.SetToDefaults();
            m_solver.solver.SetEffectorsActive(true, true);
            m_solver.solver.IKRotationWeight = 1.0f;
            m_solver.solver.bendModifierWeight = 0.0f;

            // The bend goal's name is "bend_goal_" plus Utility.GetLowerName of this object's
            // name; if none is found, the solver's bend goal is left as it is.
            var bendGoal = FindTransform(Root, "bend_goal_" + Utility. GetLowerName(name), false);
            if (bendGoal != null)
                m_solver.solver.bendGoal = bendGoal;

            var currentPose = GetComponent<CurrentPoseStorage>(true);
            currentPose?.Storage.Add(Order, this);

        }

        public override void InitializeForEditorPreview()
        {
            m_solver?.UpdateSolverExternal();
        }

        public override void Process(float deltaTime)
        {
            var currentPose = GetComponent<CurrentPoseStorage>(true);
            // A postprocess registered under order key 10, if any, runs before this leg solver so
            // the leg sees its result.
            AnimationPostprocess ikChain = null;
            // With no storage, or nothing stored under key 10, ikChain stays null and only the leg
            // solver runs.
            currentPose?.Storage?.TryGetValue(10, out ikChain);
            if (ikChain != null)
                ikChain.Process(deltaTime);
            // The null check only matters if Process runs before Awake.
            m_solver?.UpdateSolverExternal();
        }
    }
}
