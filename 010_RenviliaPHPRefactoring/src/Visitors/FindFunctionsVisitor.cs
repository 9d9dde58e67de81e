/*
 * Finds references to one global function in PHP code. FindReferences creates a visitor for the
 * target node, walks either the whole project or only the node's scope, and returns the collected
 * list. The visit overrides record four kinds of reference: the matching declaration, direct
 * calls, string literals whose text matches the name, and @see tags in doc blocks. Each reference
 * carries a match level, and every path except the string-literal one marks it Safe.
 */
#nullable enable

using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Refactoring.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using System;
using System.Collections.Generic;

namespace Renvilia.PHP.Refactoring.Visitors
{
    /// <summary>
    /// Provides search for call references of a global function.
    /// </summary>
    internal sealed class FindFunctionsVisitor : FindAliasedReferenceVisitor
    {
        /// <summary>
        /// Forwards to the base AddReference and passes is_aliased as its aliasedName argument.
        /// </summary>
        NodeReference AddReference(Text.Span span, ILangElement element, TypeNameMatch match, bool isDeclaration = false, bool is_aliased = false)
            => AddReference(span, element, match, isDeclaration, aliasedName: is_aliased);

        public override AliasKind AliasKind => AliasKind.Function;

        public FindFunctionsVisitor(INodeInfo node, ITypeProvider types)
            : base(node, types)
        {
        }

        /// <summary>Gathers all the references to the given node.</summary>
        /// <param name="files">File infos of the project.</param>
        /// <param name="types">Types provider.</param>
        /// <param name="node">Node whose references to find.</param>
        public static IReadOnlyList<NodeReference> FindReferences(IEnumerable<IFileInfo> files, ITypeProvider types, INodeInfo node)
        {
            var visitor = new FindFunctionsVisitor(node, types);

            // A null scope means every file in files is visited; otherwise only node.Scope inside
            // node.File is walked.
            if (node.Scope == null)
            {
                files.ForEach(visitor.VisitFileInfo);
            }
            else
            {
                visitor.VisitScope(node.Scope, node.File);
            }

            return visitor.AsList();
        }

        public override void VisitStringLiteral(StringLiteral x)
        {
            var match = ContextVisitor.StringMatches(x.Value, _qname);
            if (match != ContextVisitor.TypeNameMatch.None)
            {
                // '...'()
                var resolveKind = NodeKind.AnyMask;
                // The match is raised to Safe only if three things hold: the literal resolves to a
                // function, no element is referenced, and the target node's FunctionDecl bits
                // agree with the resolved kind. Otherwise the level returned by StringMatches is
                // kept.
                if (TryResolveSymbol(x, out var kind, out var refElement, resolveKind))
                {
                    if ((kind & NodeKind.AnyMask) == NodeKind.Function && refElement == null &&
                        (_node.NodeKind & NodeKind.FunctionDecl) == (kind & NodeKind.FunctionDecl))
                    {
                        // resolved as a function, the match is safe
                        match = ContextVisitor.TypeNameMatch.Safe;
                    }
                }

                // add reference
                AddReference(x.Span, x, match);
            }
        }

        public override void VisitFunctionDecl(FunctionDecl x)
        {
            if (x.Name.Name == _qname.Name)
            {
                // The short-name test above is only a quick filter. The declaration counts only if
                // its name, qualified by the containing namespace, equals _qname.
                var fqname = NameUtils.MakeQualifiedName(x.Name.Name, x.ContainingNamespace);
                if (fqname == _qname)
                {
                    // The true argument marks this reference as the declaration itself.
                    AddReference(x.Name.Span, x, ContextVisitor.TypeNameMatch.Safe, true);
                }
            }

            base.VisitFunctionDecl(x);
        }

        public override sealed void VisitDirectFcnCall(DirectFcnCall x)
        {
            // unwind the most right fcn call if it is called with ->(args)() syntax so the typename
            // will be correctly resolved
            while (true)
            {
                // Each call in an IsMemberOf chain of DirectFcnCall nodes is handled in turn,
                // without recursion.
                this.VisitDirectFcnCallNoRecursion(x);
                if (x.IsMemberOf is DirectFcnCall c)
                {
                    x = c;
                    continue;
                }

                break;
            }

            // After the loop, x is the innermost call of the chain, so only its first non-call
            // owner (possibly null) is visited normally.
            VisitElement(x.IsMemberOf);
        }

        private void VisitDirectFcnCallNoRecursion(DirectFcnCall x)
        {
            // Only calls with no owner expression are compared by name; the arguments below are
            // visited in either case.
            if (x.IsMemberOf == null)
            {
                // function call
                if ((_node.NodeKind & NodeKind.FunctionDecl) != 0)
                {
                    // user is interested in exact reference, we have to check full name
                    if (x.FullName.OriginalName == _qname || x.FullName.Name.QualifiedName == _qname)
                    {
                        AddReference(x.NameSpan, x, ContextVisitor.TypeNameMatch.Safe);
                    }
                }
                else if ((_node.NodeKind & NodeKind.Constant) != 0 && (
                    x.FullName.Name.QualifiedName == new QualifiedName(_qname.Name) ||
                    x.FullName.FallbackName == new QualifiedName(_qname.Name)))
                {
                    // the user does not care about namespaces - only short name colision is important here
                    // we simply add all function calls with the same short name
                    AddReference(x.NameSpan, x, ContextVisitor.TypeNameMatch.Safe);
                }
                else if (x.FullName.Name.QualifiedName == _qname ||
                         x.FullName.FallbackName == _qname)
                {
                    // The reference is flagged as aliased when the name written at the call site
                    // differs from the short part of the resolved name.
                    var fn = x.FullName.OriginalName.Name.Value;

                    AddReference(x.NameSpan, x, ContextVisitor.TypeNameMatch.Safe, is_aliased: (fn != x.FullName.Name.QualifiedName.Name.Value));
                }
            }

            // arguments:
            if (!x.CallSignature.IsEmpty)
            {
                // Arguments go through VisitActualParam, so calls nested inside arguments are
                // found too.
                foreach (var p in x.CallSignature.Parameters)
                {
                    this.VisitActualParam(p);
                }
            }
        }

        public override void VisitPHPDocBlock(IDocBlock x)
        {
            if (x == null)
            {
                return;
            }

            foreach (var docentry in x)
            {
                switch (docentry)
                {
                    case Renvilia.PHP.DocComments.Tags.SeeTag seetag:
                        if (NameUtils.ResolveSymbolName(seetag, out var clsName, out var fcnName, out var constOrVarName))
                        {
                            // Only @see targets that name a function without a class part count,
                            // so a reference in the form Class::name is skipped.
                            if (fcnName.HasValue && !clsName.HasValue && fcnName.QualifiedName == _qname)
                            {
                                // The reference uses the span of the function name inside the tag
                                // but is attached to the whole doc block.
                                AddReference(fcnName.Span, x, ContextVisitor.TypeNameMatch.Safe);
                                // This break leaves only the switch, so later entries of the same
                                // doc block are still checked.
                                break;
                            }
                        }
                        break;
                }
            }
        }
    }
}
