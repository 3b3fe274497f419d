// Declares the Moon.AnimationSystem namespace, which several animation files import.
namespace Moon.AnimationSystem
{
}
