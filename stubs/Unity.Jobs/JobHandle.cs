// Stand-in for Unity.Jobs.JobHandle: here every job has already run when it is scheduled, so each handle is complete.
namespace Unity.Jobs
{
    public struct JobHandle
    {
        public void Complete()
        {
        }
    }
}
