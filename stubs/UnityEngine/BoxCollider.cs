// Stand-in for UnityEngine.BoxCollider: a box (center and size in the object's local space) that Physics queries hit.
namespace UnityEngine
{
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;
    }
}
