namespace Renvilia.PHP.Syntax
{
    public static partial class SyntaxFacts
    {
        /// <summary>
        /// Gets whether the name has neither a name nor a namespace.
        /// </summary>
        public static bool IsEmpty(QualifiedName qname) => qname.IsEmpty();
    }
}
