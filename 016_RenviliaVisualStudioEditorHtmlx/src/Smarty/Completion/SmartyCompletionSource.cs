/*
 * Offers Smarty completions in the editor when a completion session starts inside an HTML
 * artifact. On the first call for a new session it builds a cached list: lexer modifier keywords,
 * types and keywords, project functions that look like Smarty plugins, and Smarty variables from
 * the service provider. Each call copies that cache into a deduplicating set and adds variables
 * found in Smarty artifacts at or before the caret. It then wraps the set in one completion set
 * whose span is the token under the caret. The cache and the stored session belong together: the
 * list is rebuilt only when a different session object arrives.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using PHP.VisualStudio.Language.Nodes.Project;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.VisualStudio.Editor.Htmlx.Smarty.Completion
{
    internal class SmartyCompletionSource : SmartyPositionBase, ICompletionSource
    {
        private readonly Func<Microsoft.WebTools.Languages.Html.Artifacts.ArtifactCollection> _artifactsGetter;

        /// <summary>
        /// Cached completions for the session held in _session; PrepareCompletions replaces the
        /// list and never adds to an old one.
        /// </summary>
        private List<SmartyCompletion> _completions;
        private ICompletionSession _session;

        public SmartyCompletionSource(Func<Microsoft.WebTools.Languages.Html.Artifacts.ArtifactCollection> artifactsGetter, IProjectManagerService service, SmartyServiceProvider smarty)
            : base(service, smarty)
        {
            _artifactsGetter = artifactsGetter;
        }

        /// <summary>
        /// Keeps only names that start with "smarty_" and have a second underscore:
        /// "smarty_modifier_upper" passes (first '_' at 6, last at 15), while "smarty_foo" fails
        /// because its only underscore is both the first and the last.
        /// </summary>
        private void AddFunctions(IEnumerable<IFunctionNode> functions)
        {
            foreach (IFunctionNode function in functions)
            {
                if (function.Name.StartsWith("smarty_", StringComparison.Ordinal) && function.Name.IndexOf('_') != function.Name.LastIndexOf('_'))
                {
                    _completions.Add(new SmartyCompletion(function));
                }
            }
        }

        /// <summary>
        /// A project that does not implement ICommonProjectAnalysis makes the cast yield null, so
        /// function completions are skipped and only keywords and variables remain.
        /// </summary>
        private void PrepareCompletions(ICompletionSession session, IProject project)
        {
            _completions = SmartyLexer.ModifierKeywords
                .Concat(SmartyLexer.Types)
                .Concat(SmartyLexer.Keywords)
                .Select(k => new SmartyCompletion(new SmartyKeywordNode(k)))
                .ToList();

            ICommonProjectAnalysis projAnalysis = project as ICommonProjectAnalysis;
            if (projAnalysis != null)
            {
                AddFunctions(projAnalysis.Tables.Functions);
            }

            _completions.AddRange(PhpVariables(project));

            // Stored last, so AugmentCompletionSession reuses this list for later calls with the
            // same session.
            _session = session;
        }

        private static string NameSelector(SmartyCompletion completion)
        {
            return completion.Node.Name;
        }

        /// <summary>
        /// Builds a new set from the cached list, so the shared _completions is never changed, and
        /// the comparer drops duplicate entries. If no artifact processor is found, only the cached
        /// entries are returned.
        /// </summary>
        private IEnumerable<SmartyCompletion> WithSmartyVariables(int position, Microsoft.WebTools.Languages.Html.Artifacts.ArtifactCollection artifacts, List<SmartyCompletion> completions)
        {
            var variables = new HashSet<SmartyCompletion>(completions, SmartyCompletion.Comparer);
            SmartyCodeArtifactProcessor artifactProcessor = SmartyCodeArtifactProcessor.GetArtifactProcessor(artifacts);

            if (artifactProcessor != null)
            {
                // A result of -1 skips the loop; otherwise the walk runs from this artifact back
                // to index 0, covering every earlier artifact.
                int currentSectionIndex = artifacts.GetFirstItemAfterOrAtPosition(position);
                for (int i = currentSectionIndex; i >= 0; i--)
                {
                    if (artifacts[i] is SmartyArtifact)
                    {
                        // Converts the caret into an offset inside the artifact's content after
                        // the left separator: with Start 100, a one-character separator and
                        // position 105, the offset is 4.
                        int offset = position - artifacts[i].Start - artifactProcessor.LeftSeparator.Length;

                        foreach (var variable in ((SmartyArtifact)artifacts[i]).Variables)
                        {
                            SmartyVariableNode node = (SmartyVariableNode)variable.Value;

                            // Skips a variable whose span contains or ends at the caret offset, so
                            // the variable still being typed is not suggested as its own
                            // completion.
                            if (!node.Span.Contains(offset) && node.Span.End != offset)
                            {
                                variables.Add(SmartyCompletion.NodeToComplation(variable.Value));
                            }
                        }
                    }
                }
            }

            return variables;
        }

        private IEnumerable<SmartyCompletion> PhpVariables(IProject project)
        {
            return _smarty.GetSmartyVariables(project).Select(SmartyCompletion.NodeToComplation);
        }

        #region ICompletionSource Members

        public void AugmentCompletionSession(ICompletionSession session, IList<CompletionSet> completionSets)
        {
            var point = session.GetTriggerPoint(session.TextView.TextBuffer.CurrentSnapshot);
            if (point == null)
            {
                return;
            }
            var artifacts = _artifactsGetter.Invoke();
            int i = artifacts.GetFirstItemAfterOrAtPosition(point.Value);
            var project = _service.TryGetProjectFromObject(session.TextView);

            // Requires a valid artifact index, an open session and a caret strictly inside an
            // artifact; a caret right on the artifact's start position produces no completions.
            if (point != null && !session.IsDismissed && i >= 0 && artifacts[i].Contains(point.Value) && artifacts[i].Start != point.Value)
            {
                if (_session != session)
                {
                    PrepareCompletions(session, project);
                }

                ITrackingSpan span;
                SmartyTokens type;
                // When the caret is not on an identifier or variable token, an empty span at the
                // caret is used, so a chosen completion is inserted there and replaces no text.
                if (!(TryGetTokenPrefix(point.Value, session.TextView, out type, out span, true) && (type == SmartyTokens.Identifier || type == SmartyTokens.Variable)))
                {
                    span = session.TextView.TextBuffer.CurrentSnapshot.CreateTrackingSpan(new Span(point.Value, 0), SpanTrackingMode.EdgeInclusive);
                }

                var phpCompletions = WithSmartyVariables(point.Value, artifacts, _completions);
                var completionsSmarty = new SmartyCompletionSet(span, phpCompletions);

                completionSets.Add(completionsSmarty);
            }
        }

        #endregion

        public void Dispose()
        {
            // Nothing to do
        }
    }
}
