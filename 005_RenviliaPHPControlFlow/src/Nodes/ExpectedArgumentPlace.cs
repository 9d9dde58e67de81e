using System;

namespace Renvilia.PHP.ControlFlow.Nodes
{
    /// <summary>
    /// Where in a call's arguments a value is expected: the argument index and the place within the argument.
    /// </summary>
    public readonly struct ExpectedArgumentPlace : IEquatable<ExpectedArgumentPlace>
    {
        /// <summary>
        /// The place within an argument.
        /// </summary>
        public enum ArgumentPlace
        {
            /// <summary>Not within an argument.</summary>
            None = 0,
            NONE = None,

            /// <summary>Within an argument, the place could not be resolved.</summary>
            Unknown,

            /// <summary>The argument itself.</summary>
            PARAM,
            FirstArgument = PARAM,

            /// <summary>The argument, or the argument of a following call in a chain.</summary>
            FirstOrNext,

            /// <summary>Before the argument is written.</summary>
            Before,

            /// <summary>An item of a list.</summary>
            AsListItem,

            /// <summary>An element of an array literal.</summary>
            AsArrayElement,

            /// <summary>The first element of an array literal.</summary>
            FirstArrayElement,

            /// <summary>A key of an array literal (left of <c>=&gt;</c>).</summary>
            AsKeys,
            Key = AsKeys,

            /// <summary>A value of an array literal (right of <c>=&gt;</c>).</summary>
            Value,

            /// <summary>A key naming a member (array key or property).</summary>
            MemberKey,

            /// <summary>The whole argument is a collection of expected values.</summary>
            Collection,

            /// <summary>Within a single-quoted string.</summary>
            Within_Quote_q,

            /// <summary>Within a double-quoted string.</summary>
            Within_Quote_d,

            /// <summary>Within an unquoted word.</summary>
            Within_No_Quote,
        }

        /// <summary>
        /// Zero-based index of the argument.
        /// </summary>
        public int ArgumentIndex { get; }

        /// <summary>
        /// The place within the argument.
        /// </summary>
        public ArgumentPlace At { get; }

        ExpectedArgumentPlace(int argumentIndex, ArgumentPlace at)
        {
            ArgumentIndex = argumentIndex;
            At = at;
        }

        public static ExpectedArgumentPlace Create(int argumentIndex, ArgumentPlace at) => new ExpectedArgumentPlace(argumentIndex, at);

        public bool Equals(ExpectedArgumentPlace other) => ArgumentIndex == other.ArgumentIndex && At == other.At;

        public override bool Equals(object obj) => obj is ExpectedArgumentPlace other && Equals(other);

        public override int GetHashCode() => (ArgumentIndex << 5) ^ (int)At;
    }
}
