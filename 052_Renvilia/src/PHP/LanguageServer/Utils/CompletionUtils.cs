/*
 * Turns code-sense nodes offered at the caret into LSP completion items. GetNodeCompletion sets
 * the label and kind. NodeSpecific then tunes sort text, filter text and label details by node
 * type, picks the inserted text through HandleCompletionText, and lets HandleDeprecated tag the
 * item or reset it to default. HandleCompletionText relies on HasCompletionText, which tries
 * sources in a fixed order: a node snippet, explicit replacement text, the remaining qualified
 * name, and finally a parentheses snippet from ParenthesesSnippet. The Use and PHPDoc variants
 * post-process the common result, and flags on the context switch each optional step on or off.
 */
using System;
using System.Collections.Generic;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.CodeSense.Completion;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.CodeSense;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.LSP.Text;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using Renvilia.Text.Snippets;
using PHP.VisualStudio.Language.Nodes.Helpers;
using Range = Renvilia.LanguageServer.Protocol.Range;
using Span = Renvilia.PHP.Text.Span;

namespace Renvilia.PHP.LanguageServer.Utils
{
    internal static class CompletionUtils
    {
        public static CompletionItem GetNodeCompletion(this PhpCompletionContext context, NodeItem node)
        {
            // Plain text is the starting format; HandleCompletionText switches it to Snippet when
            // it builds a snippet.
            var item = new CompletionItem()
            {
                Label = node.DisplayText,
                Kind = node.Node.GetNodeKind(),
                InsertTextFormat = InsertTextFormat.PlainText,
            };

            NodeSpecific(ref item, ref node, context);

            return item;
        }

        public static CompletionItem GetNodeCompletion_Use(this PhpCompletionContext context, NodeItem node)
        {
            var item = context.GetNodeCompletion(node);

            // only for items with NodeKind
            if (item.Kind != 0 && node.Node is INodeWithQualifiedName nfqn)
            {
                // A deprecated item hidden by HandleDeprecated comes back as default with Kind 0,
                // which the check above screens out. For a use clause, filtering runs on the full
                // qualified name (e.g. Foo\Bar\Baz) so typed namespace parts match, while sorting
                // uses only the last name segment.
                item._FilterTextSuffix = "\\";
                item.FilterText = nfqn.QualifiedName.ToString();
                item.SortText = nfqn.QualifiedName.Name.Value;
            }

            return item;
        }

        public static CompletionItem GetNodeCompletion_PHPDoc(this PhpCompletionContext context, NodeItem node)
        {
            var item = context.GetNodeCompletion(node);

            // only for items with NodeKind
            if (item.Kind != 0 && node.DisplayText[0] == '@')
            {
                // Tag items such as @param are rewritten only when the typed name has a known
                // range in the source.
                var nameRange = context.NameRangeInSource;
                if (nameRange.HasValue)
                {
                    var r = nameRange.Value;
                    // The tag name is looked up without its '@'. A known tag expands to a TextMate
                    // snippet over the typed range; any other tag is replaced by its display text
                    // as plain text.
                    if (PHPDocTagsHelper.TryGetTagSnippet(node.DisplayText.AsSpan(1), out var snippetDefinition))
                    {
                        item.TextEdit = new TextEdit(r, snippetDefinition.GetTexMateSnippet());
                        // TextEditText is cleared because the TextEdit now carries the inserted
                        // text.
                        item.TextEditText = null;
                        item.InsertTextFormat = InsertTextFormat.Snippet;
                    }
                    else
                    {
                        item.TextEdit = new TextEdit(r, node.DisplayText);
                        item.TextEditText = null;
                    }
                }
            }

            return item;
        }

