/*
 * Builds PHP code-completion candidates from symbol tables and a description of the completion
 * site. CompleteNodes reads the usage flags in that description and hands off to one helper per
 * situation: locals, variables, type members, array keys, type hints, instantiation targets,
 * PHPDoc, override stubs, namespaces or property hooks. The helpers filter tables.Types, Functions
 * and Constants with shared static predicates and chain several sources into EnumerableMany or
 * ValueList results. Member completion first expands the class graph through
 * ResolveAssignableToTypes, then filters members by static or instance use and by IsVisible.
 * GlobalNodes casts the tables to IGlobalNodesCollection, so any path that uses it needs tables
 * implementing that interface, or the cast throws.
 */
using Renvilia.Text.Snippets;
using System;
using System.Collections.Generic;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.ControlFlow.Nodes;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.CodeSense.Tables.Implementation;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Query;
using Renvilia.PHP.Text;
using System.Linq;
using Renvilia.PHP.CodeSense.Collections;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Ast.DocBlock;

namespace Renvilia.PHP.CodeSense.Completion.Implementation
{
    /// <summary>
    /// Implements completion providers.
    /// </summary>
    public class NodeCompletion : NodeResolver, INodeCompletion
    {
        /// <summary>
        /// Enumerates declared types that are not anonymous, internal nor ignored.
        /// </summary>
        static readonly Func<ITypeNode, bool> s_isVisibleType = tnode => !tnode.IsAnonymous && !IsInternal(tnode) && !IsIgnored(tnode);

        /// <summary>
        /// Available to type hints.
        /// </summary>
        static readonly Func<ITypeNode, bool> s_isVisibleTypeHint = tnode => s_isVisibleType(tnode) && !tnode.IsTrait;

        /// <summary>
        /// Enumerates classes that are not anonymous nor abstract.
        /// </summary>
        static readonly Func<ITypeNode, bool> s_isInstantiable = t => CanBeInstantiated(t);

        /// <summary>
        /// Enumerates all global functions that are visible in the active script.
        /// </summary>
        static readonly Func<IFunctionNode, bool> s_isVisibleFunction = node => !IsIgnored(node);

