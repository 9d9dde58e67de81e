/*
 * Fills a completion session for a Twig template buffer. It finds the template artifact under the
 * trigger point and picks the span the list applies to. It then makes sure the template's symbol
 * tables are built and turns the syntax tree's nodes into completions, dropping function nodes
 * when the language preference hides advanced members. The rest are sorted and added as one set.
 */
using Renvilia.PHP.Nodes.Providers;
using Renvilia.PHP.Syntax;
using Renvilia.VisualStudio.Twig.Common;
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using PHP.VisualStudio.Language.Nodes;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.WebTools.Languages.Shared;
using Renvilia.PHP.Syntax.Ast;
using Microsoft.WebTools.Languages.Shared.Text;
using Microsoft.WebTools.Languages.Html.Editor.Classification;


namespace Renvilia.VisualStudio.Twig.Code
{
    internal class TwigCompletionSource : ICompletionSource
    {
        /// <summary>
        /// Text buffer.
        /// </summary>
        private ITextBuffer _buffer;

        /// <summary>
        /// Project manager service
        /// </summary>
        private IProjectManagerService _service;

        /// <summary>
        /// Artifacts provider.
        /// </summary>
        private Func<ArtifactCollection> _artifactsGetter;

        public TwigCompletionSource(Func<ArtifactCollection> artifactsGetter, IProjectManagerService service, ITextBuffer buffer)
        {
            this._artifactsGetter = artifactsGetter;
            this._service = service;
            this._buffer = buffer;
        }

        private static int Compare(string a, string b)
        {
            return string.Compare(a, b, StringComparison.InvariantCultureIgnoreCase);
        }

        private bool HideAdvanced
        {
            // A nonzero flag in the Twig language preferences means hide; function nodes, custom
            // filters included, are then left out of the list.
            get { return EngineUtils.GetLanguagePreferences3(TwigConstants.LanguageGuid).fHideAdvancedAutoListMembers != 0; }
        }

        public void AugmentCompletionSession(ICompletionSession session, IList<CompletionSet> completionSets)
        {
            var ast = TwigAstProvider.GetProvider(this._buffer);
         
            // Get the datapoint of where the intellisense was triggered.
            SnapshotPoint? point = session.GetTriggerPoint(session.TextView.TextBuffer.CurrentSnapshot);

            var artifacts = this._artifactsGetter();

            // Find the mach in case 
            int itemUnder = point.HasValue ? artifacts.GetItemContainingUsingInclusion(point.Value) : -1;
            // A negative index means no artifact holds the point, and a non-Twig artifact also
            // ends up as null. In either case no set is added.
            TwigArtifact match = itemUnder < 0 ? null : artifacts[itemUnder] as TwigArtifact;

            if (point != null && !session.IsDismissed && match != null && match.IsRangeValid)
            {
                // Completions are offered only inside the artifact's inner range, with both ends
                // counting as inside.
                if (match.InnerRange.ContainsInclusive(point.Value))
                {
                    ITrackingSpan applicableTo;

                    var token = match.TokenAtPosition(point.Value);
                    // When the caret sits on a real token, the list applies to that token's span,
                    // so typing replaces it. On a delimiter, operator or whitespace it starts as
                    // an empty span at the caret. EdgeInclusive lets either span grow as
                    // characters are typed at its edges.
                    if (token != null && !token.Value.IsDelimiterOperatorWhitespace)
                    {
                        applicableTo = session.TextView.TextBuffer.CurrentSnapshot.CreateTrackingSpan(token.Value.Position, SpanTrackingMode.EdgeInclusive);
                    }
                    else
                    {
                        applicableTo = session.TextView.TextBuffer.CurrentSnapshot.CreateTrackingSpan(new Span(point.Value, 0), SpanTrackingMode.EdgeInclusive);
                    }

                    // The tables must be ready before GetNodes is read below.
                    ast.EnsureTables(this._service, session.TextView);

                    var hideAdvanced = this.HideAdvanced;

                    var completions =
                        from n in ast.GetNodes()
                        where !(n is IFunctionNode) || !hideAdvanced
                        select new TwigCompletion(n);

                    var list = completions.ToList();

                    // Ordering ignores case under the invariant culture, so for example "date"
                    // comes before "Escape".
                    list.Sort((a, b) => Compare(a.DisplayText, b.DisplayText));

                    TwigCompletionSet set = new TwigCompletionSet(applicableTo, list, false);

                    completionSets.Add(set);
                }
            }
        }

        public void Dispose() { }

    }
}
