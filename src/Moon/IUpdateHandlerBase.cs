/*
 * An empty marker interface that IUpdateHandler extends.
 */
namespace Moon
{
    public interface IUpdateHandlerBase
    {
    }
}
