using System.Runtime.CompilerServices;
using Renvilia.LanguageServer.Helpers;
using Renvilia.LanguageServer.JsonRpc;

namespace Renvilia.LanguageServer
{
    /// <summary>
    /// Source of the writer and trace level that the Trace helpers use.
    /// </summary>
    public interface IMessageWriterProvider
    {
        /// <summary>
        /// <see cref="CommonMessageWriter"/> of current Language Server.
        /// </summary>
        CommonMessageWriter MessageWriter { get; }

        /// <summary>Options for tracing messages.</summary>
        TraceOptions TraceLevel { get; }

        /// <summary>
        /// Writes a trace message to client.
        /// </summary>
        bool Trace(TraceOptions level, [InterpolatedStringHandlerArgument()] ref LogInterpolatedStringHandler handler, MessageType messageType = MessageType.Info);
    }
}
