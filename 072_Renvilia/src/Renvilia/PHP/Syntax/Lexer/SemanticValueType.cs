namespace Renvilia.PHP.Syntax
{
    /// <summary>
    /// Semantic value of a token. The lexer fills <see cref="Long"/> for integers, <see cref="Double"/> for
    /// floats and <see cref="String"/> for names, variables (without <c>$</c>) and the unescaped content of strings.
    /// Partial, so that the parser can add the values of its own.
    /// </summary>
    public partial struct SemanticValueType
    {
        public long Long;
        public double Double;
        public string String;
        public object Object;
    }
}