        /// <summary>
        /// Gets matching <see cref="INode"/>s for specified completion expression.
        /// </summary>
        /// <returns>Enumeration of nodes available for completion.</returns>
        public static IEnumerable<INode> CompleteNodes(INodesCollection tables, ICodeSenseNodeInfo info)
        {
            // Only info is checked for null. Most branches below dereference tables and
            // info.Context without a check.
            if (info == null)
                throw new ArgumentNullException("info");

            // Usage is a flag set, and the checks below run in a fixed order, so the first
            // matching flag decides the result. For example, a usage carrying both Local and
            // MemberAccess gets locals, because Local is tested first.
            var usage = info.Usage;

            // Any usage without the Declaration bit goes through the flag chain. Declaration
            // usages are matched only by exact equality in the else branches further down.
            if ((usage & NodeUsage.Declaration) == 0)
            {
                if (usage == NodeUsage.None)
                {
                    // Nothing
                    return EmptyArray<INode>.Instance;
                }
                // Local comes before LocalVariable. A usage with both bits gets the broader
                // GetLocals result, which still includes variables when NodeKind allows them.
                if ((usage & NodeUsage.Local) != 0)
                {
                    return GetLocals(tables, info);
                }

                if ((usage & NodeUsage.LocalVariable) != 0)
                {
                    return GetLocalVariables(tables, info);
                }
                // The global variables table is returned as it is, with no filter for internal or
                // ignored nodes.
                if ((usage & NodeUsage.GlobalVariable) != 0)
                {
                    return tables.GlobalVars;
                }
                // GetTypeMembers handles both instance access (->) and class access (::) and tells
                // them apart by the exact usage value.
                if ((usage & NodeUsage.MemberAccess) != NodeUsage.None)
                {
                    return GetTypeMembers(tables, info);
                }
                // GetArrayIndexes falls back to GetLocals when the info carries no array
                // expression.
                if ((usage & NodeUsage.ArrayIndex) != NodeUsage.None)
                {
                    return GetArrayIndexes(tables, info);
                }
                if ((usage & NodeUsage.TypeHint) != NodeUsage.None)
                {
                    return GetTypeHints(tables, info);
                }
                // The Exception bit wins over Attributes, so a usage with both gets throw-new
                // candidates.
                if ((usage & NodeUsage.Instantiation) != 0)
                {
                    if ((usage & NodeUsage.Exception) != 0)
                    {
                        return AfterThrowNew(tables, info);
                    }
                    else if ((usage & NodeUsage.Attributes) != 0)
                    {
                        return AfterAttributeOpening(tables, info);
                    }
                    else
                    {
                        return AfterNew(tables, info);
                    }
                }
                if ((usage & NodeUsage.TypeName) != 0)
                {
                    // Same type filter as s_isVisibleTypeHint, written inline, followed by self,
                    // static and parent when inside a type.
                    return new EnumerableMany<INode>
                    {
                        tables.Types.Where(t => !t.IsTrait && !t.IsAnonymous && !IsInternal(t) && !IsIgnored(t)),
                        GetReserveds(tables, info)
                    };
                }
                if ((usage & NodeUsage.Class) != 0)
                {
                    // Names the enclosing type so that a class cannot be offered as its own base.
                    // Outside a type declaration, the comparison uses a name built from
                    // Name.EmptyBaseName.
                    var except = info.Context.TypeDecl != null ? info.Context.TypeDecl.QualifiedName : new QualifiedName(Name.EmptyBaseName);
                    // Offers only classes that can be extended: not final, not anonymous, not
                    // internal, not ignored, and not the enclosing class.
                    return tables.Types.Where(t => t.IsClass && !t.IsFinal && !t.IsAnonymous&& !IsInternal(t) && !IsIgnored(t) && t.QualifiedName != except);
                }
                if ((usage & NodeUsage.Interface) != 0)
                {
                    var except = info.Context.TypeDecl != null ? info.Context.TypeDecl.QualifiedName : new QualifiedName(Name.EmptyBaseName);
                    // Interfaces are filtered the same way, except for the final and anonymous
                    // checks, which apply only to classes.
                    return tables.Types.Where(t => t.IsInterface && !IsInternal(t) && !IsIgnored(t) && t.QualifiedName != except);
                }
                if ((usage & NodeUsage.LabelGoTo) != 0)
                {
                    // Inside a type declaration no goto labels are offered. Elsewhere, labels come
                    // from the routine element at the cursor.
                    if (info.Context.IsInTypeDeclaration)
                    {
                        return EmptyArray<INode>.Instance;
                    }
                    else
                    {
                        // Each discovered label is wrapped in a LabelNode tied to the source unit
                        // of the current file.
                        return LabelsDiscoverer.GetLabelsAt(info.Context.RoutineElement)
                            .Select(lbl => new LabelNode(info.Context.File.Ast.ContainingSourceUnit, lbl));
                    }
                }
                if ((usage & NodeUsage.Constant) != 0)
                {
                    // A Constant usage is answered with keywords, filtered either by the expected
                    // names or by IsApplicableIn.
                    return GetKeywords(tables, info);
                }
                if ((usage & NodeUsage.Trait) != 0)
                {
                    // Inside a type declaration, a trait usage means a trait import, so only
                    // traits are listed. Outside one, the position belongs to a global use
                    // statement.
                    if (info.Context.TypeDecl != null)
                    {
                        return tables.Types.Where(t => t.IsTrait && !IsInternal(t) && !IsIgnored(t));
                    }
                    else
                    {
                        // inside or after use statement that is in global scope
                        return GetUseCompletion(tables, info);
                    }
                }
                if ((usage & NodeUsage.TraitAdaptation) != 0)
                {
                    // Looks up the member under the cursor. Only a TraitsUse member yields
                    // adaptation names; anything else yields no candidates.
                    var tuse = info.Context.TypeDecl.TypeMemberAtPosition(info.Context.Position) as TraitsUse;
                    if (tuse != null)
                    {
                        return TraitAdaptationNames(tuse, tables, info);
                    }
                    else
                    {
                        return EmptyArray<INode>.Instance;
                    }
                }
                if ((usage & NodeUsage.PathName) != 0)
                {
                    // Path-name usages yield no candidates here.
                    return EmptyArray<INode>.Instance;
                }
                if ((usage & NodeUsage.PHPDoc) != 0)
                {
                    // PHPDoc candidates are collected into one ValueList because several NodeKind
                    // bits can each add a category.
                    var phpdocValues = new Renvilia.PHP.ControlFlow.Collections.ValueList<INode>();

                    // Without the Expression bit, each NodeKind bit adds its own category. A kind
                    // with both Keyword and Type therefore gets keywords, tags and types together.
                    if ((info.NodeKind & NodeKind.Expression) == 0)
                    {
                        if ((info.NodeKind & NodeKind.Keyword) != 0)
                        {
                            // The PHPDoc keyword list may be null, in which case an empty array is
                            // added instead.
                            phpdocValues.AddRange(((IGlobalNodesCollection)tables).PHPDocKeywords ?? EmptyArray<IKeywordNode>.Instance);
                            phpdocValues.AddRange(SuggestedPhpDocTags(tables, info));
                            phpdocValues.AddRange(tables.Types.Where(s_isDoctrineAnnotationType));
                        }
                        if ((info.NodeKind & NodeKind.Type) != 0)
                        {
                            phpdocValues.AddRange(tables.Types.Where(s_isVisibleType));
                            // Primitive type names from the PHPDoc known-type list are wrapped as
                            // PrimitiveTypeNode so they can sit beside declared types.
                            phpdocValues.AddRange(Renvilia.PHP.ControlFlow.TypeRef.Helpers.PHPDoc.KnownTypes.Select(name => new PrimitiveTypeNode(name)));
                            // Passed by ref so that the helper's additions reach this local list.
                            AddTemplateTypeNames(ref phpdocValues, info);
                        }
                        if ((info.NodeKind & NodeKind.Function) != 0)
                        {
                            phpdocValues.AddRange(tables.Functions);
                        }
                        if ((info.NodeKind & NodeKind.Constant) != 0)
                        {
                            phpdocValues.AddRange(tables.Constants);
                        }
                    }
                    else
                    {
                        // Both Method and Expression must be set. A kind with only Expression adds
                        // nothing in this branch.
                        if ((info.NodeKind & (NodeKind.Method | NodeKind.Expression)) == (NodeKind.Method | NodeKind.Expression))
                        {
                            phpdocValues.AddRange(GetMethods(tables, info));
                        }
                        if ((info.NodeKind & (NodeKind.Constant | NodeKind.Expression)) == (NodeKind.Constant | NodeKind.Expression))
                        {
                            if (info.TypeNames != null)
                            {
                                foreach (var t in info.TypeNames)
                                {
                                    // GetClass may return something that is not an ITypeNode, or
                                    // null. Both cases add no constants for that name.
                                    var constNodes = ((tables.GetClass(t) as ITypeNode)?.Constants) ?? EmptyArray<IConstantNode>.Instance;
                                    phpdocValues.AddRange(constNodes);
                                }
                            }
                        }
                    }

                    // The collected list is returned as a read-only view.
                    return phpdocValues.AsReadOnly();
                }
                // An exact match on Path means an include path, which CompletePathNodes handles.
                if (usage == NodeUsage.Path)
                {
                    /*
                     * Include
                     * */
                    return CompletePathNodes(info);
                }
            }
            else if (usage == (NodeUsage.Declaration | NodeUsage.Override))
            {
                // function and method override stubs
                if (info.NodeKind == NodeKind.Function)
                {
                    // Global function override stubs come only from the magic function list, each
                    // wrapped with the current context.
                    return GlobalNodes(tables).MagicFunctions.Select(f => new FunctionOverrideNode(f, info.Context));
                }
                // Method overrides need an enclosing type declaration. Without one this branch
                // falls through to the empty result at the end.
                if (info.NodeKind == NodeKind.Method && info.Context.TypeDecl != null)
                {
                    return GetPossibleOverrides(tables, info);
                }
            }
            else if (usage == (NodeUsage.Declaration | NodeUsage.Namespace))
            {
                // A namespace declaration is completed from the namespaces of known types.
                return GetNamespaceCompletion(tables, info);
            }
            else if (usage == (NodeUsage.Declaration | NodeUsage.PropertyHook))
            {
                // property hooks
                return new KeywordNode[]
                {
                    new KeywordNode(SnippetDefinition.FromTexMate("get => $1;")),
                    new KeywordNode(SnippetDefinition.FromTexMate("get { $0 }")),
                    new KeywordNode(SnippetDefinition.FromTexMate("get;")),
                    new KeywordNode(SnippetDefinition.FromTexMate("set => $1;")),
                    new KeywordNode(SnippetDefinition.FromTexMate("set { $0 }")),
                    new KeywordNode(SnippetDefinition.FromTexMate("set;")),
                };
            }

            //
            return EmptyArray<INode>.Instance;
        }

        /// <summary>
        /// Collects nodes expected at the current position.
        /// </summary>
        public static IReadOnlyList<INode> CollectExpectedNodes(ICodeSenseNodeInfo info, out bool exclusive)
        {
            // The list is borrowed from a pool. GetArrayAndFree returns its contents, and the list
            // itself is not used again here.
            var list = Renvilia.PHP.DocComments.ObjectPool.ListPool<INode>.Allocate();
            // The base resolver fills the pooled list and sets exclusive directly.
            NodeResolver.CollectExpectedNodes(list, info, out exclusive, true, null);
            return Renvilia.PHP.DocComments.ObjectPool.ListPool<INode>.GetArrayAndFree(list);
        }

