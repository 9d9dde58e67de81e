namespace System.Runtime.CompilerServices
{
#nullable enable

    /// <summary>
    /// For embedding in assemblies that require C# 8+ nullable reference types in API but still want to target earlier framework versions.
    /// </summary>
    [AttributeUsageAttribute(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event |
        AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    internal sealed partial class NullableAttribute : Attribute
    {
        public readonly byte[] NullableFlags;

        public NullableAttribute(byte x)
        {
            // A single flag is stored as a one-element array so both constructors share the same
            // representation.
            NullableFlags = new[] { x };
        }

        public NullableAttribute(byte[] x)
        {
            NullableFlags = x;
        }
    }
}
