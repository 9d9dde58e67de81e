namespace Renvilia.LanguageServer.Protocol
{
    /// <summary>
    /// The format of the text inserted by a completion entry.
    /// </summary>
    internal enum InsertTextFormat
    {
        /// <summary>
        /// The format is not specified.
        /// </summary>
        Undefined = 0,

        /// <summary>
        /// The primary text to be inserted is treated as a plain string.
        /// </summary>
        PlainText = 1,

        /// <summary>
        /// The primary text to be inserted is treated as a snippet.
        /// A snippet can define tab stops and placeholders with `$1`, `$2`
        /// and `${3:foo}`. `$0` defines the final tab stop, it defaults to
        /// the end of the snippet. Placeholders with equal identifiers are linked,
        /// that is typing in one will update others too.
        /// </summary>
        Snippet = 2
    }
}
