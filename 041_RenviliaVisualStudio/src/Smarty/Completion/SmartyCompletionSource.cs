/*
 * Supplies Smarty completions to editor completion sessions. A base list is built once per session
 * and cached together with that session. It holds lexer modifier keywords, types and keywords,
 * project functions named "smarty_…" that have a second underscore, and the project's Smarty
 * variables. On each augment call, the template variables from the buffer's provider are put in
 * front of this list. The applicable span is the token prefix on a variable or string token, and
 * otherwise an empty span at the caret. Comment and interpolation tokens receive no set.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.PHP.Smarty;
using Renvilia.VisualStudio.Editor.Htmlx;
using static Renvilia.VisualStudio.Shell.Services;
using Renvilia.VisualStudio.Smarty.Utils;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using PHP.VisualStudio.Language.Nodes.Project;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.VisualStudio.Smarty.Completion
{
    internal class SmartyCompletionSource : SmartyPositionBase, ICompletionSource
    {
        /// <summary>
        /// Cached base list; it is rebuilt only when a different session arrives.
        /// </summary>
        private List<SmartyCompletion> _completions;
        /// <summary>
        /// The session for which _completions was last built.
        /// </summary>
        private ICompletionSession _session;
        private ITextBuffer _buffer;

        public SmartyCompletionSource(IProjectManagerService service, ITextBuffer buffer)
            : base(service)
        {
            _buffer = buffer;
        }

        private void AddFunctions(IEnumerable<IFunctionNode> functions)
        {
            foreach (var f in functions)
            {
                if (f.Name.StartsWith("smarty_", System.StringComparison.Ordinal))
                {
                    // Requires a second underscore so that SmartyCompletion can strip the name.
                    // For example, "smarty_block" has only one underscore and is skipped.
                    if (f.Name.IndexOf('_') != f.Name.LastIndexOf('_'))
                    {
                        _completions.Add(new SmartyCompletion(f));
                    }
                }
            }
        }

        private void PrepareCompletions(ICompletionSession session, IProject project)
        {
            // Add built-in keywords.
            _completions = Enumerable.Concat(Enumerable.Concat(SmartyLexer.ModifierKeywords, SmartyLexer.Types), SmartyLexer.Keywords).Select(k => new SmartyCompletion(new KeywordNode(k, string.Empty))).ToList();

            // Functions
            if (project is ICommonProjectContainer commonProject)
                AddFunctions(commonProject.Tables.Functions);

            // Smarty variables:
            _completions.AddRange(PhpVariables(project));

            _session = session;
        }

        IEnumerable<SmartyCompletion> WithSmartyVariables(int position, ITextBuffer buffer, List<SmartyCompletion> completions)
        {
            // Leaves out the variable whose span contains or ends at the caret, so the name being
            // typed is not offered back. Template variables come before the base list.
            return SmartyUtils.GetProvider<SmartyTemplateVariableContainer>(buffer).Variables
                .Where(v => v.Value is Classification.SmartyVariableNode n && !(n.Span.Contains(position) || n.Span.End == position))
                .Select(p => new SmartyCompletion(p.Value)).Concat(completions);
        }

        private IEnumerable<SmartyCompletion> PhpVariables(IProject project)
        {
            return SmartyUtils.GetSmartyVariables(project).Select(n => new SmartyCompletion(n));
        }

        public void AugmentCompletionSession(ICompletionSession session, IList<CompletionSet> completionSets)
        {
            // Get position prefix.
            var point = session.GetTriggerPoint(_buffer.CurrentSnapshot);
            ITrackingSpan prefix;

            // Read at the completion check even when the prefix lookup fails, because the out
            // parameter is always assigned.
            SmartyTokens tt;
            var project = _service.TryGetProjectFromObject(session.TextView);
            if (point != null && !session.IsDismissed) // Trigger all completions that can take place in this context.
            {
                // A new session triggers a rebuild; otherwise the cached list is reused.
                if (_session != session)
                {
                    PrepareCompletions(session, project);
                }

                // Find the name prefix.
                if (!TryGetTokenPrefix(point.Value, _buffer, out tt, out prefix, true) ||
                    (tt != SmartyTokens.T_VARIABLE && tt != SmartyTokens.T_STRING))
                {
                    // Falls back to an empty, edge-inclusive span at the caret, so the span grows
                    // as the user types.
                    prefix = _buffer.CurrentSnapshot.CreateTrackingSpan(new Span(point.Value, 0), SpanTrackingMode.EdgeInclusive);
                }

                // Add completions.
                if (tt != SmartyTokens.T_COMMENT && tt != SmartyTokens.T_INTERPOLATION_FRAGMENT)
                {
                    var completions = WithSmartyVariables(point.Value, session.TextView.TextBuffer, _completions);
                    var set = new SmartyCompletionSet(prefix, completions);
                    completionSets.Add(set);
                }

                Telemetry.TrackEvent("Smarty.Completion");
            }
            else
            {
                Telemetry.TrackEvent("Smarty.NoCompletion");
            }
        }

        /// <summary>
        /// Holds nothing that needs releasing.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
