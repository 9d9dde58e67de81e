/*
 * Walks a PHP syntax tree to find use-statement aliases that nothing references. Each visited
 * UseStatement is recorded with one bit per imported name. Class type references, free function
 * calls, global constants and type names in PHPDoc tags are resolved against the current
 * NamingContext, and a hit sets the bit on every recorded entry with the same alias name and kind.
 * When VisitGlobalCode finishes, each statement becomes spans: the whole statement if none of its
 * names were used, otherwise one span per unused name.
 */
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.Parser;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using System;

namespace PHP.VisualStudio.Language.Nodes.Validation
{
    /// <summary>
    /// Finds unused aliases of use statements.
    /// </summary>
    public sealed class UnusedAliasAnalysis : TreeVisitor, ITypeNameFactory<int, int>
    {
        /// <summary>
        /// Use statements within a single file. Sorted in pre-order.
        /// </summary>
        class Use
        {
            #region Fields

            public readonly UseStatement/*!*/UseStmt;
            public readonly SimpleUse[]/*!*/Uses;

            /// <summary>
            /// Bit i is set once Uses[i] has been referenced; it starts empty, so every entry
            /// counts as unused until marked.
            /// </summary>
            BitMaskUlong _map;

            #endregion

            public Use(UseStatement use, SimpleUse[]/*!*/uses)
            {
                UseStmt = use;
                Uses = uses;
                _map = default;
            }

            public bool AllUsed => _map.IsAllSet(Uses.Length);

            public bool AllUnused => _map.IsEmpty;

            public bool IsUnused(int i) => !_map[i];

            public void UseAlias(int i) => _map[i] = true;
        }

        /// <summary>
        /// Every use statement seen so far, in visit order; entries stay here after being marked
        /// and are only filtered when reported.
        /// </summary>
        ValueList<Use> _unusedAliases;

        NamingContext _currentNaming;

        /// <summary>
        /// Output spans, filled only through ReportUnusedAliases.
        /// </summary>
        ValueList<Span> _unusedAliasesResolved;

        /// <summary>
        /// List of unused aliases sorted in pre-order.
        /// </summary>
        public ReadOnlySpan<Span> GetUnusedAliases => _unusedAliasesResolved.AsSpan();

        void ReportUnusedAlias(Span span)
        {
            _unusedAliasesResolved.Add(span);
        }

        /// <summary>
        /// A fully unused statement collapses into one span covering it, e.g. for use A, B; with
        /// neither referenced the statement's span is reported, while with only B unused just B's
        /// span is.
        /// </summary>
        void ReportUnusedAlias(Use use)
        {
            if (!use.AllUsed)
            {
                if (use.AllUnused)
                {
                    ReportUnusedAlias(use.UseStmt.Span);
                }
                else
                {
                    for (int i = 0; i < use.Uses.Length; i++)
                    {
                        if (use.IsUnused(i))
                        {
                            ReportUnusedAlias(use.Uses[i].Span);
                        }
                    }
                }
            }
        }

        void UseAlias(Alias alias)
        {
            // Use is a class, so marking through the loop variable updates the stored entry. Every
            // recorded statement is scanned, so equal aliases in different statements are all
            // marked; a statement visited after the reference is not in the list yet and stays
            // unmarked by it.
            foreach (var use in _unusedAliases)
            {
                for (int i = 0; i < use.Uses.Length; i++)
                {
                    if (new Alias(use.Uses[i].Alias.Name, use.Uses[i].Kind).Equals(alias))
                    {
                        use.UseAlias(i);
                    }
                }
            }
        }

        bool UseQualifiedName(QualifiedName qname, AliasKind kind)
        {
            // Only the first segment can be an alias: Foo\Bar\baz() checks alias Foo as a type
            // (namespace) alias, while plain baz() checks baz with the caller's kind.
            Name alias;
            if (qname.IsSimpleName)
            {
                alias = qname.Name;
            }
            else if (qname.Namespaces.Length != 0)
            {
                alias = qname.Namespaces[0];
                kind = AliasKind.Type; // namespace is type kind of alias
            }
            else
            {
                return false;
            }

            if (_currentNaming.TryGetAlias(alias, kind, out _))
            {
                UseAlias(new Alias(alias, kind));
                return true;
            }

            return false;
        }

