namespace Renvilia.PHP.ControlFlow.TypeRef
{
    /// <summary>
    /// How a type that cannot be known combines with the known ones (see <see cref="TypeRefContext.GetElementType(Renvilia.PHP.Nodes.TypeRef.TypeRefMask, MixedCombination, string)"/>).
    /// </summary>
    public enum MixedCombination
    {
        /// <summary>The result is any type.</summary>
        AnyType = 0,

        /// <summary>The known types are kept, with <c>mixed</c> added.</summary>
        Mixed,
    }
}
