/*
 * Supplies quick info tooltips for Twig templates. A request maps the trigger point into both the
 * contained buffer and the top buffer, and then finds the Twig token at the top-buffer position.
 * It makes sure the AST has its symbol tables from the project service and asks the AST for the
 * node behind the token's text and position. A found node becomes a QuickInfoItem whose span is
 * mapped back into the contained buffer and whose content comes from TwigQuickInfoFactory. If any
 * step finds nothing, the result is a null item.
 */
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using System;
using Renvilia.VisualStudio.Twig.Code;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using Renvilia.Twig.Parser;
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.PHP.Nodes;
using PHP.VisualStudio.Language.Nodes.Project;
using global::PHP.VisualStudio.Language.IntelliSense.QuickInfo;
using Renvilia.VisualStudio.Twig.Common;

namespace Renvilia.VisualStudio.Twig.QuickInfo
{
    /// <summary>
    /// Provides quick info for Twig templates.
    /// </summary>
    public class TwigQuickInfoSource : MappedBase, IAsyncQuickInfoSource, IDisposable
    {
        /// <summary>
        /// Used to ask for top buffer instance not the enclosed one in mapped mode.
        /// </summary>
        private IProjectManagerService _service;
        /// <summary>
        /// Indicates whether the quick info is applied on the same span it is invoked.
        /// </summary>
        private readonly bool _asstring;

        public TwigQuickInfoSource(IProjectManagerService service, ITextBuffer buffer, bool asstring = false)
            : base(buffer)
        {
            _service = service;
            _asstring = asstring;
        }

        /// <summary>
        /// Returns null when the project is not an ICommonProjectContainer. It also returns null
        /// when the function found in the project tables is not an INode.
        /// </summary>
        private static INode FunctionNode(IProject project, QualifiedName qname)
        {
            var projectContainer = project as ICommonProjectContainer;
            if (projectContainer == null)
                return null;

            var tables = projectContainer.Tables;
            return tables.GetFunction(qname) as INode;
        }

        /// <summary>
        /// Expands the name with TwigAstUtils.FullFilterName before parsing it, and keeps the
        /// result only if it is an IFunctionNode.
        /// </summary>
        private static INode GetFunctionNode(IProject project, string name)
        {
            INode res = null;
            IFunctionNode f = null;
            QualifiedName qname = QualifiedName.Parse(TwigAstUtils.FullFilterName(name), false);

            // in file or project
            res = f = FunctionNode(project, qname) as IFunctionNode;

            return res;
        }

        #region IAsyncQuickInfoSource Members

        /// <summary>
        /// Both trigger points are needed: the token is looked up in the top buffer, and the result
        /// span is created in the contained buffer.
        /// </summary>
        Task<QuickInfoItem> IAsyncQuickInfoSource.GetQuickInfoItemAsync(IAsyncQuickInfoSession session, CancellationToken cancellationToken)
        {
            SnapshotPoint? containedTriggerPoint = session.GetTriggerPoint(_buffer.CurrentSnapshot);
            SnapshotPoint? topTriggerPoint = session.GetTriggerPoint(_topBuffer.CurrentSnapshot);
            if (containedTriggerPoint.HasValue && topTriggerPoint.HasValue)
            {
                TwigToken? token = Token(topTriggerPoint.Value.Position);
                if (token.HasValue)
                {
                    // Tables must be ensured before GetNode, because the node lookup depends on
                    // them.
                    _ast.EnsureTables(_service, session.TextView);

                    INode node = _ast.GetNode(token.Value.Text, token.Value.Position);
                    if (node != null)
                    {
                        // Value throws when the token position cannot be mapped into the contained
                        // buffer.
                        ITrackingSpan span = _buffer.CurrentSnapshot.CreateTrackingSpan(MapSpanToContainedBuffer(token.Value.Position).Value, SpanTrackingMode.EdgeNegative);

                        object content = TwigQuickInfoFactory.GetContent(node, null, 0, null, null, _asstring);

                        return Task.FromResult(new QuickInfoItem(span, content));
                    }
                }
            }
            // A null item means this source offers nothing for the trigger point.
            return Task.FromResult<QuickInfoItem>(null);
        }

        /// <summary>
        /// Nothing is released here, because this class opens no resources of its own.
        /// </summary>
        void IDisposable.Dispose()
        {
        }

        #endregion IAsyncQuickInfoSource Members
    }
}
