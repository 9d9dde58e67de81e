namespace Renvilia.PHP.DocComments.Tags
{
    /// <summary>
    /// A tag that tells whether the function is pure (has no side effects).
    /// </summary>
    public interface IPureTag
    {
        /// <summary>
        /// <c>true</c> for a pure function, <c>false</c> for an impure one.
        /// </summary>
        bool IsPure { get; }
    }
}