        /// <summary>
        /// Applies kind-specific sort, filter and label settings, then decides the inserted text.
        /// Static members get their name plus a ':' suffix, and quoted names in a namespace use
        /// typed as '' or "" are inserted verbatim. Everything else goes through
        /// HandleCompletionText, and deprecation is handled last so it can overwrite the whole
        /// item.
        /// </summary>
        private static void NodeSpecific(ref CompletionItem item, ref NodeItem node, PhpCompletionContext context)
        {
            char ch = node.DisplayText[0];

            if (ch == '$')
            {
                // Variables are shown with their '$' but sorted by the bare name; the cast expects
                // every '$' node to implement IHasName.
                string name = ((IHasName)node.Node).Name;

                item.TextEditText = node.DisplayText;
                item.SortText = name;

                // When the user has not typed the '$', filtering on the bare name lets 'fo' match
                // '$foo'.
                if (!context.IsDollarPrefixed)
                {
                    item.FilterText = name;
                }
            }
            else if (node.Node is INodeWithQualifiedName nodeWithNamespace)
            {
                // Members, imported aliases and names already imported in the current naming
                // context get sort prefix '1' ('9' when the display text starts with '_') and no
                // filter suffix.
                if ((context.Usage & NodeUsage.IsTypeMember) != 0 || (node.DisplayFlags & NodeItem.Flags.ImportedAlias) != 0 || context.NamingContextLookup.IsImportedInNaming(node.Node))
                {
                    item._sortTextPrefix = (ch == '_' ? "9" : "1");
                    item._FilterTextSuffix = null;
                }
                else if (node.Node is not IAliasedNode)
                {
                    // Names that are not imported get prefix '2' when they have no namespace and
                    // '3' when they do, each with its own filter suffix. Aliased nodes that are
                    // not imported keep the defaults.
                    if (nodeWithNamespace.QualifiedName.IsSimpleName)
                    {
                        item._sortTextPrefix = "2";
                        item._FilterTextSuffix = "?";
                    }
                    else
                    {
                        item._sortTextPrefix = "3";
                        item._FilterTextSuffix = "!//";
                    }
                }

                // A function signature detail takes precedence. The namespace detail is shown only
                // when its flag is on and the name has at least one namespace segment.
                if ((context._flags & CompletionFlags.EnableFunctionSignature) != 0 &&
                    node.Node is IFunctionNode funcNode)
                {
                    item.LabelDetails = item.LabelDetails.With(
                        global::PHP.VisualStudio.Language.Nodes.Helpers.FunctionHelpers.HeaderString(funcNode, false, TypeHintKind.Declared, TypeHintKind.Declared, true, true, true, PhpMemberAttributes.None, false, false, false, true, int.MaxValue, null, TypeRefContext.QualifiedNameToStringType.Normal, null),
                        null);
                }
                else if ((context._flags & CompletionFlags.EnableNamespaceLabel) != 0 &&
                    nodeWithNamespace.QualifiedName.Namespaces is var ns &&
                    ns.Length != 0)
                {
                    item.LabelDetails = item.LabelDetails.With(ns);
                }
            }

            // Static members insert just their name and leave continuation to the suffix,
            // bypassing snippets and FQN text.
            if (node.Node.Kind == NodeKind.STATIC_MEMBER)
            {
                item.TextEditText = ((IHasName)node.Node).Name;
                item._TextEditSuffix = ":"; // will continue: Name::
            }
            else if (context.Usage == NodeUsage.NamespaceUse && ((IHasName)node.Node).Name[0] == '\'' &&
                (((INodeInfo)context).ElementName == "''" || ((INodeInfo)context).ElementName == "\"\""))
            {
                item.TextEditText = ((IHasName)node.Node).Name; // use apostrophe
            }
            else
            {
                HandleCompletionText(ref item, node, context);
            }

            // Must run last: when deprecated items are hidden, it replaces the item with default
            // and discards everything set above.
            HandleDeprecated(ref item, ref node, context);
        }

