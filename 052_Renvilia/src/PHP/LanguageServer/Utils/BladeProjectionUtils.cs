/*
 * Builds a PHP-only projection of a Blade template and scans the HTML left outside it.
 * CreateBladeProjection parses the source into blocks, wraps each PHP block in its own open and
 * close tags, and turns each supported use block into a PHP use statement. For every copied span
 * it records where the span lands in the output. TokenizeHtmlInProjection walks that mapping in
 * order and runs the HTML scanner only over the source text between the recorded outer spans.
 */
using Renvilia.Html;
using Renvilia.PHP.Blade;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.LSP;
using Renvilia.PHP.LSP.Protocol.Renvilia;
using Renvilia.PHP.LSP.Text;
using Renvilia.Text.Snapshot;
using static Renvilia.Html.SimpleHtmlScaner;

namespace Renvilia.PHP.LanguageServer.Utils;

/// <summary>
/// Utilities for managing text projections.
/// </summary>
static class BladeProjectionUtils
{
    /// <summary>
    /// Creates a simple text projection ignoring what's in the code.
    /// Note: Does not handle partially editing across block boundaries.
    /// </summary>
    /// <param name="sourceSnap">Source text snapshot.</param>
    public static TextProjection CreateBladeProjection(ITextSnap sourceSnap)
    {
        // Each entry pairs a position in the generated text with the source spans it was copied
        // from; TokenizeHtmlInProjection reads outerSourceSpan to skip the block when scanning
        // HTML.
        List<ProjectionArtifact> projectionMapping = new();

        string? projectedText = sourceSnap.GetText();

        using (ListPool<BladeBlock>.Scoped(out var blocks))
        {
            // Parse CFG for the blade
            blocks.AddRange(new BladeBlockParser(projectedText).ResolveBlocks());

            // If blocks found
            if (blocks.Count > 0)
            {
                var sb = StringBuilderPool.Allocate();

                for (var i = 0; i < blocks.Count; i++)
                {
                    var block = blocks[i];

                    if (block.Classification == BladeBlockType.PHP)
                    {
                        // Prepend opening to prefix
                        sb.Append((string.IsNullOrEmpty(block.Prefix) ? "<?php " : "<?php\n"));

                        // Append any prefix
                        sb.Append(block.Prefix);

                        // Recorded after the tag and prefix are appended, so the projected start
                        // is the first copied inner character; for a first block with no prefix
                        // that is offset 6, the length of the open tag plus its space.
                        projectionMapping.Add(new(PhpArtifactLanguage.Blade, sb.Length, block.InnerSpan, block.OuterSpan));

                        if (block.InnerSpan.Length > 0)
                        {
                            sb.Append(projectedText, block.InnerSpan.Start, block.InnerSpan.Length);
                        }

                        sb.Append(block.Suffix);

                        sb.Append(";\n?>\n");
                    }
                    else if (block.Classification == BladeBlockType.Use)
                    {
                        // Project supported "@use('foo\\Bar')" inside blade as "<?php use foo\Bar; ?>"
                        if (BladeBlockProjectionHelper.TryProjectUseBlock(projectedText, block, out var qualifiedNameRef, out var aliasNameRef))
                        {
                            if (qualifiedNameRef.Span.Length > 0)
                            {
                                sb.Append("<?php use ");

                                var namespaceSpan = projectedText.AsSpan(qualifiedNameRef.Span.Start, qualifiedNameRef.Span.Length);
                                // Recorded before the name is appended, so for a first use block
                                // the name starts at projected offset 10, just past the use
                                // keyword and its space; only the qualified name is mapped, never
                                // the alias.
                                projectionMapping.Add(new(PhpArtifactLanguage.Blade, sb.Length, qualifiedNameRef.Span, block.OuterSpan));

                                sb.Append(namespaceSpan);
                                if (aliasNameRef.HasValue && aliasNameRef.Span.Length > 0)
                                {
                                    sb.Append(" as ");
                                    sb.Append(aliasNameRef.Name.Value);
                                }

                                sb.Append("; ?>\n");
                            }
                        }
                    }
                }

                projectedText = sb.GetStringAndFree();
            }
            else
            {
                // With no blocks the projected text and the mapping are both empty, so the whole
                // source later counts as HTML.
                projectedText = string.Empty;
            }
        }

        return new TextProjection(projectionMapping, sourceSnap, TextSnapFactory.CreateTextSnapshot(null, projectedText, 0));
    }

    /// <summary>
    /// Enumerates parsed html tokens from a text <paramref name="projection"/>.
    /// </summary>
    public static IEnumerable<HtmlToken> TokenizeHtmlInProjection(ITextProjection projection)
    {
        // Because this is an iterator, the null check runs on the first MoveNext rather than at
        // the call.
        if (projection == null)
        {
            throw new ArgumentNullException(nameof(projection));
        }

        if (!projection.HasSourceSnapshot(out var sourceSnap))
        {
            // Without a source snapshot there is no text to scan, so nothing is yielded.
            yield break;
        }

        var sourceText = sourceSnap.GetText();
        var scanner = new SimpleHtmlScaner();
        var contexts = projection.ProjectionMapping;
        var contextIndex = 0;
        int contextStartPosition;
        int contextEndPosition = 0;

        // Scan HTML in the gaps between the contexts
        while (contextEndPosition < sourceText.Length)
        {
            // Gap starts where the previous context ends
            var gapStartPosition = contextEndPosition;

            // Example: outer spans 5..10 and 20..25 in 30 characters of source give HTML scans of
            // 0..5, 10..20 and 25..30, with the end of the source acting as a final empty context;
            // adjacent or overlapping spans leave no gap and yield no tokens.
            if (contextIndex < contexts.Count)
            {
                // Gap ends where the next context starts
                var outerSpan = contexts[contextIndex].outerSourceSpan;
                contextStartPosition = outerSpan.Start;
                contextEndPosition = outerSpan.End;
                contextIndex++;
            }
            else
            {
                // Parse remaining HTML in Blade
                contextEndPosition = contextStartPosition = sourceText.Length;
            }

            // Gap between CFGs
            if (gapStartPosition < contextStartPosition)
            {
                // Scan Html
                scanner.Initialize(sourceText, gapStartPosition, contextStartPosition, 0);

                while (scanner.TokensAvailable)
                {
                    yield return scanner.GetNextToken();
                }
            }
        }
    }
}
