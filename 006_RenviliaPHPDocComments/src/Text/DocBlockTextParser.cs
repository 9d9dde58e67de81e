/*
 * Turns doc comment text into a flat, ordered stream of tokens. HtmlTags scans once for HTML-style
 * tags and backtick code, pairs openings with closings and passes each pair to a callback. Parse
 * maps the recognised names to tokens, using Empty tokens to hide markup, then uses regular
 * expressions to add inline link and bare URL tokens. Finally the tokens are sorted by start and
 * any token that begins inside an earlier accepted one is dropped. Gaps become Text tokens, and
 * Empty tokens consume their span without being yielded.
 */
using Renvilia.PHP.Text;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Renvilia.PHP.DocComments.Text
{
    internal static class DocBlockTextParser
    {
        /// <summary>
        /// The path character class includes '.', so a dot that ends a sentence is captured; Parse
        /// trims it afterwards.
        /// </summary>
        static readonly Regex s_urlregexp = new Regex(@"http(s?)\:\/\/[0-9a-zA-Z]([-.\w]*[0-9a-zA-Z])*(:(0-9)*)*(\/?)([a-zA-Z0-9\-\.\?\,\'\/\\\+&%\$#_=]*)?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        static readonly Regex s_linkregexp = new Regex(@"{@(link|see)\s+'?([^\s\""\'}]+)'?\s*([^}]*)}",
            RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// An opening br or hr is reported at once as its own pair and never waits for a closing
        /// tag.
        /// </summary>
        static readonly HashSet<string> s_selfclosingtags = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "br", "hr", };

        /// <summary>
        /// Span covers the markup itself, not the content. Attributes is filled only for
        /// triple-backtick blocks, with a single lang entry.
        /// </summary>
        struct HtmlTag
        {
            public string Name;
            public bool IsClosing;
            public Span Span;
            public Dictionary<string, string> Attributes;

            public HtmlTag(Span span, string name, bool closing)
            {
                this.Name = name;
                this.Span = span;
                this.IsClosing = closing;
                Attributes = null;
            }
        }

        /// <summary>
        /// Consumes a run of letters. On failure index is unchanged and name is empty, so a space
        /// or digit right after '&lt;' means no tag.
        /// </summary>
        internal static bool AcceptName(ReadOnlySpan<char> text, ref int index, out string name)
        {
            int start = index;
            int end = index;

            while (end < text.Length && char.IsLetter(text[end])) end++;

            if (end > start)
            {
                index = end;
                name = text.Slice(start, end - start).ToString();
                return true;
            }

            name = string.Empty;
            return false;
        }

        /// <summary>
        /// Callers ignore the result, which makes whitespace optional at that point.
        /// </summary>
        internal static bool AcceptWhiteSpace(ReadOnlySpan<char> text, ref int index)
        {
            int start = index;
            int end = index;

            while (end < text.Length && char.IsWhiteSpace(text[end])) end++;

            index = end;
            return end > start;
        }

        internal static bool Accept(ReadOnlySpan<char> text, ref int index, char ch)
        {
            if (index < text.Length && text[index] == ch)
            {
                index++;
                return true;
            }

            return false;
        }

        internal static bool AcceptSlash(ReadOnlySpan<char> text, ref int index) => Accept(text, ref index, '/');

        /// <summary>
        /// Calls ontag(open, close) as each closing is found, so inner pairs are reported before
        /// outer ones. An opening tag waits in opentags until a closing tag with the same name
        /// arrives; one that is never closed is never reported. Text that does not form valid
        /// markup falls through to i++, and scanning resumes one character later.
        /// </summary>
        static void HtmlTags(ReadOnlySpan<char> source, Action<HtmlTag, HtmlTag> ontag)
        {
            var opentags = new List<HtmlTag>();

            // unclosed counts reported <code> tags. While it is positive, other tags are consumed
            // without being reported, so markup inside code stays literal.
            for (int i = 0, unclosed = 0; i < source.Length;)
            {
                switch (source[i])
                {
                    case '<': // <name[whitespace][/]> | </name[whitespace]>
                        {
                            // index starts just after '<' and advances only as each part of the
                            // tag is accepted.
                            int index = i + 1;
                            if (AcceptSlash(source, ref index))
                            {
                                // expecting tag
                                if (AcceptName(source, ref index, out var name))
                                {
                                    AcceptWhiteSpace(source, ref index);

                                    if (Accept(source, ref index, '>'))
                                    {
                                        // </name [whitespace] >

                                        if (name == "code") unclosed--;

                                        // A </code> lowers the count before this check, so the tag
                                        // that ends the code region is still reported.
                                        if (unclosed <= 0)
                                        {
                                            var closetag = new HtmlTag(Span.FromBounds(i, index), name, true);

                                            // Pairs with the latest open tag of exactly this name.
                                            // In <b><i></b>, the </b> pairs with <b>, and <i>
                                            // stays open and is never reported.
                                            var opentagi = opentags.FindLastIndex(x => x.Name == name);
                                            if (opentagi >= 0)
                                            {
                                                ontag(opentags[opentagi], closetag);
                                                opentags.RemoveAt(opentagi);
                                            }
                                            else
                                            {
                                                // close, without an opening tag, just reports itself
                                                ontag(closetag, closetag);
                                            }
                                        }

                                        i = index;
                                        continue;
                                    }
                                }
                            }
                            else if (AcceptName(source, ref index, out var name))
                            {
                                // expecting attributes:

                                AcceptWhiteSpace(source, ref index);

                                // <name />
                                if (AcceptSlash(source, ref index))
                                {
                                    // <name.../>

                                    if (!Accept(source, ref index, '>'))
                                    {
                                        // invalid
                                    }
                                    else
                                    {
                                        if (unclosed <= 0)
                                        {
                                            // The <name/> form is its own pair, with one tag
                                            // serving as both opening and closing.
                                            var tag = new HtmlTag(Span.FromBounds(i, index), name, true);
                                            ontag(tag, tag);
                                        }

                                        i = index;
                                        continue;
                                    }
                                }
                                else if (Accept(source, ref index, '>'))
                                {
                                    // <name ... >

                                    if (unclosed <= 0)
                                    {
                                        var tag = new HtmlTag(Span.FromBounds(i, index), name, false);

                                        if (s_selfclosingtags.Contains(name))
                                        {
                                            ontag(tag, tag);
                                        }
                                        else
                                        {
                                            if (name == "code") unclosed++;
                                            opentags.Add(tag);
                                        }
                                    }

                                    i = index;

                                    continue;
                                }
                            }
                            // bad
                            break;
                        }
                    case '`': // ``source`` | ```source```
                        {
                            const string BACKTICK3 = "```";

                            // closingindex is relative to the text after the opening fence;
                            // content between the fences is not scanned for tags.
                            if (source.Slice(i).StartsWith(BACKTICK3.AsSpan(), StringComparison.Ordinal))
                            {
                                var closingindex = source.Slice(i + BACKTICK3.Length).IndexOf(BACKTICK3.AsSpan(), StringComparison.Ordinal);
                                if (closingindex >= 0)
                                {
                                    var code = source.Slice(i + BACKTICK3.Length, closingindex);
                                    var endofline = code.IndexOf('\n');
                                    // For ```php\n$x;\n```, code is php\n$x;\n, endofline is 3 and
                                    // lang is php. The opening span length is 3 + 3 + 1 = 7,
                                    // covering the fence, php and the newline. Without a newline,
                                    // endofline is -1 and the span is just the three backticks.
                                    var lang = endofline > 0 ? code.Slice(0, endofline).Trim() : ReadOnlySpan<char>.Empty;

                                    ontag(
                                        new HtmlTag(new Span(i, BACKTICK3.Length + endofline + 1), "code", false) { Attributes = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase) { { "lang", lang.ToString() } } },
                                        new HtmlTag(new Span(i + BACKTICK3.Length + closingindex, BACKTICK3.Length), "code", true));

                                    i += BACKTICK3.Length + closingindex + BACKTICK3.Length;
                                    continue;
                                }
                            }
                            else
                            {
                                // closeindex is relative to i + 1. For `x` at i = 0, closeindex is
                                // 1, the closing backtick sits at 2, and i moves to 3.
                                var closeindex = source.Slice(i + 1).IndexOf('`');
                                if (closeindex >= 0)
                                {
                                    ontag(
                                        new HtmlTag(new Span(i, 1), "code", false),
                                        new HtmlTag(new Span(i + 1 + closeindex, 1), "code", true));

                                    i += closeindex + 1 + 1;
                                    continue;
                                }
                            }

                            // bad
                            break;
                        }
                }

                i++;
            }
        }

        /// <summary>
        /// This is an iterator: nothing runs until enumeration starts, and each enumeration repeats
        /// the whole parse.
        /// </summary>
        public static IEnumerable<DocBlockTextToken> Parse(string text)
        {
            // Null or empty text yields no tokens at all, not even an empty Text token.
            if (string.IsNullOrEmpty(text))
            {
                yield break;
            }

            // tags detection
            // preserving the source, but allowing custom visitor
            var tokens = new List<DocBlockTextToken>();
            HtmlTags(text.AsSpan(), (open, close) =>
            {
                var name = open.Name;
                // For a self-reported tag, close equals open, so End > Start and the inner span is
                // empty at the tag's end. For example, <br/> at 0..5 gives Span(5, 0).
                var innerspan = open.Span.End <= close.Span.Start
                    ? Span.FromBounds(open.Span.End, close.Span.Start) // <name>inner</name>
                    : new Span(open.Span.End, 0); // <br />

                var innerliteral = text.AsSpan(innerspan.Start, innerspan.Length);

                // Code markup becomes Empty tokens that hide the tags or backticks. Names not
                // handled below produce no tokens, so their markup stays in the plain text.
                if (name.Equals("code", StringComparison.OrdinalIgnoreCase))
                {
                    // preserve
                    tokens.Add(DocBlockTextToken.Empty(open.Span));
                    tokens.Add(DocBlockTextToken.Empty(close.Span));

                    // A newline makes the content multiline code, with trailing whitespace
                    // trimmed. Its language comes from the lang attribute of a triple-backtick
                    // block, or becomes php when the content contains <?php. Otherwise Lang stays
                    // null or empty.
                    if (innerliteral.IndexOf('\n') >= 0)
                    {
                        // multiline code

                        string lang = String.Empty;
                        // get lang attribute, if any
                        if (open.Attributes == null || !open.Attributes.TryGetValue("lang", out lang) || string.IsNullOrEmpty(lang))
                        {
                            // guess out of the text:
                            if (innerliteral.Contains("<?php".AsSpan(), StringComparison.Ordinal))
                                lang = "php";
                        }

                        // innerspan.Length > 0
                        tokens.Add(new DocBlockTextToken(DocBlockTextTokens.MultilineCode, innerspan, innerliteral.TrimEnd().ToString())
                        {
                            Lang = lang
                        });
                    }
                    else
                    {
                        // inline code
                        tokens.Add(new DocBlockTextToken(DocBlockTextTokens.SinglelineCode, innerspan, innerliteral.ToString()));
                    }
                }
                else if (name.Equals("br", StringComparison.OrdinalIgnoreCase))
                {
                    // preserve
                    tokens.Add(DocBlockTextToken.Empty(open.Span));
                    tokens.Add(DocBlockTextToken.Empty(close.Span));

                    // The br markup is hidden, and a newline Text token is placed at the
                    // zero-length span right after it.
                    tokens.Add(new DocBlockTextToken(DocBlockTextTokens.Text, innerspan, "\n"));
                }
                else if (name.Equals("b", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the bold and italic markers become tokens; the text between them is
                    // filled in later as plain Text.
                    tokens.Add(new DocBlockTextToken(DocBlockTextTokens.BoldOpen, open.Span));
                    tokens.Add(new DocBlockTextToken(DocBlockTextTokens.BoldClose, close.Span));
                }
                else if (name.Equals("i", StringComparison.OrdinalIgnoreCase))
                {
                    tokens.Add(new DocBlockTextToken(DocBlockTextTokens.ItalicOpen, open.Span));
                    tokens.Add(new DocBlockTextToken(DocBlockTextTokens.ItalicClose, close.Span));
                }
                else if (name.Equals("hr", StringComparison.OrdinalIgnoreCase))
                {
                    // For a self-reported hr, open and close are the same span, so the separator
                    // covers just that tag.
                    tokens.Add(new DocBlockTextToken(DocBlockTextTokens.Separator, Span.Combine(open.Span, close.Span)));
                }
                else if (name.Equals("ul", StringComparison.OrdinalIgnoreCase))
                {
                    tokens.Add(DocBlockTextToken.Empty(open.Span));
                    tokens.Add(DocBlockTextToken.Empty(close.Span));
                }
                else if (name.Equals("li", StringComparison.OrdinalIgnoreCase))
                {
                    tokens.Add(DocBlockTextToken.Empty(open.Span));
                    tokens.Add(DocBlockTextToken.Empty(close.Span));
                    // The item spans the whole inner text, so any token that starts inside it,
                    // such as a nested <b> or a link, is later dropped as an overlap. The same
                    // holds for p below.
                    tokens.Add(new DocBlockTextToken(DocBlockTextTokens.ListItem, innerspan, innerliteral.ToString()));
                }
                else if (name.Equals("p", StringComparison.OrdinalIgnoreCase))
                {
                    tokens.Add(DocBlockTextToken.Empty(open.Span));
                    tokens.Add(DocBlockTextToken.Empty(close.Span));
                    tokens.Add(new DocBlockTextToken(DocBlockTextTokens.Text, innerspan, innerliteral.ToString()));
                }
            });

            // links detection:
            MatchCollection c = s_linkregexp.Matches(text);
            foreach (Match m in c)
            {
                // inline { @link ... }
                var dest = m.Groups[2].Value; // [2] ~ "http://link"
                var alt = m.Groups[3].Value;
                // Without alt text the destination is shown: {@link Foo} gives text Foo and Url
                // Foo.
                if (string.IsNullOrWhiteSpace(alt)) alt = dest;
                tokens.Add(new DocBlockTextToken(m.Groups[1].Value == "see" ? DocBlockTextTokens.SeeLink : DocBlockTextTokens.Link, new Span(m.Index, m.Length), alt) { Url = dest });
            }

            // URLs detection:
            var matches = s_urlregexp.Matches(text);
            foreach (Match match in matches)
            {
                var start = match.Index;
                var len = match.Length;
                // Trailing dots are removed one at a time, so a URL that ends a sentence loses its
                // period. len cannot reach zero because the match starts with http.
                for (; len > 0 && text[start + len - 1] == '.'; len--) ; // remove trailing '.' (->'https://en.wikipedia.org/wiki/URL.')

                var dest = text.Substring(start, len);

                // A URL written inside {@link ...} is matched here too, but its token starts after
                // the link token and is dropped as an overlap.
                tokens.Add(new DocBlockTextToken(DocBlockTextTokens.Link, new Span(start, len), dest) { Url = dest });
            }

            // sort
            tokens.Sort(new Comparison<DocBlockTextToken>((a, b) => a.Span.Start - b.Span.Start));

            // remove overlaps and merge into plain text
            int end = 0;
            // Tokens are now ordered by start; List.Sort is not stable, so tokens with equal
            // starts have no fixed order. end marks where the last accepted token stopped, so the
            // earliest-starting token wins any overlap.
            for (int i = 0; i < tokens.Count; i++)
            {
                var t = tokens[i];

                if (t.Span.Start >= end)
                {
                    if (t.Span.Start > end)
                    {
                        // The gap before the token becomes Text holding the raw source substring.
                        yield return new DocBlockTextToken(DocBlockTextTokens.Text, Span.FromBounds(end, t.Span.Start), text.Substring(end, t.Span.Start - end));
                    }

                    // end advances for Empty tokens too, which is how hidden markup is kept out of
                    // the text.
                    end = t.Span.End;
                    if (t.Token != DocBlockTextTokens.Empty)
                    {
                        yield return t;
                    }
                }
                else
                {
                    // t ignored, overlaps previous token(s)
                }
            }

            // trailing plain text:
            if (end < text.Length)
            {
                // With this tail, the yielded spans plus the hidden Empty spans cover the whole
                // text.
                yield return new DocBlockTextToken(DocBlockTextTokens.Text, Span.FromBounds(end, text.Length), text.Substring(end));
            }
        }
    }
}
