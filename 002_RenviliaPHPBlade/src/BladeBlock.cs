using System;
using System.Runtime.CompilerServices;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Blade
{
    /// <summary>
    /// Represents a block of Blade code.
    /// </summary>
    public struct BladeBlock
    {
        /// <summary>
        /// The spans are readonly, so a block's ranges stay fixed after construction, while
        /// Classification, Prefix and Suffix are public fields that callers can change. Because
        /// this is a struct, such changes apply only to the copy being modified.
        /// </summary>
        private readonly Span _outerSpan;
        private readonly Span _innerSpan;

        /// <summary>
        /// Gets the Blade block classification, such as <see cref="BladeBlockType.EachStatement"/> or <see cref="BladeBlockType.InlineStatement"/>.
        /// </summary>
        public BladeBlockType Classification;

        /// <summary>
        /// Gets the outer span of the Blade block.
        /// </summary>
        public readonly Span OuterSpan => _outerSpan;

        /// <summary>
        /// Gets the inner span of the Blade block.
        /// </summary>
        public readonly Span InnerSpan => _innerSpan;

        /// <summary>
        /// Optional value depending on the block classification.
        /// </summary>
        /// <remarks>
        /// <see cref="BladeBlockType.EachStatement"/> - the value made available to the view partial.
        /// </remarks>
        public string Prefix;

        /// <summary>
        /// Optional value depending on the block classification.
        /// </summary>
        /// <remarks>
        /// <see cref="BladeBlockType.EachStatement"/> - variable for the index of the current array entry.
        /// </remarks>
        public string Suffix;

        /// <summary>
        /// Creates a new instance of <see cref="BladeBlock"/>.
        /// </summary>
        /// <param name="classification">The block type.</param>
        /// <param name="outerSpan">The outer/surrounding span of the Blade block.</param>
        /// <param name="innerSpan">The inner span of the Blade block.</param>
        public BladeBlock(BladeBlockType classification, Span outerSpan, Span innerSpan, string prefix, string suffix)
        {
            // A struct constructor must assign every field before it returns, so all five values
            // are set here even when prefix or suffix is null.
            Classification = classification;
            _outerSpan = outerSpan;
            _innerSpan = innerSpan;

            // Prefix and Suffix are stored exactly as passed, null included. Their meaning depends
            // on Classification, so other block types may leave them unset.
            Prefix = prefix;
            Suffix = suffix;
        }

        /// <summary>
        /// Tests whether the provided position is contained within the <see cref="InnerSpan"/> of the block.
        /// </summary>
        public bool Contains(int position)
            => position >= InnerSpan.Start && position <= InnerSpan.End;

        /// <inheritdoc/>
        public override string ToString()
            => $"{Classification} ({OuterSpan})";
    }
}
