using System;
using UnityEngine;

namespace Moon
{
    /// <summary>
    /// Shows the field in the inspector only while the field named fieldName holds compareValue.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class ConditionalFieldAttribute : PropertyAttribute
    {
        public string FieldName { get; }

        public bool CompareValue { get; }

        public ConditionalFieldAttribute(string fieldName, bool compareValue)
        {
            FieldName = fieldName;
            CompareValue = compareValue;
        }
    }
}
