// Stand-in for UnityEngine.Collider: the base of the physics shapes.
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }
}
