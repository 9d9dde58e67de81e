using System;

namespace Renvilia.PHP.Nodes.Tables
{
    /// <summary>
    /// How a function may end without returning to its caller.
    /// </summary>
    [Flags]
    public enum NoReturnFlags
    {
        None = 0,

        /// <summary>
        /// The function never returns (every path ends by <c>exit</c> or <c>throw</c>).
        /// </summary>
        NeverReturns = 1,

        /// <summary>
        /// The function calls <c>exit</c> or <c>die</c>; code after its call is unreachable.
        /// </summary>
        Exit = 2,

        /// <summary>
        /// The function may throw an exception.
        /// </summary>
        Throws = 4,

        /// <summary>
        /// The function is declared to return <c>never</c>.
        /// </summary>
        NeverType = 8,

        /// <summary>
        /// The body only throws, like an abstract method, and may be overridden by one that returns.
        /// </summary>
        AbstractLike = 16,

        /// <summary>
        /// The flags have been computed.
        /// </summary>
        Ready = 128,

        ExitOrDie = Exit,

        ExitNeverReturns = Exit | NeverReturns,

        ThrowsException = Throws,

        /// <summary>
        /// Declared by <c>@method never</c>: never returns.
        /// </summary>
        Complete = NeverType,

        /// <summary>
        /// Any of these means the function may never return.
        /// </summary>
        NeverReturnsMask = NeverReturns | Exit | NeverType,
    }
}
