using Renvilia.LanguageServer.TextDocument;

namespace Renvilia.LanguageServer.Protocol
{
    /// <summary>
    /// Options for notifications/requests for user progress and reporting.
    /// </summary>
    class WorkDoneProgressParams
    {
        /// <summary>
        /// Holds no members of its own.
        /// </summary>
        public WorkDoneProgressParams() { }
    }
}
