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

        /// <summary>
        /// Which members of the mixin class are brought in; all three together bring every member.
        /// </summary>
        Methods = 64,

        Constants = 128,

        Properties = 256,

        /// <summary>
        /// The mixin type is resolved from a doc comment tag (@mixin, @phpstan-require-*).
        /// </summary>
        Resolve = 512,

        /// <summary>
        /// The mixin states a required relation (@phpstan-require-extends/-implements) rather than a @mixin.
        /// </summary>
        Relation = 1024,

        RelationFromExtends = RequireExtends,

        RelationFromImplements = RequireImplements,
    }
}
