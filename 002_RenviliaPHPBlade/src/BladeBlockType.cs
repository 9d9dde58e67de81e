namespace Renvilia.PHP.Blade
{
    /// <summary>
    /// Defines meaning of tokens in specific block, defined by opening and closing token.
    /// </summary>
    public enum BladeBlockType
    {
        /// <summary>
        /// Block entered when {{ or {!! was written.
        /// It's entered until the closing block is found.
        /// </summary>
        PHP,

        /// <summary>
        /// Single or double quote string inside php block.
        /// It's entered until new single or double quote is written.
        /// </summary>
        String,

        /// <summary>
        /// Comment block.
        /// </summary>
        Comment,

        /// <summary>
        /// ForLoop, IfStatement, etc.
        /// It's entered until matching '(' is found.
        /// </summary>
        Keyword,

        /// <summary>
        /// The `use` directive block.
        /// </summary>
        Use,

        /// <summary>
        /// The name of a directive, <c>@name</c>; its inner span holds the name without the <c>@</c>.
        /// It is the <see cref="Keyword"/> block under the name the parser gives it.
        /// </summary>
        Directive = Keyword,

        /// <summary>
        /// PHP code to project, the <see cref="PHP"/> block under the name its consumers give it.
        /// </summary>
        Code = PHP,
    }
}
