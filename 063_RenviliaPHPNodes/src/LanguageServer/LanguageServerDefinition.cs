/*
 * Mutable record describing a language server: its name, content type, executable, arguments and
 * supported requests.
 */
namespace Renvilia.PHP.Nodes.LanguageServer
{
    public class LanguageServerDefinition : ILanguageServerDefinition
    {
        public string Name { get; set; }

        public string ContentType { get; set; }

        public string ExecutablePath { get; set; }

        /// <summary>
        /// Arguments start as an empty string instead of null.
        /// </summary>
        public string ExecutableArgs { get; set; } = string.Empty;

        public string[] SupportedRequests { get; set; }
    }
}
