// Stand-in for UnityEngine.MonoBehaviour: the base of script components.
namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
    }
}
