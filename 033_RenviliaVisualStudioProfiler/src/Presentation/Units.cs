using System;
using System.Globalization;

namespace Renvilia.VisualStudio.Profiler.Presentation
{
    /// <summary>
    /// Formatting truncates to whole units: 1.2349 s shows as "1 234 ms" and 1536 bytes as "1 kB".
    /// </summary>
    static class Units
    {
        /// <summary>
        /// Fixed separators keep output the same in every culture, so 1234567 prints as "1 234
        /// 567".
        /// </summary>
        static readonly IFormatProvider s_numFormat = new NumberFormatInfo { NumberGroupSeparator = " ", NumberDecimalSeparator = "." };

        /// <summary>
        /// Formats <c>seconds</c> to <c>milliseconds</c> as string with <c>"ms"</c> unit.
        /// </summary>
        public static string TimeTextFromSeconds(double seconds, bool units = true) => ((long)(seconds * 1000)).ToString("n0", s_numFormat) + (units ? " ms" : "");

        /// <summary>
        /// Formats <c>bytes</c> to <c>kilobytes</c> as string with <c>"kB"</c> unit.
        /// </summary>
        public static string KbTextFromBytes(long bytes, bool units = true) => (bytes / 1024).ToString("n0", s_numFormat) + (units ? " kB" : "");

        /// <summary>
        /// Prints <c>bytes</c> as string with <c>"B"</c> suffix unit.
        /// </summary>
        public static string TextBytes(long bytes, bool units = true) => bytes.ToString("n0", s_numFormat) + (units ? " B" : "");
    }
}
