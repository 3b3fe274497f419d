/*
 * Gives a joint angle limits, which the IK postprocess hands its solver.
 */
namespace Moon
{
    using RootMotion.FinalIK;
    
    public class InverseKinematicsSettings : AnimationMaskNode
    {
        public InverseKinematicsSolver.AngleRestriction AngleRestrictions;
        
        public InverseKinematicsSettings() {
        }
    }
}
