/*
 * Internal definition of the attribute the compiler uses to mark code that needs a named language
 * feature, such as ref structs or required members, to be consumed.
 */
using System;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true, Inherited = false)]
    internal sealed class CompilerFeatureRequiredAttribute : Attribute
    {
        private readonly string _name;

        private readonly bool _isOptional;

        public string FeatureName => _name;

        /// <summary>
        /// Settable only at construction; when true, the feature need not be understood by the
        /// consumer.
        /// </summary>
        public bool IsOptional
        {
            get => _isOptional;
            init => _isOptional = value;
        }

        public const string RefStructs = nameof(RefStructs);
        public const string RequiredMembers = nameof(RequiredMembers);
    }
}
