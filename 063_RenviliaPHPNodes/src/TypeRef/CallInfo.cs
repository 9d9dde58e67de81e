namespace Renvilia.PHP.Nodes.TypeRef
{
    /// <summary>
    /// As a struct, default(CallInfo) has ArgumentsCount 0 and context Unknown, unlike the -1 set
    /// by the context-only constructor.
    /// </summary>
    public struct CallInfo
    {
        public enum ExpressionContextEnum
        {
            Unknown,

            /// <summary>
            /// Global function invocation.
            /// </summary>
            GlobalFunction,

            /// <summary>
            /// Method invocation.
            /// </summary>
            InstanceMethod,

            /// <summary>
            /// Argument is a callback.
            /// </summary>
            Callback,

            /// <summary>
            /// Class instantiation.
            /// </summary>
            Constructor,
        }

        /// <summary>
        /// Leaves the argument count at -1, so a CallInfo built from a context alone can be told
        /// apart from a call with zero arguments.
        /// </summary>
        public CallInfo(ExpressionContextEnum exprCtx)
            : this(-1, exprCtx)
        {

        }

        public CallInfo(int argsCount)
            : this(argsCount, ExpressionContextEnum.Unknown)
        {

        }

        /// <summary>
        /// Both properties are get-only and set here once, so an instance never changes after
        /// construction.
        /// </summary>
        public CallInfo(int argsCount, ExpressionContextEnum exprCtx = ExpressionContextEnum.Unknown)
        {
            this.ArgumentsCount = argsCount;
            this.ExpressionContext = exprCtx;
        }

        /// <summary>
        /// Gets number of arguments.
        /// </summary>
        public int ArgumentsCount { get; }

        /// <summary>
        /// Gets context of expression calling the method.
        /// </summary>
        public ExpressionContextEnum ExpressionContext { get; }
    }
}
