// Stands in for Triangle.NET's Vertex: the base class of the project's typed 2D blend vertex.
namespace TriangleNet.Geometry
{
    public class Vertex
    {
    }
}
