/*
 * Completion items for string array keys and for doc-block tags. The base key item shows and
 * inserts the key wrapped in single quotes. Two subclasses compute its type and summary on each
 * read, one from a well-known array variable provider and one from a global variable node. The tag
 * item inserts either '@' plus the tag name or a snippet's plain text, and it is offered in every
 * context.
 */
using Renvilia.PHP.ControlFlow.Nodes;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using Renvilia.Text.Snippets;
using System;
using System.Diagnostics;
using System.Linq;

namespace Renvilia.PHP.CodeSense.Tables.Implementation
{
    /// <summary>
    /// Completion item displayed for an array string key.
    /// 
    /// E.g. `table[KEY]`
    /// </summary>
    internal partial class ArrayKeyNode : INode, INodeWithCompletionText, INodeWithTypeString
    {
        readonly TypeRefElementKey _key;
        public virtual string TypeString { get; }

        public ArrayKeyNode(TypeRefElementKey key, string type)
        {
            _key = key;
            TypeString = type;
        }

        /// <summary>
        /// The key without quotes.
        /// </summary>
        public string Key => _key.StringKey;

        #region INode

        /// <summary>
        /// Name and Replacement are the same quoted text, so key foo gives 'foo'.
        /// </summary>
        public string Name => Replacement;

        public NodeKind Kind => NodeKind.VariableKey;

        public virtual string Summary => null;

        #endregion

        public string Replacement => $"'{Key}'";

        public Span ReplacementSpan => Span.Invalid;
    }

    /// <summary>
    /// Additional information provided by an array key completion item providing information about server variable string key.
    /// </summary>
    internal class ServerVarArrayKeyNode : ArrayKeyNode
    {
        readonly IWellKnownArrayVariableProvider _server_variable;

        /// <summary>
        /// The string name becomes the base key through conversion, and the null type is never read
        /// because TypeString is overridden.
        /// </summary>
        public ServerVarArrayKeyNode(IWellKnownArrayVariableProvider server_variable, string name) : base(name, null)
        {
            _server_variable = server_variable;
        }

        public override string TypeString
        {
            get
            {
                // Falls back to the name of the mixed type when the provider has no entry type for
                // the key.
                return _server_variable.TryGetEntryType(Key, out var type) ? type : QualifiedName.Mixed.Name.Value;
            }
        }

        public override string Summary
        {
            get
            {
                // Builds markdown with CRLF line ends: a php code block with $name['key']: type,
                // followed by the provider's description, or an empty line when there is none.
                return $"```php\r\n${_server_variable.VariableName.Value}['{Key}']: {this.TypeString}\r\n```\r\n{(_server_variable.TryGetEntryDescription(Key, out var descr) ? descr : null)}\r\n";
            }
        }
    }

    /// <summary>
    /// Additional information provided by an array key completion item from <see cref="GlobalsVar"/>.
    /// </summary>
    internal class GlobalsVarArrayKeyNode : ArrayKeyNode
    {
        readonly IVariableNode _globalvar;
        /// <summary>
        /// The global variable's name is used as the array key.
        /// </summary>
        public GlobalsVarArrayKeyNode(IVariableNode globalvar) : base(globalvar.Name, null)
        {
            _globalvar = globalvar;
        }

        public override string Summary => $"\r\n```php\r\n$GLOBALS['{this.Key}']: {this.TypeString}\r\n```\r\n\r\n{_globalvar.Summary}\r\n";

        public override string TypeString
        {
            get
            {
                // A new TypeRefContext is built on each read to hold the variable's expected type,
                // which is then formatted as a full PHP type string.
                var ctx = new TypeRefContext();
                var t = _globalvar.GetExpectedType(ctx, null, declared: false);
                return ctx.ToString(t, false, false, false, TypeRefContext.NullTypeSyntax.Prefix, null, TypeRefContext.QualifiedNameToStringType.FullPHPTypeString, 3);
            }
        }
    }

    [DebuggerDisplay("{" + nameof(Name) + ",nq}")]
    internal sealed class DocTagKeywordNode : INode, INodeWithSnippet, IKeywordNode
    {
        #region INode

        public string Name { get; }

        public string Summary => null;

        public NodeKind Kind => NodeKind.Tag;

        #endregion

        /// <summary>
        /// <see cref="SnippetDefinition"/> to be executed instead of node's <see cref="Name"/>.
        /// </summary>
        public SnippetDefinition Snippet { get; }

        /// <summary>
        /// Initializes doc-block tag keyword node.
        /// </summary>
        /// <param name="tag">Tag name.</param>
        /// <param name="snippet">Optional. Snippet instead of text in <paramref name="tag"/>.</param>
        public DocTagKeywordNode(string tag, SnippetDefinition snippet = default(SnippetDefinition))
        {
            if (tag == null)
                throw new ArgumentNullException(nameof(tag));

            // Without a snippet the name is '@' plus the tag, so 'param' gives '@param'; with a
            // snippet it is the snippet's plain text.
            var name = snippet.IsEmpty ? string.Format("{0}{1}", '@', tag) : snippet.GetPlainText(true);

            this.Name = name;
            this.Snippet = snippet;
        }

        #region IKeywordNode

        /// <summary>
        /// Doc tags are offered whatever the routine or type context.
        /// </summary>
        bool IKeywordNode.IsApplicableIn(Syntax.Ast.IAstNode routine, Syntax.Ast.TypeDecl typeCtx) => true;

        #endregion
    }
}
