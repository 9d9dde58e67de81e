/*
 * Writes trace text to the client through the provider's MessageWriter, either unconditionally or
 * filtered by trace level.
 */
using System.Runtime.CompilerServices;
using Renvilia.LanguageServer.JsonRpc;

namespace Renvilia.LanguageServer.Helpers
{
    public static class LanguageServerExtensions
    {
        public static bool Trace(this IMessageWriterProvider provider, TraceOptions level, [InterpolatedStringHandlerArgument()] ref LogInterpolatedStringHandler handler, MessageType messageType = MessageType.Log)
        {
            // Compares enum values, so level Verbose (2) under TraceLevel Messages (1) writes
            // nothing and returns false, while Off (0) always passes.
            if (level <= provider.TraceLevel)
            {
                return provider.Trace(ref handler, messageType);
            }

            return false;
        }

        public static bool Trace(this IMessageWriterProvider writer, [InterpolatedStringHandlerArgument()] ref LogInterpolatedStringHandler handler, MessageType messageType = MessageType.Log)
        {
            // The handler has already built the text before this runs.
            writer.MessageWriter.WriteMessage(handler.GetFormattedText(), messageType);
            return true;
        }
    }
}
