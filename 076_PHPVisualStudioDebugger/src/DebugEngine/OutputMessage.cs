/*
 * Immutable record for one output message: its text, Visual Studio message type, severity and an
 * optional error code.
 */
using Microsoft.VisualStudio.Debugger.Interop;

namespace PHP.VisualStudio.Debugger.DebugEngine {

    public class OutputMessage {

        public readonly string Message;
        public readonly enum_MESSAGETYPE MessageType;
        public readonly Severity SeverityValue;
        public readonly uint ErrorCode;

        /// <summary>
        /// The error code defaults to 0 when it is not given.
        /// </summary>
        public OutputMessage(string message, enum_MESSAGETYPE messageType, Severity severity, uint errorCode = default(uint)) {
            Message = message;
            MessageType = messageType;
            SeverityValue = severity;
            ErrorCode = errorCode;
        }

        public enum Severity {
            Error,
            Warning,
        }
    }
}
