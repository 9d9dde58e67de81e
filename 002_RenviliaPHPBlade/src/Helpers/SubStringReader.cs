using System;
using System.Buffers;
using System.IO;
using System.Threading.Tasks;

namespace Renvilia.PHP.Blade.Helpers
{
    /// <summary>
    /// Internal helper for reading characters from the given string instance.
    /// </summary>
    sealed class SubStringReader : TextReader
    {
        readonly string _string;
        int _pos; // current index in the string

        /// <summary>
        /// The start offset is stored as given, without a range check; reads treat any position at
        /// or past the end as end of text.
        /// </summary>
        public SubStringReader(string @string, int start)
        {
            _string = @string;
            _pos = start;
        }

        /// <summary>
        /// Changes current position in the string by given amount.
        /// </summary>
        /// <param name="count">The count to advance the position, negative value moves backward.</param>
        public int Advance(int count)
        {
            if (count == 0)
            {
                return 0;
            }

            if (count > 0)
            {
                // move forward
                count = Math.Min(count, _string.Length - _pos);
                _pos += count;
                return count;
            }

            if (count < 0)
            {
                // move backward
                count = Math.Max(count, -_pos);
                _pos += count;
                return count;
            }

            // undefined:
            throw new InvalidOperationException();
        }

        public override int Peek()
        {
            if (_pos >= _string.Length)
            {
                return -1;
            }
            else
            {
                return _string[_pos];
            }
        }

        public override int Read()
        {
            if (_pos < _string.Length)
            {
                return _string[_pos++];
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Reads given amount of characters from the reader.
        /// If the number of characters actually read is less then the <paramref name="count">specified value</paramref>, the rest of the buffer is not modified.
        /// </summary>
        public override int Read(char[] buffer, int index, int count)
        {
            return Read(buffer.AsSpan(index, count));
        }
        public int Read(Span<char> buffer)
        {
            // Clamps to the characters left, so a buffer larger than the remainder reads only up
            // to the end; e.g. 10 chars, _pos 7, buffer 5 gives count 3.
            int count = Math.Min(buffer.Length, _string.Length - _pos);
            if (count > 0)
            {
                _string.AsSpan(_pos, count).CopyTo(buffer);
                _pos += count;
                return count;
            }
            else
            {
                return 0;
            }
        }

        public int ReadBlock(Span<char> buffer)
        {
            // Since the whole remainder is in memory, a single read already fills as much as
            // possible.
            return this.Read(buffer);
        }

        public override string ReadToEnd()
        {
            if (_pos < _string.Length)
            {
                var res = _string.Substring(_pos);
                _pos = _string.Length;
                return res;
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Completes synchronously, because the text is already in memory.
        /// </summary>
        public override Task<string> ReadToEndAsync()
        {
            return Task.FromResult(ReadToEnd());
        }
    }
}
