using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;
using Renvilia.LanguageServer.Helpers;

namespace Renvilia.LanguageServer.JsonRpc;

public sealed class MessageStreamReader : CommonMessageReader
{
    readonly Stream _stream;
    readonly LspLogger _messageLogger;
    char[] _readline_buffer = Array.Empty<char>();

    private byte[] _readbytes_buffer = Array.Empty<byte>();
    private int _redbytes_buffer_toolarge_counter = 0;

    public MessageStreamReader(Stream inputStream, CommonMessageWriter messageWriter, LspLogger? messageLogger = null)
        : base(messageWriter)
    {
        _stream = inputStream ?? throw new ArgumentNullException(nameof(inputStream));
        _messageLogger = messageLogger;

        // The read loop runs on a pool thread and ends once the reader is disposed; end of input
        // and cancellation end it quietly, while any other exception is logged before disposal.
        ThreadPool.QueueUserWorkItem((_) =>
        {
            while (!_disposed)
            {
                try
                {
                    // wait for an incoming message
                    var message = ReadRequest();

                    // put into queue
                    this.Enqueue(message);
                }
                catch (OperationCanceledException)
                {
                    // disposed, exit
                    Dispose();
                }
                catch (EndOfStreamException)
                {
                    // stream ended, keep it silent, perhaps EXIT was received, bye bye
                    Dispose();
                }
                catch (Exception ex)
                {
                    Log(ex);

                    // notify connection is interrupted
                    Dispose();
                }
            }
        });
    }

    /// <summary>
    /// A missing Content-Length header leaves the count at -1 and is rejected here, as is an
    /// explicit zero.
    /// </summary>
    RpcRequest ReadRequest()
    {
        int contentLength = ReadHeader();
        if (contentLength <= 0)
        {
            throw new InvalidDataException($"Unexpected Content-Length: {contentLength}");
        }

        var body = ReadBytes(contentLength);

        // The span points into the reused buffer, so the logger must not keep it after returning.
        _messageLogger?.Invoke(body);   // LOG message

        var reader = new Utf8JsonReader(body);
        return JsonSerializer.Deserialize<RpcRequest>(ref reader, CommonRpcContext.Default.RpcRequest);
    }

    private int ReadByte()
    {
        return _stream.ReadByte();
    }

    // reads a given number of bytes from the stream, an oversized buffer is shrunk back to 1M after it was not needed for a while
    private ReadOnlySpan<byte> ReadBytes(int count)
    {
        if (count <= 0)
        {
            return ReadOnlySpan<byte>.Empty;
        }

        if (_readbytes_buffer.Length < count)
        {
            // range up the buffer, allow some space
            Array.Resize(ref _readbytes_buffer, (count + 2) * 4);
        }
        else if (_readbytes_buffer.Length > 1024 * 1024)
        {
            // Any message over 1 MiB resets the counter, so shrinking happens only after more than
            // 100 consecutive smaller messages.
            if (count > 1024 * 1024)
            {
                _redbytes_buffer_toolarge_counter = 0;
            }
            else if (_redbytes_buffer_toolarge_counter++ > 100)
            {
                // at least 100 times, the buffer was too large to keep there
                // reduce its size
                _redbytes_buffer_toolarge_counter = 0;
                _readbytes_buffer = new byte[1024 * 1024];
            }
        }

        var offset = 0;
        while (offset < count)
        {
            // Stream.Read may return fewer bytes than requested, so reading repeats until the full
            // body has arrived.
            var added = _stream.Read(_readbytes_buffer, offset: offset, count: count - offset);
            if (added <= 0)
            {
                throw new EndOfStreamException();
            }

            offset += added;
        }

        return _readbytes_buffer.AsSpan(0, count);
    }

    private ReadOnlySpan<char> ReadAsciiLine()
    {
        var actual = 0;

        while (true)
        {
            var b = ReadByte();

            // Carriage returns are dropped anywhere in the line, so both CRLF and a bare LF end a
            // header line.
            if (b == 13) // \r
            {
                continue; // skip
            }

            if (b == 10)  // \n
            {
                break;  // EOL
            }

            // End of input while reading a header is reported as cancellation, which the read loop
            // treats as a normal shutdown.
            if (b < 0)
            {
                throw new OperationCanceledException("EOF");
            }

            if (actual >= _readline_buffer.Length)
            {
                Array.Resize(ref _readline_buffer, (actual + 2) * 4);
            }

            // Header bytes are widened to chars one by one, which is correct only for ASCII
            // headers.
            _readline_buffer[actual++] = (char)b;
        }

        return _readline_buffer.AsSpan(0, actual);
    }

    private int ReadHeader()
    {
        int n = -1;
        ReadOnlySpan<char> line;

        // Headers end at the first empty line; other headers are ignored, and if Content-Length
        // repeats the last one wins.
        while (!(line = ReadAsciiLine()).IsEmpty)
        {
            int colon = line.IndexOf(':');
            if (colon > 0 && colon < line.Length - 1)
            {
                var name = line.Slice(0, colon).Trim();
                var value = line.Slice(colon + 1).Trim();

                if (name.Equals("Content-Length".AsSpan(), StringComparison.OrdinalIgnoreCase))
                {
                    // A non-numeric or out-of-range value throws, which stops the read loop.
                    n = int.Parse(value, CultureInfo.InvariantCulture);
                }
            }
        }

        return n;
    }
}