        private static IEnumerable<INode> SuggestedPhpDocTags(INodesCollection tables, ICodeSenseNodeInfo info)
        {
            CodeSenseContext context = info.Context;

            // The cursor position must be before the signature start, as it is in a doc comment
            // above the declaration. With no routine, nothing is suggested.
            if (context.Routine != null && context.Routine.Signature.Span.Start > context.Position)
            {
                // recommend function paramater names "@param type name"
                var fp = context.Routine.Signature.FormalParams;
                // A routine without formal parameters has nothing to document.
                if (fp != null && fp.Length > 0)
                {
                    // Only a T_DOC_COMMENT token under the cursor leads to suggestions. The
                    // docblock is parsed from that token's text.
                    var tokeninfo = context.Tokens[context.Tokens.FindTokenAt(context.TokensPosition)];
                    if (tokeninfo.Token == Tokens.T_DOC_COMMENT)
                    {
                        // +param
                        var docblock = DocBlockFactory.Instance.CreateDocBlock(tokeninfo.Span, context.Tokens.GetText(tokeninfo.Span));
                        for (int i = 0; i < fp.Length; i++)
                        {
                            var p = fp[i];
                            // Parameters that already have a @param tag with the same name are
                            // skipped, so repeated completion does not duplicate tags.
                            if (p != null && docblock.GetParamTag(-1, p.Name.Name) == null)
                            {
                                //  recommend "@param type $name" that misses "@param" tag

                                SnippetDefinition definition;
                                using (var snippet = new SnippetBuilder())
                                {
                                    snippet.Add("@param ");
                                    // The type becomes an editable placeholder, taken from the
                                    // type hint or "mixed". For example, an untagged "int $count"
                                    // produces "@param int $count " followed by a tab stop for the
                                    // description.
                                    snippet.AddPlaceholder(fp[i].TypeHint != null ? fp[i].TypeHint.ToString() : "mixed");
                                    snippet.Add(" ");
                                    snippet.Add("$");
                                    snippet.Add(fp[i].Name.Name.Value);
                                    snippet.Add(" ");
                                    snippet.AddTabStop();
                                    // The definition is built before the using block disposes the
                                    // builder.
                                    definition = snippet.Build();
                                }

                                yield return new DocTagKeywordNode("param", definition);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lists names allowed inside a trait-use adaptation block, either trait names or methods,
        /// depending on whether a trait qualifier was typed.
        /// </summary>
        static IEnumerable<INode> TraitAdaptationNames(TraitsUse tuse, INodesCollection tables, ICodeSenseNodeInfo info)
        {
            // Starts with capacity 1 because most adaptation blocks name a single trait.
            var result = new System.Collections.Generic.List<INode>(1);

            var types = tuse.TraitsList;
            var names = info.TypeNames;

            // With no type names typed yet, candidates come from the traits listed in the use
            // statement itself.
            if (names.Count == 0)
            {
                // trait_name::method
                // trait_name::

                foreach (var t in types)
                {
                    // Only named type references can be looked up in the tables; other references
                    // are skipped.
                    var named = t as INamedTypeRef;
                    if (named != null)
                    {
                        var type = tables.GetClass(named.ClassName);

                        // Methods are offered unqualified only when the use statement lists
                        // exactly one trait. With several traits, this branch adds no methods.
                        if (types.Length == 1 && (info.NodeKind & NodeKind.Method) == NodeKind.Method)
                        {
                            // type::
                            if (type is ITypeNode typenode)
                            {
                                result.AddRange(typenode.Methods);
                            }
                        }
                        // For a Type kind, each listed trait's table node is added through
                        // SplitToList, which expands a merged table entry into its parts.
                        if ((info.NodeKind & NodeKind.Type) != 0)
                        {
                            // trait_name
                            MergedTableNode<MergedClass, ITableType>.SplitToList<INode>(type, result);
                        }
                    }
                }
            }
            else
            {
                // trait_name::
                // trait_name::method

                // get methods for specified typename
                if ((info.NodeKind & NodeKind.Method) == NodeKind.Method)
                {
                    // With a qualifier typed, methods of each named type are added. Names that do
                    // not resolve to an ITypeNode add nothing.
                    foreach (var name in names)
                    {
                        var type = tables.GetClass(name);

                        if (type is ITypeNode typenode)
                        {
                            result.AddRange(typenode.Methods);
                        }
                    }
                }
            }


            return result;
        }

        static void AddTemplateTypeNames(ref Renvilia.PHP.ControlFlow.Collections.ValueList<INode> result, ICodeSenseNodeInfo info)
        {
            // Template type variables are taken from the innermost statement scope at the cursor,
            // so only templates declared around the cursor are offered.
            var scope = FindScopeBelow<Statement>(info.Context.File.Ast.Statements, info.Context.Position);
            foreach (var t in TemplateTypeHelpers.TemplateTypeVars(scope))
            {
                // Template variables without a name value are skipped.
                if (t.Name.Value == null) continue;

                // Only tags that carry an identifier produce a TemplateTypeNode.
                if (t.Tag.Identifier.HasValue)
                {
                    result.Add(new TemplateTypeNode(t.Tag, null));
                }
            }
        }

        /// <summary>
        /// Resolves nodes eligible to be placed after the <c>namespace</c> keyword in a namespace declaration.
        /// </summary>
        /// <param name="tables">Script symbol tables.</param>
        /// <param name="info">Completion expression info.</param>
        /// <returns>Enumeration of resolved nodes.</returns>
        private static IEnumerable<INode> GetNamespaceCompletion(INodesCollection tables, ICodeSenseNodeInfo info)
        {
            // The set keeps one entry per namespace path, as NamespaceNode equality defines it.
            HashSet<NamespaceNode> namespaces = new HashSet<NamespaceNode>();
            foreach (ITypeNode type in tables.Types)
            {
                if (!type.IsAnonymous)
                {
                    QualifiedName typeName = type.QualifiedName;

                    // Types in the global namespace contribute nothing. For example, A\B\C
                    // contributes the namespace A\B.
                    if (typeName.Namespaces.Length != 0)
                    {
                        namespaces.Add(new NamespaceNode(typeName.Namespaces));
                    }
                }
            }

            // Returned as a set, so the order of namespaces is not defined.
            return namespaces;
        }

        /// <summary>
        /// Gets the completion for <c>use</c> statement.
        /// </summary>
        private static IEnumerable<INode> GetUseCompletion(INodesCollection tables, ICodeSenseNodeInfo info)
        {
            // Each NodeKind bit adds its own category to the result, so several can be combined.
            var completions = new EnumerableMany<INode>();
            if ((info.NodeKind & NodeKind.Type) != 0)
            {
                completions.Add(tables.Types.Where(s_isVisibleType));
            }
            if ((info.NodeKind & NodeKind.Function) != 0)
            {
                completions.Add(tables.Functions);
            }
            if ((info.NodeKind & NodeKind.Constant) != 0)
            {
                completions.Add(tables.Constants);
            }
            if ((info.NodeKind & NodeKind.Keyword) != 0)
            {
                // Keywords are added only when an expected-name set exists, and are limited to
                // those names.
                if (info.Expected != null)
                {
                    completions.Add(GlobalNodes(tables).Keywords.Where(keyword => info.Expected.Contains(keyword.Name)));
                }
            }
            return completions;
        }

        private static IEnumerable<INode> GetKeywords(INodesCollection tables, ICodeSenseNodeInfo info)
        {
            // Keywords exist only on a global nodes collection. Any other tables yield no
            // keywords.
            if (tables is Renvilia.PHP.Nodes.IGlobalNodesCollection tables2)
            {
                // When present, the expected-name set takes priority over the keyword's own
                // IsApplicableIn test.
                if (info.Expected != null)
                {
                    return tables2.Keywords.Where(keyword => info.Expected.Contains(keyword.Name));
                }
                else
                {
                    return tables2.Keywords.Where(k => k.IsApplicableIn(info));
                }
            }

            return EmptyArray<INode>.Instance;
        }

        #region Variables

        /// <summary>
        /// Adds variables found by scanning raw tokens around the cursor. This covers names the
        /// locals table may not have, such as those inside string interpolation.
        /// </summary>
        private static void CollectVariablesFromTokens(Renvilia.PHP.CodeSense.Parser.TokensBuffer tokens, int position, ICollection<INode> result, IRoutine routine, INodesCollection tables)
        {
            // The token index under the cursor is the anchor for both scans.
            var token = tokens.FindTokenAt(position);

            int i, end;

            // Find starting token to locate variables inside braces
            const int MAX_TOKENS = 512;

            int start = token;
            // Walks backwards at most 512 tokens while tracking brace depth i: '{' lowers it and
            // '}' raises it. The scan stops once i reaches -3, that is, after passing three
            // unmatched opening braces. It also stops at the start of the buffer, at an
            // interpolation "{$" while not nested deeper, or at any literal string part.
            for (i = 0; token - start < MAX_TOKENS && start >= 0 && i > -3; --start)
            {
                var t = tokens[start];
                if (t.Token == Tokens.T_LBRACE)
                {
                    i--;
                }
                else if (t.Token == Tokens.T_RBRACE)
                {
                    i++;
                }
                else if ((t.Token == Tokens.T_CURLY_OPEN && i <= 0) || t.Token == Tokens.T_ENCAPSED_AND_WHITESPACE)
                {
                    // On break, start stays on the stopping token. When the loop condition ends it
                    // instead, start has already moved one token before the last one checked.
                    break;
                }
            }

            //
            const int MAX_FOLLOWING = 128;
            // Scans forward at most 128 tokens and stops at end of file or at the first brace in
            // either direction.
            for (end = token; end - token < MAX_FOLLOWING; ++end)
            {
                var t = tokens[end];
                if (t.Token == Tokens.EOF ||
                    t.Token == Tokens.T_RBRACE || t.Token == Tokens.T_LBRACE
                    )
                {
                    break;
                }
            }

            // Index 0 is never read (k > 0). Every T_VARIABLE token between start and end is
            // collected.
            for (var k = start; k > 0 && k < end; ++k)
            {
                var t = tokens[k];
                if (t.Token == Tokens.T_VARIABLE)
                {
                    // The variable being typed is skipped, so it is not suggested to itself.
                    if (position >= t.Span.Start && position <= t.Span.End)
                    {
                        // skip, variable where collecting started
                        continue;
                    }

                    // The text from Start + 1 drops the leading '$'. Each node records its own
                    // token start as its position.
                    result.Add(new VariableNode(new VariableName(tokens.GetText(Span.FromBounds(t.Span.Start + 1, t.Span.End))), routine, t.Span.Start, tables));
                }
            }
        }

        /// <summary>
        /// Fills result with local variable names, using the cached locals table when there is one
        /// and computing locals otherwise.
        /// </summary>
        public static void CollectLocalVariableNames(IRoutine routine, INodesCollection tables, HashSet<VariableNameRef> result)
        {
            var vars = routine.GetLocalsTable()?.LocalVariables;
            if (vars == null)
            {
                // tables can be null => untracked locals => no variable completion
                LocalsTable.CollectLocals(routine, tables, null, out vars, out bool _, out bool _, out var _);
            }
            
            // $this is added with Span.Invalid because it has no declaration site in the source.
            if (routine.HasThisVariable())
            {
                result.Add(new VariableNameRef(Span.Invalid, VariableName.ThisVariableName));
            }

            // Relies on vars having been set by one of the two paths above.
            for (int i = 0; i < vars.Length; i++)
            {
                result.Add(vars[i].Name);
            }
        }

        /// <summary>
        /// Builds the variable candidate set for the routine at the cursor, merging analyzed
        /// locals, $this, auto-globals, global variables and token-scanned names.
        /// </summary>
        private static ICollection<INode> GetLocalVariables(INodesCollection tables, ICodeSenseNodeInfo info)
        {
            var routine = info.Context.Routine;
            // A routine without a body, such as an abstract method, has no locals to offer.
            if (routine.Body == null)
            {
                return EmptyArray<INode>.Instance;
            }

            // get a set of all local variable names
            var variableNames = new HashSet<INode>(NodeNameComparer.OrdinalIgnoreCase);

            var table = routine.GetLocalsTable(); 
            
            // Without a cached locals table, a fresh analysis state is created and its variables
            // initialized, just to get a table.
            if (table == null)
            {
                var state = State.CreateState(routine, null, tables);
                State.InitVariables(routine, state.Table, state, tables, null, default(TypeRefMask));
                table = state.Table;
            }
            
            // add $this variable
            if (routine.HasThisVariable())
            {
                variableNames.Add(new ThisVariableNode(routine, info.Context.Position, tables));
            }

            // add analyzed variables
            int vpos = info.Context.Position;
            foreach (var v in table.LocalVariables)
            {
                // Every analyzed variable is given the cursor position, not its own declaration
                // position.
                variableNames.Add(new VariableNode((VariableName)v.Name, routine, vpos, tables));
            }

            // add autoglobals
            variableNames.UnionWith(GlobalNodes(tables).AutoGlobalVars);

            // add global variables only inside global code and when not in a namespace,
            // otherwise we would need to track namespace?
            if (routine.Element is GlobalCode && routine.TypeCtx == null)
            {
                // Global variables are merged only for global code outside a type context.
                variableNames.UnionWith(tables.GlobalVars);
            }

            // parse token stream backwards and collect variables
            CollectVariablesFromTokens(info.Context.Tokens, info.Context.TokensPosition, variableNames, routine, tables);

            //
            return variableNames;
        }

        #endregion

        /// <summary>
        /// Collects everything a bare identifier could be at the cursor.
        /// </summary>
        private static IEnumerable<INode> GetLocals(INodesCollection tables, ICodeSenseNodeInfo info)
        {
            var result = new EnumerableMany<INode>();
            
            //
            result.Add(((info.NodeKind & NodeKind.Type) == 0 && info.NodeKind != 0) ? EmptyArray<INode>.Instance : tables.Types.Where(s_isVisibleType));
            result.Add(((info.NodeKind & NodeKind.Function) == 0 && info.NodeKind != 0) ? EmptyArray<INode>.Instance : tables.Functions.Where(s_isVisibleFunction));
            result.Add(((info.NodeKind & NodeKind.Constant) == 0 && info.NodeKind != 0) ? EmptyArray<INode>.Instance : tables.Constants);
            result.Add(((info.NodeKind & NodeKind.Keyword) == 0 && info.NodeKind != 0) ? EmptyArray<INode>.Instance : GlobalNodes(tables).Keywords.Where(k => k.IsApplicableIn(info)));
            // When selected, GetLocalVariables runs immediately here rather than lazily, because
            // it builds a concrete set.
            result.Add(((info.NodeKind & NodeKind.Variable) == 0 && info.NodeKind != 0) ? EmptyArray<INode>.Instance : GetLocalVariables(tables, info));

            // Reserved names: true, false, null
            result.Add(GetReserveds(tables, info));

            // Pseudo constants: __DIR__, __NAMESPACE__, ...
            result.Add(GetPseudoConsts(tables, info));

            //
            return result;
        }

        /// <summary>
        /// Same NodeKind gating as GetLocals, but uses s_isVisibleTypeHint, so traits are never
        /// offered as type hints.
        /// </summary>
        private static IEnumerable<INode> GetTypeHints(INodesCollection tables, ICodeSenseNodeInfo info)
        {
            var result = new EnumerableMany<INode>();
            result.Add(((info.NodeKind & NodeKind.Type) == 0 && info.NodeKind != 0) ? EmptyArray<INode>.Instance : tables.Types.Where(s_isVisibleTypeHint));
            result.Add(((info.NodeKind & NodeKind.Keyword) == 0 && info.NodeKind != 0) ? EmptyArray<INode>.Instance : GlobalNodes(tables).Keywords.Where(k => k.IsApplicableIn(info)));
            result.Add(GetReserveds(tables, info));

            //
            return result;
        }

        /// <summary>
        /// Completes array keys for the array expression at the cursor, from its inferred types
        /// first and then from known superglobals.
        /// </summary>
        private static IEnumerable<INode> GetArrayIndexes(INodesCollection tables, ICodeSenseNodeInfo info)
        {
            var expr = info.ArrayExpression;
            // Without an array expression, control falls to GetLocals at the end.
            if (expr != null)
            {
                //
                ResolveExpressionType(tables, info.Context, expr, StateAtMode.Default, out var typeCtx, out var types);
                
                // merge all the types
                var keys = new Dictionary<TypeRefElementKey, string>();
                
                // Only array types in the resolved type mask are examined.
                foreach (var t in typeCtx.GetTypes(typeCtx.GetArraysFromMask(types)))
                {
                    var arr = t.ArrayItems;
                    if (arr != null)
                    {
                        for (int i = 0; i < arr.Length; i++)
                        {
                            // When several array types share a key, the last one's value
                            // description overwrites the earlier one.
                            keys[arr[i].Key] = typeCtx.ToString(arr[i].Value, false, false, false, default(TypeRefContext.NullTypeSyntax), info.Context.Naming, default(TypeRefContext.QualifiedNameToStringType), 3);
                        }
                    }
                }

                // Keys inferred from types take priority. The superglobal fallbacks below apply
                // only when none were found.
                if (keys.Count != 0)
                {
                    return keys.Select(pair => new ArrayKeyNode(pair.Key, pair.Value));
                }

                if (expr.IsServerVar())
                {
                    // $_SERVER keys come from a provider, which exists only when the tables
                    // implement IServerVariableProvider and expose a non-null Provider.
                    var server_variable = (tables as IServerVariableProvider)?.Provider;

                    if (server_variable != null)
                    {
                        // Each known server entry becomes its own key node linked to the provider.
                        return server_variable.KnownEntries.Select(name => new ServerVarArrayKeyNode(server_variable, name));
                    }
                }
                if (expr.IsGlobalsVar())
                {
                    // $GLOBALS keys are the auto-global names, with their type strings where
                    // available, plus every global variable.
                    return new EnumerableMany<INode>()
                    {
                        GlobalNodes(tables).AutoGlobalVars.Select(node => new ArrayKeyNode((TypeRefElementKey)node.Name, (node as INodeWithTypeString)?.TypeString)),
                        tables.GlobalVars.Select(node => new GlobalsVarArrayKeyNode(node))
                    };
                }

                //
                return EmptyArray<INode>.Instance;
            }
            
            //
            return GetLocals(tables, info);
        }

        /// <summary>
        /// Lists magic constants valid at the cursor. __DIR__, __FILE__ and __LINE__ are always
        /// present, and the rest depend on context.
        /// </summary>
        private static IReadOnlyList<INode> GetPseudoConsts(INodesCollection tables, ICodeSenseNodeInfo info)
        {
            var result = new Renvilia.PHP.ControlFlow.Collections.ValueList<INode>(8);

            // Tables that are not ISummaryTables pass null to every node created here.
            result.Add(new PseudoConstNode(PseudoConstUse.Types.Dir, tables as ISummaryTables, info.Context));
            result.Add(new PseudoConstNode(PseudoConstUse.Types.File, tables as ISummaryTables, info.Context));
            result.Add(new PseudoConstNode(PseudoConstUse.Types.Line, tables as ISummaryTables, info.Context));

            var classctx = info.Context.TypeDecl;
            // The class-related constants appear only inside a type declaration, and the trait one
            // only when that type is a trait.
            if (classctx != null)
            {
                result.Add(new PseudoConstNode(PseudoConstUse.Types.Class, tables as ISummaryTables, info.Context));

                if ((classctx.MemberAttributes & PhpMemberAttributes.Trait) != 0)
                {
                    result.Add(new PseudoConstNode(PseudoConstUse.Types.Trait, tables as ISummaryTables, info.Context));
                }
            }

            // __FUNCTION__ is valid in methods, functions and lambdas, but __METHOD__ only in
            // methods.
            if (info.Context.RoutineElement is MethodDecl || info.Context.RoutineElement is FunctionDecl || info.Context.RoutineElement is LambdaFunctionExpr)
            {
                result.Add(new PseudoConstNode(PseudoConstUse.Types.Function, tables as ISummaryTables, info.Context));
            }
            if (info.Context.RoutineElement is MethodDecl)
            {
                result.Add(new PseudoConstNode(PseudoConstUse.Types.Method, tables as ISummaryTables, info.Context));
            }
            // The property constant is offered only inside a property hook body.
            if (info.Context.RoutineElement is PropertyHookDecl)
            {
                result.Add(new PseudoConstNode(PseudoConstUse.Types.Property, tables as ISummaryTables, info.Context));
            }

            // The namespace constant requires naming information with a current namespace set.
            if (info.Context.Naming != null && info.Context.Naming.CurrentNamespace.HasValue)
            {
                result.Add(new PseudoConstNode(PseudoConstUse.Types.Namespace, tables as ISummaryTables, info.Context));
            }

            return result.AsReadOnly();
        }

        /// <summary>
        /// Returns self and static inside a type declaration, plus parent when there is a base
        /// class or the type is a trait. Outside a type it returns nothing.
        /// </summary>
        private static IReadOnlyList<INode> GetReserveds(INodesCollection tables, ICodeSenseNodeInfo info)
        {
            if (info.Context.TypeDecl != null)
            {
                var nodes = new Renvilia.PHP.ControlFlow.Collections.ValueList<INode>(3);
                nodes.Add(GlobalNodes(tables).GetSelfNode(info.Context.TypeDecl));
                nodes.Add(GlobalNodes(tables).GetStaticNode(info.Context.TypeDecl));

                // Traits get parent even without a base class, because their parent depends on the
                // class that uses them.
                if (info.Context.TypeDecl.BaseClass != null || info.Context.TypeDecl.MemberAttributes.IsTrait())
                {
                    nodes.Add(GlobalNodes(tables).GetParentNode(info.Context.TypeDecl));
                }

                return nodes.AsReadOnly();
            }

            return EmptyArray<INode>.Instance;
        }

        /// <summary>
        /// Candidates after "new": instantiable classes, reserved class names, and local variables
        /// for dynamic instantiation.
        /// </summary>
        private static IEnumerable<INode> AfterNew(INodesCollection tables, ICodeSenseNodeInfo info)
        {
            var result = new EnumerableMany<INode>()
            {
                tables.Types.Where(s_isInstantiable),
                GetReserveds(tables, info),
                GetLocalVariables(tables, info)
            };

            // :-) class
            if (info.IsPhp70() != false)
            {
                // The "class" keyword, for anonymous classes, is added unless IsPhp70 reports
                // false.
                result.Add(GlobalNodes(tables).Keywords.Where(k => k.Name == "class"));
            }
            return result;
        }

        static bool IsExceptionClass(ITypeNode t, ClassRefGraph graph)
        {
            // Exception itself or any subclass known to the graph, as long as it is instantiable
            // and not internal.
            return CanBeInstantiated(t) && !IsInternal(t) && (t.QualifiedName == Renvilia.PHP.ControlFlow.NameUtils.SpecialNames.Exception || graph.IsSubclassOf(t.QualifiedName, Renvilia.PHP.ControlFlow.NameUtils.SpecialNames.Exception));
        }

        static bool IsInternal(INode node)
        {
            // A node flagged Internal still counts as visible when it carries a source element
            // (INodeWithElement).
            return (node.Kind & NodeKind.Internal) != 0 && node is INodeWithElement == false;
        }

        static bool IsIgnored(INode node)
        {
            return (node.Kind & NodeKind.Ignored) != 0;
        }

        static bool CanBeInstantiated(ITypeNode tnode)
        {
            // Excludes interfaces, traits, abstract classes and anonymous classes.
            return tnode.IsClass && !tnode.IsAbstract && !tnode.IsAnonymous;
        }

        /// <summary>
        /// Candidates after "throw new": exception classes and local variables.
        /// </summary>
        private static IEnumerable<INode> AfterThrowNew(INodesCollection tables, ICodeSenseNodeInfo info)
        {
            // The class graph is used both to test each type's ancestry and the enclosing type's
            // ancestry.
            var graph = GetGraph(tables);

            var result = new EnumerableMany<INode>()
            {
                tables.Types.Where(t => IsExceptionClass(t, graph)),
                GetLocalVariables(tables, info)
            };

            // "throw new $this()"
            if (info.Context.TypeDecl != null && graph.IsSubclassOf(info.Context.TypeDecl.QualifiedName, Renvilia.PHP.ControlFlow.NameUtils.SpecialNames.Exception))
            {
                result.Add(GetReserveds(tables, info));
            }

            return result;
        }

        private static IEnumerable<INode> AfterAttributeOpening(INodesCollection tables, ICodeSenseNodeInfo info)
        {
            // Any instantiable, non-internal, non-ignored class is offered after an attribute
            // opening.
            return tables.Types.Where(t => CanBeInstantiated(t) && !IsInternal(t) && !IsIgnored(t));
        }

        /// <summary>
        /// Lazily yields override stubs for inherited and magic methods that the enclosing type has
        /// not declared.
        /// </summary>
        private static IEnumerable<IFunctionNode> GetPossibleOverrides(INodesCollection tables, ICodeSenseNodeInfo info)
        {
            var graph = GetGraph(tables);
            // The graph node is found by the type's full name, built from its simple name and its
            // containing namespace.
            var thisnode = graph[info.Context.TypeDecl.Name.Name.FullName(info.Context.TypeDecl.ContainingNamespace)];
            var basetypes = graph.GetBaseTypes(thisnode).SelectTypeInfo<ITypeNode>();

            // all non-private, non-static and non-final methods in baseclasses
            // not reported yet (in derived classes)

            var visited = new HashSet<Name>();
            // Seeding visited with the type's own method names stops already-implemented methods
            // from being offered.
            if (thisnode.TypeInfo is ITypeNode)
            {
                // methods declared in this type
                visited.UnionWith(((ITypeNode)thisnode.TypeInfo).Methods.Select(m => m.MemberName));
            }
            //
            foreach (var t in basetypes)
            {
                var methods = t.Methods;
                foreach (var m in methods)
                {
                    var attrs = m.MemberAttributes;
                    // Private, static and final methods are excluded; abstract methods remain
                    // eligible.
                    if ((attrs & (PhpMemberAttributes.Private | PhpMemberAttributes.Static | PhpMemberAttributes.Final)) == 0)
                    {
                        // For a name found in several base types, only the first one the graph
                        // enumerates is offered.
                        if (visited.Add(m.MemberName))
                        {
                            yield return new FunctionOverrideNode(m, info.Context);
                        }
                    }
                }
            }

            // all magic methods
            foreach (var m in GlobalNodes(tables).MagicMethods)
            {
                // Magic methods are offered only when no declared or inherited method has the same
                // name.
                if (visited.Add(new Name(m.Name)))
                {
                    yield return new FunctionOverrideNode(m, info.Context);
                }
            }
        }

        /// <summary>
        /// Turns class references into type nodes in up to three increasingly loose stages and
        /// stops at the first stage that produces any.
        /// </summary>
        static ValueList<TypeNodeWithFlags> ResolveAssignableToTypes(IReadOnlyList<ClassRefNode> memberOf, ClassRefGraph graph, INodesCollection tables, bool includemixins)
        {
            var result = default(ValueList<TypeNodeWithFlags>);

            // With no references, the default, empty list is returned.
            if (memberOf.Count != 0)
            {
                // The loop stops at the first non-empty result. Stage 0 uses the references as
                // given.
                for (int stage = 0; result.Count == 0 && stage < 3; stage++)
                {
                    var nodes = memberOf;

                    if (stage == 1)
                    {
                        // try to resolve system indirect names (Exception, ValueType, Countable, ...)
                        // NOTE: this tries to guess
                        var newnodes = new List<ClassRefNode>(memberOf.Count);
                        for (int i = 0; i < memberOf.Count; i++)
                        {
                            var m = memberOf[i];
                            // Stage 1 retries each namespaced reference by its last segment alone,
                            // keeping only those that exist. For example, App\Exception with no
                            // declaration falls back to Exception.
                            if (!m.QualifiedName.IsSimpleName)
                            {
                                m = graph[new QualifiedName(m.QualifiedName.Name)];
                                if (m.Exists)
                                {
                                    newnodes.Add(m);
                                }
                            }
                        }
                        nodes = newnodes;
                    }
                    else if (stage == 2)
                    {
                        // const_example::
                        // use those defined in any table loosely
                        var tmp = new List<ClassRefNode>();
                        // Stage 2 matches any table type whose last name segment equals a
                        // reference's. For example, Foo\Bar would match both X\Bar and Y\Bar.
                        var names = new HashSet<Name>(memberOf.Select(m => m.QualifiedName.Name));
                        foreach (var t in tables.Types)
                        {
                            if (names.Contains(t.QualifiedName.Name))
                            {
                                tmp.Add(graph[t.QualifiedName]);
                            }
                        }
                        nodes = tmp;
                    }

                    // Collection runs only if at least one node exists. A stage whose nodes exist
                    // but produce no types still moves on to the next stage.
                    if (nodes.Any(node => node.Exists))
                    {
                        graph.CollectTypeNodesTree(ref result, nodes, includemixins);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Completes members after -&gt; or ::. It first resolves the types being accessed, then
        /// filters fields, methods and constants by static or instance use and by visibility.
        /// </summary>
        private static IEnumerable<INode> GetTypeMembers(INodesCollection tables, ICodeSenseNodeInfo info)
        {
            var graph = GetGraph(tables);

            var usage = info.Usage;

            //         CLASS::VARIABLE
            // VARIABLE->VARIABLE
            // VARIABLE->FIELD
            // VARIABLE->METHOD()
            IReadOnlyList<ClassRefNode> memberof;
            IReadOnlyList<StructuredObjectNode> objects = EmptyArray<StructuredObjectNode>.Instance;

            // hassthis is set when self, static or parent was typed; castobject is set when the
            // accessed expression is $this.
            bool hassthis = false;
            bool castobject = false;

            ValueList<TypeNodeWithFlags> types;
            if (info.IsMemberOf != null)
            {
                // The accessed expression is resolved in the state before the cursor, returning
                // class references and structured object shapes.
                GetIsMemberOf(graph, tables, info, StateAtMode.Previous, out var memberofNodes, out var objectNodes);
                memberof = memberofNodes;
                objects = objectNodes;
                // Accessing through $this lets every method through the instance filter below,
                // static ones included.
                castobject = info.IsMemberOf.IsThisVariable();
            }
            else if (info.TypeNames != null)
            {
                var list = default(ValueList<ClassRefNode>);

                for (int i = 0; i < info.TypeNames.Count; i++)
                {
                    QualifiedName t = info.TypeNames[i];

                    // Reserved class names are translated against the enclosing type, for example
                    // self inside class Foo becomes Foo.
                    if (t.IsReservedClassName)
                    {
                        hassthis = true;

                        var tt = t.TranslateReserved(info.Context.TypeDecl);
                        if (tt.IsReservedClassName == false)
                        {
                            list.Add(graph[tt]);
                        }
                        else
                        {
                            // If parent stays unresolved inside a trait, candidate parent types
                            // are guessed. Any other unresolved reserved name adds nothing.
                            if (tt.IsParentClassName && info.Context.TypeDecl != null && info.Context.TypeDecl.MemberAttributes.IsTrait())
                            {
                                foreach (var node in GuessTraitParentType(tables, graph, info.Context.TypeDecl))
                                {
                                    list.Add(node);
                                }
                            }
                        }
                    }
                    else
                    {
                        list.Add(graph[t]);
                    }
                }

                memberof = list.AsReadOnly();
            }
            else
            {
                return EmptyArray<INode>.Instance;
            }

            // With neither class references nor object shapes, there is nothing to complete.
            if (memberof.Count == 0 && objects.Count == 0)
            {
                return EmptyArray<INode>.Instance;
            }

            // Mixins are included here, so mixin members are candidates, subject to their mixin
            // flags.
            types = ResolveAssignableToTypes(memberof, graph, tables, true);

            // Completion rules are encoded as follows:
            // - Instance members are visible while accessed by an instance if the member is not declared as static.
            // - Members declared as static are promoted only while accessed by class name.
            //
            // Promotion of instance members is possible by fairly unsafe use of
            // call_user_func/array_walk and MUST NOT BE USED by completion.
            // (We cannot complete all possible cases)

            // Visibility of the members. Visibility rules are docummented at http://php.net/manual/en/language.oop5.visibility.php
            var newscope = info.Context.Routine?.NewScope;
            // The visibility context prefers the routine's NewScope, then the enclosing type. If
            // neither exists, typedecl is null and IsVisible admits only public members.
            var typedecl = newscope.HasValue ? graph[newscope.Value] : (info.Context.TypeDecl != null ? graph[info.Context.TypeDecl.QualifiedName] : null);

            // For this exact usage, only static fields that pass the visibility check are
            // returned.
            if (usage == (NodeUsage.MemberAccess | NodeUsage.VariableProperty))
            {
                // $obj-> ...
                var completions = new HashSet<IFieldNode>(NodeNameComparer.OrdinalIgnoreCase);
                //
                foreach (var t in types)
                {
                    var tnode = t.TypeNode;
                    // The protected-visibility cache is reset for each type, because the cached
                    // answer depends on that type's name.
                    bool? protectedVisibility = null;

                    foreach (var x in tnode.Fields)
                    {
                        if ((x.MemberAttributes & PhpMemberAttributes.Static) != 0 && IsVisible(typedecl, graph, x, tnode.QualifiedName, ref protectedVisibility))
                        {
                            completions.Add(x);
                        }
                    }
                }

                return completions;
            }
            else
            {
                var completions = new EnumerableMany<INode>();

                // complete fields:
                if (
                    usage == (NodeUsage.MemberAccess | NodeUsage.Property) ||
                    hassthis
                    )
                {
                    var propertyCompletions = new HashSet<IFieldNode>(NodeNameComparer.OrdinalIgnoreCase);
                    var methodCompletions = new HashSet<IMethodNode>(NodeNameComparer.OrdinalIgnoreCase);
                    // namesAdded is shared by declared fields, dynamic fields and object
                    // properties, so the first source to claim a name wins. Methods are not
                    // checked against it; they are deduplicated only by their own set.
                    var namesAdded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    //
                    foreach (var t in types)
                    {
                        var tnode = t.TypeNode;
                        bool? protectedVisibility = null;

                        foreach (var x in tnode.Fields)
                        {
                            // allowed completion: instance field, or field flagged for instance completion
                            if (CompleteAsInstanceMember(x))
                            {
                                // not colliding with previously completed
                                if (namesAdded.Add(x.Name))
                                {
                                    // member access allowed
                                    if (IsVisible(typedecl, graph, x, tnode.QualifiedName, ref protectedVisibility))
                                    {
                                        propertyCompletions.Add(x);
                                    }
                                }
                            }
                        }

                        foreach (var x in tnode.Methods)
                        {
                            // allowed completion: instance method, accessed through $this,
                            // or when mixin has autocompletion flag on
                            if (CompleteAsInstanceMember(x) || castobject || t.MixinFlags.CompleteAsInstanceMember())
                            {
                                // Internal and ignored methods are filtered out here. Fields get
                                // no such check.
                                if (IsVisible(typedecl, graph, x, tnode.QualifiedName, ref protectedVisibility) && !IsInternal(x) && !IsIgnored(x))
                                {
                                    methodCompletions.Add(x);
                                }
                            }
                        }
                    }

                    // add dynamic fields in classes implementing IDynamicTypeMembers, there may be false completions
                    if (tables is IDynamicTables dynamicTables)
                    {
                        foreach (var t in types)
                        {
                            var dynamicFields = dynamicTables.EnumerateDynamicProperties(t.QualifiedName);

                            if (dynamicFields != null)
                            {
                                foreach (var field in dynamicFields)
                                {
                                    var fnode = field as IFieldNode;
                                    if (fnode != null && namesAdded.Add(fnode.Name))
                                    {
                                        propertyCompletions.Add(fnode);
                                    }
                                }
                            }
                        }
                    }

                    // add statically typed dynamic fields (associated with the variable)
                    foreach (var obj in objects)
                    {
                        // Properties known from the variable's object shape become
                        // DynamicInstanceFieldNode entries, unless a name already taken blocks
                        // them.
                        foreach (var prop in obj.Object.Properties)
                        {
                            if (namesAdded.Add(prop.Key.StringKey))
                            {
                                propertyCompletions.Add(new DynamicInstanceFieldNode(obj.TypeRefContext, prop.Value, prop.Key.StringKey));
                            }
                        }
                    }

                    //
                    completions.Add(propertyCompletions);
                    completions.Add(methodCompletions);
                }

                // An exact match on Static lists static fields and methods, class constants, and a
                // ::class pseudo constant per type.
                if (usage == (NodeUsage.MemberAccess | NodeUsage.Static))
                {
                    // CLASS:: ...
                    var fieldCompletions = new HashSet<IFieldNode>(NodeNameComparer.OrdinalIgnoreCase);
                    var methodCompletions = new HashSet<IMethodNode>(NodeNameComparer.OrdinalIgnoreCase);
                    var constantCompletions = new HashSet<IConstantNode>(NodeNameComparer.OrdinalIgnoreCase);

                    foreach (var t in types)
                    {
                        var tnode = t.TypeNode;
                        bool? protectedVisibility = null;

                        foreach (var x in tnode.Fields)
                        {
                            if (CompleteAsStaticMember(x) && IsVisible(typedecl, graph, x, tnode.QualifiedName, ref protectedVisibility))
                            {
                                fieldCompletions.Add(x);
                            }
                        }

                        foreach (var x in tnode.Methods)
                        {
                            // Non-static methods also pass when their mixin is flagged for static
                            // completion.
                            if (CompleteAsStaticMember(x) || t.MixinFlags.CompleteAsStaticMember())
                            {
                                if (IsVisible(typedecl, graph, x, tnode.QualifiedName, ref protectedVisibility) && !IsInternal(x) && !IsIgnored(x))
                                {
                                    methodCompletions.Add(x);
                                }
                            }
                        }

                        // Constants are not checked for visibility.
                        constantCompletions.UnionWith(tnode.Constants);
                        // With several resolved types, the name comparer collapses the repeated
                        // ::class entries into one.
                        constantCompletions.Add(new PseudoClassConstNode(PseudoClassConstUse.Types.Class, tables as ISummaryTables, tnode.QualifiedName));
                    }

                    completions.Add(fieldCompletions);
                    completions.Add(methodCompletions);
                    completions.Add(constantCompletions);
                }

                return completions;
            }
        }

        /// <summary>
        /// Lists methods of the named types for PHPDoc method references, translating reserved
        /// names first and leaving out mixins.
        /// </summary>
        private static IEnumerable<INode> GetMethods(INodesCollection tables, ICodeSenseNodeInfo info)
        {
            var typenames = new ValueList<ClassRefNode>(1);

            var graph = GetGraph(tables);

            if (info.TypeNames != null)
            {
                foreach (var qname in info.TypeNames)
                {
                    if (qname.IsReservedClassName)
                    {
                        // The translated name is looked up even if it is still a reserved name,
                        // for example outside a type.
                        typenames.Add(graph[qname.TranslateReserved(info.Context.TypeDecl)]);
                    }
                    else
                    {
                        typenames.Add(graph[qname]);
                    }
                }
            }

            var types = ResolveAssignableToTypes(typenames.AsReadOnly(), graph, tables, false);

            var methodCompletions = new HashSet<IMethodNode>(NodeNameComparer.OrdinalIgnoreCase);
            foreach (var t in types)
            {
                var tnode = t.TypeNode;

                foreach (var x in tnode.Methods)
                {
                    // The filter tests the declaring type, not the method. Methods of an internal
                    // or ignored type are dropped as a whole, and neither method flags nor
                    // visibility are checked.
                    if (!IsInternal(tnode) && !IsIgnored(tnode))
                    {
                        methodCompletions.Add(x);
                    }
                }
            }

            return methodCompletions;
        }

        /// <summary>
        /// Determines whether a field member is available for access according to its visibility.
        /// </summary>
        /// <param name="typeCtx">Type context where the field is being accessed.</param>
        /// <param name="graph">Type graph.</param>
        /// <param name="member">The member entry. Note this can come from external reference.</param>
        /// <param name="memberOf">Type name that is divulging the specified field.</param>
        /// <param name="protectedVisibilityCache">
        /// Used to cache the result of &quot;memberof.IsAssignableFrom(typectx);&quot;
        /// </param>
        /// <returns>True if the access is allowed (according to visibility).</returns>
        /// <remarks>
        /// Note <paramref name="memberOf"/> is used when the member is internal-reflected
        /// and as such has no <c>ContainingType</c>.
        /// </remarks>
        private static bool IsVisible(ClassRefNode typeCtx, ClassRefGraph graph, ITableTypeMember member, QualifiedName memberOf, ref bool? protectedVisibilityCache)
        {
            // Anything that is neither public nor private is treated as protected in the last
            // branch.
            var attr = member.MemberAttributes.Visibility();
            if (attr == PhpMemberAttributes.Public)
            {
                return true;
            }
            else if (typeCtx == null)
            {
                // Without an accessing type context, only public members are visible.
                return false;
            }
            else if (attr == PhpMemberAttributes.Private)
            {
                // Private access requires the accessing type to be exactly the type that exposes
                // the member.
                return memberOf == typeCtx.QualifiedName;
            }
            else
            {
                // attr == PhpMemberAttributes.Protected

                // calculate or use cache
                if (!protectedVisibilityCache.HasValue)
                {
                    // Protected access asks whether the accessing type is assignable to the
                    // member's type. For example, a protected member of Base seen from Child
                    // checks IsAssignableFrom(Base, Child). The cache is valid because callers
                    // pass the same memberOf for every member of one type.
                    protectedVisibilityCache = graph.IsAssignableFrom(memberOf, typeCtx);
                }

                return protectedVisibilityCache.Value;
            }
        }

        static bool CompleteAsStaticMember(ITableTypeMember member)
        {
            // True for static members, or for members whose completion properties mark them for
            // static completion. A member can qualify as both static and instance.
            return (member.MemberAttributes & PhpMemberAttributes.Static) != 0 || ((member as INodeWithCompletionProperties)?.CompleteAsStaticMember == true);
        }

        static bool CompleteAsInstanceMember(ITableTypeMember member)
        {
            // True for non-static members, or for static members explicitly marked for instance
            // completion.
            return (member.MemberAttributes & PhpMemberAttributes.Static) == 0 || ((member as INodeWithCompletionProperties)?.CompleteAsInstanceMember == true);
        }

        #region Helpers

        /// <summary>
        /// Make <see cref="IGlobalNodesCollection"/> a <see cref="INodesCollection"/>
        /// This method offers cast <see cref="INodesCollection"/> to <see cref="IGlobalNodesCollection"/>
        /// must be also a <see cref="INodesCollection"/>.
        /// </summary>
        /// <param name="nodes"></param>
        /// <returns></returns>
        private static IGlobalNodesCollection GlobalNodes(INodesCollection nodes) => (IGlobalNodesCollection)nodes;

        #endregion
    }
}
