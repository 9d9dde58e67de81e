using System;

namespace Renvilia.LanguageServer
{
    /// <summary>
    /// BuildDate is compared with license fallback dates. It is parsed when the type is first used.
    /// </summary>
    internal class CommonLanguageServerAssemblyInfo
    {
        /// <summary>
        /// Timestamp of signed data, allows software usage even after expiration.
        /// </summary>
        public static readonly DateTime BuildDate = DateTime.Parse("Mon, 09 Nov 2026 14:19:22 GMT");
    }
}
