/*
 * Internal definition of the attribute that has the compiler pass the argument text for
 * ParameterName as a string.
 */
using System;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = false)]
    internal sealed class CallerArgumentExpressionAttribute : Attribute
    {
        private readonly string _parameterName;

        public string ParameterName => _parameterName;
    }
}
