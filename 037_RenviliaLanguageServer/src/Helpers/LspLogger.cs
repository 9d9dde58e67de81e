/*
 * Callback receiving raw bytes as a span valid only during the call.
 */
using System;

namespace Renvilia.LanguageServer.Helpers
{
    public delegate void LspLogger(ReadOnlySpan<byte> data);
}
