using Renvilia.PHP.Profiler.Cachegrind.Collections;
using Renvilia.PHP.Profiler.Cachegrind.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Renvilia.PHP.Profiler.Cachegrind
{
    /// <summary>
    /// A class providing methods to parse Cachegrind file 
    /// as introduced in https://valgrind.org/docs/manual/cl-format.html at version 4.2.
    /// </summary>
    public sealed class CachegrindFileParser
    {
        ///<summary>Parse a file producing <see cref="ICachegrindFile"/>.</summary>
        /// <remarks>
        /// The parser will consume (dispose) the opened stream.
        /// The implementation consideres special tags like in https://valgrind.org/docs/manual/cl-format.html#cl-format.key
        /// except <c>obj:</c> and <c>cob:</c> position specifiers (object and callee-object). 
        /// Callee file <c>cfi:</c> and callee function <c>cfn:</c> positions are specified in each line of an execution cost, not in <c>calls:</c> as in the specification.
        /// </remarks>
        public static ICachegrindFile Parse(string? fname)
        {
            var stream = CreateStream(fname);
            using (stream)
            {
                return Parse(fname, stream);
            }
        }

        ///<summary>Parses given file producing <see cref="ICachegrindFile"/>.</summary>
        public static async Task<ICachegrindFile> ParseAsync(string? fname, CancellationToken cancellation = default)
        {
            var stream = CreateStream(fname);
            using (stream)
            {
                return await ParseAsync(fname, stream, cancellation);
            }
        }

        private static Stream CreateStream(string? fname)
        {
            if (fname == null)
            {
                throw new ArgumentNullException(nameof(fname));
            }

            // The file is opened before the extension check, so a missing file throws here, before
            // any parsing starts.
            Stream stream = File.OpenRead(fname);
            if (fname.EndsWith(".gz", StringComparison.OrdinalIgnoreCase))
            {
                // The extension check ignores case; with leaveOpen false, disposing the gzip
                // stream also closes the file stream.
                stream = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Decompress, false);
            }

            return stream;
        }

        ///<summary>Parse a file (use <paramref name="stream"/> if not null) producing <see cref="ICachegrindFile"/>.</summary>
        public static ICachegrindFile Parse(string? fname, Stream stream)
        {
            if (fname == null)
            {
                throw new ArgumentNullException(nameof(fname));
            }
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            var parser = new CachegrindFileParser();
            using var sr = new StreamReader(stream);
            while (sr.ReadLine() is string line)
            {
                // Lines that match no known form are dropped silently; the parse never fails on
                // content.
                _ = parser.ParseLine(line.AsSpan());
            }
            return parser.Finalize(fname);
        }

        ///<summary>Parses given <paramref name="stream"/> producing <see cref="ICachegrindFile"/>.</summary>
        public static async Task<ICachegrindFile> ParseAsync(string? fname, Stream stream, CancellationToken cancellation = default)
        {
            if (fname == null)
            {
                throw new ArgumentNullException(nameof(fname));
            }
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            var parser = new CachegrindFileParser();
            using var reader = new StreamReader(stream);
            while (await reader.ReadLineAsync() is string line)
            {
                // Cancellation is checked once per line, after the read, so a line that is already
                // buffered is still read first.
                cancellation.ThrowIfCancellationRequested();
                _ = parser.ParseLine(line.AsSpan());
            }

            return parser.Finalize(fname);
        }

        ///<summary>Parses cachegrind lines producing <see cref="ICachegrindFile"/>.</summary>
        /// <param name="fname">The file name to be passed to the resulting <see cref="ICachegrindFile"/>.</param>
        /// <param name="lines">An enumeration of lines of cachegrind file.</param>
        public static ICachegrindFile Parse(string? fname, IEnumerable<string> lines)
        {
            var parser = new CachegrindFileParser();
            foreach (var l in lines)
            {
                // Only this overload trims trailing whitespace; with a trailing space or '\r', a
                // cost line would fail MatchCosts, which needs the whole line to be consumed.
                _ = parser.ParseLine(l.AsSpan().TrimEnd());
            }
            return parser.Finalize(fname);
        }

        /// <summary>Parses Cachegrind file line. Returns <c>true</c> if the line was successfully parsed.</summary>
        bool ParseLine(ReadOnlySpan<char> line)
        {
            // Comment lines must start with '#' in the first column; an indented '#' falls through
            // to the other matchers.
            if (line.IsEmpty || line.IsWhiteSpace() || line[0] == '#')  // empty or comment
            {
                return true;
            }

            // Positions are tried before costs and headers, because "name=" would otherwise be
            // read as a header only if it contained ':'.
            if (MatchPosition(line, out var posname, out var idx, out var pv))
            {
                var p = ToString(posname);
                switch (p)
                {
                    case "fl":
                        currentFl = GetOrAdd(files, idx, ToString(pv));
                        break;
                    case "fn":
                        currentFn = GetOrAdd(functions, idx, ToString(pv));
                        break;
                    case "cfl":
                        currentCfl = GetOrAdd(files, idx, ToString(pv));
                        break;
                    case "cfn":
                        currentCfn = GetOrAdd(functions, idx, ToString(pv));
                        break;
                    case "calls":
                        // set the following cost line as "callee"
                        break;
                }

                // Every position line, including ones not handled above, changes the meaning of
                // the next cost line.
                currentPos = p;
                return true;
            }

            // Cost lines must carry at least three numbers (line, cost, memory); fewer throws when
            // they are indexed below.
            if (MatchCosts(line, _tmp_long_list))
            {
                switch (currentPos)
                {
                    case "fn":
                        // end the previous callsite
                        EndCall();

                        // cost of the callsite
                        var fnname = currentFn ?? string.Empty;
                        // Every "{main}" entry is keyed by its file, so {main} of different
                        // scripts stays separate, while other functions are keyed only by name
                        // across files.
                        var fnkey = fnname != Facts.fn_main ? fnname : currentFl; // key of the function is "fn" position or "{main}" string for "fl" position
                        if (fnmap.TryGetValue(fnkey, out var callee) == false)
                        {
                            var path = currentFl; // NOTE: we do not need callee file index at all
                            // Internal functions have no source line, so they store -1 whatever
                            // the cost line says.
                            var fnline = path != Facts.php_internal ? (int)_tmp_long_list[0] : -1;
                            callee = fnmap[fnkey] = new Fn(path, fnname, fnline);
                        }
                        _callsite = new FnCallSite(callee, selfcost: _tmp_long_list[1], selfmem: _tmp_long_list[2]);
                        break;
                    case "cfn":
                    // A cost line after "calls" or "cfn" is one call belonging to the open
                    // callsite; its callee is resolved later in EndCall.
                    case "calls":
                        // cost of the call (of the previous callsite)
                        _calls.Add(new UnboundCall
                        {
                            file = currentCfl,
                            fnname = currentCfn,
                            line = (int)_tmp_long_list[0],
                            cost = _tmp_long_list[1],
                            memory = _tmp_long_list[2],
                        });
                        break;
                }

                return true;
            }

            if (MatchHeader(line, out var header, out var headerValue))
            {
                headers[ToString(header)] = ToString(headerValue);
                return true;
            }

            return false;
        }

        void EndCall()
        {
            // Called at the start of every "fn" cost line and once in Finalize; it does nothing
            // when no callsite is open.
            if (_callsite != null)
            {
                var callsite = _callsite;
                int calls_head = -1;

                callsite.Callee.SelfCost += callsite.SelfCost;
                callsite.Callee.SelfMemory += callsite.SelfMemory;
                callsite.Callee.CallCount++;
                // Callsites are prepended, so the per-function list is in reverse file order until
                // Finalize reverses it.
                callsite.Callee._callsites_list_head = list_fncallsite.PrependItem(callsite, callsite.Callee._callsites_list_head); // [] = callsite

                int call_count = _calls.Count;
                if (call_count != 0)
                {
                    // Calls are logically "children" of the callsite
                    // NOTE: This is the nasty thing
                    // There might be multiple identical callsites (different LINEs but same callee function) and we don't want to group them
                    // We treat callsites as different objects unless it is the same reference

                    int span_start = _callsites.Count - call_count;

                    // the lines are pushed backwards, so iterate from the end
                    for (int i = call_count - 1; i >= 0; i--)
                    {
                        var call = _calls[i];
                        var callee = _callsites[span_start + i];

                        calls_head = list_call_fncallsite.PrependItem(
                            new Call<FnCallSite>(
                                callee,
                                line: call.line,
                                callCount: 1,
                                cost: call.cost,
                                memory: call.memory),
                            calls_head); // [] = call
                    }

                    // remove consumed callsites
                    _callsites.RemoveRange(span_start, call_count);
                    _calls.Clear();
                }

                callsite._calls_list_head = calls_head;

                // Adding the finished callsite makes it available as a callee to the next
                // enclosing callsite.
                this._callsites.Add(callsite);
                this._callsite = null;
            }
        }

        CachegrindFileModel Finalize(string? fname)
        {
            // Closes the last open callsite, which no later "fn" line would close.
            EndCall();

            foreach (var fn in fnmap.Values)
            {
                // Restores file order of callsites per function after the prepends in EndCall.
                fn._callsites_list_head = list_fncallsite.Reverse(fn._callsites_list_head);
            }

            return new CachegrindFileModel(fname!, fnmap.Values, _callsites, headers, list_call_fncallsite, list_fncallsite);
        }

        /// <summary>
        /// Trivial string cache based on index.
        /// </summary>
        static T GetOrAdd<T>(Dictionary<int, T> cache, int index, T value) where T : IEquatable<T>
        {
            // NOTE: Cachegrind got no clever string cache just an index, which is assigned to often used values
            if (index >= 0)
            {
                var emptyValue = (typeof(T) == typeof(string)) ? (T)(object)string.Empty : default(T);

                // A cached empty string counts as missing, so a later "(n) name" line replaces a
                // placeholder stored by an earlier bare "(n)" reference.
                if (cache.TryGetValue(index, out var existingValue) && existingValue != null) // this way "null" is a valid value stored in the cache, we won't check it repeatedly
                {
                    if (emptyValue == null || !existingValue.Equals(emptyValue))
                    {
                        return existingValue;
                    }
                }

                cache[index] = value;
            }

            return value;
        }

        /// <summary>
        /// String cache to prevent allocations.
        /// </summary>
        private static string ToString(ReadOnlySpan<char> value)
        {
            // Known position names return interned literals, so the switch in ParseLine compares
            // them without allocating.
            switch (value.Length)
            {
                case 0: return string.Empty;
                case 2:
                    if (value[0] == 'f')
                    {
                        if ((value[1] == 'l')) return "fl";
                        if ((value[1] == 'n')) return "fn";
                    }
                    break;

                case 3:
                    if ((value[0] == 'c') && (value[1] == 'f'))
                    {
                        if ((value[2] == 'l')) return "cfl";
                        if ((value[2] == 'n')) return "cfn";
                    }
                    break;

                case 5:
                    if ("calls".AsSpan().Equals(value, StringComparison.Ordinal)) return "calls";
                    break;
            }

            return value.ToString();
        }

        private static bool ConsumeWhitespace(ReadOnlySpan<char> text, ref int index)
        {
            int old_index = index;
            while (index < text.Length && char.IsWhiteSpace(text[index]))
            {
                index++;
            }

            return (index > old_index);
        }

        private static bool ConsumeString(ReadOnlySpan<char> text, ref int index, out TextSpan span)
        {
            int old_index = index;
            while (index < text.Length && char.IsLetter(text[index]))
            {
                index++;
            }

            if (index > old_index)
            {
                span = new TextSpan { start = old_index, length = index - old_index };
                return true;
            }
            else
            {
                index = old_index;
                span = default;
                return false;
            }
        }

        private static bool ConsumeChar(ReadOnlySpan<char> text, char ch, ref int index)
        {
            if (index < text.Length && text[index] == ch)
            {
                index++;
                return true;
            }
            else
            {
                // don't change the index
                return false;
            }
        }

        /// <summary>Parses an integer <see cref="value"/> at current position of the <paramref name="text"/>.</summary>
        /// <remarks>Underscores are not supported.</remarks>
        private static bool ConsumeInt(ReadOnlySpan<char> text, ref int index, out long value)
        {
            int old_index = index;
            // One optional sign is taken; its index is rolled back below if no digits follow.
            _ = ConsumeChar(text, '-', ref index) || ConsumeChar(text, '+', ref index);

            // char.IsNumber also accepts non-ASCII digits; TryParseInt64 then rejects them and the
            // index rolls back.
            while (index < text.Length && char.IsNumber(text[index]))
            {
                index++;
            }

            if (index > old_index && Utils.TryParseInt64(text.Slice(old_index, index - old_index), out value))
            {
                return true;
            }
            else
            {
                index = old_index;
                value = -1;
                return false;
            }
        }

        private static bool ConsumeIntInParentheses(ReadOnlySpan<char> text, ref int index, out long value)
        {
            int old_index = index;

            if (ConsumeChar(text, '(', ref index) &&
                ConsumeInt(text, ref index, out value) &&
                ConsumeChar(text, ')', ref index))
            {
                return true;
            }
            else
            {
                index = old_index;
                value = -1;
                return false;
            }
        }

        static bool MatchPosition(ReadOnlySpan<char> line, out ReadOnlySpan<char> posname, out int idx, out ReadOnlySpan<char> value)
        {
            // fl=(index) value
            // fl=value

            int index = 0;

            if (ConsumeString(line, ref index, out var _posname) &&
                ConsumeChar(line, '=', ref index))
            {
                ConsumeWhitespace(line, ref index);
                // The index part is optional; when it is absent _idx is -1, which GetOrAdd treats
                // as not cached.
                ConsumeIntInParentheses(line, ref index, out var _idx);
                ConsumeWhitespace(line, ref index);

                posname = _posname.Slice(line);
                idx = (int)_idx;
                // For "fn=(3)" with no name the value is empty, and GetOrAdd returns the name
                // cached under 3.
                value = line.Slice(index).Trim();
                return true;
            }
            else
            {
                posname = default;
                idx = default;
                value = default;
                return false;
            }
        }

        static bool MatchCosts(ReadOnlySpan<char> line, List<long> values)
        {
            values.Clear();

            //# X Y Z x Y z x Y Z
            int index = 0;
            while (ConsumeInt(line, ref index, out var v))
            {
                values.Add(v);
                ConsumeWhitespace(line, ref index);
            }

            // The whole line must be consumed, so text after the numbers makes it fall through to
            // the header match.
            return (index == line.Length && values.Count > 0);
        }

        static bool MatchHeader(ReadOnlySpan<char> line, out ReadOnlySpan<char> name, out  ReadOnlySpan<char> value)
        {
            // [a-zA-Z]+: *value

            var index = 0;

            // A header name is letters only, so names containing digits or underscores are not
            // recognised.
            if (ConsumeString(line, ref index, out var _name) &&
                ConsumeChar(line, ':', ref index))
            {
                ConsumeWhitespace(line, ref index);
                name = _name.Slice(line);
                value = line.Slice(index).Trim();
                return true;
            }
            else
            {
                name = default;
                value = default;
                return false;
            }
        }

        struct TextSpan
        {
            public int start, length;

            public ReadOnlySpan<T> Slice<T>(ReadOnlySpan<T> source) => source.Slice(start, length);
        }

        /// <summary>Minimal structure capturing the calls: line.</summary>
        struct UnboundCall
        {
            /// <summary>Source file path that points to the file where the function is invoked.</summary>
            public string? file; // Path pointing to callee file of the call

            /// <summary>Name of the callee function.</summary>
            public string? fnname;

            /// <summary>Source file line number.</summary>
            public int line;

            /// <summary>
            /// Execution cost of the call, count of opcodes executed.
            /// </summary>
            public long cost;

            /// <summary>
            /// Allocated memory consumption, in bytes.
            /// </summary>
            public long memory;
        }

        /// <summary>Creates a new instance of <see cref="CachegrindFileParser"/>.</summary>
        private CachegrindFileParser()
        {
        }

        FnCallSite? _callsite; // callsite being constructed

        readonly Dictionary<int, string> files = new Dictionary<int, string>(); // index-based map of strings to allocate strings just once instead of repeatedly at every file position change.

        readonly Dictionary<int, string> functions = new Dictionary<int, string>(); // index-based map of strings to allocate strings just once instead of repeatedly at every function position change.

        readonly Dictionary<string, Fn> fnmap = new Dictionary<string, Fn>(StringComparer.Ordinal);

        /// <summary>
        /// All the headers recorded at the beginning of the cachegrind file.
        /// </summary>
        readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// List of <see cref="FnCallSite"/> appended to <see cref="Call{FnCallSite}"/>.
        /// </summary>
        readonly LinkedItemContainer<Call<FnCallSite>> list_call_fncallsite = new LinkedItemContainer<Call<FnCallSite>>();

        /// <summary>
        /// List of <see cref="FnCallSite"/> appended to <see cref="Fn"/>.
        /// </summary>
        readonly LinkedItemContainer<FnCallSite> list_fncallsite = new LinkedItemContainer<FnCallSite>();

        /// <summary>Current position identifier (name of <see cref="string"/>).</summary>
        string currentPos = string.Empty;
        string currentFn = string.Empty;
        string currentFl = string.Empty;
        string currentCfn = string.Empty;
        string currentCfl = string.Empty;

        /// <summary>All parsed call sites that have assigned their calls.</summary>
        readonly List<FnCallSite> _callsites = new List<FnCallSite>();

        /// <summary>List of uncommited calls of the last callsite.</summary>
        readonly List<UnboundCall> _calls = new List<UnboundCall>();

        /// <summary>Temporary list of long integeres.</summary>
        readonly List<long> _tmp_long_list = new List<long>();
    }

    static class Facts
    {
        ///<summary>Special full path of php call of internal functions (e.g. <c>date()</c> or <c>json_encode()</c>).</summary>
        public static string php_internal => "php:internal";

        /// <summary>
        /// Special function name <c>{main}</c>.
        /// </summary>
        public static string fn_main => "{main}";
    }

    /// <summary>
    /// Accepts only "[+-]?[0-9]+" in ASCII; there is no overflow check, so very long numbers wrap
    /// silently.
    /// </summary>
    static class Utils
    {
        public static bool TryParseInt64(ReadOnlySpan<char> value, out long result)
        {
            // read "[+-]?[0-9]+"
            result = default;
            var sign = 1L;
            var r = 0L;

            if (value.Length > 0)
            {
                // A lone sign leaves an empty span and fails below.
                if (value[0] == '-') { sign = -1; value = value.Slice(1); }
                else if (value[0] == '+') { value = value.Slice(1); }
            }

            if (value.IsEmpty)
            {
                return false;
            }

            foreach (var ch in value)
            {
                if (ch >= '0' && ch <= '9')
                {
                    r = r * 10L + (ch - '0');
                }
                else
                {
                    return false;
                }
            }

            result = r * sign;
            return true;
        }
    }
}
