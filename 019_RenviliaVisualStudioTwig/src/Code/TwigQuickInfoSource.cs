/*
 * Supplies Quick Info tooltips for Twig code in template buffers. The provider creates one source
 * per buffer and gives it a lazily resolved HtmlClassifier's artifact collection. On each hover
 * the source finds the Twig artifact under the trigger point and takes the token at that position.
 * It then has the buffer's TwigAstProvider ensure its tables and resolve the token to a node, and
 * adds content built from that node.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.PHP.Syntax;
using Renvilia.Twig.Parser;
using Renvilia.VisualStudio.Twig.Code;
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.WebTools.Languages.Html.Editor.Classification;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.WebTools.Languages.Shared.Editor.Services;
using PHP.VisualStudio.Language.Nodes.Project;

namespace Renvilia.VisualStudio.Twig.Code
{
    /// <summary>
    /// Tooltips provider.
    /// </summary>
    public class TwigQuickInfoSource : IQuickInfoSource, IDisposable
    {
        Func<ArtifactCollection> _artifactsGetter;
        IProjectManagerService _service;
        ITextBuffer _buffer;
        /// <summary>
        /// Passed through to QuickInfoContentFactory.GetContent as its last argument; the provider
        /// leaves it false.
        /// </summary>
        private readonly bool _asstring;

        public TwigQuickInfoSource(Func<ArtifactCollection> artifactsGetter, IProjectManagerService service, ITextBuffer buffer, bool asstring = false)
        {
            _artifactsGetter = artifactsGetter;
            _service = service;
            _buffer = buffer;
            _asstring = asstring;
        }

        private static INode FunctionNode(IProject project, QualifiedName qname)
        {
            var tables = project as ICommonProjectContainer;
            // Null when the project is not an ICommonProjectContainer; otherwise the result of a
            // table lookup with an empty CallInfo, cast to INode.
            return
                tables == null ? null :
                tables.Tables.GetFunction(qname, new Renvilia.PHP.Nodes.TypeRef.CallInfo()) as INode;
        }

        /// <summary>
        /// Search for built in functions or previously defined functions in the project.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private static INode GetFunctionNode(IProject project, string name)
        {
            IFunctionNode nopos = null;

            // The name is expanded through TwigAstUtils.FullFilterName before parsing, so lookups
            // use the full filter name.
            QualifiedName fnqname = QualifiedName.Parse(TwigAstUtils.FullFilterName(name), false);

            // Any result that is not an IFunctionNode comes back as null.
            nopos = FunctionNode(project, fnqname) as IFunctionNode;

            return nopos;
        }
        #region IQuickInfoSource Members

        public void AugmentQuickInfoSession(IQuickInfoSession session,
            IList<object> quickInfoContent, out ITrackingSpan applicableToSpan)
        {
            applicableToSpan = null;
            var provider = TwigAstProvider.GetProvider(_buffer);

            var pos = session.GetTriggerPoint(_buffer.CurrentSnapshot);
            // No trigger point in this buffer's snapshot means there is nothing to show, and
            // applicableToSpan stays null.
            if (pos == null)
                return;
            var artifacts = _artifactsGetter();
            // The inclusive lookup also matches positions at an artifact's edges; a negative index
            // means no artifact contains the position.
            int iartifact = artifacts.GetItemContainingUsingInclusion(pos.Value.Position, true);
            TwigArtifact artifact = iartifact < 0 ? null : artifacts[iartifact] as TwigArtifact;

            // The position must lie inside the artifact's inner range, not merely within the
            // artifact.
            if (pos != null && artifact != null && artifact.IsRangeValid && artifact.InnerRange.Contains(pos.Value.Position))
            {
                var token = artifact.TokenAtPosition(pos.Value.Position);

                if (token != null)
                {
                    // Tables are ensured only after a token is found, just before the node lookup.
                    provider.EnsureTables(_service, session.TextView);
                    INode node;
                    if ((node = provider.GetNode(token.Value.Text, token.Value.Position)) != null)
                    {
                        // The tracking span is set only when a node resolves, so unresolved tokens
                        // leave applicableToSpan null and add no content.
                        applicableToSpan = _buffer.CurrentSnapshot.CreateTrackingSpan(token.Value.Position, SpanTrackingMode.EdgeNegative);
                        quickInfoContent.Add(PHP.VisualStudio.Language.IntelliSense.QuickInfo.QuickInfoContentFactory.GetContent(node, null, 0, null, null, _asstring));
                    }
                }
            }
        }

        #endregion

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Provider for tooltip intellisense.
    /// </summary>
    [Microsoft.VisualStudio.Utilities.Order(Before = "Default Quick Info Presenter")]
    [Microsoft.VisualStudio.Utilities.Name("Twig QuickInfo Provider")]
    [Microsoft.VisualStudio.Utilities.ContentType("Twig Templates")]
    [System.ComponentModel.Composition.Export(typeof(IQuickInfoSourceProvider))]
    internal sealed class TwigQuickInfoSourceProvider : IQuickInfoSourceProvider
    {
        [System.ComponentModel.Composition.Import]
        IProjectManagerService _service { get; set; }

        public IQuickInfoSource TryCreateQuickInfoSource(ITextBuffer textBuffer)
        {
            HtmlClassifier classifier = null;

            //the Func<T> in GetOrCreateSingletonProperty creates a new source
            //only if there isn't an instance already associated with the given buffer
            return textBuffer.Properties.GetOrCreateSingletonProperty<TwigQuickInfoSource>(
                () => new TwigQuickInfoSource(
                    () => (classifier ?? (classifier = ServiceManager.GetService<HtmlClassifier>(textBuffer))).ArtifactCollection,
                    _service, textBuffer));
        }
    }
}