        void AddAlias(UseStatement use)
        {
            // Group uses are flattened so each imported name gets its own bit, e.g. use A\{B, C};
            // gives two entries at indexes 0 and 1.
            var uses = new ValueList<SimpleUse>(use.Uses.Length);
            foreach (var u in use.Uses)
            {
                switch (u)
                {
                    case SimpleUse simpleUse:
                        uses.Add(simpleUse);
                        break;
                    case GroupUse groupUse:
                        uses.AddRange(groupUse.Uses);
                        break;
                }
            }

            _unusedAliases.Add(new Use(use, uses.ToArray()));
        }

        void ReportUnusedAliases()
        {
            foreach (var use in _unusedAliases)
            {
                ReportUnusedAlias(use);
            }
        }

        public override void VisitGlobalCode(GlobalCode x)
        {
            // Starts with the file-level naming; ReportUnusedAliases runs only after the whole
            // file is visited, so references anywhere in it can mark aliases first.
            _currentNaming = x.ContainingSourceUnit.Naming;
            base.VisitGlobalCode(x);
            ReportUnusedAliases();
        }

        public override void VisitNamespaceDecl(NamespaceDecl x)
        {
            // Lookups inside the namespace body resolve against its own aliases; the context is
            // not restored on exit, so later lookups keep using it until another namespace is
            // entered.
            _currentNaming = x.Naming;
            base.VisitNamespaceDecl(x);
        }

        public override void VisitUseStatement(UseStatement x)
        {
            AddAlias(x);
            base.VisitUseStatement(x);
        }

        public override void VisitTranslatedTypeRef(TranslatedTypeRef x)
        {
            // custom node that behaves like own node but has reference to original node
            // the original node should be visited instead, nothing about the new node is interesting for the analysis
            VisitElement(x.OriginalType);
        }

        public override void VisitClassTypeRef(ClassTypeRef x)
        {
            // Does not call the base visit; only the class name matters here.
            UseQualifiedName(x.ClassName, AliasKind.Type);
        }

        public override void VisitFormalParam(FormalParam x)
        {
            // it is necessary to use entire visitor, if used to visit directly AST attributes would not be visited
            VisitAttributes(x);
            VisitElement(x.GetPHPDoc());
            VisitElement(x.TypeHint);
            VisitElement(x.InitValue);
            VisitList(x.PropertyHooks);
        }

        public override sealed void VisitDirectFcnCall(DirectFcnCall x)
        {
            // Walks chained calls iteratively instead of recursing, e.g. for $o->a()->b() it
            // handles b, then a, visiting each call's arguments, and finally visits $o, the first
            // target that is not a DirectFcnCall.
            while (true)
            {
                VisitDirectFcnCallNoRecursion(x);
                if (!x.CallSignature.IsEmpty)
                {
                    foreach (var param in x.CallSignature.Parameters)
                    {
                        VisitActualParam(param);
                    }
                }
                if (x.IsMemberOf is not DirectFcnCall member)
                {
                    break;
                }
                x = member;
            }
            VisitElement(x.IsMemberOf);
        }

        void VisitDirectFcnCallNoRecursion(DirectFcnCall x)
        {
            // Only a call with no target can name an aliased function; a method call's name
            // belongs to its object.
            if (x.IsMemberOf == null)
            {
                UseQualifiedName(x.FullName.OriginalName, AliasKind.Function);
            }
        }

        public override void VisitGlobalConstUse(GlobalConstUse x)
        {
            UseQualifiedName(x.FullName.OriginalName, AliasKind.Constant);
            base.VisitGlobalConstUse(x);
        }

        void VisitDocCommentTypeName(string tn)
        {
            if (tn != null)
            {
                // The parser calls back into the ITypeNameFactory members below; the result and
                // the out value are discarded.
                TypeNameParser.Parse<int, int>(tn.AsSpan(), this, 0, out _);
            }
        }

        public override void VisitTraitsUse(TraitsUse x)
        {
            // The doc block on a trait use is visited explicitly before the base visit.
            VisitPHPDocBlock(x.GetPHPDoc());
            base.VisitTraitsUse(x);
        }

