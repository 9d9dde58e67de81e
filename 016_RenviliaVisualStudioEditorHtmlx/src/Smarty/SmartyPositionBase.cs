/*
 * Shared base for features that act on a position inside Smarty code. TryGetToken finds the
 * artifact at the position in the HTML classifier's collection, relexes it and returns the token
 * there. TryGetNode builds on it to resolve identifiers to PHP plugin functions and variables to
 * nodes; TryGetTokenPrefix trims the token span so it ends at the position. Variable lookups use
 * the Smarty service provider first, then the variable tables the classifier stores on each
 * SmartyArtifact.
 */
namespace Renvilia.VisualStudio.Editor.Htmlx.Smarty
{
    using Renvilia.PHP.Nodes;
    using Renvilia.PHP.Nodes.Project;
    using Renvilia.PHP.Nodes.Providers;
    using Renvilia.PHP.Nodes.Tables;
    using Renvilia.PHP.Syntax;
    using Renvilia.VisualStudio.Editor.Htmlx.Artifacts;
    using Microsoft.WebTools.Languages.Html.Artifacts;
    using Microsoft.WebTools.Languages.Html.Editor.Classification;
    using Microsoft.VisualStudio.Text;
    using Microsoft.VisualStudio.Text.Editor;
    using global::PHP.VisualStudio.Language.Nodes.Project;
    using System;
    using System.Linq;
    using Microsoft.WebTools.Languages.Shared.Text;
    using Microsoft.WebTools.Languages.Shared.Editor.Services;
    using Microsoft.WebTools.Languages.Shared.Editor.Text;

    public abstract class SmartyPositionBase
    {
        /// <summary>
        /// Name prefixes under which a Smarty plugin's PHP function may be declared, tried in this
        /// order when resolving an identifier.
        /// </summary>
        public static readonly string[] Prefixes = new string[]
        {
            "smarty_block_",
            "smarty_function_",
            "smarty_modifier_",
            "smarty_modifiercompiler_",
            "smarty_outputfilter_",
            "smarty_literal_compiler_",
            "smarty_make_",
            "smarty_mb_",
            "smarty_variablefilter_",
            "smarty_compiler_",
            "smarty_prefilter_",
            "smarty_postfilter_",
            "smarty_resource_",
            "smarty_insert_"
        };
        protected IProjectManagerService _service;
        protected SmartyServiceProvider _smarty;
        /// <summary>
        /// Per-instance lexer. TryGetNode reads its current token right after TryGetToken returns,
        /// so nothing may relex in between.
        /// </summary>
        private ISmartyLexer _lexer = new SmartyLexer();

        public SmartyPositionBase(IProjectManagerService service, SmartyServiceProvider smarty)
        {
            SmartyUtils.ThrowIfNull(service, nameof(service));

            _service = service;
            _smarty = smarty;
        }

        /// <summary>
        /// Returns null when the project does not support common analysis.
        /// </summary>
        private static INode FunctionNode(IProject project, QualifiedName qname)
        {
            var commonProject = project as ICommonProjectAnalysis;
            if (commonProject == null)
            {
                return null;
            }

            return commonProject.Tables.GetFunction(qname, default(Renvilia.PHP.Nodes.TypeRef.CallInfo)) as INode;
        }

        /// <summary>
        /// Returns the first function found for a prefix plus name. For "truncate" it tries
        /// smarty_block_truncate, then smarty_function_truncate and so on, and returns null if no
        /// prefix matches.
        /// </summary>
        private static INode GetFunctionNode(IProject project, string name)
        {
            INode node = null;
            foreach (var prefix in Prefixes)
            {
                var qname = QualifiedName.Parse(prefix + name, false);

                node = FunctionNode(project, qname);
                if (node != null)
                {
                    return node;
                }
            }

            return node;
        }

        /// <summary>
        /// Project-level Smarty variables take precedence. Otherwise artifacts are searched
        /// backwards from the one at or after position, so the nearest earlier artifact that
        /// recorded the name wins.
        /// </summary>
        private INode GetVariableNode(int position, IProject project, ITextBuffer buffer, string name)
        {
            SmartyUtils.ThrowIfNull(project, nameof(project));

            var variableName = new VariableName(name);
            INode node = null;
            if (project is ICommonProjectAnalysis)
            {
                // Matches by exact name among the variables the Smarty service provider reports
                // for the project.
                var variable = _smarty.GetSmartyVariables(project).FirstOrDefault(v => v.Name == name);
                if (variable != null)
                {
                    return variable;
                }
            }

            if (buffer != null)
            {
                var htmlClassifier = ServiceManager.GetService<HtmlClassifier>(buffer);
                var artifacts = htmlClassifier?.ArtifactCollection;
                if (artifacts != null)
                {
                    var firstItemAfterOrAtPosition = artifacts.GetFirstItemAfterOrAtPosition(position);
                    // A negative index, meaning there is no such artifact, skips the loop.
                    for (var index = firstItemAfterOrAtPosition; index >= 0; index--)
                    {
                        // The variable tables are filled by the classifier, so the result reflects
                        // the last classification pass.
                        if (artifacts[index] is SmartyArtifact artifact && artifact.Variables.TryGetValue(name, out node))
                        {
                            return node;
                        }
                    }
                }
            }

            return node;
        }