        // Actual span of text to replace on edit
        internal static void HandleCompletionText(ref CompletionItem item, NodeItem node, PhpCompletionContext context)
        {
            // determine text to replace on node Insert
            if (HasCompletionText(node.Node, node.DisplayFlags, context, out var text, out var replaceRange, out var format, out var isEditSuffix))
            {
                // Parentheses-only snippets from HasCompletionText are stored as an edit suffix
                // instead of replacing the text or range.
                if (isEditSuffix)
                {
                    item._TextEditSuffix = text;
                }
                else
                {
                    // Without a node-specific range, the typed name's range is replaced; without
                    // node text, the label is inserted.
                    replaceRange ??= context.NameRangeInSource;
                    text ??= item.Label;

                    // A TextEdit is produced only when some range is known. Otherwise the text
                    // goes to TextEditText and any earlier TextEdit is dropped.
                    if ((replaceRange != null || !char.IsLetter(text[0])) && replaceRange is Range rangeValue)
                    {
                        item.TextEdit = new TextEdit(rangeValue, text);
                        item.TextEditText = null;
                    }
                    else
                    {
                        item.TextEdit = null;
                        item.TextEditText = text;
                    }
                }

                // Format is applied in both branches, so a suffix snippet also marks the item as a
                // snippet.
                item.InsertTextFormat = format;
            }
        }

