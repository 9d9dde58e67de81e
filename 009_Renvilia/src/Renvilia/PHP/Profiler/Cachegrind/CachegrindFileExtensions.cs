using Renvilia.PHP.Profiler.Cachegrind.Model;
using System;

namespace Renvilia.PHP.Profiler.Cachegrind
{
    /// <summary>
    /// Bunch of methods extending <see cref="ICachegrindFile"/>.
    /// </summary>
    public static class CachegrindFileExtensions
    {
        /// <summary>
        /// Get the value of time in seconds based on the format.
        /// </summary>
        public static double TimeToSeconds(this ICachegrindFile model, double timeValue)
        {
            // Only the "Time_(10ns)" event unit is recognised; it must be the first event because
            // the first summary number is read as time. Any other unit yields 0.0, not -1.
            if (model.Events is { Length: > 0 } events && events[0] == "Time_(10ns)")
            {
                // Ticks of 10 ns divide by 1e8 to give seconds, e.g. 250000000 ticks is 2.5 s.
                return timeValue / 100_000_000;
            }

            return 0.0;
        }

        static string GetHeader(ICachegrindFile model, string header)
        {
            // A missing header and a header stored as null both read as an empty string, so
            // callers never get null.
            return model.TryGetHeader(header, out var value) ? (value ?? string.Empty) : string.Empty;
        }

        /// <summary>Get the value of <c>version:</c> header.</summary>
        public static string Version(this ICachegrindFile model)
        {
            return GetHeader(model, "version");
        }

        /// <summary>Get the value of <c>creator:</c> header.</summary>
        public static string Creator(this ICachegrindFile model)
        {
            return GetHeader(model, "creator");
        }

        /// <summary>Get the value of <c>cmd:</c> header.</summary>
        public static string Cmd(this ICachegrindFile model)
        {
            return GetHeader(model, "cmd");
        }

        /// <summary>Get the value of <c>desc:</c> header.</summary>
        public static string Description(this ICachegrindFile model)
        {
            return GetHeader(model, "desc");
        }

        /// <summary>Get the value of <c>positions:</c> header.</summary>
        public static string Positions(this ICachegrindFile model)
        {
            return GetHeader(model, "positions");
        }

        /// <summary>
        /// Read seconds used based on the events recorded. The value is parsed from <c>summary</c> header.
        /// Returns a <c>-1</c> when the information could not be parsed or does not exist.
        /// </summary>
        public static double Time_Seconds(this ICachegrindFile model)
        {
            if (model.TryGetHeader("summary", out var value) && value != null)
            {
                // The summary header holds time and memory separated by a single space; the first
                // number is the time.
                var spaceIndex = value.IndexOf(' ');
                // A leading space (spaceIndex 0) or no space at all makes the value unparsable and
                // gives -1.
                if (spaceIndex > 0 && Utils.TryParseInt64(value.AsSpan(0, spaceIndex), out var timeValue))
                {
                    return TimeToSeconds(model, timeValue);
                }
            }

            return -1;
        }

        /// <summary>
        /// Read number of bytes allocated. The value is parsed from <c>summary</c> header.
        /// Returns a <c>-1</c> when the information could not be parsed or does not exist.
        /// </summary>
        public static long Memory_Bytes(this ICachegrindFile model)
        {
            if (model.TryGetHeader("summary", out var value) && value != null)
            {
                var spaceIndex = value.IndexOf(' ');
                // Everything after the first space must be a single integer; a third value or a
                // double space makes the parse fail and returns -1.
                if (spaceIndex > 0 && Utils.TryParseInt64(value.AsSpan(spaceIndex + 1), out var memvalue))
                {
                    return memvalue;
                }
            }

            return -1;
        }
    }
}
