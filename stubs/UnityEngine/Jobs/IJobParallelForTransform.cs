// Stand-in for the UnityEngine.Jobs namespace, which src imports without using any of it; this empty interface only gives the namespace a type.
namespace UnityEngine.Jobs
{
    public interface IJobParallelForTransform
    {
    }
}
