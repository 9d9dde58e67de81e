using Renvilia.PHP.Syntax;
using System;

namespace Renvilia.PHP.ControlFlow.Analysis.Dynamic
{
    /// <summary>
    /// Identifies a dynamically added property by class and property name; two keys are equal only
    /// when both names match.
    /// </summary>
    public struct DynamicPropertyKey : IEquatable<DynamicPropertyKey>
    {
        /// <summary>
        /// A name of the class.
        /// </summary>
        public readonly QualifiedName ClassName;
        
        /// <summary>
        /// Property name.
        /// </summary>
        public readonly VariableName PropertyName;

        public DynamicPropertyKey(QualifiedName className, VariableName propertyName)
        {
            ClassName = className;
            PropertyName = propertyName;
        }

        /// <summary>
        /// Null or any other type compares unequal.
        /// </summary>
        public override bool Equals(object obj) => obj is DynamicPropertyKey && this.Equals((DynamicPropertyKey)obj);

        public bool Equals(DynamicPropertyKey other) =>
            this.PropertyName == other.PropertyName && this.ClassName == other.ClassName;

        public override int GetHashCode() => ClassName.GetHashCode() ^ (PropertyName.Value?.GetHashCode() ?? 0);

        /// <summary>
        /// A key names both the class and the property; a default key names neither.
        /// </summary>
        public bool IsValid => !ClassName.IsEmpty() && !string.IsNullOrEmpty(PropertyName.Value);
    }
}
