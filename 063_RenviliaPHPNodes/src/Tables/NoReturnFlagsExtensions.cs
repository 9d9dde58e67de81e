namespace Renvilia.PHP.Nodes.Tables
{
    /// <summary>
    /// MayNeverReturn is true when any bit of NeverReturnsMask is set, not only when all of them
    /// are.
    /// </summary>
    public static class NoReturnFlagsExtensions
    {
        /// <summary>
        /// Gets value indicating the function may never return to the caller.
        /// </summary>
        public static bool MayNeverReturn(this NoReturnFlags flags) => (flags & NoReturnFlags.NeverReturnsMask) != 0;

        /// <summary>
        /// Gets value indicating the function may throw an exception.
        /// </summary>
        public static bool Throws(this NoReturnFlags flags) => (flags & NoReturnFlags.Throws) != 0;
    }
}
