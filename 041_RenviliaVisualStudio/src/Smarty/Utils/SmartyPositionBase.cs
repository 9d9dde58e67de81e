using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.PHP.Smarty;
using Renvilia.PHP.Syntax;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using System.Linq;

namespace Renvilia.VisualStudio.Smarty.Utils
{
    /// <summary>
    /// Base class that contains utilities to get tokens and Nodes
    /// for a PHP project from a specific position.
    /// </summary>
    public abstract class SmartyPositionBase
    {
        #region Prefixes

        /// <summary>
        /// Prefixes tried in this order when mapping a template name to a PHP function; the first
        /// match wins.
        /// </summary>
        public static readonly string[] Prefixes = new string[]
        {
            "smarty_block_", "smarty_function_", "smarty_modifier_", "smarty_modifiercompiler_",
            "smarty_outputfilter_", "smarty_literal_compiler_", "smarty_make_", "smarty_mb_",
            "smarty_variablefilter_", "smarty_compiler_", "smarty_prefilter_", "smarty_postfilter_",
            "smarty_resource_", "smarty_insert_"
        };
        #endregion Prefixes

        #region Protected methods

        public SmartyPositionBase(IProjectManagerService service)
        {
            SmartyUtils.ThrowIfNull(service, "service");
            this._service = service;
        }

        /// <summary>
        /// Get IFunctionListNode of <paramref name="project"/> based on a qualified name.
        /// </summary>
        /// <param name="project">Project to obatin IFunctionListNode from.</param>
        /// <param name="qname">Qualified name to identify the IFunctionListNode.</param>
        /// <returns>Returns a IFunctionListNode if exists into the <paramref name="project"/>. 
        /// If doesn't exist returns null;
        /// </returns>
        private static INode FunctionNode(IProject project, QualifiedName qname)
        {
            // Only ICommonProjectContainer projects have function tables; for other projects this
            // returns null.
            if ((project as global::PHP.VisualStudio.Language.Nodes.Project.ICommonProjectContainer) is global::PHP.VisualStudio.Language.Nodes.Project.ICommonProjectContainer projectContainer)
            {
                return projectContainer.Tables.GetFunction(qname) as INode;
            }
            return null;
        }

        /// <summary>
        /// Get IFunctionListNode of <paramref name="project"/> based on name.
        /// It uses all possible prefixes.
        /// </summary>
        /// <param name="project">Project to obatin IFunctionListNode from.</param>
        /// <param name="name">Name to identify the IFunctionListNode.</param>
        /// <returns>Returns a IFunctionListNode if exists into the <paramref name="project"/>. 
        /// If doesn't exist returns null;
        /// </returns>
        private static INode GetFunctionNode(IProject project, string name)
        {
            INode node = null;

            foreach (string prefix in SmartyPositionBase.Prefixes)
            {
                // For example, name "cycle" is looked up as "smarty_block_cycle", then
                // "smarty_function_cycle", and so on.
                QualifiedName qname = QualifiedName.Parse(prefix + name, false);
                if ((node = FunctionNode(project, qname)) != null)
                {
                    return node;
                }
            }

            // Reached only when no prefix matched, so node is null here.
            return node;
        }

        /// <summary>
        /// Get an IVariableNode of the <paramref name="project"/> based on the <paramref name="name"/>
        /// and the visible variable defined from the <paramref name="position"/> into the <paramref name="buffer"/>.
        /// </summary>
        /// <param name="position">Position to find out visible variables.</param>
        /// <param name="project">Project to obtain the IVariableNode from.</param>
        /// <param name="buffer">TextBuffer which contents a template file.</param>
        /// <param name="name">Name to identify the IVariableNode.</param>
        /// <returns>Returns a IVariableNode if exists into the <paramref name="project"/>. 
        /// If doesn't exist returns null;
        /// </returns>
        private INode GetVariableNode(int position, IProject project, ITextBuffer buffer, string name)
        {
            Utils.SmartyUtils.ThrowIfNull(project, "project");
            VariableName vname = new VariableName(name);
            INode node = null;

            if (project is global::PHP.VisualStudio.Language.Nodes.Project.ICommonProjectContainer)
            {
                // Variables assigned in PHP code take priority over ones from {assign} in the
                // template buffer.
                var var = project.GetSmartyVariables().FirstOrDefault(v => v.Name == name);
                if (var != null)
                {
                    return var;
                }
            }

            // If buffer is null, only project variables are searched.
            if (buffer != null &&
                SmartyUtils.GetProvider<SmartyTemplateVariableContainer>(buffer).TryGetVariable(name, out node))
            {
                return node;
            }
            return node;
        }

