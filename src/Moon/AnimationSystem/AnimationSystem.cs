// The Moon.AnimationSystem namespace, imported by several animation files; none of its types is used here.
namespace Moon.AnimationSystem
{
}
