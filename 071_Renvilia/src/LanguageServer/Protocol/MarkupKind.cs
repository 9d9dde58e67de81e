using Newtonsoft.Json;

namespace Renvilia.LanguageServer.Protocol
{
    /// <summary>
    /// Describes the content type that a client supports in various
    /// result literals like Hover, ParameterInfo or CompletionItem.
    /// </summary>
    internal enum MarkupKind
    {
        /// <summary>
        /// Plain text.
        /// </summary>
        PlainText = 0,

        /// <summary>
        /// Supports markdown syntax.
        /// </summary>
        Markdown
    }
}
