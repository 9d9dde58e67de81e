/*
 * Walks PHP syntax trees and records every place where one of the searched method names appears.
 * These places are declarations, instance and static calls, @method tags, string callables, trait
 * adaptations, phpdoc references and data-provider attributes. Each visit first asks IsMatch
 * whether the name is being searched for, which yields a scope holding the owning type, a private
 * flag and an aliased-name flag. TypeNameMatches then compares that scope with the type found at
 * the site. Only a result other than False reaches AddReference, which passes the method name on
 * to the base collection. FindReferences builds one visitor for a single method, runs it over the
 * given files and returns what was collected.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Refactoring.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Refactoring.Visitors
{
    class FindMethodVisitor : FindReferenceVisitor
    {
        /// <summary>
        /// Read-only set of searched names, shared by all visits; every match check goes through it
        /// and gets back the scope used for type comparison.
        /// </summary>
        readonly FindMemberSearchContext<Name> _searchContext;

        /// <summary>
        /// Passed as a hint to TryResolveSymbol for string literals; only a resolution whose kind
        /// equals ResolvedSymbolKind is counted.
        /// </summary>
        const NodeKind SymbolKindHint = (NodeKind)447;
        const NodeKind ResolvedSymbolKind = NodeKind.Method;


        #region Match functions
        /// <summary>
        /// Wraps raw text from literals and doc tags in a Name so that it goes through the same
        /// lookup as parsed identifiers.
        /// </summary>
        protected virtual bool IsMatch(string name, out MemberSearchContext.MemberScope scope)
        {
            return IsMatch(new Name(name), out scope);
        }

        protected virtual bool IsMatch(Name name, out MemberSearchContext.MemberScope scope)
        {
            return _searchContext.Contains(name, out scope);
        }
        #endregion

        #region Add reference functions [Obsolated]
        /// <summary>
        /// Hides the inherited string-named overload and forwards its arguments unchanged; the
        /// attribute makes any use of it raise an obsolete warning, which steers callers to the
        /// Name-based overload below.
        /// </summary>
        [System.Obsolete("Don't use this overload")]
        protected new NodeReference AddReference(Span span, ILangElement element, TypeNameMatch match, bool isDeclaration, bool hasDollarPrefix = false, UseBase useelement = null, bool aliasedName = false, string name = null) => base.AddReference(span, element, match, isDeclaration, hasDollarPrefix, useelement, aliasedName, name);
        #endregion

        #region Add reference functions
        /// <summary>
        /// Stores methodName.Value as the reference's name, so the recorded text is the matched
        /// method name rather than the whole span text.
        /// </summary>
        protected NodeReference AddReference(Name methodName, Span span, ILangElement element, TypeNameMatch match, bool isDeclaration, bool hasDollarPrefix = false, UseBase useelement = null, bool aliasedName = false) => base.AddReference(span, element, match, isDeclaration, hasDollarPrefix, useelement, aliasedName, methodName.Value);
        #endregion

        #region FindMethodVisitor
        public FindMethodVisitor(FindMemberSearchContext<Name> searchContext, ITypeProvider types, IReferenceCollection collection = null) : base(types, collection)
        {
            _searchContext = searchContext;
        }

        #region FindReferences
        /// <summary>
        /// The search context is built from the given node by MemberSearchContext.SingleMethod;
        /// files are visited in enumeration order into the visitor's own collection before it is
        /// returned as a list.
        /// </summary>
        public static IReadOnlyList<NodeReference> FindReferences(IEnumerable<IFileInfo> files, ITypeProvider types, CodeSense.Parser.INodeInfo node)
        {
            var visitor = new FindMethodVisitor(MemberSearchContext.SingleMethod(node, types), types);
            foreach (var file in files)
                visitor.VisitFileInfo(file);

            return visitor.AsList();
        }
        #endregion
        #endregion

        #region Visits

        /// <summary>
        /// Sealed so that the iterative walk cannot be overridden. For a chain like f()()(), each
        /// link's name and arguments are handled here, then the loop steps into IsMemberOf while it
        /// is still a DirectFcnCall. Only the expression that ends the chain is visited normally.
        /// This avoids one recursion level per link, and the base visit is never called for these
        /// nodes.
        /// </summary>
        public sealed override void VisitDirectFcnCall(DirectFcnCall x)
        {
            // visits chained calls (Foo('2')('1'))() using iteration
            for (; ; )
            {
                VisitDirectFcnCallNoRecursion(x);
                VisitList(x.CallSignature.Parameters);

                if (!(x.IsMemberOf is DirectFcnCall f))
                    break;
                x = f;
            }

            VisitElement(x.IsMemberOf);
        }

        private void VisitDirectFcnCallNoRecursion(DirectFcnCall x)
        {
            // Only calls on a receiver, such as $a->foo(), are checked, because IsMemberOf is null
            // for plain function calls; the receiver expression is turned into a type name by
            // ToFullName.
            if ((x.IsMemberOf != null) && IsMatch(x.SimpleName, out var scope))
            {
                var match = TypeNameMatches(scope, ToFullName(x.IsMemberOf), x.SimpleName);
                if (match != TypeNameMatch.False)
                {
                    AddReference(x.SimpleName, x.NameSpan, x, match, false, aliasedName: scope.AliasedName);
                }
            }
        }

        public override void VisitMethodDecl(MethodDecl x)
        {
            if (IsMatch(x.Name, out var scope))
            {
                // A declaration is matched against the enclosing type from TypeContext. The
                // private flag is set if either the scope asks for it or the method itself is
                // declared private, and the reference is marked as a declaration.
                var match = this.TypeNameMatches(scope.MemberOf, new[] { ToFullName(NameUtils.FullTypeName(this.TypeContext)) }, scope.PrivateMatch || SyntaxFacts.Visibility(x.Modifiers) == PhpMemberAttributes.Private, x.Name);
                if (match != ContextVisitor.TypeNameMatch.False)
                {
                    this.AddReference(x.Name.Name, x.Name.Span, x, match, true, aliasedName: scope.AliasedName);
                }
            }

            base.VisitMethodDecl(x);
        }

        public override void VisitDirectStMtdCall(DirectStMtdCall x)
        {
            if (IsMatch(x.MethodName, out var scope))
            {
                // Static calls such as Foo::bar() compare the resolved target type of the call
                // with the scope.
                var match = TypeNameMatches(scope, ToFullName(x.TargetType), x.MethodName);
                if (match != TypeNameMatch.False)
                {
                    AddReference(x.MethodName.Name, x.NameSpan, x, match, false, aliasedName: scope.AliasedName);
                }
            }

            base.VisitDirectStMtdCall(x);
        }

        public override void VisitTypeDecl(TypeDecl x)
        {
            var phpdoc = x.PHPDoc;
            if (phpdoc != null)
            {
                // @method tags in a type's phpdoc declare magic methods; each matching tag is
                // recorded as a declaration on that type, and the phpdoc block becomes the
                // reference element. Tags without a method name are skipped.
                foreach(var tag in DocCommentExtensions.OfType<MethodTag>(phpdoc))
                {
                    if (tag.MethodName != null && IsMatch(tag.MethodName, out var scope))
                    {
                        var fullname = NameUtils.FullTypeName(x);
                        var methodName = new Name(tag.MethodName);
                        var match = TypeNameMatches(scope, new[] { fullname }, methodName: methodName);
                        if (match != TypeNameMatch.False)
                        {
                            AddReference(methodName, tag.MethodNameSpan, phpdoc, match, true, aliasedName: scope.AliasedName);
                        }
                    }
                }
            }

            base.VisitTypeDecl(x);
        }

        public override void VisitStringLiteral(StringLiteral x)
        {
            // The three checks short-circuit in order: the literal must be a searched name, it
            // must resolve with the hint, and the resolved kind must be Method before the resolved
            // owner type is compared.
            if (IsMatch(x.Value, out var scope) && TryResolveSymbol(x, out var kind, out var resolved, SymbolKindHint) && kind == ResolvedSymbolKind)
            {
                var methodName = new Name(x.Value);
                var match = TypeNameMatches(scope, ToFullName(resolved), methodName);
                if (match != TypeNameMatch.False)
                {
                    AddReference(methodName, x.Span, x, match, false, aliasedName: scope.AliasedName);
                }
            }

            // Handles callable strings of the form "Type::method": for "Foo::bar" the separator
            // index is 3, so the type is "Foo" and the method is "bar". An index of 0 ("::bar") or
            // -1 (no separator) skips this branch.
            var doubleColonSeparatorIdx = x.Value.AsSpan().IndexOf("::".AsSpan(), StringComparison.Ordinal);
            if (doubleColonSeparatorIdx > 0)
            {
                var typeName = x.Value.AsSpan().Slice(0, doubleColonSeparatorIdx);
                var methodName = new Name(x.Value.AsSpan().Slice(doubleColonSeparatorIdx + 2).ToString());

                // The type part must pass IsValidIdentifier before QualifiedName.Parse is applied
                // to it; the reference covers the whole literal span.
                if (IsMatch(methodName, out scope) && SyntaxFacts.IsValidIdentifier(typeName, true))
                {
                    var match = TypeNameMatches(scope, new[] { ToFullName(QualifiedName.Parse(typeName, true)) }, methodName: methodName);
                    if (match != TypeNameMatch.False)
                    {
                        AddReference(methodName, x.Span, x, match, false, aliasedName: scope.AliasedName);
                    }
                }
            }

            base.VisitStringLiteral(x);
        }

        public override void VisitArrayEx(ArrayEx x)
        {
            base.VisitArrayEx(x);
        }

        public override void VisitTraitsUse(TraitsUse x)
        {
            if (x.TraitAdaptationBlock != null)
            {
                foreach (var item in x.TraitAdaptationBlock.Adaptations)
                {
                    // Item2 is the adapted method name and Item1 is the optional trait that
                    // qualifies it.
                    var methodName = item.TraitMemberName.Item2;

                    if (IsMatch(methodName.Name, out var scope))
                    {
                        // If the adaptation names no trait, the first trait in the use list is
                        // assumed; failing that, an empty base name is used.
                        var qname = item.TraitMemberName.Item1?.QualifiedName ?? x.TraitsList[0].QualifiedName ?? new QualifiedName(Name.EmptyBaseName);
                        var match = TypeNameMatches(scope.MemberOf, new[] { qname }, scope.PrivateMatch, methodName.Name);
                        if (match != TypeNameMatch.False)
                        {
                            AddReference(methodName.Name, methodName.Span, x, match, false, aliasedName: scope.AliasedName);
                        }
                    }

                    // An alias's new name introduces a method in the using type, so it is compared
                    // with TypeContext and recorded as a declaration.
                    if (item is TraitsUse.TraitAdaptationAlias alias)
                    {
                        if (alias.NewName.HasValue && IsMatch(alias.NewName, out scope))
                        {
                            var match = TypeNameMatches(scope.MemberOf, new[] { ToFullName(TypeContext.QualifiedName) }, scope.PrivateMatch, alias.NewName);
                            if (match != TypeNameMatch.False)
                            {
                                AddReference(alias.NewName.Name, alias.NewName.Span, x, match, true, aliasedName: scope.AliasedName);
                            }
                        }
                    }
                }
            }

            base.VisitTraitsUse(x);
        }


        /// <summary>
        /// Visits a phpdoc from a type declaration,field, property, constant or a 'uses' tag.
        /// </summary>
        public override void VisitPHPDocBlock(IDocBlock x)
        {
            foreach (var entry in x)
            {
                if (entry is MethodRefTag tag)
                {
                    // Method reference tags are matched only when the block has a containing type,
                    // because that type is the one compared.
                    var typedecl = x.GetContainingType();

                    var functionName = tag.FunctionName;
                    // Names that contain a colon are skipped by this tag branch.
                    if (functionName.Name.Value.IndexOf(':') >= 0)
                        continue;

                    if (typedecl != null && IsMatch(functionName.Name, out var scope))
                    {
                        var match = TypeNameMatches(scope.MemberOf, new[] { NameUtils.FullTypeName(typedecl) }, scope.PrivateMatch, functionName.Name);
                        if (match != TypeNameMatch.False)
                        {
                            AddReference(functionName.Name, functionName.Span, x, match, false, aliasedName: scope.AliasedName);
                        }
                    }
                }

                // {@see class::method()}
                // {@see Foo::bar()}
                // {@see class()}
                if (entry is SeeTag see && NameUtils.ResolveSymbolName(see, out var typeName, out var methodName, out var prefix))
                {
                    // When a @see tag names both a type and a simple method name, the type is
                    // qualified and then translated through the current aliases and namespace if a
                    // NamingContext is available. The continue skips the type-only branch below
                    // for this entry.
                    if (typeName.HasValue && methodName.HasValue)
                    {
                        if (methodName.QualifiedName.IsSimpleName && IsMatch(methodName.QualifiedName.Name, out var scope))
                        {
                            var qname = ToFullName(typeName.QualifiedName);

                            if (NamingContext is NamingContext ctx)
                            {
                                qname = QualifiedName.TranslateAlias(qname, AliasKind.Type, ctx.Aliases, ctx.CurrentNamespace);
                            }

                            var match = TypeNameMatches(scope.MemberOf, new[] { qname }, scope.PrivateMatch, methodName.QualifiedName.Name);
                            if (match != TypeNameMatch.False)
                            {
                                AddReference(methodName.QualifiedName.Name, methodName.Span, x, match, false, aliasedName: scope.AliasedName);
                            }

                            continue;
                        }
                    }

                    // A @see tag with one simple name and no method part is treated as a method of
                    // the current type, but only when it has no prefix and a type context exists.
                    if (typeName.QualifiedName.IsSimpleName && IsMatch(typeName.QualifiedName.Name, out var typeScope) && methodName.HasValue == false)
                    {
                        // assume type is in current type context
                        if (prefix.Name.Value == null && TypeContext != null)
                        {
                            var match = TypeNameMatches(typeScope.MemberOf, new[] { TypeContext.QualifiedName }, typeScope.PrivateMatch, typeName.QualifiedName.Name);
                            if (match != TypeNameMatch.False)
                            {
                                AddReference(typeName.QualifiedName.Name, typeName.Span, x, match, false, aliasedName: typeScope.AliasedName);
                            }
                        }
                    }
                }
            }
        }

        public override void VisitAttribute(AttributeElement x)
        {
            // The data-provider name is matched as a method of the current type; the reference is
            // attached to the name node, not to the whole attribute.
            if (IsDataProviderAttribute(x, out var dataProviderName))
            {
                var methodName = new Name(dataProviderName.Value);

                if (IsMatch(dataProviderName.Value, out var memberscope))
                {
                    var match = TypeNameMatches(memberscope.MemberOf, new[] { ToFullName(NameUtils.FullTypeName(TypeContext)) }, memberscope.PrivateMatch, methodName);
                    if (match != TypeNameMatch.False)
                    {
                        AddReference(methodName, dataProviderName.Span, dataProviderName, match, false, aliasedName: memberscope.AliasedName);
                    }
                }
            }

            base.VisitAttribute(x);
        }
        #endregion
    }
}
