namespace Renvilia.PHP.DocComments
{
    /// <summary>
    /// Syntax facts.
    /// </summary>
    public static class DocCommentFacts
    {
        /// <summary>
        /// Separator of <c>|</c> union type in a <c>@tag</c>.
        /// </summary>
        public const char TypeNameSeparator = '|';

        /// <summary>
        /// Separator of <c>&amp;</c> intersection type in a <c>@tag</c>.
        /// </summary>
        public const char TypeNameIntersection = '&';

        /// <summary>
        /// Tag prefox <c>@</c>.
        /// </summary>
        public const char TagPrefix = '@';

        /// <summary>
        /// Doc block open token.
        /// </summary>
        public static string DocCommentPrefix => "/**";

        /// <summary>
        /// Doc block close token.
        /// </summary>
        public static string DocCommentSuffix => "*/";
    }
}
