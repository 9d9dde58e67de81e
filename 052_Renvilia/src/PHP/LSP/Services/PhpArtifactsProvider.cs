using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.Html;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.LanguageServer;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.LSP.Protocol.Renvilia;
using Renvilia.PHP.LSP.Text;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Ast;
using static Renvilia.Html.SimpleHtmlScaner;
using static Renvilia.PHP.LanguageServer.Text.AstVersionContract;
using static Renvilia.PHP.LSP.Protocol.Renvilia.PhpArtifact;
using static Renvilia.PHP.LSP.Protocol.Renvilia.PhpArtifactLocationKind;
using span = Renvilia.PHP.Text.Span;

namespace Renvilia.PHP.LSP.Services
{
    internal sealed class PhpArtifactsProvider
    {
        /// <summary>
        /// The <see cref="IWorkspaceHost"/> instance.
        /// </summary>
        readonly IWorkspaceHost _host;

        public PhpArtifactsProvider(IWorkspaceHost host)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
        }

        public PhpArtifact[] GetPhpArtifacts(PhpTextDocument document)
        {
            if (document is null)
                return Array.Empty<PhpArtifact>();
            
            // The pooled list returns to the pool at the end of the scope, so the result is copied
            // with ToArray first.
            using var _ = ListPool<PhpArtifact>.Scoped(out var _artifacts);
            Renvilia.Text.Snapshot.ITextSnap locSnapshot;
            
            if (document.Projection.IsIdentity())
            {
                // use full AST:
                var sourceUnit = document.GetOrParse(Cached, nameof(GetPhpArtifacts)).GetSourceUnit();
                // An empty result list is still success; only a failed Add falls back to scanning
                // tokens.
                if (sourceUnit is null ||
                    !GetPhpArtifacts(_artifacts, sourceUnit.CodeComments, sourceUnit.TextSnapshot, document.CurrentSnapshot))
                {
                    // or tokens buffer, if AST (tree) is not available:
                    GetPhpArtifacts(_artifacts, document.TokensBuffer, document.CurrentSnapshot);
                }

                locSnapshot = document.CurrentSnapshot;
            }
            else
            {
                // use projection
                GetPhpArtifacts(_artifacts, document.Projection);

                // mapped to source document
                locSnapshot = document.SourceSnapshot;
            }

            // locations may be projected to html based sources
            var result = _artifacts.ToArray();
            ResolveLocation(result, locSnapshot);

            //
            return result;
        }

        static bool Add(List<PhpArtifact> artifacts, PhpArtifactLanguage language, span opening, span closing, Renvilia.Text.Snapshot.ITextSnap snapshot)
        {
            // make sure all spans are within the snapshot range ...
            if (!opening.IsValid || !closing.IsValid ||
                opening.End > snapshot.TextLength || closing.End > snapshot.TextLength)
            {
                return false;
            }

            // trim trailing whitespace
            var openingEnd = snapshot.GetTextAsSpan(opening).TrimEnd().Length;
            // An empty closing span, such as end of file, has no text to trim.
            var closingEnd = (closing.Length > 0)
                ? snapshot.GetTextAsSpan(closing).TrimEnd().Length

                : 0;

            // The inner part runs from the trimmed end of the open tag to the start of the closing
            // one.
            artifacts.Add(CreateSafe(language,
                outerStart: opening.Start, outerEnd: closing.Start + closingEnd,
                innerSourceStart: opening.Start + openingEnd, innerSourceEnd: closing.Start,
                snapshot: snapshot,
                locationKind: PhpArtifactLocationKind.Unknown));

            //
            return true;
        }

