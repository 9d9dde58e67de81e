namespace Renvilia.PHP.Syntax
{
    public static partial class SyntaxFacts
    {
        /// <summary>
        /// The keyword that follows <c>use</c> in an import of the given kind: <c>function</c>, <c>const</c>;
        /// <see cref="Tokens.EOF"/> (no keyword) for a type import.
        /// </summary>
        public static Tokens GetAliasKindToken(this AliasKind kind)
        {
            switch (kind)
            {
                case AliasKind.Function: return Tokens.T_FUNCTION;
                case AliasKind.Constant: return Tokens.T_CONST;
                default: return Tokens.EOF;
            }
        }

        /// <summary>
        /// The keyword that follows <c>use</c> in an import of the given kind: <c>"function"</c>, <c>"const"</c>;
        /// an empty string for a type import.
        /// </summary>
        public static string GetAliasKindText(this AliasKind kind)
        {
            switch (kind)
            {
                case AliasKind.Function: return "function";
                case AliasKind.Constant: return "const";
                default: return string.Empty;
            }
        }
    }
}
