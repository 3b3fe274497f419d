// Stands in for Triangle.NET's VertexType: the kind of a triangulation vertex (the project only stores it).
namespace TriangleNet
{
    public enum VertexType
    {
    }
}