        /// <summary>
        /// Updates tags property of the <paramref name="item"/> if the Node <paramref name="node"/> is Deprecated.
        /// Resets the item to its default value when deprecated items are not shown.
        /// </summary>
        /// <param name="item">The completion item.</param>
        /// <param name="node">The completion node info.</param>
        /// <param name="context">The completion context.</param>
        /// <returns><c>true</c> if the node is deprecated.</returns>
        /// <remarks>Performed on intellisense completion.</remarks>
        private static bool HandleDeprecated(ref CompletionItem item, ref NodeItem node, PhpCompletionContext context)
        {
            if (node.Node.IsDeprecated(context.ContainingProject.Environment, out _, out _, out _))
            {
                if ((context._flags & CompletionFlags.ShowDeprecated) == 0)
                {
                    item = default;  // exclude the item from results
                    return true;
                }
                if ((context._flags & CompletionFlags.StrikethroughDeprecated) != 0)
                {
                    item.Tags = CompletionItemTagHelpers.DeprecatedTag;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Maps node kind flags to an LSP completion kind. Checks run in a fixed order, so a node
        /// carrying several flags takes the first match: function, type, variable-like, constant,
        /// keyword, reference, namespace, then Text.
        /// </summary>
        public static CompletionItemKind GetNodeKind(this INode node)
        {
            NodeKind kind = node.Kind;
            if ((kind & NodeKind.Function) != 0)
            {
                return node is IMethodNode
                    ? CompletionItemKind.Method
                    : CompletionItemKind.Function;
            }
            if ((kind & NodeKind.Type) != 0 && node is ITypeNode type)
            {
                // Aliased types show as Unit. Other types are Class or Interface, and any
                // remaining type falls to Struct.
                return
                    type is IAliasedTypeNode ? CompletionItemKind.Unit :
                    type.IsClass ? CompletionItemKind.Class : type.IsInterface ? CompletionItemKind.Interface : CompletionItemKind.Struct;
            }
            if ((kind & (NodeKind.LocalVariable | NodeKind.Parameter | NodeKind.GlobalVariable)) != 0)
            {
                // A variable-like node that also carries the Member flag is reported as Field.
                return (kind & NodeKind.Member) != 0 ? CompletionItemKind.Field : CompletionItemKind.Variable;
            }
            if ((kind & NodeKind.Constant) != 0)
            {
                return CompletionItemKind.Constant;
            }
            if ((kind & NodeKind.Keyword) != 0)
            {
                return CompletionItemKind.Keyword;
            }
            if ((kind & NodeKind.Reference) != 0)
            {
                return CompletionItemKind.Reference;
            }
            if ((node.Kind & NodeKind.Namespace) != 0)
            {
                return CompletionItemKind.Module;
            }
            return CompletionItemKind.Text;
        }

        /// <summary>
        /// Chooses what to insert, trying sources in priority order and stopping at the first that
        /// yields something. On true, text may still be null when only a replace range was found;
        /// HandleCompletionText then fills it from the label.
        /// </summary>
        private static bool HasCompletionText(INode node, NodeItem.Flags flags, PhpCompletionContext context, out string text, out Range? replaceRange, out InsertTextFormat format, out bool isEditSuffix)
        {
            text = null;
            replaceRange = null;
            format = default;
            isEditSuffix = false;

            // 1. Try specifiec snippet
            if (node is INodeWithSnippet nodeSnippet)
            {
                // An empty snippet falls through to the next source.
                text = nodeSnippet.Snippet.GetTexMateSnippet();
                if (!string.IsNullOrEmpty(text))
                {
                    format = InsertTextFormat.Snippet;
                    return true;
                }
            }

            // 2. Try CompletionText
            if (node is INodeWithCompletionText nodeText)
            {
                Span replaceSpan = nodeText.ReplacementSpan;
                if (replaceSpan.IsValid)
                {
                    // The node span is mapped from the projected buffer to source-document
                    // coordinates; an invalid span leaves the range null.
                    replaceRange = context.Projection.MapToSourceDocumentRange(replaceSpan, true);
                }

                text = nodeText.Replacement;
                format = InsertTextFormat.PlainText;

                // Either a replacement text or a range alone is enough to count as a result.
                if (text != null || replaceRange != null)
                {
                    return true;
                }
            }

            // 3. Try FQN => {f_fqn}
            if ((flags & NodeItem.Flags.AllowFQN) != 0 && node is INodeWithQualifiedName qualifiedName)
            {
                // With AllowFQN, the text is the qualified name minus the namespaces already
                // typed, and a parentheses snippet may be appended. This branch always returns
                // true.
                text = RemainingFqnTextAfterNamespace(context, qualifiedName.QualifiedName);
                format = InsertTextFormat.PlainText;

                if (ShouldAddParentheses(node, context))
                {
                    text += ParenthesesSnippet(node, context);
                    format = InsertTextFormat.Snippet;
                    isEditSuffix = false;
                }

                return true;
            }

            // 4. Try Parentheses => {name}()
            if (ShouldAddParentheses(node, context))
            {
                // Only the parentheses are produced here; isEditSuffix makes the caller store them
                // in _TextEditSuffix.
                text = ParenthesesSnippet(node, context);
                format = InsertTextFormat.Snippet;
                isEditSuffix = true;

                return text != null;
            }

            return false;
        }

        /// <summary>
        /// Counts '\' separators in the typed element name, ignoring a leading one, and drops that
        /// many namespace segments from the front. E.g. typed "Foo\Ba" (one separator) with
        /// Foo\Bar\Baz gives "Bar\Baz", and "\Foo\Ba" also counts as one. When at least as many
        /// separators as namespaces are typed, only "Baz" is returned.
        /// </summary>
        private static string RemainingFqnTextAfterNamespace(ICodeSenseNodeInfo context, QualifiedName nfq)
        {
            // find number of namespaces in typed text
            string statusBarText = context.ElementName;
            int typedNsCount = 0;
            for (int i = 0; i < statusBarText.Length; i++)
            {
                if (statusBarText[i] == '\\' && i != 0)
                    typedNsCount++;
            }

            // prepare selected namespace completion
            var ns = nfq.Namespaces;
            if (typedNsCount < ns.Length)
            {
                var sb = StringBuilderPool.Allocate();
                for (int i = typedNsCount; i < ns.Length; i++)
                {
                    sb.Append(ns[i].Value);
                    sb.Append('\\');
                }
                sb.Append(nfq.Name.Value);
                return sb.GetStringAndFree();
            }
            else
            {
                return nfq.Name.Value;
            }
        }

        /// <summary>
        /// Parentheses are considered only when InsertParentheses is enabled. The switch compares
        /// the exact kind value, so every other kind gets none.
        /// </summary>
        private static bool ShouldAddParentheses(INode node, PhpCompletionContext context)
        {
            if ((context._flags & CompletionFlags.InsertParentheses) != 0)
            {
                switch (node.Kind)
                {
                    case NodeKind.Type:
                        // A type gets parentheses only when the usage includes 'new'.
                        return (context.Usage & NodeUsage.New) == NodeUsage.New;

                    case NodeKind.Function:
                        // no for simple functions listed in 'dict'
                        switch (context.Usage)
                        {
                            case NodeUsage.Use: // Namespace function or const
                            case NodeUsage.Include:
                            case NodeUsage.Require:
                                return false;
                        }
                        // Unqualified names in s_noParenFunctions, such as echo or exit, are PHP
                        // language constructs and get no parentheses.
                        if (node is INodeWithQualifiedName nfq)
                            if (nfq.QualifiedName.IsSimpleName && s_noParenFunctions.Contains(nfq.QualifiedName.Name))
                                return false;
                        return true;

                    case NodeKind.Method:
                        // Methods get parentheses except in an inherits context.
                        return context.Usage != NodeUsage.Inherits;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds the call-parentheses snippet. Functions with parameters get either one
        /// placeholder per parameter or '($0)' with the cursor inside. Types use their resolved
        /// constructor's snippet. Anything else gets '()$0', which puts the cursor after the
        /// parentheses.
        /// </summary>
        private static string ParenthesesSnippet(INode node, PhpCompletionContext context)
        {
            if (node is IFunctionNode f)
            {
                // Scratch buffer for placeholder text: a name fits when its length plus two is at
                // most 16, i.e. up to 14 characters.
                Span<char> parameterName = stackalloc char[16];
                var count = f.ParamsCount;
                if (count != 0)
                {
                    if ((context._flags & (CompletionFlags.InsertParametersSnippet)) == CompletionFlags.InsertParametersSnippet)
                    {
                        var builder = ObjectPools.SnippetBuilder.Allocate();

                        builder.Add("(");

                        for (int i = 0; i < count; i++)
                        {
                            if (i > 0)
                            {
                                builder.Add(", ");
                            }

                            var argname = f.GetParameterName(i);
                            if (parameterName.Length >= argname.Length + 2)
                            {
                                var span = parameterName.Slice(0, 2 + argname.Length);
                                // The dollar is written escaped as \$ so the TextMate snippet does
                                // not read it as a variable.
                                span[0] = '\\';
                                span[1] = '$';
                                argname.AsSpan().CopyTo(span.Slice(2));
                                builder.AddPlaceholder(span);
                            }
                            else
                            {
                                // Longer names are built as a heap string instead.
                                builder.AddPlaceholder("$" + argname);
                            }
                        }

                        builder.Add(")");
                        // For foo($a, $b) this gives '(' then placeholders for $a and $b separated
                        // by ', ', then ')' and a final tab stop after it.
                        builder.AddTabStop();

                        return ObjectPools.GetTexMateSnippetAndFree(builder);
                    }
                    else
                    {
                        return "($0)";
                    }
                }
            }
            else if (node is ITypeNode type)
            {
                // For a class, parameters come from its constructor, resolved through the
                // project's class graph. A merged function with several declarations uses the
                // first one.
                var predefinedClassGraph = context.ContainingProject.GetClassRefGraph();
                var constructor = predefinedClassGraph[type].ResolveConstructor();
                if (constructor.HasValue)
                {
                    var constructorNode = MergedTableNode<MergedFunction, ITableFunction>.IsMerged(constructor.Member, out var declarations)
                        ? declarations[0] as INode
                        : constructor.Member as INode;

                    // Recurses with the constructor node; a type without a resolvable constructor
                    // falls through to the default '()$0'.
                    return ParenthesesSnippet(constructorNode, context);
                }
            }

            return "()$0";
        }

        /// <summary>
        /// Compared by Name, and consulted only for unqualified function names.
        /// </summary>
        private static readonly HashSet<Name> s_noParenFunctions = new HashSet<Name>()
        {
            new Name("echo"), new Name("require"), new Name("require_once"), new Name("include"),
            new Name("include_once"), new Name("die"), new Name("exit"), new Name("array"),
        };
    }
}
