/*
 * Defines an internal, sealed marker attribute with only an empty constructor and no state.
 */
namespace System.Runtime.CompilerServices
{
    internal sealed class IsReadOnlyAttribute : System.Attribute
    {
        public IsReadOnlyAttribute() { }
    }
}
