/// <summary>
/// Values start at 1 to match the protocol's numbering; Log is used for window/logMessage
/// notifications.
/// </summary>
internal enum MessageType {
    Error = 1,
    Warning = 2,
    Info = 3,
    Log = 4,
}

namespace Renvilia.PHP.LanguageServer {
    internal enum CodeStyle {
        Off = 0,

        /// <summary>
        /// PHPTools custom style
        /// </summary>
        Default = 1,

        /// <summary>
        /// PHPTools custom style
        /// </summary>
        PHPTools = Default,

        /// <summary>
        /// Php-Fig PSR2 Coding Style Guide
        /// </summary>
        PSR2 = 2,

        /// <summary>
        /// WordPress style
        /// </summary>
        WordPress = 3,
    }
}
