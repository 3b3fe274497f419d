/*
 * Internal definition of the nullable-analysis attribute listing members non-null after the
 * annotated method or property returns.
 */
using System;

namespace System.Diagnostics.CodeAnalysis
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = true, Inherited = false)]
    internal sealed class MemberNotNullAttribute : Attribute
    {
        private readonly string[] _members;
        public string[] Members => _members;
    }
}
