/*
 * Slices a character span by a text Span's start and length; an out-of-range span throws, as
 * ReadOnlySpan.Slice does.
 */
using Renvilia.PHP.Text;
using System;

namespace Renvilia.LanguageServer.Utils
{
    public static class StringUtils
    {
        public static ReadOnlySpan<char> Slice(this ReadOnlySpan<char> str, Span span) => str.Slice(span.Start, span.Length);
    }
}
