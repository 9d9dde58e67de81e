/*
 * Scans a Blade template string for regions an editor should treat specially, and appends a
 * BladeToken for each to a list the caller supplies. GetBlocks runs two independent passes over
 * the same source. The first finds brace-delimited regions: {{ }}, {{{ }}}, {!! !!}, {{-- --}} and
 * @{{ }}. The second finds @ directives and, when a parenthesised argument follows on the same
 * line, that argument. Each token covers only the inner text and carries a prefix and suffix that
 * make PHP regions a standalone statement. The list is never cleared, and the passes ignore each
 * other's tokens.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Renvilia.PHP.Editor.Laravel
{
    internal static class BladeLexer
    {
        private static Regex _bladeKeywordRegex;
        private static Regex BladeKeywordRegex
        {
            get
            {
                if (_bladeKeywordRegex == null)
                    _bladeKeywordRegex = new Regex(@"@\w*[ \t]*", RegexOptions.Compiled | RegexOptions.CultureInvariant);
                return _bladeKeywordRegex;
            }
        }

        /// <summary>
        /// Tokens from the enclosed pass come first in the list, followed by directive tokens; the
        /// list is not sorted by position.
        /// </summary>
        public static void GetBlocks(string source, List<BladeToken> tokens)
        {
            GetEnclosedBlocks(source, tokens);
            GetTaggedBlocks(source, tokens);
        }

        public static string[] GetTriggers()
        {
            return new string[] { "@", "{{", "}}", "{!!", "!!}", "{{--", "--}}", "(", ")", "\r\n" };
        }

        private static void GetEnclosedBlocks(string source, List<BladeToken> tokens)
        {
            int pos = 0;
            // The pos < Length - 4 bound keeps pos + 3 inside the string for the look-ahead
            // checks, so a '{' in the last four characters ends the scan. Example: in "a {{ $x }}
            // b" the '{' at 2 has '{' after it and matches no other form, so OnContent yields
            // Start 4, Length 4.
            while ((pos = source.IndexOf("{", pos, StringComparison.Ordinal)) >= 0 && (pos < source.Length - 4))
            {
                BladeToken? next = null;
                if (source[pos + 1] == '{')
                {
                    // Tested before the triple-brace and comment forms, so "@{{{" is taken as
                    // escaped text starting at the @.
                    if (pos > 0 && source[pos - 1] == '@') // @{{ ... }}
                        next = OnBladeText(source, pos - 1);
                    else if (source[pos + 2] == '{') // {{{ ... }}}
                        next = OnEscapedTags(source, pos);
                    else if (source[pos + 2] == '-' && source[pos + 3] == '-') // {{-- ... --}}
                        next = OnBladeComment(source, pos);
                    else // {{ ... }}
                        next = OnContent(source, pos);
                }
                else if (source[pos + 1] == '!' && source[pos + 2] == '!') // {!! ... !!}
                    next = OnRawTags(source, pos);

                if (next.HasValue)
                {
                    // Resumes at the closing delimiter (Start + Length). No closing delimiter
                    // contains '{', so the next search moves past it. When no closer exists, pos
                    // advances one character instead.
                    pos = next.Value.Start + next.Value.Length;
                    tokens.Add(next.Value);
                }
                else
                {
                    ++pos;
                }
            }
        }

        private static BladeToken? OnBladeText(string source, int at)
        {
            // at is the @, so the text begins after the three characters of "@{{" and ends at the
            // first "}}"; null when none follows.
            int pos = source.IndexOf("}}", at + 3);
            if (pos != -1)
                return new BladeToken(BladeType.String, at + 3, pos - at - 3, "@{{", "}}");
            return null;
        }

        private static BladeToken? OnBladeComment(string source, int at)
        {
            // Content ends at the first "--}}", so comments cannot nest.
            int pos = source.IndexOf("--}}", at + 4);
            if (pos != -1)
                return new BladeToken(BladeType.Comment, at + 4, pos - at - 4, "{{--", "--}}");
            return null;
        }

        private static BladeToken? OnEscapedTags(string source, int at)
        {
            // Triple braces are classified as PHP and wrapped in echo( ) exactly like plain double
            // braces.
            int pos = source.IndexOf("}}}", at + 3);
            if (pos != -1)
                return new BladeToken(BladeType.PHP, at + 3, pos - at - 3, "echo(", ")");
            return null;
        }

        private static BladeToken? OnRawTags(string source, int at)
        {
            int pos = source.IndexOf("!!}", at + 3);
            if (pos != -1)
                return new BladeToken(BladeType.PHP, at + 3, pos - at - 3, "echo(", ")");
            return null;
        }

        private static BladeToken? OnContent(string source, int at)
        {
            // Example: at = 2 with "}}" found at 8 gives Start 4 and Length 8 - 2 - 2 = 4.
            int pos = source.IndexOf("}}", at + 2);
            if (pos != -1)
                return new BladeToken(BladeType.PHP, at + 2, pos - at - 2, "echo(", ")");
            return null;
        }

        /// <summary>
        /// Tagged are start with @ and don't have an explicit ending.
        /// </summary>
        private static void GetTaggedBlocks(string source, List<BladeToken> tokens)
        {
            // pos marks the end of the last consumed directive or argument. Later matches that
            // begin before it, such as an @ inside an argument already captured, are skipped.
            int pos = 0;

            foreach (Match match in BladeKeywordRegex.Matches(source))
            {
                int pos2 = match.Index;
                if (pos2 < pos) continue; // nested match or already got it in previous iteration

                // don't format as blade/php in "@{{".
                if ((pos2 + match.Length < source.Length) == false || source[(pos2 + 1)] != '{')
                    tokens.Add(new BladeToken(BladeType.Keyword, pos2 + 1, match.Value.Trim(new[] { ' ', '\t' }).Length - 1, "@", string.Empty));

                // The keyword token above starts after the @ and covers just the name, from the
                // match trimmed of blanks: "@if " at 0 gives Start 1, Length 2. An @ directly
                // before '{' gets no keyword token unless the match reaches the end of the source.
                // pos now lies past the name and its trailing blanks, so '(' must follow directly.
                pos = pos2 + match.Length;

                // parse
                if (pos < source.Length && source[pos] == '(')
                {
                    // Finds the ')' that balances the opening one, counting nested parentheses. If
                    // a line break or the end of source comes first, no argument token is added
                    // and pos stays just after the keyword.
                    for (int depth = 1, i2 = pos + 1; i2 < source.Length && depth != 0; i2++)
                    {
                        char ch = source[i2];

                        if (ch == '\n' || ch == '\r')
                            break; // for the shake of single-line

                        if (ch == '(')
                        {
                            ++depth;
                        }
                        else if (ch == ')')
                        {
                            if (--depth == 0)
                            {
                                // first try to get a known matching tokenization
                                switch (match.Value.ToLowerInvariant().Trim())
                                {
                                    // The name is lowercased and trimmed, so "@includeIf " matches
                                    // "@includeif". Each case wraps the argument in a prefix and
                                    // suffix that make it valid PHP of the matching kind.
                                    case "@section":
                                    case "@yield":
                                    case "@extends":
                                    case "@component":
                                    case "@slot":
                                    case "@json":
                                    case "@include":
                                    case "@includeif":
                                    case "@includewhen":
                                    case "@includefirst":
                                    case "@each":
                                    case "@stack":
                                    case "@push":
                                    case "@inject":
                                        tokens.Add(new BladeToken(BladeType.PHP, pos + 1, i2 - pos - 1, "echo(", ")"));
                                        break;

                                    // Condition arguments become if(...); so the inner text is
                                    // parsed as a condition expression.
                                    case "@if":
                                    case "@elseif":
                                    case "@unless":
                                    case "@isset":
                                    case "@empty":
                                    case "@hassection":
                                    case "@continue":
                                    case "@break":
                                        tokens.Add(new BladeToken(BladeType.PHP, pos + 1, i2 - pos - 1, "if(", ");"));
                                        break;

                                    case "@switch":
                                        tokens.Add(new BladeToken(BladeType.PHP, pos + 1, i2 - pos - 1, "switch(", ") {}"));
                                        break;

                                    case "@case":
                                        // A case value is only valid inside a switch, so it is
                                        // wrapped in a dummy switch(1) with a break.
                                        tokens.Add(new BladeToken(BladeType.PHP, pos + 1, i2 - pos - 1, "switch(1){ case ", ": break;}"));
                                        break;


                                    // Loop headers such as "$i = 0; $i < 3; $i++" are wrapped in
                                    // the matching PHP loop with an empty ";" body; foreach and
                                    // while below follow the same pattern.
                                    case "@for":
                                        tokens.Add(new BladeToken(BladeType.PHP, pos + 1, i2 - pos - 1, "for(", ") ;"));
                                        break;

                                    case "@foreach":
                                    case "@forelse":
                                        tokens.Add(new BladeToken(BladeType.PHP, pos + 1, i2 - pos - 1, "foreach(", ") ;"));
                                        break;

                                    case "@while":
                                        tokens.Add(new BladeToken(BladeType.PHP, pos + 1, i2 - pos - 1, "while(", ") ;"));
                                        break;

                                    // These directives normally take no argument. Any argument
                                    // they do get falls through to the default echo( ) wrapping,
                                    // as do unknown directives.
                                    case "@endsection":
                                    case "@endcomponent":
                                    case "@endslot":

                                    case "@else":
                                    case "@endif":
                                    case "@endunless":
                                    case "@endisset":
                                    case "@endempty":

                                    case "@default":
                                    case "@endswitch":

                                    case "@auth":
                                    case "@endauth":
                                    case "@guest":
                                    case "@endguest":

                                    case "@endfor":
                                    case "@endforeach":
                                    case "@endwhile":
                                    case "@endforelse":

                                    case "@php":
                                    case "@endphp":

                                    case "@endpush":
                                    default:
                                        tokens.Add(new BladeToken(BladeType.PHP, pos + 1, i2 - pos - 1, "echo(", ")"));
                                        break;
                                }

                                // pos moves to the closing ')', so directive matches inside the
                                // argument are skipped, and depth 0 ends the loop.
                                pos = i2;
                            }
                        }
                    }
                }
            }
        }

    }

    /// <summary>
    /// PHP marks expression or argument text with a wrapping prefix and suffix, String marks @{{ }}
    /// text, Comment marks {{-- --}} content, and Keyword marks the directive name after @.
    /// </summary>
    public enum BladeType
    {
        PHP,
        String,
        Comment,
        Keyword
    }
}
