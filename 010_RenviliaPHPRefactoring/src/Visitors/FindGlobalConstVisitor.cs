/*
 * Collects source locations that refer to one global constant: const declarations, calls that
 * carry constant info such as define(), constant uses in code, magic constants, null/false
 * pseudo-types in type lists and names inside PHPDoc type strings. FindReferences builds one
 * visitor and walks either all given files or only the node's scope. Each Visit override compares
 * what it meets with the target's qualified name and node kind, both held by the base class as
 * _qname and _node, and records a match as Safe or Possible. For PHPDoc, the visitor passes itself
 * as the factory to TypeNameParser, so the parser calls back into Type and EvaluateCondition while
 * _current_phpdoc holds the doc block being parsed. Every factory method returns 0 and its result
 * is not used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Refactoring.Helpers;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.Parser;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using static Renvilia.PHP.ControlFlow.NameUtils;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;

namespace Renvilia.PHP.Refactoring.Visitors
{
    /// <summary>
    /// Matches are recorded through the base AddReference; the base class supplies _qname and
    /// _node, and the alias kind below makes names resolve as constant aliases.
    /// </summary>
    internal sealed class FindGlobalConstVisitor : FindAliasedReferenceVisitor, ITypeNameFactory<int, Span>
    {
        /// <summary>A define() call is a declaration only where it is declared here; a reference matched by its qualified name is marked aliased, and the matching text becomes its name.</summary>
        NodeReference AddReference(Span span, ILangElement element, TypeNameMatch match, bool isDefine, bool isDeclaredHere, bool isMatchedQName = false, string optMatchingText = null)
            => AddReference(span, element, match, isDefine || isDeclaredHere, aliasedName: isMatchedQName, name: optMatchingText);

        public override AliasKind AliasKind { get { return AliasKind.Constant; } }

        public FindGlobalConstVisitor(INodeInfo node, ITypeProvider types)
            : base(node, types)
        {
            // A null node is rejected here, after the base constructor has already been given it.
            Contract.ThrowIfNull(node);
        }

        public static IReadOnlyList<NodeReference> FindReferences(IEnumerable<IFileInfo> files, ITypeProvider types, INodeInfo node)
        {
            var visitor = new FindGlobalConstVisitor(node, types);

            // Without a scope the constant may be used anywhere, so every file is visited; with a
            // scope, only that scope inside the node's own file is walked.
            if (node.Scope == null)
            {
                EnumerableUtils.ForEach(files, visitor.VisitFileInfo);
            }
            else
            {
                visitor.VisitScope(node.Scope, node.File);
            }

            return visitor.AsList();
        }

        public sealed override void VisitDirectFcnCall(DirectFcnCall x)
        {
            // Walks a chain of calls made on call results in a loop rather than by recursion. Each
            // pass handles one call and its arguments, then moves to the DirectFcnCall it is
            // member of. The first IsMemberOf that is not a DirectFcnCall ends the loop and is
            // visited normally.
            while (true)
            {
                VisitDirectFcnCallNoRecursion(x);

                // recursion support:
                if (!x.CallSignature.IsEmpty)
                {
                    foreach (var y in x.CallSignature.Parameters) VisitActualParam(y);
                }
                var calls = x.IsMemberOf as DirectFcnCall;
                if (calls == null) break;
                x = calls;
            }
            VisitElement(x.IsMemberOf);
        }

        /// <summary>
        /// Visits the function call without visiting its parameters and qualifiers - used for recursion support.
        /// </summary>
        /// <param name="x"></param>
        void VisitDirectFcnCallNoRecursion(DirectFcnCall x)
        {
            // Constant info is taken from the call itself; only calls whose info is a global
            // constant declaration are considered.
            var constInfo = AstUtils.GetConstInfo(x);
            if (constInfo != null && constInfo.NodeType == Renvilia.PHP.Nodes.NodeKind.GlobalConstantDecl)
            {
                // A cheap case-insensitive suffix test on the simple name runs before the full
                // parse. For target NS\FOO, both ns\FOO and BARFOO pass here, and the exact
                // comparison below separates them.
                if (constInfo.Name.EndsWith(_qname.Name.Value, StringComparison.InvariantCultureIgnoreCase))
                {
                    var qname = QualifiedName.Parse(constInfo.Name, false);

                    // An exact name match counts as Safe, but not when the target's node kind
                    // includes GlobalConstUse; in that case only the branch below can match.
                    if (qname == _qname && ((_node.NodeKind & Renvilia.PHP.Nodes.NodeKind.GlobalConstUse) == 0))
                    {
                        var span = constInfo.Span;

                        // add a match:
                        var replacement = new GlobalConstUse(constInfo.Span, new TranslatedQualifiedName(qname, constInfo.Span)) { ContainingElement = x };
                        // The call counts as a declaration only when the called function's simple
                        // name is exactly "define", compared case-sensitively.
                        AddReference(span, replacement, ContextVisitor.TypeNameMatch.Safe, isDefine: false, isDeclaredHere: x.FullName.Name.QualifiedName.Name.Value == "define");
                    }
                    else if (qname.IsSimpleName && ((_node.NodeKind & Renvilia.PHP.Nodes.NodeKind.PseudoConstUse) != 0))
                    {

                        if (qname == new QualifiedName(_qname.Name)//_qname is not_known_qualified_Name need to check if they the same in global Name notation
                            )
                        {
                            var span = constInfo.Span;

                            // add a match:
                            var replacement = new GlobalConstUse(constInfo.Span, new TranslatedQualifiedName(qname, constInfo.Span)) { ContainingElement = x };
                            AddReference(span, replacement, ContextVisitor.TypeNameMatch.Possible, isDefine: false, isDeclaredHere: x.FullName.Name.QualifiedName.Name.Value == "define");
                        }
                    }
                }
            }
        }

        public override void VisitGlobalConstUse(GlobalConstUse x)
        {
            var fname = x.FullName;

            // Find globalconst def for global const
            if ((_node.NodeKind & Renvilia.PHP.Nodes.NodeKind.GlobalConstUse) != 0)
            {
                if (fname.OriginalName.IsSimpleName && fname.OriginalName.IsFullyQualifiedName == false && fname.OriginalName.Name == _qname.Name)
                {
                    AddReference(x.Span, x, ContextVisitor.TypeNameMatch.Safe, isDefine: false, isDeclaredHere: false);
                }
            }
            else
            {
                // match original name (might be fully resolved or fallback):
                if (fname.Name == _qname)
                {
                    AddReference(x.Span, x, ContextVisitor.TypeNameMatch.Safe, isDefine: false, isDeclaredHere: false, isMatchedQName: fname.OriginalName.Name.Value != _qname.Name.Value);
                }
                // match original simple name:
                else if ((_node.NodeKind & Renvilia.PHP.Nodes.NodeKind.PseudoConstUse) != 0 && fname.OriginalName.IsSimpleName && fname.OriginalName.Name == _qname.Name)
                {
                    if (fname.OriginalName.Name.Value == _qname.Name.Value)
                    {
                        AddReference(x.Span, x, ContextVisitor.TypeNameMatch.Possible, isDefine: false, isDeclaredHere: false);
                    }
                }
                // match fallback name
                else if (fname.FallbackName == _qname)
                {
                    AddReference(x.Span, x, ContextVisitor.TypeNameMatch.Possible, isDefine: false, isDeclaredHere: false);
                }
            }
    
        }


        public override void VisitGlobalConstantDecl(GlobalConstantDecl x)
        {
            // The declared name is joined with its namespace, so const FOO inside namespace NS
            // yields NS\FOO. That name is compared with the target as an exact, case-sensitive
            // string.
            var qname = NameUtils.MakeQualifiedName(new Name(x.Name.Value), x.ContainingNamespace);

            if (String.Equals(qname.ToString(), _qname.ToString(), StringComparison.Ordinal))
            {
                AddReference(x.NameSpan, x, ContextVisitor.TypeNameMatch.Safe, isDefine: false, isDeclaredHere: true);
            }

            base.VisitGlobalConstantDecl(x);
        }


        public override void VisitPseudoConstUse(PseudoConstUse x)
        {
            //Defined magic constants
            if (_qname.IsSimpleName)
            {
                if ((_qname.Name.Value.StartsWith("__")))
                {
                    if ((_qname.Name.Value.EndsWith("__")))
                    {
                        // The use's Type value is put in that form; a value named Line would give
                        // "__LINE__", which is then compared with the target ignoring case.
                        var typeStr = "__" + x.Type.ToString().ToUpperInvariant() + "__";

                        if ((string.Equals(typeStr, _qname.Name.Value, StringComparison.OrdinalIgnoreCase)))
                        {
                            AddReference(x.Span, x, ContextVisitor.TypeNameMatch.Safe, isDefine: false, isDeclaredHere: false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Union type lists such as int|null or string|false may hold the pseudo-types null and
        /// false. These count as references to a simple target named null or false, ignoring case;
        /// other members of the list are not checked here.
        /// </summary>
        public override void VisitMultipleTypeRef(MultipleTypeRef x)
        {
            foreach (var item in x.MultipleTypes)
            {
                if (item.IsNullPseudoType())//Only for global null
                {
                    if (_qname.IsSimpleName)
                    {
                        if ((string.Equals(_qname.Name.Value, "null", StringComparison.OrdinalIgnoreCase)))
                        {
                            AddReference(item.Span, item, ContextVisitor.TypeNameMatch.Safe, isDefine: false, isDeclaredHere: false);
                        }
                    }
                }
                else if (item.IsFalsePseudoType())//Only for global false
                {
                    if (_qname.IsSimpleName)
                    {
                        if ((string.Equals(_qname.Name.Value, "false", StringComparison.OrdinalIgnoreCase)))
                        {
                            AddReference(item.Span, item, ContextVisitor.TypeNameMatch.Safe, isDefine: false, isDeclaredHere: false);
                        }
                    }
                }
            }

        }


        public override void VisitPHPDocBlock(IDocBlock x)
        {
            // Only TypeVarDescTag entries supply type strings searched here; other doc tags are
            // passed over.
            foreach (var entry in x)
            {
                if (entry is Renvilia.PHP.DocComments.Tags.TypeVarDescTag tagt)
                {
                    VisitTypeNames(x, tagt.TypeName, tagt.TypeNameSpan);
                }
            }
        }

        private void VisitTypeNames(IDocBlock x, string tname, Span tspan)
        {
            // Empty type text or an empty span leaves nothing to map back into the file, so
            // parsing is skipped.
            if (string.IsNullOrEmpty(tname) || tspan.Length <= 0)
            {
                return;
            }

            // This must be set before parsing, because the factory callbacks report this doc block
            // as the element and VisitIdentifier resolves names against it.
            _current_phpdoc = x;

            //Visitor is used
            TypeNameParser.Parse<int, Span>(tname.AsSpan(), this, tspan, out _);//return value can emit failure (when string is not correctly formatted)
        }


        /// <summary>
        /// Reached from EvaluateCondition. It skips empty text, $variables and template type names
        /// declared in the current doc block. A name that is not fully qualified is resolved as a
        /// constant through the block's aliases and namespace, and the result is compared with the
        /// target.
        /// </summary>
        private void VisitIdentifier(ReadOnlySpan<char> identifier, Span identifier_span)
        {
            if (identifier.Length > 0)
            {
                if (identifier[0] != '$')
                {
                    if (_current_phpdoc == null || !TemplateTypeHelpers.TryGetTemplateVar(_current_phpdoc, new Name(identifier.ToString()), out var foundTemplateType))
                    {
                        var qname = QualifiedName.Parse(identifier, false);

                        if (!qname.IsFullyQualifiedName)
                        {
                            var nmctx = _current_phpdoc.GetNamingContext();
                            qname = QualifiedName.TranslateAlias(qname, AliasKind.Constant, nmctx?.Aliases, nmctx?.CurrentNamespace);
                        }

                        if (qname == _qname)
                        {
                            // The doc block is the element, and the resolved name text is passed
                            // as the reference's name.
                            AddReference(identifier_span, _current_phpdoc, ContextVisitor.TypeNameMatch.Safe, isDefine: false, isDeclaredHere: false, isMatchedQName: false, optMatchingText: qname.ToString());
                        }
                    }
                }
            }
        }

        #region ITypeNameFactory<int, Span> Members

        /// <summary>
        /// Called for each type identifier in a doc type string. Only null and false are checked,
        /// since they may be constants, and they match only a simple target of the same name,
        /// ignoring case.
        /// </summary>
        int ITypeNameFactory<int, Span>.Type(Span offset, Span identifier_span, ReadOnlySpan<char> identifier, int[] arguments)
        {
            //Null and False may be loose typed constants
            if (MemoryExtensions.Equals(identifier, "null".AsSpan(), StringComparison.OrdinalIgnoreCase) || MemoryExtensions.Equals(identifier, "false".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                if (_qname.IsSimpleName)
                {
                    if ((MemoryExtensions.Equals(identifier, _qname.Name.Value.AsSpan(), StringComparison.OrdinalIgnoreCase)))
                    {
                        // identifier_span is relative to the type string, so it is shifted by
                        // offset.Start into file coordinates. With offset 120 and an identifier at
                        // 5 of length 4, this gives Span(125, 4).
                        var idspan = new Span(offset.Start + identifier_span.Start, identifier_span.Length);
                        AddReference(idspan, _current_phpdoc, ContextVisitor.TypeNameMatch.Safe, isDefine: false, isDeclaredHere: false);
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// VisitTypeNames discards the parse result, so these shapes return 0 and only the
        /// callbacks with side effects matter.
        /// </summary>
        int ITypeNameFactory<int, Span>.Callable(Span arg, Span span, ReadOnlySpan<char> identifier, NameElementPair<int>[] arguments, int returns) => 0;
        int ITypeNameFactory<int, Span>.Array(Span arg, Span span, int element) => 0;
        int ITypeNameFactory<int, Span>.StructuredArray(Span arg, Span span, NameElementPair<int>[] items) => 0;
        int ITypeNameFactory<int, Span>.Object(Span arg, Span span, NameElementPair<int>[] items) => 0;
        int ITypeNameFactory<int, Span>.Nullable(Span arg, Span span, int element) => 0;
        int ITypeNameFactory<int, Span>.Negation(Span arg, Span span, int element) => 0;
        int ITypeNameFactory<int, Span>.Union(Span arg, int left, int right) => 0;
        int ITypeNameFactory<int, Span>.Intersection(Span arg, int left, int right) => 0;
        int ITypeNameFactory<int, Span>.Enclosed(Span arg, Span span, int element, bool isInParentheses) => 0;

        bool? ITypeNameFactory<int, Span>.EvaluateCondition(Span offset, ConditionOperation<int> operation)
        {
            // The identifier tested in a conditional type is checked as a possible constant
            // reference, its span shifted into file coordinates as in Type. Returning null leaves
            // the condition undecided.
            this.VisitIdentifier(operation.identifier, new Span((offset.Start + operation.identifierSpan.Start), operation.identifier.Length));
            return default;
        }
        
        int ITypeNameFactory<int, Span>.ConditionalReturn(Span arg, Span span, ConditionOperation<int> operation, bool? conditionResult, int @true, int @false) => 0;
        int ITypeNameFactory<int, Span>.Literal(Span arg, Span span, ReadOnlySpan<char> value) => 0;

        int ITypeNameFactory<int, Span>.TemplateType(Span arg, Span span, int type, int ancestor, ReadOnlySpan<char> templateTypeName, Span templateTypeNameSpan) => 0;

        #endregion

        /// <summary>
        /// Doc block currently being parsed by TypeNameParser; it is null until the first doc block
        /// and stays set after each parse.
        /// </summary>
        private IDocBlock _current_phpdoc;
    }
}
