// Stand-in for UnityEngine.RaycastHit: what a Physics query hit.
namespace UnityEngine
{
    public struct RaycastHit
    {
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }
}
