// Stand-in for UnityEngine.Renderer: only whether it is seen by a camera (set by the host).
namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool isVisible { get; set; } = true;
    }
}
