// Stand-in for RootMotion.FinalIK's FABRIK component, written from the project's calls.
using UnityEngine;

namespace RootMotion.FinalIK
{
    /// <summary>
    /// The project hands this component no chain and no target, so the stand-in has nothing
    /// to solve.
    /// </summary>
    public class FABRIK : IK
    {
        public void Initiate(Transform root)
        {
        }

        public void UpdateSolverExternal()
        {
        }
    }
}
