using System.IO;
using System.Text;
using Renvilia.LanguageServer.Helpers;

namespace Renvilia.LanguageServer.JsonRpc;

/// <summary>
/// Proper implementation of Language Server Protocol message writer in C#.
/// It writes a HTTP header (describing content size),
/// furher separated by CRLF bytes, followed by actual payload/content.
/// </summary>
public sealed class MessageStreamWriter : CommonMessageWriter
{
    private static readonly byte[] _header_prefix = Encoding.ASCII.GetBytes("Content-Length: ");
    private static readonly byte[] _header_suffix = Encoding.ASCII.GetBytes("\r\n\r\n");

    readonly Stream _outputStream;
    readonly LspLogger _messageLogger;

    public MessageStreamWriter(Stream outputStream, LspLogger? messageLogger = null)
    {
        _outputStream = outputStream ?? throw new ArgumentNullException(nameof(outputStream));
        _messageLogger = messageLogger;
    }

    /// <summary>
    /// Writes digits backwards from the end of the buffer and returns only the used tail. Only
    /// non-negative values produce correct digits; 16 bytes hold any int.
    /// </summary>
    private static ReadOnlySpan<byte> IntToSpan(int i, Span<byte> buffer)
    {
        if (i == 0)
        {
            buffer[0] = (byte)'0';
            return buffer.Slice(0, 1);
        }

        var offset = buffer.Length;

        // unsigned to string (base 10)
        // [optimization] no CultureInfo overhead
        while (i != 0)
        {
            var digit = i % 10;
            i = i / 10;

            buffer[--offset] = (byte)(digit + '0');
        }

        return buffer.Slice(offset);
    }

    private void WriteHeader(int length)
    {
        // Sixteen bytes cover the ten digits of int.MaxValue.
        Span<byte> buffer = stackalloc byte[16];

        // Content-Length counts bytes of the body, not characters, matching the length passed to
        // Write.
        _outputStream.Write(_header_prefix);
        _outputStream.Write(IntToSpan(length, buffer));
        _outputStream.Write(_header_suffix);
    }

    protected override void Write(byte[] bytes, int length)
    {
        // AsSpan to avoid memory re-allocations
        var contents = bytes.AsSpan(0, length);

        WriteHeader(length);

        _outputStream.Write(contents);
        // Flushed per message so the client receives each response without waiting for more
        // output.
        _outputStream.Flush();

        // LOG
        _messageLogger?.Invoke(contents);
    }
}
