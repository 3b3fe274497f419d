// Declares the Moon.Debugging namespace, which MoonAnimation.cs imports.
namespace Moon.Debugging
{
}
