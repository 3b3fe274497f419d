// The Moon.Debugging namespace, imported by MoonAnimation.cs; none of its types is used here.
namespace Moon.Debugging
{
}