        /// <summary>
        /// Get token at the <paramref name="position"/> from <paramref name="buffer"/>'s snapshot.
        /// </summary>
        /// <param name="position">Position of token to return.</param>
        /// <param name="buffer">TextBuffer where mapping of the position to span will be performed from.</param>
        /// <param name="token">Out parameter which contains the token at the <paramref name="position"/>.</param>
        /// <param name="applicableToSpan">Out paramter which contains the token at the <paramref name="position"/>
        /// but it's only the part of the span from the start to the <paramref name="position"/>.
        /// </param>
        /// <param name="includeEnd">Indicates if position=token.End is an applicable span.</param>
        /// <returns>True if token has been found. False if token hasn't been found.</returns>
        protected bool TryGetTokenPrefix(int position, ITextBuffer buffer, out SmartyTokens token,
                                   out ITrackingSpan applicableToSpan, bool includeEnd = false)
        {
            // Same lookup as TryGetToken, but the span is cut to end at position, e.g. token
            // 10..16 with position 13 gives 10..13.
            bool found = TryGetToken(position, buffer, out token, out applicableToSpan, includeEnd);
            
            if (applicableToSpan != null)
            {
                applicableToSpan = buffer.CurrentSnapshot.CreateTrackingSpan(
                        Span.FromBounds(applicableToSpan.GetSpan(buffer.CurrentSnapshot).Span.Start, position),
                        SpanTrackingMode.EdgeInclusive);
            }

            return found;
        }
        protected bool TryGetToken(int position, ITextBuffer buffer, out SmartyTokens token,
                                   out ITrackingSpan applicableToSpan, bool includeEnd = false)
        {
            SmartyUtils.ThrowIfNull(this._service, "_service");
            SmartyUtils.ThrowIfNull(this._lexer, "_lexer");
            SmartyUtils.ThrowIfNull(buffer, "buffer");

            token = SmartyTokens.UNKNOWN;
            applicableToSpan = null;

            // Lexes the whole current snapshot from the start on every call, so the cost grows
            // with document size.
            this._lexer.Start(buffer.CurrentSnapshot.GetText(), 0);

            // UNKNOWN ends the scan, so a position inside or after an UNKNOWN token is never
            // found.
            while ((token = this._lexer.GetNextToken()) != SmartyTokens.UNKNOWN)
            {
                var tokenSpan = this._lexer.GetTokenPosition();
                // With includeEnd, a cursor right after the token also matches, e.g. token 4..9
                // with position 9.
                if (tokenSpan.Contains(position) || (includeEnd && tokenSpan.End == position))
                {
                    applicableToSpan = TrackingSpan(buffer, tokenSpan);
                    return true;
                }
            }

            return false;
        }
        private static ITrackingSpan TrackingSpan(ITextBuffer buffer, PHP.Text.Span token) =>
                buffer.CurrentSnapshot.CreateTrackingSpan(
                            new Span(token.Start, token.Length),
                            SpanTrackingMode.EdgeInclusive);

        /// <summary>
        /// Get node at the <paramref name="position"/> from <paramref name="view"/>'s snapshot.
        /// </summary>
        /// <param name="position">Position of node to return.</param>
        /// <param name="view">Active TextView.</param>
        /// <param name="buffer">TextBuffer where mapping of the position to span will be performed from.</param>
        /// <param name="node">Out parameter which contains the INode at the <paramref name="position"/>.</param>
        /// <param name="tokenSpan">Out paramter which contains the span of the <paramref name="node"/>.</param>
        /// <param name="includeEnd">Indicates if position=token.End is an applicable span.</param>
        /// <returns>True if node has been found. False if node hasn't been found.</returns>
        protected bool TryGetNode(int position, ITextView view, ITextBuffer buffer,
                                  out INode node, out ITrackingSpan applicableToSpan, bool includeEnd = false)
        {
            SmartyUtils.ThrowIfNull(this._service, "service");
            SmartyUtils.ThrowIfNull(this._lexer, "lexer");
            SmartyUtils.ThrowIfNull(buffer, "buffer");

            node = null;
            applicableToSpan = null;
            IProject project = null;
            SmartyTokens token = SmartyTokens.UNKNOWN;

            // With no project for the view, lookup stops before lexing. Token kinds other than
            // IDENTIFIER and VARIABLE give no node.
            if ((project = this._service.TryGetProjectFromObject(view)) != null &&
                this.TryGetToken(position, buffer, out token, out applicableToSpan, includeEnd))
            {
                switch (token)
                {
                    case SmartyTokens.IDENTIFIER:
                        // The lexer doesn't know if we're into a smarty function. It's considered as an identifier.
                        node = GetFunctionNode(project, this._lexer.GetTokenText());
                        break;
                    case SmartyTokens.VARIABLE:
                        node = GetVariableNode(position, project, buffer, this._lexer.GetTokenText());
                        break;
                }
            }

            return node != null;
        }
        #endregion Protected methods

        #region Protected variables

        protected IProjectManagerService _service;
        /// <summary>
        /// One lexer per instance, reset by every TryGetToken; calls on the same instance must not
        /// overlap.
        /// </summary>
        ISmartyLexer _lexer = new SmartyLexer();

        #endregion Protected variables
    }
}
