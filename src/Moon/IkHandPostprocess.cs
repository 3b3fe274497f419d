/*
 * Drives a LimbIK hand solver toward an end position and rotation set by callers, blending from
 * the pose captured at Awake or editor preview by the solver's IKPositionWeight.
 * ApplyAnimationControlData sets that weight from control data, and Process moves a target
 * transform before running the solver. Awake registers the component in CurrentPoseStorage under
 * its Order.
 */
using Unity.Mathematics;
using UnityEngine;
using RootMotion.FinalIK;
using UnityEngine.Assertions;

namespace Moon
{
    public class IkHandPostprocess : AnimationPostprocess, IAnimationPostProcessControllable
    {
        public int OrderNumber;

        [Tooltip("Skeleton root transform")]
        public Transform Root;

        int m_layerMask;
        RootMotion.FinalIK.LimbIK m_solver;

        Vector3 startPosition;
        Quaternion startRotation;

        public Vector3 EndPosition { get; private set; }
        public Quaternion EndRotation { get; private set; }

        public override int Order => OrderNumber;

        public void Awake()
        {
            m_solver = GetComponent<RootMotion.FinalIK.LimbIK>();
            if (m_solver == null)
                m_solver = gameObject.AddComponent<RootMotion.FinalIK.LimbIK>();
            // The weights are set after SetToDefaults, so these are the values the solver starts
            // with.
            m_solver.SetToDefaults();
            m_solver.solver.IKRotationWeight = 1.0f;
            m_solver.solver.bendModifierWeight = 0.0f;
            // When no transform of that name is found, the bend goal is left unchanged.
            var headTransform = FindTransform(transform, "Bip001HeadNub");
            if (headTransform != null)
            {
                m_solver.solver.bendGoal = headTransform;
            }

            // Start and end begin equal, so until a target is set, Process keeps the captured pose
            // at any weight.
            startPosition = EndPosition = transform.position;
            startRotation = EndRotation = transform.rotation;
            var currentPose = GetComponent<CurrentPoseStorage>(true);
            currentPose?.Storage.Add(Order, this);

        }

        public override void InitializeForEditorPreview()
        {
            m_solver?.UpdateSolverExternal();
            startPosition = EndPosition = transform.position;
            startRotation = EndRotation = transform.rotation;
        }

        public void SetTargetLocalPosition(Vector3 localPosition)
        {
            // The local position is read in the parent's space, so this needs a parent.
            EndPosition = transform.parent.TransformPoint(localPosition);
        }

        public void SetTargetWorldPosition(Vector3 position)
        {
            EndPosition = position;
        }

        public void SetTargetWorldRotation(Quaternion rotation)
        {
            EndRotation = rotation;
        } 
        
        public void OnDrawGizmosSelected()
        {
            if (m_solver == null) return;
        }

        public override void Process(float deltaTime)
        {
            // Weight 0 keeps the start pose, 1 puts the target on the end pose, and 0.25 puts it a
            // quarter of the way.
            float t = m_solver.solver.IKPositionWeight;
            if (m_solver.solver.target == null)
            {
                
                // The target is made once, on the first Process that finds none, and is parented
                // to this object's parent.
                m_solver.solver.target = new GameObject("Hand IK Target").transform;
                m_solver.solver.target.transform.parent = transform.parent;
            }

            m_solver.solver.target.position = Vector3.Lerp(startPosition, EndPosition, t);
            m_solver.solver.target.rotation = Quaternion.Slerp(startRotation, EndRotation, t);
            m_solver.UpdateSolverExternal();
        }

        public void ApplyAnimationControlData(AnimationPostProcessControlData data)
        {
            // Clamped to 0..1, so 1.4 gives 1 and -0.2 gives 0.
            m_solver.solver.IKPositionWeight = math.clamp(data.Params0.x, 0.0f, 1.0f);
        }
        

    }
}
