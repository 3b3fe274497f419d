// Stand-in for RootMotion.FinalIK's GrounderIK component, written from the project's calls.
namespace RootMotion.FinalIK
{
    /// <summary>
    /// The project hands this component no legs, so the stand-in has nothing to solve.
    /// </summary>
    public class GrounderIK : IK
    {
        public void Initiate()
        {
        }

        public void UpdateSolverExternal()
        {
        }
    }
}
