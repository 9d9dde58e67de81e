/*
 * Offers two file-level PHP tag fixes when their span intersects the requested range. One removes
 * a closing `?>` that ends the file with nothing but whitespace after it. The other replaces each
 * short `<?` opening tag with `<?php`. HasRedundantClosingTag reads opening and closing tag span
 * pairs from the source unit's code comments. It treats projected sources, whose PHP is mapped
 * back to host text, separately from plain files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Project;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Refactoring.CodeActions.Implementation
{
    internal class GlobalCodeCodeAction : CodeActionProvider<GlobalCode>
    {
        public override void Resolve(IList<ICodeAction> result, IProjectContainer project, GlobalCode element, Span range)
        {
            if (HasRedundantClosingTag(element.ContainingSourceUnit, out var closingTagSpan, out var replacement))
            {
                if (closingTagSpan.IntersectsWith(range))
                {
                    // remove redundant closing tag (at the end of file)
                    result.Add(new SimpleCodeAction("Remove redundant closing tag ?>", KnownCodeActions.RemoveRedundantClosingTag, closingTagSpan, (tokens) => replacement ?? string.Empty));
                }
            }

            // replace short opening syntax
            if (element.ContainingSourceUnit is ICodeCommentsProvider src && src.CodeComments.PhpOpenTags is { } open_tags)
            {
                for (int i = 0; i < open_tags.Length; i++)
                {
                    var ot = open_tags[i];
                    var opening_span = ot.Item1;
                    // A length of 2 selects only `<?`, which excludes `<?php` and the
                    // three-character `<?=`.
                    if (opening_span.Length == 2 && opening_span.IntersectsWith(range))
                    {
                        result.Add(new SimpleCodeAction("Replace shorthand syntax <?", KnownCodeActions.ReplaceShorthandOpeningTag, opening_span, (tokens) =>
                        {
                            // A space is appended unless the tag ends the text or is followed by
                            // whitespace, so `<?echo` becomes `<?php echo` rather than
                            // `<?phpecho`.
                            return (tokens.Source.TextLength <= opening_span.End || tokens.Source.GetTextAsSpan(new Span(opening_span.End, 1)).IsWhiteSpace()) ? "<?php" : "<?php ";
                        }));
                    }
                }
            }
        }

        private static bool HasRedundantClosingTag(SourceUnit? source, out Span closingTagSpan, out string? suggestedReplacement)
        {
            closingTagSpan = Span.Invalid;
            suggestedReplacement = null;

            if (source is ICodeCommentsProvider srcUnit)
            {
                if (srcUnit.CodeComments.PhpOpenTags is { } phpTags)
                {
                    // Only files with exactly one PHP block that has a closing tag qualify.
                    if (phpTags.Length == 1 && phpTags[0].Item2.Length > 0)
                    {
                        closingTagSpan = phpTags[0].Item2;

                        if (AstHelpers.TryGetProjectionMapping(source) is { } mapping)
                        {
                            // Maps the position just after `<`; a host position beyond 1 means
                            // text precedes the PHP block, so the tag is kept.
                            if (mapping.TryMapToSource(phpTags[0].Item1.Start + 1, out var startofSourceProjectedText) && startofSourceProjectedText > 1)
                            {
                                // mapped text starts not at the beginning
                                return false;
                            }

                            // Maps the position just past `?>` into the host text; any
                            // non-whitespace after it means the tag is still needed.
                            if (mapping.TryMapToSource(closingTagSpan.Start + Syntax.SyntaxFacts.GetTokenText(Syntax.Tokens.T_CLOSE_TAG).Length, out var endOfSourceProjectedText) &&
                                mapping.TryGetSourceText(out var projectedText) && endOfSourceProjectedText <= projectedText.Length &&
                                projectedText.AsSpan(endOfSourceProjectedText).IsWhiteSpace() == false)
                            {
                                // there is more text after the node
                                return false;
                            }
                        }
                        else
                        {
                            // In a plain file the opening tag must be at offset 0.
                            if (phpTags[0].Item1.Start > 0)
                            {
                                return false; // <?php ?>
                            }

                            if (source.Ast.Statements.Length > 0)
                            {
                                // Trailing inline HTML shows up as a final HTML echo with one
                                // string literal; whitespace-only content may be removed along
                                // with the tag.
                                if (source.Ast.Statements.Last() is EchoStmt es && es.IsHtmlCode)
                                {
                                    if (es.Parameters.Length == 1 && es.Parameters[0] is StringLiteral str)
                                    {
                                        if (!string.IsNullOrWhiteSpace(str.Value))
                                        {
                                            return false; // <?php ?><h1>HTML</h1> - not to be eaten
                                        }
                                    }
                                }
                            }
                        }

                        // The span is extended to the end of the text, so trailing whitespace goes
                        // too; with no replacement set, the action substitutes an empty string.
                        closingTagSpan = Span.FromBounds(closingTagSpan.Start, source.LineBreaks.TextLength);

                        return true;
                    }
                }
            }

            return false;
        }
    }
}
