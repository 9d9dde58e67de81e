/*
 * Splits a Blade template into typed regions: curly-brace constructs (echoes, raw echoes,
 * comments, escaped text) and @-directives with their parenthesized arguments. GetBlocks yields
 * every brace-scan block before any directive block, so the combined sequence is not in source
 * order. Both scanners are lazy iterators over the same string. PHP regions carry a prefix and
 * suffix, such as an echo tag, meant to surround the inner expression.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Renvilia.PHP.Editor.Language;

namespace Renvilia.PHP.Editor.Laravel
{
    sealed class LaravelBlocks : IEditorBlocks
    {
        /// <summary>
        /// Created on the first read of BladeKeywordRegex and reused afterwards. The pattern
        /// accepts '@' only when it does not directly follow a word character (via \B). It then
        /// needs one or more word characters and also captures any trailing spaces or tabs.
        /// </summary>
        static Regex _bladeKeywordRegex;

        static Regex BladeKeywordRegex
        {
            get
            {
                return _bladeKeywordRegex ?? (_bladeKeywordRegex = new Regex(@"\B@\w+[ \t]*", RegexOptions.CultureInvariant | RegexOptions.Compiled));
            }
        }

        public IEnumerable<EditorBlock> GetBlocks(string source)
        {
            return GetEnclosedBlocks(source).Concat(GetTaggedBlocks(source));
        }

        public string[] GetTriggers()
        {
            // These are the delimiters the scanners below test for, plus the parentheses that
            // bound directive arguments.
            return new []{"@", "{{", "}}", "{!!", "!!}", "{{--", "--}}", "(", ")"};
        }

        static IEnumerable<EditorBlock> GetEnclosedBlocks(string source)
        {
            // A '{' is examined only when at least four characters follow it, so reading pos+1 to
            // pos+3 stays in range; a '{' among the last four characters is never examined.
            for (int pos = 0; (pos = source.IndexOf("{", pos, StringComparison.Ordinal)) >= 0 && pos < source.Length - 4; )
            {
                EditorBlock block = null;

                if (source[pos + 1] == '{')
                {
                    // "@{{" marks literal Blade text, and its block starts at the '@'. This test
                    // runs before the "{{{" test, so "@{{{" is treated as literal text.
                    if (pos > 0 && source[pos - 1] == '@')
                    {
                        block = OnBladeText(source, pos - 1);
                    }
                    else if (source[pos + 2] == '{')
                    {
                        block = OnEscapedTags(source, pos);
                    }
                    else if (source[pos + 2] == '-' && source[pos + 3] == '-')
                    {
                        block = OnBladeComment(source, pos);
                    }
                    else
                    {
                        // {{ }}
                        block = OnContent(source, pos);
                        
                    }
                }
                else if (source[pos + 1] == '!' && source[pos + 2] == '!')
                {
                    // {!! !!}
                    block = OnRawTags(source, pos);
                }

                if (block != null)
                {
                    // Scanning resumes after the block; for PHP blocks Start+Length is the index
                    // of the closing delimiter. When the opener has no closer, the scan moves one
                    // character on and keeps searching.
                    pos = block.Start + block.Length;

                    yield return block;
                }
                else
                {
                    pos++;
                }
            }
        }

        static EditorBlock OnBladeText(string source, int at)
        {
            // The search starts past "@{{", and the span runs from '@' through the closing "}}".
            // For example, "@{{ x }}" at 0 gives end 6 and length 8.
            int end = source.IndexOf("}}", at + 3);
            if (end != -1)
            {
                return new EditorBlock("string", at, end - at + 2, "\n", "\n");
            }

            return null;
        }

        static EditorBlock OnBladeComment(string source, int at)
        {
            int end = source.IndexOf("--}}", at + 4);
            if (end != -1)
            {
                // The length includes the closing "--}}", so the whole comment is one block.
                return new EditorBlock("comment", at, end - at + 4, "\n", "\n");
            }

            return null;
        }

        static EditorBlock OnEscapedTags(string source, int at)
        {
            int end = source.IndexOf("}}}", at + 3);
            if (end != -1)
            {
                // Only the text between the braces becomes PHP. For example, "{{{ $a }}}" at 0
                // gives end 7, start 3 and length 4.
                return new EditorBlock("php", at + 3, end - at - 3, "\n<?=\n", "\n?>\n");
            }

            return null;
        }

        static EditorBlock OnRawTags(string source, int at)
        {
            int end = source.IndexOf("!!}", at + 3);
            if (end != -1)
            {
                return new EditorBlock("php", at + 3, end - at - 3, "\n<?=\n", "\n?>\n");
            }

            return null;
        }
        
        static EditorBlock OnContent(string source, int at)
        {
            int end = source.IndexOf("}}", at + 2);
            if (end != -1)
            {
                // For example, "{{ $a }}" at 0 gives end 6, start 2 and length 4, which covers "
                // $a ".
                return new EditorBlock("php", at + 2, end - at - 2, "\n<?=\n", "\n?>\n");
            }
            
            return null;
        }

        static IEnumerable<EditorBlock> GetTaggedBlocks(string source)
        {
            int end = 0;
            MatchCollection matches = BladeKeywordRegex.Matches(source);

            for (int i = 0; i < matches.Count; i++)
            {
                Match m = matches[i];
                int at = m.Index;

                // Matches that start inside the previous directive's argument list are skipped.
                if (at < end) continue;

                yield return new EditorBlock("keyword", at, m.Length, "\n", "\n");

                end = at + m.Length;

                // Arguments count only when '(' comes right after the match; any spaces before it
                // are already part of the match.
                if (end < source.Length && source[end] == '(')
                {
                    // level counts open parentheses, starting at 1 for the '(' at index end, and
                    // the scan stops at the line end.
                    for (int level = 1, p = end + 1; p < source.Length && level != 0; p++)
                    {
                        switch (source[p])
                        {
                            case '\r':
                            case '\n':
                                // A line break before the parentheses balance skips the rest of
                                // this match, so no argument block is produced.
                                goto Break;
                            case '(':
                                level++;
                                break;
                            case ')':
                                if (--level == 0)
                                {
                                    // Trim drops the spaces or tabs the pattern captured, so
                                    // "@ForEach (" compares equal to "@foreach".
                                    string value = m.Value.ToLowerInvariant().Trim();
                                    if (value == "@foreach")
                                    {
                                        // The block spans the parentheses themselves. For example,
                                        // "@foreach($xs as $x)" puts "($xs as $x)" between the
                                        // foreach prefix and the ": ?>" suffix, which forms a
                                        // colon-syntax loop header.
                                        yield return new EditorBlock("php", end, p - end + 1, "\n<? foreach ", ": ?>\n");
                                    }
                                    else
                                    {
                                        yield return new EditorBlock("php", end, p - end + 1, "\n<?=\n", "\n?>\n");    
                                    }
                                    
                                    // end moves to the ')' index so that later matches inside the
                                    // arguments are skipped; level 0 also ends the inner loop.
                                    end = p;
                                }
                                break;
                        }
                    }
                }
                else
                {
                    string value = m.Value.ToLowerInvariant().Trim();
                    if (value == "@endforeach")
                    {
                        // This zero-length block sits right after the keyword and holds only the
                        // endforeach statement, which closes the header produced for @foreach.
                        yield return new EditorBlock("php", end, 0, "\n<? endforeach; ", "?>\n");
                    }
                }

                Break: ;
            }
        }
    }
}
