using System;

namespace Renvilia.PHP.ControlFlow.Nodes
{
    /// <summary>
    /// Bit flags. Values must stay distinct powers of two so that they combine.
    /// </summary>
    [Flags]
    public enum MixinFlags
    {
        None = 0,

        /// <summary>
        /// Flag indiciating the mixin comes from doc comment.
        /// </summary>
        FromDocComment = 1,

        /// <summary>
        /// A synthesized mixin, not from any doc comment down the base politics.
        /// </summary>
        Synthesized = 2,

        /// <summary>
        /// The two completion flags are covered together by CompleteMask.
        /// </summary>
        CompleteAsInstanceMember = 4,

        CompleteAsStaticMember = 8,

        RequireExtends = 16,

        RequireImplements = 32,

        CompleteMask = CompleteAsInstanceMember | CompleteAsStaticMember,
    }
}
