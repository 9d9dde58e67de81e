/*
 * Static helpers that the language nodes layer uses to turn nodes into one-line headers and PHPDoc
 * lines, walk scope, element and project-reference chains, map source spans to line and column
 * positions, and resolve `@inheritdoc` summaries through base types. Header building draws on a
 * pooled `StringBuilder` and a per-call `TypeRefContext`. Reference traversal is a lazy
 * breadth-first walk with a visited set, and the polyfill checks and containing-project search
 * build on it or on direct references. A bit-counting extension and a pool of reusable `Parser`
 * instances sit alongside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Renvilia.PHP;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Project;

namespace PHP.VisualStudio.Language.Nodes.Helpers
{
    public static class NodeHelpers
    {
        /// <summary>
        /// Returns the `EmptyArray&lt;BaseNode&gt;.Instance` value rather than allocating a new
        /// array on each access.
        /// </summary>
        public static BaseNode[] EmptyNodes => Renvilia.PHP.Syntax.EmptyArray<BaseNode>.Instance;

        /// <summary>
        /// Matches on `QualifiedName` equality through `==`. A source that `IsEmptyForSure` reports
        /// as empty short-circuits to an empty array. Otherwise the result is a lazy `Where` that
        /// re-runs the filter on every enumeration.
        /// </summary>
        public static IEnumerable<T> GetNodesByName<T>(this IEnumerable<T> nodes, QualifiedName qname) where T : INodeWithQualifiedName
        {
            if (nodes.IsEmptyForSure())
            {
                return EmptyArray<T>.Instance;
            }

            return nodes.Where(node => node.QualifiedName == qname);
        }

        /// <summary>
        /// Types and functions are delegated to their own header helpers. Variables, constants,
        /// keywords, namespaces and labels are assembled here. For example, a field `count` of
        /// class `Foo` whose expected type prints as `int` and whose initial value is `0` gives
        /// `int Foo::$count = 0`. Any other node kind, or a keyword without a summary, yields null.
        /// </summary>
        public static string ConstructNodeHeader(this Renvilia.PHP.Nodes.INode node, bool templateTypeArgs = false, NamingContext naming = null, ICallSiteContext binding = null)
        {
            if (node is ITypeNode t)
            {
                // The `binding` argument is not passed on here, so call-site context never changes
                // a type header.
                return TypeHelpers.HeaderString(t, true, true, templateTypeArgs, naming, null);
            }

            if (node is IFunctionNode f)
            {
                // The return type is drawn from both the declared type hint and the doc block.
                return FunctionHelpers.HeaderString(
                        f,
                        returnTypeHint: TypeHintKind.TypeHint | TypeHintKind.DocBlock,
                        templateTypeArgs: templateTypeArgs,
                        naming: naming,
                        binding: binding);
            }

            // The pooled builder goes back to the pool through `GetStringAndFree` at the end of
            // the method.
            StringBuilder code = StringBuilderPool.Allocate();

            // Only fields and constants set this. When it is set, the text is appended as ` =
            // value` after the name.
            string initialValue = null;

            if (node is IVariableNode v)
            {
                // The expected type is printed through the same context that produced it, so one
                // fresh context serves both calls.
                var ctx = new TypeRefContext();

                var keyword = v.VariableKeyword;
                if (keyword != null)
                {
                    code.Append("(" + keyword + ") ");
                }

                var expectedType = v.GetExpectedType(ctx, binding);
                // Unknown (any) or void types add no prefix, so an untyped variable shows just its
                // name.
                if (!expectedType.IsAnyType && !expectedType.IsVoid)
                {
                    code.Append(ctx.ToString(expectedType, true, nullTypeSyntax: TypeRefContext.NullTypeSyntax.QuestionMarkPrefix, naming: naming, fqnType: TypeRefContext.QualifiedNameToStringType.ShortNames));
                    code.Append(' ');
                }

                // Class members are qualified with the declaring type, as in `Foo::$bar`.
                if (v is ITableTypeMember member)
                {
                    code.Append(member.MemberOf.Name.Value);
                    code.Append("::");
                }

                code.Append('$');
                code.Append(v.Name);

                // Only fields show an initial value. Locals and other variable kinds never get ` =
                // ...`.
                if (v.Kind == NodeKind.Field)
                {
                    initialValue = v.InitialValue;
                }
            }
            else if (node is IConstantNode o)
            {
                if (node is ITableTypeMember member)
                {
                    // Only non-public visibility is written, and `final` appears only alongside
                    // it. If both the private and protected bits are set, `private` wins.
                    if ((member.MemberAttributes & (PhpMemberAttributes.Protected | PhpMemberAttributes.Private)) != 0)
                    {
                        code.Append((member.MemberAttributes & PhpMemberAttributes.Private) != 0 ? "private" : "protected");
                        code.Append(' ');

                        if ((member.MemberAttributes & PhpMemberAttributes.Final) != 0)
                        {
                            code.Append("final ");
                        }
                    }
                }

                // Enum cases are introduced with `case`, and every other constant with `const`.
                code.Append((o is IEnumCaseNode) ? "case " : "const ");

                if (o.KnownType != null)
                {
                    // intentionaly "NameHelpers.ShortenNames" only instead of "TypeHelpers.HeaderString"
                    code.Append(NameHelpers.ShortenNames(o.KnownType, naming, fullyQualified: true));
                    code.Append(' ');
                }

                if (node is ITableTypeMember member2)
                {
                    code.Append(member2.MemberOf.Name.Value);
                    code.Append("::");
                }

                code.Append(node.Name);

                // An evaluated value is preferred and formatted by `AstHelpers.ValueToString`.
                // Otherwise the `KnownValue` text is used. If that is null, no ` = ` part is
                // added.
                initialValue = o.TryGetValue(out object k) ? AstHelpers.ValueToString(k) : o.KnownValue;
            }
            else
            {
                if (node is IKeywordNode)
                {
                    // A keyword without any summary gets no header at all.
                    if (string.IsNullOrWhiteSpace(node.Summary))
                    {
                        return null;
                    }

                    code.Append("keyword ");
                }
                else if (node.Kind == NodeKind.Namespace)
                {
                    code.Append("namespace ");
                }
                else if (node.Kind == NodeKind.Label)
                {
                    code.Append("label ");
                }
                else
                {
                    // Node kinds not handled above produce no header.
                    return null;
                }

                code.Append(node.Name);
            }

            if (initialValue != null)
            {
                // Multi-line values are cut at the first CR or LF. For example, `array(` followed
                // by more lines becomes `array( ...`.
                var newline = initialValue.IndexOfAny(new[] { '\r', '\n' });
                if (newline >= 0)
                {
                    initialValue = initialValue.Remove(newline) + " ...";
                }

                code.Append(" = ");
                code.Append(initialValue);
            }

            return code.GetStringAndFree();
        }

        internal static void GenerateDocComment(IList<string> lines, IReadOnlyList<Renvilia.PHP.Nodes.TypeRef.TypeAliasRef> typeargs)
        {
            foreach (var typearg in typeargs)
            {
                if (typearg.IsTemplateTypeArgument)
                {
                    lines.Add(" * @template " + typearg.Name.Value);
                }
                else if (typearg.IsImportedType)
                {
                    lines.Add($" * @phpstan-import-type {typearg.ImportedType} from {typearg.ImportedFrom} as {typearg.Name.Value}");
                }
                else if (typearg.IsTypeAliasDefinition)
                {
                    lines.Add(" * @phpstan-type " + typearg.Name.Value + " " + typearg.TypeSpec.Value);
                }
            }
        }

        internal static void GenerateDocCommentSummary(IList<string> lines, string prefix, string header, string summary)
        {
            // Nothing is emitted when both the header and the summary are blank.
            if (string.IsNullOrWhiteSpace(header) && string.IsNullOrWhiteSpace(summary))
            {
                return;
            }

            var commentLinePrefix = header;
            string spaceLinePrefix = null;
            foreach (var line in (summary ?? string.Empty).AsSpan().Trim().SplitLines())
            {
                var l = prefix + commentLinePrefix;

                var txt = line.TrimEnd().ToString().Replace("*/", "*\\");
                if (txt.Length != 0)
                {
                    l += " " + txt;
                }

                lines.Add(l);

                // remainings
                spaceLinePrefix ??= new string(' ', commentLinePrefix.Length);
                commentLinePrefix = spaceLinePrefix;
            }
        }

        /// <summary>
        /// The walk starts at `node` itself and follows `Scope` upward. It returns the nearest
        /// type, or null if no type encloses the node or `node` is null.
        /// </summary>
        public static ITypeNode GetTypeScope(this BaseNode node)
        {
            for (var n = node; n != null; n = n.Scope)
            {
                if (n is ITypeNode t)
                {
                    return t;
                }
            }

            return null;
        }

        /// <summary>
        /// Follows `Scope` to the outermost node. A node with no scope is its own root.
        /// </summary>
        public static BaseNode GetRoot(this BaseNode node)
        {
            if (node == null)
            {
                throw new ArgumentNullException(nameof(node));
            }

            while (true)
            {
                if (node.Scope == null)
                {
                    return node;
                }

                node = node.Scope;
            }
        }

        /// <summary>
        /// The constant of the given name (case-sensitive, as PHP constants are), or <c>null</c>.
        /// </summary>
        public static IConstantNode FirstOrDefault(this IEnumerable<IConstantNode> constants, string name) => constants?.FirstOrDefault(c => c.Name == name);

        /// <summary>
        /// The field of the given name (case-sensitive, as PHP properties are), or <c>null</c>.
        /// </summary>
        public static IFieldNode FirstOrDefault(this IEnumerable<IFieldNode> fields, string name) => fields?.FirstOrDefault(f => f.Name == name);

        /// <summary>
        /// The method of the given name (case-insensitive, as PHP method names are), or <c>null</c>.
        /// </summary>
        public static IMethodNode FirstOrDefault(this IEnumerable<IMethodNode> methods, QualifiedName name) => methods?.FirstOrDefault(m => name.Name.Equals(m.MemberName));

        /// <summary>
        /// The function of the given qualified name (case-insensitive, as PHP function names are), or <c>null</c>.
        /// </summary>
        public static IFunctionNode FirstOrDefault(this IEnumerable<IFunctionNode> functions, QualifiedName name) => functions?.FirstOrDefault(f => f.QualifiedName == name);

        /// <summary>
        /// Check whether the given function is marked as ignored in PHPDoc (@ignore).
        /// </summary>
        public static bool IsIgnored(this BaseFunctionNode node) => node.Element.GetPHPDoc().HasIgnoreTag() || IsPolyfill(node);

        /// <summary>
        /// Check whether the given type or namespace is marked as ignored in PHPDoc (@ignore).
        /// </summary>
        public static bool IsIgnored(this TypeNode node) => node.PHPDocBlock.HasIgnoreTag() || IsPolyfill(node);

        /// <summary>
        /// A function counts as a polyfill only if it is declared conditionally, its condition is a
        /// polyfill condition for its own qualified name, and some directly referenced project
        /// already provides a function of that name. The lookup in references uses only the
        /// unqualified name. A node without a project is never a polyfill.
        /// </summary>
        static bool IsPolyfill(BaseFunctionNode node)
        {
            if (node.Element is FunctionDecl func && func.IsConditional && func.TryResolveDeclarationCondition(out var condition) && condition.IsFunctionPolyfillCondition(func.GetQualifiedName()))
            {
                var project = node.Project;
                if (project != null)
                {
                    foreach (var r in project.References)
                    {
                        if (r.GetFunction(new QualifiedName(func.Name.Name)) != null)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Works like the function check, but looks the class up by its full qualified name in each
        /// direct reference of the project.
        /// </summary>
        static bool IsPolyfill(TypeNode node)
        {
            var typedecl = node.TypeDecl;

            if (typedecl.IsConditional && typedecl.TryResolveDeclarationCondition(out var condition) && condition.IsClassPolyfillCondition(typedecl.QualifiedName))
            {
                var project = node.Project;
                if (project != null)
                {
                    foreach (var r in project.References)
                    {
                        if (r.GetClass(typedecl.QualifiedName) != null)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// A context that implements `ICallSiteContext2` and reports a single calling type name
        /// returns just that name. Otherwise the calling type is resolved and each object type's
        /// name is collected. A null callsite, or a void or any type, yields an empty array.
        /// </summary>
        public static IReadOnlyList<QualifiedName> GetCallingTypeNames(this ICallSiteContext callsite)
        {
            if (callsite != null)
            {
                if (callsite is ICallSiteContext2 values)
                {
                    var single = values.GetCallingTypeName();
                    if (single.HasValue) return new[] { single.Value };
                }

                var ctx = new TypeRefContext();
                var t = callsite.GetCallingTypeRef(ctx);
                if (!t.IsVoidOrAnyType)
                {
                    return ctx.GetObjectTypes(t).SelectQualifiedNames();
                }
            }

            return EmptyArray<QualifiedName>.Instance;
        }

        /// <summary>
        /// Gets the closes containing function, method, property hook or lambda function.
        /// </summary>
        public static IRoutine GetContainingRoutine(this ILangElement element)
        {
            // Climbs `ContainingElement` and stops at the first routine-like element. A lambda
            // also resolves its own enclosing routine recursively, so nested lambdas form a chain.
            // If nothing matches before the top, the result is null.
            while (element != null)
            {
                switch (element)
                {
                    case GlobalCode code: return RoutineFactory.CreateRoutine(code);
                    case FunctionDecl f: return RoutineFactory.CreateRoutine(f);
                    case MethodDecl m: return RoutineFactory.CreateRoutine(m);
                    case LambdaFunctionExpr l: return RoutineFactory.CreateRoutine(l, GetContainingRoutine(element.ContainingElement));
                    case PropertyHookDecl h: return RoutineFactory.CreateRoutine(h);
                }

                element = element.ContainingElement;
            }

            return null;
        }


        /// <summary>
        /// Lazily yields the projects that are the reference itself (compared by object identity),
        /// then those whose transitive references contain it. Each project falls into exactly one
        /// group, so none is yielded twice. Because this is an iterator, the null check on
        /// `projects` runs only when enumeration begins.
        /// </summary>
        public static IEnumerable<T> EnumerateContainingProjects<T>(IEnumerable<T> projects, IReference reference) where T : IProject
        {
            if (projects == null)
            {
                throw new ArgumentNullException(nameof(projects));
            }

            if (reference == null)
            {
                yield break;
            }

            var todo = new List<T>();

            foreach (var p in projects)
            {
                if ((object)p == reference)
                {
                    yield return p;
                }
                else
                {
                    todo.Add(p);
                }
            }

            foreach (var p in todo)
            {
                if (p.EnumerateReferences().Contains(reference))
                {
                    yield return p;
                }
            }
        }

        /// <summary>
        /// Includes the files of the reference itself, if it is a project, and of every project it
        /// reaches transitively.
        /// </summary>
        public static IEnumerable<IFileInfo> EnumerateFiles(this IReference reference) => reference.EnumerateReferences().OfType<IProject>().SelectMany(p => p.Files);

        public static IEnumerable<IReference> EnumerateReferences(this IReference reference) => reference.EnumerateReferences<IReference>();

        /// <summary>
        /// Breadth-first walk from `reference` that yields every reachable reference assignable to
        /// `TProject`, the start included. The visited set stops cycles and shared references from
        /// repeating. For example, if A references B and C, and B references C, the order is A, B,
        /// C. Null entries are skipped.
        /// </summary>
        public static IEnumerable<TProject> EnumerateReferences<TProject>(this IReference reference) where TProject : IReference
        {
            if (reference == null)
            {
                yield break;
            }

            var refs = new HashSet<IReference>();
            var todo = new Queue<IReference>();

            todo.Enqueue(reference);

            while (todo.Count != 0)
            {
                var r = todo.Dequeue();
                if (r != null && refs.Add(r))
                {
                    if (r is TProject t)
                    {
                        yield return t;
                    }

                    r.References.ForEach(todo.Enqueue);
                }
            }
        }

        /// <summary>
        /// Unlike `ToDictionary`, duplicate qualified names do not throw: the last node wins. A
        /// null list gives an empty dictionary. Keys are compared with
        /// `QualifiedNameComparer.Instance`.
        /// </summary>
        public static Dictionary<QualifiedName, TNode> ToDictionarySafe<TNode>(this IList<TNode> nodes) where TNode : ITableWithQualifiedName
        {
            var dict = new Dictionary<QualifiedName, TNode>(nodes != null ? nodes.Count : 0, QualifiedNameComparer.Instance);
            if (nodes != null)
            {
                for (int i = 0; i < nodes.Count; i++)
                {
                    var n = nodes[i];
                    dict[n.QualifiedName] = n;
                }
            }

            return dict;
        }

        public static bool TryGetPosition(this BaseAstNode node, out int line, out int col)
        {
            line = col = 0;
            // A null node reports false with line and column set to 0. Otherwise the span's start
            // is looked up in the line breaks of the node's source unit.
            return node != null && TryGetPosition(node.Span, node.GlobalCode.ContainingSourceUnit.LineBreaks, out line, out col);
        }

        public static bool TryGetPosition(Renvilia.PHP.Text.Span span, ILineBreaks lines, out int line, out int col)
        {
            // An invalid span reports false with line and column set to 0.
            if (span.IsValid)
            {
                TextUtils.GetLineColumnFromPosition(lines, span.Start, out line, out col);
                return true;
            }

            line = col = 0;
            return false;
        }

        public static bool TryMapToSource(this ISpanMapping mapping, int position, out ShortPosition shortpos)
        {
            // A null mapping or a failed mapping yields `ShortPosition.Invalid` and false.
            if (mapping != null && mapping.TryMapToSource(position, out var line, out var column))
            {
                shortpos = new ShortPosition(line, column);
                return true;
            }

            shortpos = ShortPosition.Invalid;
            return false;
        }

        public static bool TryMapToSource(this ISpanMapping mapping, Span span, out PositionRange range)
        {
            // Both the start and the end must map. If either fails, `range` is the default value.
            if (mapping != null && mapping.TryMapToSource(span.Start, out ShortPosition start) && mapping.TryMapToSource(span.End, out ShortPosition end))
            {
                range = new PositionRange(start, end);
                return true;
            }

            range = default;
            return false;
        }

        /// <summary>
        /// In case the <paramref name="node"/>'s summary contains a <c>@inheritdoc</c> tag,
        /// finds the doc comment the tag links to and replaces the tag by the summary of the other doc comment.
        /// </summary>
        /// <param name="node">The node to try resolve its summary.</param>
        /// <param name="project">Optional. In case <c>project</c> is not specified, no search occurs. Otherwise, a project that <c>node</c> participates in.</param>
        /// <param name="summary">Initialized with <c>node</c>'s summary.</param>
        /// <returns>Whether <c>node</c> has any summary.</returns>
        public static bool TryResolveSummary(this IHasSummary node, INodesCollection project, out string summary)
        {
            if (node == null)
            {
                throw new ArgumentNullException(nameof(node));
            }

            // `hasSummary` is returned unchanged unless an inherited summary is spliced in below.
            var hasSummary = node.TryGetSummary(out summary);

            // access to the private members is limited to the same class
            if (node is ITableTypeMember typemember && typemember.MemberAttributes.Visibility() == PhpMemberAttributes.Private)
            {
                return hasSummary;
            }

            Span inheritdocspan = Span.Invalid;

            // A blank summary acts as an implicit `@inheritdoc`. An empty span at 0 makes the
            // inherited text replace the whole summary. Even with no project, the summary comes
            // back as the empty string rather than null.
            if (string.IsNullOrWhiteSpace(summary))
            {
                summary = string.Empty;

                inheritdocspan = new Span(0, 0);
            }
            else
            {
                const string literal = "@inheritdoc";

                // Only the first occurrence is found, ignoring case.
                var index = summary.IndexOf(literal, StringComparison.OrdinalIgnoreCase);
                if (index >= 0)
                {
                    inheritdocspan = new Span(index, literal.Length);

                    // check whether it is {@inheritdoc}
                    int startbracket = index;
                    // Widens the span to cover surrounding braces, allowing whitespace inside
                    // them. For `See {@inheritdoc} more` the tag is at 5, and `{` at 4 and `}` at
                    // 16 give the span [4,17). With only one brace present, the span stays on the
                    // bare tag.
                    while (startbracket > 0 && char.IsWhiteSpace(summary[startbracket - 1]))
                    {
                        startbracket--;
                    }
                    if (startbracket > 0 && summary[startbracket - 1] == '{')
                    {
                        int endbracket = inheritdocspan.End;
                        while (endbracket < summary.Length && char.IsWhiteSpace(summary[endbracket]))
                        {
                            endbracket++;
                        }
                        if (endbracket < summary.Length && summary[endbracket] == '}')
                        {
                            inheritdocspan = Span.FromBounds(startbracket - 1, endbracket + 1);
                        }
                    }
                }
            }

            // search the summary in base class or interface
            if (inheritdocspan.IsValid && project != null)
            {
                // Base types are searched from the declaring type of a member, or from the node's
                // own name for a type. Any other node gets an empty name, which stops the search.
                var memberOf = (node as ITableTypeMember)?.MemberOf ?? (node as ITableType)?.QualifiedName ?? new QualifiedName(Name.EmptyBaseName);

                if (memberOf.IsEmpty()) return hasSummary;

                var refs = ClassRefGraph.Get(project);

                // Base types are tried in the order the class graph returns them, and the first
                // usable summary wins.
                foreach (var r in refs.GetBaseTypes(memberOf))
                {
                    if (r.Exists)
                    {
                        string inheritedSummary = null;

                        if (node is ITableType t)
                        {
                            // An interface's summary is inherited only by another interface, never
                            // by a class.
                            if (r.IsInterface && !t.IsInterface)
                            {
                                continue;
                            }

                            if (!(r.TypeInfo is IHasSummary ts && ts.TryGetSummary(out inheritedSummary)))
                            {
                                continue;
                            }
                        }
                        else if (node is ITableTypeMember m)
                        {
                            // The member is looked up by the same name in the base type and by the
                            // same kind. Fields and constants are looked up through a
                            // `VariableName`.
                            if (m is ITableFunction f)
                            {
                                (r.GetMethod(m.MemberName) as IHasSummary)?.TryGetSummary(out inheritedSummary);
                            }
                            else if (m is ITableField)
                            {
                                (r.GetField(new VariableName(m.MemberName.Value)) as IHasSummary)?.TryGetSummary(out inheritedSummary);
                            }
                            else if (m is ITableConstant)
                            {
                                (r.GetConstant(new VariableName(m.MemberName.Value)) as IHasSummary)?.TryGetSummary(out inheritedSummary);
                            }
                        }

                        // A base summary that is itself only an inheritdoc tag is skipped, so the
                        // search moves on to the next base type instead of expanding it.
                        if (!string.IsNullOrEmpty(inheritedSummary) && inheritedSummary != "@inheritdoc" && inheritedSummary != "{@inheritdoc}" && inheritedSummary != null)
                        {
                            // Splices the inherited text over the tag span. For `See {@inheritdoc}
                            // more` the result is `See ` + inherited + ` more`. For an empty
                            // summary both guards fail, so the result is just the inherited text.
                            summary =
                                (inheritdocspan.Start < summary.Length ? summary.Remove(inheritdocspan.Start) : string.Empty) +
                                inheritedSummary +
                                (inheritdocspan.End < summary.Length ? summary.Substring(inheritdocspan.End) : string.Empty);

                            // Reports true even when the node had no summary of its own.
                            return true;
                        }
                    }
                }
            }


            return hasSummary;
        }
        public static void GetPositionFromIndex(this ILineBreaks lines, int index, out ShortPosition position)
        {
            // Index 0 maps to (0,0) without consulting the line breaks. A negative index gives
            // `ShortPosition.Invalid`.
            if (index == 0)
            {
                position = new ShortPosition(0, 0);
            }
            else if (index > 0)
            {
                TextUtils.GetLineColumnFromPosition(lines, index, out var line, out var column);
                position = new ShortPosition(line, column);
            }
            else
            {
                position = ShortPosition.Invalid;
            }
        }

        public static void GetRangeFromSpan(this ILineBreaks lines, Span span, out PositionRange range)
        {
            // Each end is converted separately, so an invalid end does not invalidate the other.
            GetPositionFromIndex(lines, span.Start, out var start);
            GetPositionFromIndex(lines, span.End, out var end);

            range = new PositionRange(start, end);
        }

        public static bool TryGetNodeContract<TContract>(object node, out TContract contract) where TContract : class => TablesHelpers.TryGetNodeContract<TContract>(node, out contract);

        /// <summary>
        /// A node with an element reports the file path of its source unit. A merged node reports
        /// the first of its constituent nodes that has a path. Anything else yields false and null.
        /// </summary>
        public static bool TryGetFilePath(this Renvilia.PHP.Nodes.INode node, out string path)
        {
            switch (node)
            {
                case INodeWithElement n:
                    path = n.Element.ContainingSourceUnit?.FilePath;
                    return path != null;
                case IMergedTableNode m:
                    foreach (var n in m.Nodes)
                    {
                        if (n.TryGetFilePath(out path))
                        {
                            return true;
                        }
                    }
                    break;
            }

            path = null;
            return false;
        }

        /// <summary>
        /// Follows the same pattern as `TryGetFilePath`: the node's own span if it has one, else
        /// the first constituent of a merged node that has one.
        /// </summary>
        public static bool TryGetNodeSpan(this Renvilia.PHP.Nodes.INode node, out INodeSpan span)
        {
            switch (node)
            {
                case INodeWithSpan n:
                    span = n.NodeSpan;
                    return span != null;
                case IMergedTableNode m:
                    foreach (var n in m.Nodes)
                    {
                        if (n.TryGetNodeSpan(out span))
                        {
                            return true;
                        }
                    }
                    break;
            }

            span = null;
            return false;
        }
    }

    static class NumberUtils
    {
        /// <summary>
        /// Counts set bits by testing the lowest bit and shifting right one place per step, with
        /// all-ones short-cut to 64. For example, 11 (binary 1011) takes four steps and returns 3.
        /// </summary>
        public static int CountBits(this ulong n)
        {
            if (n == ulong.MaxValue)
                return 64;

            int c = 0;
            for (; n != 0; n = ((n & ~1UL) >> 1))
                if ((n & 1UL) != 0)
                    c++;
            return c;
        }
    }

    /// <summary>
    /// Provides an object pool of parsers.
    /// </summary>
    public static class ParserObjectPool
    {
        /// <summary>Pool of parsers.</summary>
        static readonly Renvilia.PHP.Utilities.ObjectPool<Parser> s_Pool = new Renvilia.PHP.Utilities.ObjectPool<Parser>((() => new Parser()), (obj => obj.Clear()));
        
        /// <summary>
        /// The pool is built with a factory that creates a new `Parser` and a reset delegate that
        /// calls `Clear` on it.
        /// </summary>
        public static Parser Allocate()
        {
            return s_Pool.Allocate();
        }

        /// <summary>
        /// A parser handed back here must not be used by the caller afterwards, since the pool may
        /// give it to another caller.
        /// </summary>
        public static void Free(Parser obj)
        {
            s_Pool.Free(obj);
        }
    }
}