        /// <summary>
        /// Like TryGetToken, but the span ends at position. Example: a token spanning 20 to 28 with
        /// position 24 gives the span 20 to 24.
        /// </summary>
        protected bool TryGetTokenPrefix(int position, ITextView view, out SmartyTokens token, out ITrackingSpan applicableToSpan, bool includeEnd = false)
        {
            var result = TryGetToken(position, view, out token, out applicableToSpan, includeEnd);

            if (applicableToSpan != null)
            {
                applicableToSpan = view.TextBuffer.CurrentSnapshot.CreateTrackingSpan(Span.FromBounds(applicableToSpan.GetSpan(view.TextSnapshot).Span.Start, position), SpanTrackingMode.EdgeInclusive);
            }

            return result;
        }

        /// <summary>
        /// Returns true with the token kind and its tracking span when a token in the artifact at
        /// or after position contains it. With includeEnd, a position just past the token's end
        /// also matches. On false, token is End and the span is null.
        /// </summary>
        protected bool TryGetToken(int position, ITextView view, out SmartyTokens token, out ITrackingSpan applicableToSpan, bool includeEnd = false)
        {
            SmartyUtils.ThrowIfNull(_service, "service");
            SmartyUtils.ThrowIfNull(_lexer, "lexer");
            SmartyUtils.ThrowIfNull(view, nameof(view));

            token = SmartyTokens.End;
            applicableToSpan = null;

            if (view.TextBuffer != null)
            {
                var htmlClassifier = ServiceManager.GetService<HtmlClassifier>(view.TextBuffer);
                var artifacts = htmlClassifier?.ArtifactCollection;
                if (artifacts != null)
                {
                    var firstItemAfterOrAtPosition = artifacts.GetFirstItemAfterOrAtPosition(position);

                    var text = view.TextBuffer.CurrentSnapshot.GetText();

                    if (firstItemAfterOrAtPosition >= 0)
                    {
                        var artifact = artifacts[firstItemAfterOrAtPosition];
                        var artifactSpan = artifact.ToSpan();
                        // Unlike the classifier, this lexes the whole artifact including its left
                        // delimiter, so token offsets count from the artifact start. Example:
                        // artifact at 100 and position 103 give internal position 3.
                        var internalPosition = position - artifactSpan.Start;

                        _lexer.Start(text.Substring(artifact.Start, artifact.Length), 0);
                        while ((token = _lexer.GetNextToken()) != SmartyTokens.End)
                        {
                            var tokenPosition = _lexer.GetTokenPosition();
                            // Tokens are tested in order and the first match wins.
                            if (tokenPosition.Contains(internalPosition) || (includeEnd && tokenPosition.End == internalPosition))
                            {
                                applicableToSpan = TrackingSpan(view, artifactSpan, tokenPosition);
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Shifts a token span that is relative to the artifact into a tracking span on the
        /// buffer's current snapshot.
        /// </summary>
        private static ITrackingSpan TrackingSpan(ITextView view, Span artifact, Renvilia.PHP.Text.Span token)
        {
            return view.TextBuffer.CurrentSnapshot.CreateTrackingSpan(new Span(token.Start + artifact.Start, token.Length), SpanTrackingMode.EdgeInclusive);
        }

        /// <summary>
        /// Resolves the token at position to a node; delimiters, operators, keywords and other
        /// kinds give none. Returns true only when a node is found, but applicableToSpan can still
        /// be set when it returns false.
        /// </summary>
        protected bool TryGetNode(int position, ITextView view, out INode node, out ITrackingSpan applicableToSpan, bool includeEnd = false)
        {
            SmartyUtils.ThrowIfNull(_service, "service");
            SmartyUtils.ThrowIfNull(_lexer, "lexer");
            SmartyUtils.ThrowIfNull(view, nameof(view));

            node = null;
            applicableToSpan = null;
            var token = SmartyTokens.End;

            // With no project nothing is lexed and applicableToSpan stays null.
            var project = _service.TryGetProjectFromObject(view);

            if (project != null && TryGetToken(position, view, out token, out applicableToSpan, includeEnd))
            {
                switch (token)
                {
                    case SmartyTokens.Delimiter:
                    case SmartyTokens.Type:
                    case SmartyTokens.Operator:
                    case SmartyTokens.LogicOperator:
                    case SmartyTokens.Keyword:
                    case SmartyTokens.ModifierKeyword:
                        break;
                    case SmartyTokens.Identifier:
                        // The lexer still holds the token TryGetToken stopped on, so its text is
                        // read directly.
                        node = GetFunctionNode(project, _lexer.GetTokenText());
                        break;
                    case SmartyTokens.Variable:
                        node = GetVariableNode(position, project, view.TextBuffer, _lexer.GetTokenText());
                        break;
                }
            }

            return node != null;
        }
    }
}
