/*
 * Diagnostic severity levels, numbered 1 to 4 from Error to Hint.
 */
using Newtonsoft.Json;

namespace Renvilia.PHP.LanguageServer.Protocol
{
    internal enum DiagnosticSeverity
    {
        Error = 1,
        Warning,
        Information,
        Hint
    }
}
