/*
 * Declares two attribute classes in compiler namespaces, with warning 1591 for public members
 * lacking XML documentation turned off.
 */
#pragma warning disable 1591

namespace Microsoft.CodeAnalysis
{
    sealed class EmbeddedAttribute : System.Attribute
    {
        public EmbeddedAttribute() : base() { }
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    sealed class RefSafetyRulesAttribute : Attribute
    {
        /// <summary>
        /// Holds the constructor argument unchanged; the attribute may appear once per module.
        /// </summary>
        public readonly int Version;

        public RefSafetyRulesAttribute(int n) : base() { Version = n; }
    }
}
