namespace Renvilia.LanguageServer.Protocol
{
    /// <summary>
    /// A document highlight kind.
    /// </summary>
    internal enum DocumentHighlightKind
    {
        /// <summary>
        /// A textual occurrence.
        /// </summary>
        Text = 1,

        /// <summary>
        /// Read-access of a symbol, like reading a variable.
        /// </summary>
        Read = 2,

        /// <summary>
        /// Write-access of a symbol, like writing to a variable.
        /// </summary>
        Write = 3
    }
}
