// Stand-in for the Unity.Burst namespace, which src imports without using any of it; this inert BurstCompileAttribute only gives the namespace a type.
using System;

namespace Unity.Burst
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public class BurstCompileAttribute : Attribute
    {
    }
}
