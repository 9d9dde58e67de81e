/*
 * Detects a PHP closing tag that can be removed and records it as a style error. Validate
 * delegates to HasRedundantClosingTag, which needs the source unit to expose the parsed PHP
 * open/close tag spans. A tag counts only when the text holds a single PHP block that ends in a
 * closing tag, with nothing before the block and only whitespace after the closing tag. When a
 * projection mapping exists, positions are first mapped back to the underlying source text;
 * otherwise the token buffer text is checked directly.
 */
#nullable disable

#nullable enable

using System;
using System.Collections.Generic;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Nodes.Ast;

namespace Renvilia.PHP.Formatter.Validation
{
    public static class CodeStyleAnalysis
    {
        /// <summary>
        /// Analyze source for style preferences suggestions and optionally
        /// also provide code suggestions.
        /// </summary>
        public static void Validate(SourceUnit source, TokensBuffer tokens, Span span, IFormatSettings settings, IList<CommonError> errors)
        {
            // On true, the out span already runs from the closing tag to the end of the text.
            if (HasRedundantClosingTag(source, tokens, out var closingTag, out var suggestion))
            {
                // A null suggestion is passed on as an empty string.
                errors.Add(Err.RedundantClosingTag.At(closingTag).WithSuggestion(suggestion ?? string.Empty));
            }
        }

        /// <summary>Gets the text span of the redundant closing tag and the suggested replacement.</summary>
        private static bool HasRedundantClosingTag(SourceUnit source, TokensBuffer tokens, out Span closingTagSpan, out string suggestedReplacement)
        {
            // This throws rather than returning false, so callers must pass a source unit that
            // carries the tag data.
            if (source is not ICodeCommentsProvider commentsProvider)
            {
                throw new ArgumentException($"{nameof(SourceUnit)} must implement {nameof(ICodeCommentsProvider)}");
            }

            // Both outputs are set before any early return, so every false path leaves
            // Span.Invalid.
            closingTagSpan = Span.Invalid;
            suggestedReplacement = null;

            // Each entry pairs an open-tag span (Item1) with its closing-tag span (Item2); an
            // empty Item2 means the block has no closing tag.
            var notInlineHtmlAndClosingTag = commentsProvider.CodeComments.PhpOpenTags;

            // One php block only
            // Block contains a closing tag
            if (notInlineHtmlAndClosingTag.Length == 1 && notInlineHtmlAndClosingTag[0].Item2.Length > 0)
            {
                closingTagSpan = notInlineHtmlAndClosingTag[0].Item2;

                // This skips a closing tag recorded past the end of the current text.
                var textEnd = tokens.Source.TextLength;
                if (textEnd >= closingTagSpan.End)
                {
                    var spanMapping = AstHelpers.TryGetProjectionMapping(source);

                    if (spanMapping is not null)
                    {
                        // A mapped position above 1 means source text precedes the PHP block.
                        if (spanMapping.TryMapToSource(notInlineHtmlAndClosingTag[0].Item1.Start + 1, out var mappedContentStart))
                        {
                            if (mappedContentStart > 1)
                            {
                                // There is source before the php tags that will remain
                                return false;
                            }
                        }

                        // This maps the position just past the closing-tag token text, which is
                        // the tag's end in the source.
                        if (spanMapping.TryMapToSource(closingTagSpan.Start + SyntaxFacts.GetTokenText(Tokens.T_CLOSE_TAG).Length, out var endTagEnd))
                        {
                            if (spanMapping.TryGetSourceText(out var sourceText))
                            {
                                // If the mapped end lies beyond the source text, the trailing
                                // check is skipped and the tag is still reported.
                                if (endTagEnd <= sourceText.Length && !sourceText.AsSpan(endTagEnd).IsWhiteSpace())
                                {
                                    // There is source after the php tags that will remain
                                    return false;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Without a mapping, any text before the open tag rules the tag out.
                        if (notInlineHtmlAndClosingTag[0].Item1.Start > 0)
                        {
                            return false;
                        }

                        if (!string.IsNullOrWhiteSpace(tokens.GetText(Span.FromBounds(closingTagSpan.End, textEnd))))
                        {
                            // If all php tags are removed
                            // the leftover source must only be
                            // whitespace.
                            return false;
                        }
                    }

                    // Remove php tags and any trailing whitespace
                    closingTagSpan = Span.FromBounds(closingTagSpan.Start, textEnd);
                    // The span now ends at textEnd, so trailing whitespace is included; for
                    // example, a tag at 40–42 in a 45-character text yields 40–45.
                    return true;
                }
            }

            // This is reached for several blocks, a block with no closing tag, or a tag ending
            // past the text.
            return false;
        }
    }
}