        /// <summary>
        /// Gets the PHP artifacts from the open tags in the code comments.
        /// </summary>
        static bool GetPhpArtifacts(List<PhpArtifact> artifacts, ICodeComments codeComments, Renvilia.Text.Snapshot.ITextSnap codeCommentSnapshot, Renvilia.Text.Snapshot.ITextSnap snapshot)
        {
            var count = artifacts.Count;

            foreach (var (opening, closing) in codeComments.PhpOpenTags)
            {
                if (!Add(
                    artifacts, PhpArtifactLanguage.PHP,
                    opening.TrackSpan(codeCommentSnapshot, snapshot),
                    closing.TrackSpan(codeCommentSnapshot, snapshot),
                    snapshot))
                {
                    // All-or-nothing: artifacts added by this call are removed so the fallback
                    // does not duplicate them.
                    artifacts.RemoveRange(count, artifacts.Count - count);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Gets the PHP artifacts from the tokens buffer.
        /// </summary>
        static void GetPhpArtifacts(List<PhpArtifact> artifacts, TokensBuffer buffer, Renvilia.Text.Snapshot.ITextSnap snapshot)
        {
            span firstSpan = span.Invalid;
            int i = 0;

            // Ends only at EndOfFile, so the buffer must contain one.
            while (true)
            {
                //
                var token = buffer[i];
                switch (token.Token)
                {
                    case Tokens.EndOfFile:
                        if (firstSpan.IsValid)
                        {
                            // A PHP block left open until end of file closes with an empty span at
                            // the text end.
                            Add(artifacts, PhpArtifactLanguage.PHP, firstSpan, new span(snapshot.TextLength, 0), snapshot);
                        }
                        return;

                    case Tokens.T_OPEN_TAG:
                    case Tokens.T_OPEN_TAG_WITH_ECHO:
                        firstSpan = token.Span;
                        break;

                    case Tokens.T_CLOSE_TAG:
                        // A closing tag with no open tag gives an invalid span, which Add rejects.
                        Add(artifacts, PhpArtifactLanguage.PHP, firstSpan, token.Span, snapshot);
                        firstSpan = span.Invalid;
                        break;
                }

                //
                i++;
            }
        }

        /// <summary>
        /// Gets the PHP artifacts by extracting open/end tags from projecting texts.
        /// </summary>
        /// <param name="artifacts"></param>
        /// <param name="projection"></param>
        static void GetPhpArtifacts(List<PhpArtifact> artifacts, ITextProjection projection)
        {
            //
            var mapping = projection.ProjectionMapping;
            for (int i = 0; i < mapping.Count; i++)
            {
                var projected = mapping[i];
                // Assumes the projection's source snapshot is an ITextSnap; otherwise the cast
                // throws.
                Add(artifacts, projected.language, projected.OpeningSpan, projected.ClosingSpan, (Renvilia.Text.Snapshot.ITextSnap)projection.SourceSnapshot);
            }
        }

        static void ResolveLocation(PhpArtifact[] artifacts, Renvilia.Text.Snapshot.ITextSnap snapshot)
        {
            // Location is within PHP Span by default
            if (artifacts.Length == 0)
                return;

            // A single block starting at offset 0 has no preceding markup and is marked as HTML.
            if (artifacts.Length == 1)
                if (artifacts[0].outerSpan.Start == 0)
                {
                    // PHP Span outer [0..X] is inside HTML Span
                    artifacts[0].locationKind = HTML;
                    return;
                }

            //
            var scanner = new SimpleHtmlScaner();
            PhpArtifactLocationKind nextKind = HTML;
            // the kind that the open tag gives its content, once the tag ends
            PhpArtifactLocationKind tagKind = HTML;
            // current span start position
            var nextStart = 0;

            // html tag attribute or other tag name:
            bool inAttribute = false;
            System.ReadOnlySpan<char> attributeOrTagName = System.ReadOnlySpan<char>.Empty;

            for (int i = 0; i < artifacts.Length; i++)
            {
                // handle text between {nextStart..outer span start} using HTML scaner
                var inspected = snapshot.GetTextAsSpan(span.FromBounds(
                    nextStart,
                    Math.Max(nextStart, artifacts[i].outerSpan.Start)));

                // tokenize inspected span:
                if (inspected.Length > 0)
                {
                    // The base offset keeps token spans in snapshot coordinates, so they can be
                    // read back from the snapshot.
                    scanner.Initialize(inspected.ToString(), nextStart);

                    while (scanner.TokensAvailable)
                    {
                        var token = scanner.GetNextToken();
                        switch (token.Category)
                        {
                            case HtmlTokenCategory.TagAttributeName:
                                attributeOrTagName = snapshot.GetTextAsSpan(token.Span);
                                nextKind = HtmlAttribute; // next span will be HTML tag attribute
                                break;
                            case HtmlTokenCategory.TagName:
                                // The tag's own name spots style and script. Only an opening
                                // style or script tag leaves the scanner in ScriptInTag; a closing
                                // one counts as any other tag.
                                attributeOrTagName = scanner.State == HtmlState.ScriptInTag ? snapshot.GetTextAsSpan(token.Span) : default;
                                if (attributeOrTagName.Equals("style".AsSpan(), StringComparison.OrdinalIgnoreCase))
                                {
                                    nextKind = inAttribute ? HTML : StyleSheet; // next span will be CSS
                                }
                                else if (attributeOrTagName.Equals("script".AsSpan(), StringComparison.OrdinalIgnoreCase))
                                {
                                    nextKind = inAttribute ? HTML : JScript; // next span will be JavaScript
                                }
                                else
                                {
                                    nextKind = HTML;
                                }
                                tagKind = nextKind;
                                break;
                            case HtmlTokenCategory.EndTag:
                                // The tag ends, and with it its attributes.
                                nextKind = tagKind;
                                break;
                            case HtmlTokenCategory.AttributeValueStart:
                                inAttribute = true;
                                break;
                            case HtmlTokenCategory.AttributeValueEnd:
                                inAttribute = false;
                                break;
                            default:
                                break;
                        }
                    }

                    // tokenizer did not change location kind:
                    if (nextKind == HTML)
                    {
                        // A PHP block inside an unfinished tag, such as after "<div ", is located
                        // among the tags.
                        nextKind = (scanner.State == HtmlState.TagName)
                            ? HtmlTags // next span will be HTML TagName
                            : HTML; // next span will be HTML
                    }
                }

                // update location Kind
                artifacts[i].locationKind = nextKind;

                // assign next position
                nextStart = artifacts[i].outerSpan.End;
            }
        }
    }
}
