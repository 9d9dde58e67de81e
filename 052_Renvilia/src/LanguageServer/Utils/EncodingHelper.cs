/*
 * Picks the encoding for a script's bytes and decodes them into text. A file named like
 * "from.<alias>.php" carries an encoding alias between the dots. DetectEncoding maps that alias to
 * an encoding through a chain of ordinal, case-sensitive checks, mostly using
 * CodePagesEncodingProvider, and decodes the given buffer range with it. When the alias is
 * missing, unmatched, unsupported or fails to decode, EncodingDetector produces both the encoding
 * and the text.
 */
using System;
using System.Globalization;
using System.Text;
using Renvilia.PHP.ControlFlow;
using Renvilia.Utils.FileSystem;

namespace Renvilia.LanguageServer.Utils
{
    /// <summary>
    /// Helper methods for working with encodings.
    /// </summary>
    internal static class EncodingHelper
    {
        /// <summary>
        /// Detect encoding of the script.
        /// </summary>
        public static Encoding DetectEncoding(string filePath, byte[] buffer, int index, int count, out string text)
        {
            // from.*.php
            ReadOnlySpan<char> FromDotSpan = "from.".AsSpan();
            ReadOnlySpan<char> DotPhpSpan = ".php".AsSpan();
            ReadOnlySpan<char> CPSpan = "cp".AsSpan();
            ReadOnlySpan<char> WindowsDotSpan = "windows-".AsSpan();
            ReadOnlySpan<char> ISODotSpan = "iso-8859-".AsSpan();
            ReadOnlySpan<char> Big5Span = "big5".AsSpan();

            ReadOnlySpan<char> filenameSpan = PathUtils.GetFileName(filePath.AsSpan());
            // Only the file name is inspected, so folders never affect the choice:
            // "from.cp1251.php" qualifies, while "From.cp1251.php" does not.
            if (filenameSpan.StartsWith(FromDotSpan) && filenameSpan.EndsWith(DotPhpSpan))
            {
                // Strips the prefix, then the ".php" suffix, leaving the alias; for example
                // "from.koi8-r.php" gives "koi8-r".
                var span = filenameSpan.Slice(FromDotSpan.Length);
                span = span.Slice(0, span.Length - DotPhpSpan.Length);
                try
                {
                    // Stays null when no branch matches, which sends control on to detection. The
                    // four fixed cp aliases are tested before the generic "cp" branch so they are
                    // not parsed as code pages.
                    Encoding encoding = null;

                    // convert encoding aliases into encodings
                    if (span.Equals("cp932", StringComparison.Ordinal)
                        || span.Equals("cp936", StringComparison.Ordinal)
                        || span.Equals("cp949", StringComparison.Ordinal)
                        || span.Equals("cp950", StringComparison.Ordinal))
                    {
                        // interpret by ASCII. segments between double-byte characters are matching US-ASCII.
                        encoding = Encoding.ASCII;
                    }
                    else if (span.StartsWith(CPSpan) && int.TryParse(span.Slice(2), NumberStyles.Integer, CultureInfo.InvariantCulture, out int codepage))
                    {
                        // The number after "cp" is tried as a code page, then as 20000 plus that
                        // number. For example "cp1251" asks for 1251 and, if the provider returns
                        // null, for 21251.
                        encoding = CodePagesEncodingProvider.Instance.GetEncoding(codepage) ?? CodePagesEncodingProvider.Instance.GetEncoding(20000 + codepage);
                    }
                    else if (span.Equals(Big5Span, StringComparison.Ordinal))
                    {
                        encoding = CodePagesEncodingProvider.Instance.GetEncoding("big5");
                    }
                    else if (span.StartsWith(WindowsDotSpan, StringComparison.Ordinal) && int.TryParse(span.Slice(WindowsDotSpan.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out int windowscodepage))
                    {
                        encoding = CodePagesEncodingProvider.Instance.GetEncoding(windowscodepage);
                    }
                    else if (span.Equals("us-ascii".AsSpan(), StringComparison.Ordinal))
                    {
                        encoding = Encoding.ASCII;
                    }
                    else if (span.Equals("koi8-r".AsSpan(), StringComparison.Ordinal))
                    {
                        encoding = CodePagesEncodingProvider.Instance.GetEncoding(20866);
                    }
                    else if (span.Equals("koi8-u".AsSpan(), StringComparison.Ordinal))
                    {
                        encoding = CodePagesEncodingProvider.Instance.GetEncoding(21866);
                    }
                    else if (span.StartsWith(ISODotSpan) && int.TryParse(span.Slice(ISODotSpan.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out int isocodepage))
                    {
                        // The ISO part number is offset by 28590, so "iso-8859-5" asks for 28595;
                        // an unsupported part falls back to code page 28592.
                        encoding = CodePagesEncodingProvider.Instance.GetEncoding(28590 + isocodepage) ?? CodePagesEncodingProvider.Instance.GetEncoding(28592);
                    }

                    // Null here means no alias matched or the provider returned no encoding.
                    // Exceptions from a lookup or from GetString are swallowed by the catch, and
                    // both cases fall through to detection.
                    if (encoding != null)
                    {
                        text = encoding.GetString(buffer, index, count);
                        return encoding;
                    }
                }
                catch
                {
                    // ignore invalid encoding
                }
            }

            // Content-based detection fills the decoded text too, with Encoding.Default passed as
            // its last argument.
            return EncodingDetector.Instance.GetTextEncoding(buffer, index, count, out text, Encoding.Default);
        }
    }
}
