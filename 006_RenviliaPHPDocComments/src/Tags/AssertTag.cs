using Renvilia.PHP.DocComments.Catalog;
using Renvilia.PHP.DocComments.Parser;
using System;

namespace Renvilia.PHP.DocComments.Tags
{
    /// <summary>
    /// «psalm» «phpstan» <c>@psalm-assert TypeRef $variable|$this->prop</c> tag.
    /// </summary>
    [DocEntryTag("phpstan-assert")]
    [DocEntryTag("phpstan-assert-if-true")]
    [DocEntryTag("phpstan-assert-if-false")]
    [DocEntryTag("psalm-assert")]
    [DocEntryTag("psalm-assert-if-true")]
    [DocEntryTag("psalm-assert-if-false")]
    public class AssertTag : TypeVarDescTag
    {
        /// <summary>
        /// A $variable or $this-&gt;prop name follows the type.
        /// </summary>
        protected override bool AllowsVariableName => true;

        protected override bool ExtendedTypeNameSyntax => true;

        /// <summary>
        /// Assert type is true or is false.
        /// </summary>
        public virtual bool IsIfTrue => Name.EndsWith("-assert-if-true", StringComparison.Ordinal);
        /// <summary>
        /// Both checks are ordinal and case-sensitive. Both are false for the plain phpstan-assert
        /// and psalm-assert names.
        /// </summary>
        public virtual bool IsIfFalse => Name.EndsWith("-assert-if-false", StringComparison.Ordinal);

        /// <summary>
        /// Asserts the type of <c>$this</c> after the call (<c>@phpstan-self-out</c>).
        /// </summary>
        public virtual bool IsThisOut => false;

        /// <summary>
        /// Asserts the type of <c>$this</c> before the call (<c>@psalm-if-this-is</c>).
        /// </summary>
        public virtual bool IsThisAssert => false;

        public AssertTag() : base() { }
    }
}
