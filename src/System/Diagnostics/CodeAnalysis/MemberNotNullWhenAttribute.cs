/*
 * Internal definition of the nullable-analysis attribute stating the listed members are non-null
 * when the annotated method or property returns ReturnValue.
 */
using System;

namespace System.Diagnostics.CodeAnalysis
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = true, Inherited = false)]
    internal sealed class MemberNotNullWhenAttribute : Attribute
    {
        private readonly bool _returnValue;
        private readonly string[] _members;

        public bool ReturnValue => _returnValue;
        public string[] Members => _members;
    }
}
