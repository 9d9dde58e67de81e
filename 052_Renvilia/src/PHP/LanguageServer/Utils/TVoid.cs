namespace Renvilia.PHP.LanguageServer.Utils
{
    /// <summary>
    /// Represents a <c>void</c> type parameter (for generic methods and <c>Func</c>).
    /// </summary>
    internal struct TVoid
    {
        /// <summary>Singleton v value instance of type <see cref="TVoid" />.</summary>
        public static TVoid Default => default;
    }
}