        public override void VisitPHPDocBlock(Renvilia.PHP.Ast.DocBlock.IDocBlock x)
        {
            if (x == null)
            {
                return;
            }

            foreach (var item in x)
            {
                switch (item)
                {
                    case TypeVarDescTag typeVarDescTag:
                        {
                            // An import tag names its source in ImportedFrom, which is what may be
                            // aliased, so that is parsed instead of TypeName.
                            if (typeVarDescTag is TypeImportTag typeImportTag)
                            {
                                VisitDocCommentTypeName(typeImportTag.ImportedFrom);
                            }
                            else if (typeVarDescTag.TypeName != null)
                            {
                                VisitDocCommentTypeName(typeVarDescTag.TypeName);
                            }
                            break;
                        }

                    // The tag name itself is parsed as a type, so an annotation such as @Foo marks
                    // an alias Foo as used.
                    case UnknownTag unknownTag when unknownTag.Name.Length > 0:
                        {
                            VisitDocCommentTypeName(unknownTag.Name);
                            break;
                        }
                }

                if (item is MethodTag methodTag)
                {
                    VisitDocCommentTypeName(methodTag.TypeName);
                    // The literal words method and test go through the same type path, so an alias
                    // with that name counts as used when such a tag appears, unless PHPDoc treats
                    // the word as a known type.
                    VisitDocCommentTypeName("method");
                }
                else if (item is TestTag)
                {
                    VisitDocCommentTypeName("test");
                }
            }
        }

        #region ITypeNameFactory

        /// <summary>
        /// Names containing '-', '.' or '0', empty names and PHPDoc known types are skipped;
        /// anything else is parsed as a qualified name and checked as a type alias. The returned
        /// value carries no information.
        /// </summary>
        int ITypeNameFactory<int, int>.Type(int arg, Span span, ReadOnlySpan<char> identifier, int[] arguments)
        {
            // checks for keywords of knowntype
            if (identifier.IndexOfAny('-', '.', '0') < 0 && !identifier.IsEmpty)
            {
                var id = identifier.ToString();
                if (!PHPDoc.IsKnownType(id))
                {
                    var qn = QualifiedName.Parse(id, false);
                    UseQualifiedName(qn, AliasKind.Type);
                }
            }

            return 0;
        }

        /// <summary>
        /// The callable's own identifier is checked exactly like a plain type name; its argument
        /// list is not passed on.
        /// </summary>
        int ITypeNameFactory<int, int>.Callable(int arg, Span span, ReadOnlySpan<char> identifier, NameElementPair<int>[] arguments, int returns) => ((ITypeNameFactory<int, int>)this).Type(arg, span, identifier, null);

        #region Not interested in other nodes, everything is backed by Type
        /// <summary>
        /// These return a dummy 0 because only Type and Callable look at names.
        /// </summary>
        int ITypeNameFactory<int, int>.Array(int arg, Span span, int element) => 0;

        int ITypeNameFactory<int, int>.StructuredArray(int arg, Span span, NameElementPair<int>[] items) => 0;

        int ITypeNameFactory<int, int>.Object(int arg, Span span, NameElementPair<int>[] items) => 0;

        int ITypeNameFactory<int, int>.Nullable(int arg, Span span, int element) => 0;

        int ITypeNameFactory<int, int>.Negation(int arg, Span span, int element) => 0;

        int ITypeNameFactory<int, int>.Union(int arg, int left, int right) => 0;

        int ITypeNameFactory<int, int>.Intersection(int arg, int left, int right) => 0;

        int ITypeNameFactory<int, int>.Enclosed(int arg, Span span, int element, bool isInParentheses) => 0;

        bool? ITypeNameFactory<int, int>.EvaluateCondition(int arg, ConditionOperation<int> operation) => null;

        int ITypeNameFactory<int, int>.ConditionalReturn(int arg, Span span, ConditionOperation<int> operation, bool? conditionResult, int @true, int @false) => 0;

        int ITypeNameFactory<int, int>.Literal(int arg, Span span, ReadOnlySpan<char> value) => 0;

        int ITypeNameFactory<int, int>.TemplateType(int arg, Span span, int type, int ancestor, ReadOnlySpan<char> templateTypeName, Span templateTypeNameSpan) => 0;
        #endregion
        #endregion
    }
}
