/*
 * Maps the code element under the caret to the declarations it can refer to, for completion and
 * navigation in PHP code. A request either resolves a file path, resolves a plain name (function,
 * class, constant, keyword, label or variable), or resolves a member name against the classes its
 * receiver expression or explicit type names can be. Member lookups share one class reference
 * graph per node tables, taken through GetGraph, and the receiver's classes come from
 * GetIsMemberOf before ResolveMemberNodes looks up fields, constants and methods in each. Most
 * lookups fill a visible list and a separate protected list and return the protected one only when
 * nothing visible was found. CollectExpectedNodes adds argument suggestions for the call around
 * the caret, and ResolveLocalNodes calls it back for string literals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.CodeSense.Collections;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.ControlFlow.Nodes;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Comparison;
using Renvilia.PHP.Syntax.Query;
using Renvilia.PHP.Syntax.CodeGenerator;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.CodeSense.Completion.Implementation
{
    /// <summary>
    /// Has no instance state: every member is static and takes its node tables and caret info as
    /// parameters.
    /// </summary>
    public class NodeResolver : INodeResolver
    {
        /// <summary>
        /// Resolves functions and variables.
        /// </summary>
        public static IReadOnlyCollection<BoundNode> ResolveNodes(INodesCollection tables, ICodeSenseNodeInfo info, bool unalias = false)
        {
            // Both arguments are required, so a null tables or info throws instead of yielding an
            // empty result.
            if (tables == null || info == null)
            {
                throw new System.ArgumentNullException();
            }

            // With no element name there is nothing to look up, so the shared empty array is
            // returned.
            if (string.IsNullOrEmpty(info.ElementName))
            {
                return EmptyArray<BoundNode>.Instance;
            }

            //
            if (info.NodeKind == NodeKind.Path)
            {
                // Path is compared by equality, not as a flag, so only a pure path request takes
                // this branch, and it must run before the member test below.
                return ResolvePathNode(info);
            }
            // Any kind without the Member bit is a free-standing name and is resolved without a
            // receiver or class graph.
            if ((info.NodeKind & NodeKind.Member) == 0)
            {
                return ResolveLocalNodes(tables, info);
            }

            //
            if (info.Usage == NodeUsage.TraitAdaptationName)
            {
                // Trait adaptation names are resolved against the trait use clause at the caret;
                // if the member there is not a TraitsUse, the result is empty.
                var tuse = info.Context.TypeDecl.TypeMemberAtPosition(info.Context.Position) as TraitsUse;
                if (tuse != null)
                {
                    return TraitAdaptationNames(tuse, tables, info)
                        .SelectToArray(n => new BoundNode(n));
                }

                return EmptyArray<BoundNode>.Instance;
            }

            // Duplicates are detected by original node, so a member reached through two receiver
            // classes is kept once, and the first binding added wins.
            var result = new HashSet<BoundNode>(BoundNodeComparerByOriginalNode.Instance);

            // collect results under class type references (including resolving class constants declared in an interface):
            ClassRefGraph graph = GetGraph(tables);
            ClassRefNode[] isMemberOf;
            StructuredObjectNode[] structuredObjects;
            // Fills both arrays from either the receiver expression or the explicit type names,
            // analysing variable state up to the caret.
            GetIsMemberOf(graph, tables, info, StateAtMode.ResolveVariableClosure, out isMemberOf, out structuredObjects);
            foreach (var nodeIsMemberOf in isMemberOf)
            {
                // Class references whose class is not declared in the tables are skipped, so
                // unknown types add nothing.
                if (nodeIsMemberOf.Exists)
                {
                    // The cast yields null when the tables do not hold dynamic properties, and
                    // ResolveMemberNodes then skips its dynamic field fallback.
                    var mnodes = ResolveMemberNodes(tables as IDynamicTables, nodeIsMemberOf, info, graph, info.IsMemberOf == null);
                    for (int i = 0; i < mnodes.Length; i++)
                    {
                        // With unalias set, each node is stored in its unaliased form before
                        // deduplication.
                        result.Add(unalias ? mnodes[i].Unalias() : mnodes[i]);
                    }
                }
            }

            // collect results based on structured types:
            if (((info.NodeKind & NodeKind.Property) == NodeKind.Property))
            {
                // Structured object types (object shapes) have no class declaration, so their
                // properties are matched here by key against the element name.
                foreach (var obj in structuredObjects)
                {
                    foreach (var item in obj.Object.Properties)
                    {
                        if (item.Key.Equals(info.ElementName))
                        {
                            // The property's value is wrapped together with the type context it
                            // came from, so its type can be read later.
                            result.Add(BoundNode.Create(new Tables.Implementation.DynamicInstanceFieldNode(obj.TypeRefContext, item.Value, item.Key.StringKey)));
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Appends suggestions for the argument at the caret of a call: named parameter names,
        /// include paths and values from expected-arguments providers, then declare hints after the
        /// first opening tag. exclusive is set when a constant value was suggested.
        /// expectedExpressionPredicate, when given, keeps only matching values and suppresses
        /// parameter names and declare hints.
        /// </summary>
        public static void CollectExpectedNodes(List<Renvilia.PHP.Nodes.INode> result, ICodeSenseNodeInfo info, out bool exclusive, bool isCompletion, Func<IExpression, bool> expectedExpressionPredicate = null)
        {
            // Reset first; it only turns true below when a global or class constant suggestion is
            // added, and then stays true.
            exclusive = false;
            var tokens = info.Context.Tokens;
            var caretPosition = info.Context.TokensPosition;
            // The token before the caret is used, so a caret right after "(" or "," still lands in
            // the call's argument list.
            var caretIndex = tokens.FindTokenAt(caretPosition - 1);
            int signatureStart;
            int argumentIndex;
            IExpression argumentExpression;
            ExpectedArgumentPlace.ArgumentPlace argumentPlace;

            // A negative signature start means the caret is not inside a call's argument list, and
            // a NONE place means no argument slot applies; both skip the call handling.
            if ((signatureStart = CodeSenseTokensFacts.FindSignatureStart(tokens, caretIndex, out argumentIndex, out argumentExpression, out argumentPlace)) >= 0 && argumentPlace != ExpectedArgumentPlace.ArgumentPlace.NONE)
            {
                // Finds the callable's name node at the token where the signature starts, so the
                // call target can be resolved like any other name.
                var callnode = ParserFactory.FindNodeAt(info.File, info.Context.Position, tokens, tokens[signatureStart].Span.Start, MatchMode.CallableName);
                if (callnode != null)
                {
                    // Uses the tables of the project owning the call node, and may yield several
                    // candidates, such as one per class the receiver can be.
                    var callables = ResolveCallable(callnode.File.Project.Tables, callnode);

                    foreach(var callable in callables)
                    {
                        // Candidates that are not functions, such as lambda type references, give
                        // no parameters and are skipped.
                        var function = callable.OriginalNode as IFunctionNode;
                        if (function != null)
                        {
                            int namedArgCommaIndex;
                            int namedArgTokenInternalIndex;
                            VariableNameRef varRef;

                            // 1) resolve named argument:
                            if (argumentPlace == ExpectedArgumentPlace.ArgumentPlace.PARAM &&
                                CodeSenseTokensFacts.MaybeNamedArgument(tokens, caretPosition - 1, mustbevalid: false, out namedArgCommaIndex, out namedArgTokenInternalIndex, out varRef))
                            {
                                // Adds one entry per declared parameter, index 0 up to ParamsCount
                                // minus 1, so a function with two parameters yields two
                                // named-argument nodes.
                                if (expectedExpressionPredicate == null /* Expected expression is not interested in param names */)
                                {
                                    for (int true_argumentIndex = 0; true_argumentIndex < function.ParamsCount; true_argumentIndex++)
                                    {
                                        var nodeArguments = new Tables.Implementation.NamedArgNode(function, true_argumentIndex);
                                        result.Add(nodeArguments);
                                    }
                                }
                            }

                            // 2) resolve expected arguments by code-sense providers:
                            var argsProvider = info.File.Project.Tables as IExpectedArgumentsProvider;
                            // Value suggestions need a provider on the tables; without one only
                            // the named-argument and declare suggestions are possible.
                            if (argsProvider != null)
                            {
                                // Set at the first colon found walking backwards; a second colon
                                // before a variable token stops the search.
                                bool flagSkipNextVariableToken = false;
                                
                                // if ':' before VariableToken, found its name:
                                VariableNameRef parameterName = default;
                                // Walks left from the token before the caret over whitespace: for
                                // "$name: " it passes the whitespace, sets the flag on ':' and
                                // takes '$name'. Any other token ends the search, and index 0 is
                                // never examined.
                                for (int i = caretIndex - 1; i > 0; i--)
                                {
                                    if (tokens[i].Token == Tokens.T_COLON)
                                    {
                                        if (flagSkipNextVariableToken) break;
                                        flagSkipNextVariableToken = true;
                                    }
                                    else if (tokens[i].Token == Tokens.T_VARIABLE && flagSkipNextVariableToken)
                                    {
                                        // we found the name of variable before ':'
                                        parameterName = new VariableNameRef(tokens[i].Span, tokens.GetText(tokens[i].Span));
                                        break;
                                    }
                                    else if (!tokens[i].IsWhitespace)
                                    {
                                        break;
                                    }
                                }

                                // Index of the param to resolve
                                int argumentIndexToResolve = argumentIndex;
                                // When a named argument was found and the function declares it,
                                // the provider is asked about that parameter instead of the
                                // positional index.
                                if (!string.IsNullOrEmpty(parameterName.Name.Value))
                                {
                                    if (function.TryGetParamByName(parameterName.Name.Value, out int pIndex))
                                    {
                                        argumentIndexToResolve = pIndex;
                                    }
                                }

                                // 3) Resolve include/require path code-sense token in string format using absolute/relative path:
                                if (argumentPlace == ExpectedArgumentPlace.ArgumentPlace.PARAM && argumentIndex == 0 && !(function is ITableTypeMember))
                                {
                                    // Only the first positional argument of a free-standing
                                    // function is tried as a file path; completion matches inside
                                    // the name, resolution matches only the file name.
                                    if (info.File.TryMatchFilePath(tokens, info.Context.TokensPosition, caretIndex, "~" + function.Name, isCompletion ? MatchMode.NodeNameInside : MatchMode.FileNameOnly, out var pathInfo))
                                    {
                                        // Completion lists directory entries, while resolution
                                        // takes the resolved file nodes without their bindings.
                                        result.AddRange(isCompletion ? CompletePathNodes(pathInfo) : ResolvePathNode(pathInfo).Select(b => b.OriginalNode));
                                    }
                                }

                                // 4) Resolve expected arguments under the params of calling function:
                                var arguments = argsProvider.GetExpectedArguments(info.Context.Routine,
                                    function, ExpectedArgumentPlace.Create(argumentIndexToResolve, argumentPlace),
                                    argumentExpression, callable.Binding);

                                // Each suggestion is first filtered by the predicate and then, in
                                // completion mode, by the argument's own listing delegate.
                                if (arguments.Count > 0)
                                {
                                    // sort out intelligently:
                                    foreach (var arg in arguments)
                                    {
                                        if (expectedExpressionPredicate != null && expectedExpressionPredicate(arg) == false)
                                        {
                                            continue;
                                        }
                                        else if (isCompletion)
                                        {
                                            // A delegate that returns false hides the argument
                                            // from completion lists; a missing delegate or a true
                                            // result keeps it.
                                            if (arg.Properties.GetProperty<CompletionListedDelegate>()?.Invoke(arg, info.File) == false /* exclusiveList */)
                                            {
                                                continue;
                                            }
                                        }

                                        // The argument is rendered as code under the current
                                        // naming context, and its span, summary and snippet are
                                        // copied from its properties when present.
                                        result.Add(new Tables.Implementation.ExpectedArgumentNode(arg.GenerateCode(info.Context.Naming))
                                        {
                                            NodeSpan = arg.Properties.GetProperty<INodeSpan>(),
                                            Summary = arg.Properties.GetProperty<string>(),
                                            Snippet = arg.Properties.GetProperty<Renvilia.Text.Snippets.SnippetDefinition>(),
                                        });

                                        // Once a constant use is suggested, the whole list is
                                        // flagged exclusive for the caller.
                                        if (arg is GlobalConstUse or ClassConstUse)
                                        {
                                            // produce constant names exclusively:
                                            exclusive = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // suggest declare(strict_types=1); after the first opening tag
            if (CodeSenseTokensFacts.IsAfterFirstOpeningTag(tokens, caretPosition) && info.Usage != NodeUsage.PHPDoc && expectedExpressionPredicate == null)
            {
                // Offers both the bare keyword and the full strict_types statement as plain
                // expected-argument nodes.
                result.Add(new Tables.Implementation.ExpectedArgumentNode("declare"));
                result.Add(new Tables.Implementation.ExpectedArgumentNode("declare(strict_types=1);"));
            }
        }

        /// <summary>
        /// Returns List of roots to search a file with provided relative path.
        /// </summary>
        /// <param name="base_paths">When this method returns true, contains array of base paths to which we can append a file path.</param>
        /// <param name="relative_path">When this method returns true, contains the path to append to a base path.</param>
        /// <returns>Returns whether base paths has been resolved.</returns>
        protected static bool CollectPossibleBasePaths(ICodeSenseNodeInfo info, out IReadOnlyList<string> base_paths, out string relative_path)
        {
            // default results:
            base_paths = EmptyArray<string>.Instance;
            // The out values are set first so every false return leaves defined, empty results.
            relative_path = string.Empty;

            // Only path requests with a name give base paths.
            if (info == null || info.NodeKind != NodeKind.Path || string.IsNullOrEmpty(info.ElementName))
            {
                return false;
            }

            // ~/relative_path

            relative_path = info.ElementName;

            // May be null; then placeholder roots cannot be collected and a "~" path yields no
            // base paths.
            var phprovider = info.File.Project.Tables as IExpectedArgumentsProvider;

            // Pooled set, so the same root is returned once even when added twice.
            var roots = HashSetPool<string>.Allocate();

            // A leading "~" names a root placeholder up to the first '/'; other paths are relative
            // to the directory of the current file.
            if (relative_path[0] == '~')
            {
                var separator = relative_path.IndexOf('/');
                if (separator < 0) return false;    // invalid format

                // For "~lib/a/b.php" the separator is at index 4, giving placeholder "lib" and
                // relative path "a/b.php"; a "~" name without '/' returns false above.
                var root_placeholder = relative_path.Substring(1, separator - 1);
                relative_path = relative_path.Substring(separator + 1);

                // Only append relative parts
                if (relative_path.IndexOf("://", StringComparison.Ordinal) >= 0)
                    return false;
                // Lets the project add the directories registered under the placeholder name.
                phprovider?.CollectBasePaths(info.File, roots, root_placeholder);
            }
            else
            {
                // The file name is stripped of any file scheme before its directory is taken.
                roots.Add(Path.GetDirectoryName(info.File.FileName.TrimFileScheme()));
            }

            if (string.IsNullOrEmpty(relative_path))
            {
                // An empty remainder such as from "~lib/" becomes "./", so the root directory
                // itself is the target.
                relative_path = "./";
            }

            //
            base_paths = roots.GetArrayAndFree();
            // The pooled set is turned into an array and released; with no roots collected the
            // method reports false.
            return base_paths.Count != 0;
        }

        /// <summary>
        /// Lists the directory that holds the typed path, below the first root that can be read, as
        /// file nodes. It returns nothing unless the usage is a path and base paths can be
        /// collected.
        /// </summary>
        protected static IEnumerable<INode> CompletePathNodes(ICodeSenseNodeInfo info)
        {
            IReadOnlyList<string> roots;
            string relpath;
            if (info.Usage == NodeUsage.Path && CollectPossibleBasePaths(info, out roots, out relpath))
            {
                foreach (var root in roots)
                {
                    try
                    {
                        // Takes the parent of the combined path: root "/p" with "lib/a" gives
                        // "/p/lib/a" and lists "/p/lib", so a partly typed name shows its
                        // siblings.
                        var path = Path.GetDirectoryName(Path.GetFullPath(Path.Combine(root, relpath)));

                        if (path == null) // Can be null if root is not a valid directory path (eg. whole path C:/folder/...)
                        {
                            continue;
                        }

                        // ".." comes first, spanning the whole element, so the user can go up a
                        // level; entries span only the name part.
                        var nodes = new List<Tables.Implementation.FileNode>()
                        {
                            new Tables.Implementation.FileNode("..", info.ElementSpan),
                        };

                        // collect files and directories:
                        string[] entries = Directory.GetFileSystemEntries(path);
                        for (int i = 0; i < entries.Length; i++)
                        {
                            nodes.Add(new Tables.Implementation.FileNode(entries[i], info.NameSpan));
                        }

                        // Returns after the first root whose directory could be listed; a root
                        // that throws falls through to the next one.
                        return nodes;
                    }
                    catch // ignore exceptions (STA thread, IO errors)
                    {

                    }
                }
            }

            return EmptyArray<INode>.Instance;
        }

        /// <summary>
        /// When it's invoked (and only then) <see cref="NodeKind.Path"/> contents is expected to be a script path. 
        /// Resolves its absolute path.
        /// </summary>
        static IReadOnlyList<BoundNode> ResolvePathNode(ICodeSenseNodeInfo info)
        {
            // Only path requests with a name give a file node.
            if (info == null || info.NodeKind != NodeKind.Path || string.IsNullOrEmpty(info.ElementName))
            {
                return EmptyArray<BoundNode>.Instance;
            }

            // ~/relative_path

            string relative_path;
            IReadOnlyList<string> roots;
            if (CollectPossibleBasePaths(info, out roots, out relative_path))
            {
                try
                {
                    // Each root is combined with the relative path and made absolute, and equal
                    // results are merged.
                    var paths = roots.Select(root => Path.GetFullPath(Path.Combine(root, relative_path))).Distinct().ToList();
                    var existing_paths = paths.Where(path => File.Exists(path)).ToList();
                    // When exactly one candidate exists on disk it is the answer; otherwise all
                    // candidates are returned, whether none or several exist.
                    return (existing_paths.Count == 1 ? existing_paths : paths)
                        .Select(path => BoundNode.Create(new Tables.Implementation.FileNode(path, info.NameSpan)))
                        .ToArray();
                }
                catch // ignore exceptions
                {
                    // not a valid path expression
                }
            }

            return EmptyArray<BoundNode>.Instance;
        }

        /// <summary>
        /// Resolves the name at a trait adaptation (insteadof or as) to trait methods or to a trait
        /// itself. Without explicit "Trait::" names it searches the traits of the use clause; with
        /// them it searches only the named traits and only for methods.
        /// </summary>
        private static IList<INode> TraitAdaptationNames(TraitsUse tuse, INodesCollection tables, ICodeSenseNodeInfo info)
        {
            var result = new List<INode>();

            var name = new Name(info.ElementName);
            var traits = tuse.TraitsList;
            // Holds the type names written before "::" in the adaptation, if any.
            var explicitInsteadofs = info.TypeNames; // explicit type names, if any, from "::" syntax

            // collect type names
            // named or typed types
            if (explicitInsteadofs.Count == 0)
            {
                foreach (var traituseref in traits)
                {
                    // Only named trait references can be looked up; other type references in the
                    // use list are skipped.
                    var traitref = traituseref as INamedTypeRef;
                    if (traitref != null)
                    {
                        var trait = tables.GetClass(traitref.ClassName);
                        if (trait != null)
                        {
                            // An unqualified method name is only looked up when the clause uses a
                            // single trait, since with several it is not known which trait is
                            // meant.
                            if (traits.Length == 1 && (info.NodeKind & NodeKind.Method) == NodeKind.Method)
                            {
                                var method = trait.GetMethod(name);
                                MergedTableNode<MergedFunction, ITableFunction>.SplitToList(method, result); // All trait methods can be overriden
                            }

                            // Insteadof cannot be overriden since they are explicit
                            if ((info.NodeKind & NodeKind.Type) != 0)
                            {
                                // The name is translated through the current aliases and namespace
                                // before comparing it with each used trait's qualified name.
                                var qname = QualifiedName.TranslateAlias(new QualifiedName(name), AliasKind.Type, info.Context.Naming?.Aliases, info.Context.Naming?.CurrentNamespace);
                                if (qname == trait.QualifiedName)
                                {
                                    MergedTableNode<MergedClass, ITableType>.SplitToList(trait, result); // Type can refer to the Trait itself as well as "insteadof" can resolve its own type
                                }
                            }
                        }
                    }
                }
            }
            else if ((info.NodeKind & NodeKind.Method) == NodeKind.Method)
            {
                // Each explicitly named trait is searched for the method, so "A::m" only resolves
                // inside A.
                foreach (var qname in explicitInsteadofs)
                {
                    var trait = tables.GetClass(qname);
                    if (trait != null)
                    {
                        var method = trait.GetMethod(name);
                        MergedTableNode<MergedFunction, ITableFunction>.SplitToList(method, result);
                    }
                }
            }

            // May be empty when no trait declares the name or the kind matches neither branch.
            return result;
        }

        /// <summary>
        /// Resolves expected constructors for given type node.
        /// </summary>
        public static bool ResolveConstructor(ref ValueList<BoundNode> result, ClassRefGraph graph, ITypeNode typenode)
        {
            // The count before adding lets the return value report whether this call added
            // anything.
            int lastCount = result.Count;

            // Interfaces have no constructor to call, so they add nothing.
            if (typenode != null && !typenode.IsInterface)
            {
                var noderef = graph[typenode];
                // The type's constructor is bound to its class reference from the graph.
                AddToList<MergedFunction, ITableFunction>(ref result, noderef.ResolveConstructor(), noderef);
            }

            return lastCount != result.Count;
        }

        /// <summary>
        /// Resolves expected constructors for given class in linked typemask context.
        /// </summary>
        /// <param name="target">Resolves the target ctor. Might be either: self, base::class or static.</param>
        public static bool ResolveConstructor(ref ValueList<BoundNode> result, INodesCollection tables, ClassRefNode node, ReservedTypeRef.ReservedType target)
        {
            // The count before adding lets the return value report whether this call added
            // anything.
            int lastCount = result.Count;

            // Undeclared classes and interfaces add nothing.
            if (node != null && node.Exists && !node.IsInterface)
            {
                MemberValue<ITableFunction> ctor = default;

                switch (target)
                {
                    case ReservedTypeRef.ReservedType.self:
                        // For self, only the class's own resolved constructor is used.
                        ctor = node.ResolveConstructor();
                        break;

                    case ReservedTypeRef.ReservedType.Static:
                        // For static, the constructor may belong to any subclass, so subtypes are
                        // gathered when the tables provide an inheritance graph.
                        var inheritance_graph = tables as ITypeInheritanceGraph;
                        if (inheritance_graph == null)
                        {
                            // Without an inheritance graph, static behaves like self.
                            goto case ReservedTypeRef.ReservedType.self;
                        }

                        var subtypes = inheritance_graph.GetSubTypes(node.QualifiedName);
                        if (subtypes == null)
                        {
                            goto case ReservedTypeRef.ReservedType.self;
                        }

                        // Subtype constructors are bound to each subtype's own class reference.
                        var graph = ClassRefGraph.Get(tables);
                        foreach (var t in subtypes)
                        {
                            var tnode = graph[t];
                            AddToList<MergedFunction, ITableFunction>(ref result, tnode.ResolveConstructor(), tnode);
                        }

                        // After the subtypes, the class's own constructor is added as well.
                        goto case ReservedTypeRef.ReservedType.self;

                    case ReservedTypeRef.ReservedType.Parent:
                        // For parent, the base class's constructor is used but bound to this node.
                        ctor = node.BaseClass.ResolveConstructor();
                        break;
                }

                // Adds the constructor chosen by the switch; for self and static it is the class's
                // own constructor.
                AddToList<MergedFunction, ITableFunction>(ref result, ctor, node);
            }

            return lastCount != result.Count;
        }

        /// <summary>
        /// Resolves nodes that may be invoked (methods, functions, constructors).
        /// </summary>
        public static IReadOnlyList<BoundNode> ResolveCallable(INodesCollection tables, ICodeSenseNodeInfo info)
        {
            // Every node the name resolves to is examined; only callable ones and constructors
            // reach the result.
            var nodes = ResolveNodes(tables, info);

            var result = new ValueList<BoundNode>(1);
            // Collects functions not visible from the current class; they are returned only when
            // no visible callable exists.
            ValueList<BoundNode> result_protected = default;

            var graph = GetGraph(tables);

            foreach (var node in nodes)
            {
                var native = node.OriginalNode;
                if (native is IFunctionNode)
                {
                    // visible?
                    var tmember = native as ITableTypeMember;
                    // Free-standing functions are not type members and are always treated as
                    // visible.
                    if (tmember != null &&                      // not a global functions
                        !tmember.IsVisible(tmember.MemberOf, info.Context.TypeDecl, null, graph))
                    {
                        result_protected.Add(node);
                        continue;
                    }

                    result.Add(node);
                }
                else if (native is ITypeNode type) // ctors
                {
                    // A class name counts as callable only in a "new" expression, where its
                    // constructor is the target.
                    if (((info.Usage & NodeUsage.New) != 0))
                    {
                        ResolveConstructor(ref result, graph, type);
                    }
                }
                else if (native is IVariableNode varnode)
                {
                    // variable -> containing routine types -> methods in typemask:
                    var locals = info.Context.Routine.GetLocalsTable();
                    if (locals != null)
                    {
                        // The variable's type is read in the locals' type context at the binding
                        // of this node.
                        var typectx = locals.TypeRefContext;
                        var vartype = varnode.GetExpectedType(typectx, node.Binding);   // variable could have multiple inferred types
                        if (typectx.IsObject(vartype))
                        {
                            foreach (var t in typectx.GetObjectTypes(vartype))
                            {
                                // __invoke of lambda function binded:
                                if (t.IsLambda)
                                {
                                    // A lambda type is itself the callable, so it is added as is
                                    // and the __invoke lookup is skipped.
                                    if (t is ICallableTypeRef lambdaref)
                                    {
                                        result.Add(BoundNode.Create(lambdaref));
                                        continue;
                                    }
                                }

                                // __invoke of a class type member or a static function:
                                var noderef = graph[t.QualifiedName].Bind(graph, typectx, t.TypeArguments);
                                // Non-lambda objects are callable through __invoke, searched on
                                // the bound class including its base classes.
                                var invoke = noderef.GetMethod(Renvilia.PHP.ControlFlow.NameUtils.SpecialNames.__invoke, true, graph);

                                if (invoke.Member is IFunctionNode funcNode)
                                {
                                    result.Add(BoundNode.Create(funcNode, invoke.ContainingClass));
                                }
                            }
                        }
                    }
                }
            }

            // Protected results are a fallback, so a visible candidate always hides invisible
            // ones.
            return result.Count > 0 ? result.AsReadOnly() : result_protected.AsReadOnly();
        }

        /// <summary>
        /// Resolves a name without a receiver by each kind bit set: functions, types, constants,
        /// keywords, labels and variables, plus expected string arguments. Matches found less
        /// fitting (other files, another platform) go to a second list that is used only when the
        /// first stays empty.
        /// </summary>
        static IReadOnlyList<BoundNode> ResolveLocalNodes(INodesCollection tables, ICodeSenseNodeInfo info)
        {
            var result = new List<INode>(1);
            var protectedResult = new List<INode>();
            var globals = tables as IGlobalNodesCollection;
            // The target platform defaults when the project has no environment, and is passed by
            // reference to the platform checks below.
            var platform = info.Context.File.Project?.Environment?.Id ?? PhpEnvironmentId.Default;

            // function, class, constant
            var qname = info.ElementName.MakeQualifiedName(false);

            //
            if ((info.NodeKind & NodeKind.Function) != 0)
            {
                // The function name is translated through the current naming context before
                // lookup.
                var fname = qname.TranslateFunctionName(info.ElementSpan, info.Context.Naming);
                var function = PhpMemberResolution.GetFunction(tables, null, fname, out _);
                var merged = function as MergedFunction;
                if (merged != null)
                {
                    // Collects the declarations that come from the file being edited; when there
                    // are any they take priority over the others.
                    var sourceNodes = new HashSet<ITableFunction>();
                    for (int i = 0; i < merged.Nodes.Count; i++)
                    {
                        if (merged.Nodes[i] is INodeWithElement node)
                        {
                            if (node.Element?.ContainingSourceUnit?.FilePath == info.File.FileName)
                            {
                                sourceNodes.Add(merged.Nodes[i]);
                            }
                        }
                    }
                    for (int i = 0; i < merged.Nodes.Count; i++)
                    {
                        var list = result;
                        var tableFunction = merged.Nodes[i];
                        // With local declarations present, every other declaration is moved to the
                        // protected list, regardless of platform.
                        if (sourceNodes.Count != 0)
                        {
                            list = sourceNodes.Contains(tableFunction) ? result : protectedResult;
                        }
                        else if (tableFunction is INodePlatform node &&
                            node.CheckTargetPlatform(ref platform, out var antipodeVersion, out var reason) == TargetPlatformResult.NotSatisfied)
                        {
                            // Without local declarations, only those whose target platform is not
                            // satisfied are moved to the protected list.
                            list = protectedResult;
                        }
                        if (tableFunction is INode native)
                        {
                            list.Add(native);
                        }
                    }
                }
                else if (function != null)
                {
                    // A single, non-merged function is added directly.
                    result.Add((INode)function);
                }
            }

            // type
            if ((info.NodeKind & NodeKind.Type) != 0)
            {
                // self, static and parent are resolved from the enclosing type declaration, not by
                // name translation.
                if (qname.IsReservedClassName)
                {
                    // reserved qname, not translated
                    if (info.Context.TypeDecl != null && globals != null)
                    {
                        if (qname.Name == Name.SelfClassName)
                        {
                            result.Add(globals.GetSelfNode(info.Context.TypeDecl));
                        }
                        else if (qname.Name == Name.StaticClassName)
                        {
                            result.Add(globals.GetStaticNode(info.Context.TypeDecl));
                        }
                        else if (qname.Name == Name.ParentClassName && info.Context.TypeDecl.BaseClass != null)
                        {
                            // parent only resolves when the enclosing type declares a base class.
                            result.Add(globals.GetParentNode(info.Context.TypeDecl));
                        }
                    }
                }
                else
                {
                    // type name, translated
                    if (qname.IsSimpleName && Renvilia.PHP.ControlFlow.TypeRef.Helpers.PHPDoc.IsKnownType(qname.Name.Value) && globals != null)
                    {
                        // keyword
                        result.AddRange(globals.Keywords.Where(k => k.Name == qname.Name.Value));
                        // The constant fallback runs only when no keyword matched.
                        if (result.Count == 0 && qname == QualifiedName.Null)
                        {
                            // fallback to typename
                            if (tables.GetConstant(qname) is INode constantNode)
                            {
                                result.Add(constantNode);
                            }
                        }
                    }
                    else if (qname.IsSimpleName &&  // is single identifier
                        info.Usage == NodeUsage.PHPDoc &&  // eg: @template T
                        TryGetTemplateTypeName(info, out var tempTNode))             // is known template name from scope
                    {
                        //
                        result.Add(tempTNode);
                    }
                    else
                    {
                        QualifiedName name;
                        // In a use statement outside a type declaration the name is taken as fully
                        // qualified, since it is not relative to the current namespace.
                        if (info.Usage == NodeUsage.Use && !info.Context.IsInTypeDeclaration)
                        {
                            name = new QualifiedName(qname.Name, qname.Namespaces, fullyQualified: true);
                        }
                        else
                        {
                            // Elsewhere the name goes through namespace and alias translation and
                            // then reserved name translation against the enclosing type.
                            name = qname.Translate(info.Context.Naming).TranslateReserved(info.Context.TypeDecl);
                        }
                        // class?
                        var classn = tables.GetClass(name);
                        // A merged class is split into the declarations it is made of.
                        MergedTableNode<MergedClass, ITableType>.SplitToList(classn, result);
                    }
                }
            }

            // constant
            if ((info.NodeKind & NodeKind.Constant) != 0)
            {
                // Pseudo constants get a synthetic node built from the usage type and the current
                // context, instead of a table lookup.
                var pseudoConstUsageType = ParserFactory.IsPseudoConstant(qname);

                if (pseudoConstUsageType.HasValue)
                {
                    result.Add(new Tables.Implementation.PseudoConstNode(pseudoConstUsageType.Value, tables as ISummaryTables, info.Context));
                }
                else
                {
                    // The constant name is translated through the current naming context first.
                    var cname = qname.TranslateConstName(info.ElementSpan, info.Context.Naming);

                    var constant = tables.GetConstant(cname.Name);

                    // When the translated name is not found and the naming context allows a
                    // fallback, the global constant of the same simple name is tried.
                    if (constant == null && qname.HasFallbackName(info.Context.Naming))
                    {
                        constant = tables.GetConstant(new QualifiedName(qname.Name, Name.EmptyNames, true));
                    }

                    MergedTableNode<MergedConstant, ITableConstant>.SplitToList(constant, result);
                }
            }

            if (qname.IsSimpleName)
            {
                if ((info.NodeKind & NodeKind.Keyword) != 0 && globals != null)
                {
                    // In PHPDoc the doc keyword set is searched instead of the language keywords;
                    // matches ignore case.
                    var keywords = info.Usage == NodeUsage.PHPDoc ? globals.PHPDocKeywords : globals.Keywords;
                    result.AddRange(keywords.Where(node => string.Equals(node.Name, info.ElementName, StringComparison.OrdinalIgnoreCase)));
                    // Doctrine annotations are tried only when nothing at all was found so far,
                    // including function, type and constant matches above.
                    if (result.Count == 0)
                    {
                        // doctrine annotations
                        var symbol = QualifiedName.Parse(info.ElementName.TrimStart('@'), false).Translate(info.Context.Naming);
                        // A leading '@' is dropped and the name translated, so "@Entity" looks up
                        // the class Entity in the current namespace and aliases.
                        var classn = tables.GetClass(symbol);
                        if (classn is MergedClass doctrineMergedClass)
                        {
                            // From a merged class, only declarations marked as annotations are
                            // kept.
                            result.AddRange(doctrineMergedClass.Nodes.OfType<ITypeNode>().Where(s_isDoctrineAnnotationType));
                        }
                        else if (classn is ITypeNode doctrineClass && s_isDoctrineAnnotationType(doctrineClass))
                        {
                            result.Add(doctrineClass);
                        }
                    }
                }

                if ((info.NodeKind & NodeKind.Label) != 0)
                {
                    // Labels are searched in the routine element at the caret, and the first with
                    // exactly the element's name is taken.
                    var label = LabelsDiscoverer.GetLabelsAt(info.Context.RoutineElement).FirstOrDefault(lbl => lbl.Label == info.ElementName);
                    if (label != null)
                    {
                        result.Add(new Tables.Implementation.LabelNode(info.Context.File.Ast.ContainingSourceUnit, label));
                    }
                }

                if ((info.NodeKind & NodeKind.Variable) != 0)
                {
                    // $variable
                    var routine = info.Context.Routine;
                    // $this gets its own node when the routine has a type context; other names
                    // give an ordinary variable node at the caret position.
                    if (VariableName.ThisVariableName.Equals(info.ElementName) && routine.TypeCtx != null)
                    {
                        result.Add(new Tables.Implementation.ThisVariableNode(routine, info.Context.Position, tables));
                    }
                    else
                    {
                        result.Add(new Tables.Implementation.VariableNode(new VariableName(info.ElementName), routine, info.Context.Position, tables));
                    }
                }
            }

            if (info.Usage == NodeUsage.String)
            {
                // The string is wrapped as a literal with an invalid span, and only expected
                // arguments equal to that literal are added.
                var expectedExpression = StringLiteral.Create(Text.Span.Invalid, info.ElementName);
                CollectExpectedNodes(result, info, out var exclusive, false, expr => expr.IsSame(expectedExpression));
            }
            // When result is empty the protected nodes are returned, and all are wrapped as
            // unbound nodes.
            return (result.Count > 0 ? result : protectedResult).SelectToArray(node => new BoundNode(node));
        }

        /// <summary>
        /// Sends a member to the visible or protected list depending on isVisibleInCurrentScope.
        /// </summary>
        static void AddToList<T, TNode>(ref ValueList<BoundNode> result, ref ValueList<BoundNode> result_protected, MemberValue<TNode> m, ICallSiteContext calling_class, bool isVisibleInCurrentScope)
            where T : MergedTableNode<T, TNode>, TNode, new()
            where TNode : class
        {
            if (isVisibleInCurrentScope)
            {
                AddToList<T, TNode>(ref result, m, calling_class);
            }
            else
            {
                AddToList<T, TNode>(ref result_protected, m, calling_class);
            }
        }

        /// <summary>
        /// Adds a member, or each declaration a merged member is made of, bound to its containing
        /// class combined with the calling class. A member without a value adds nothing.
        /// </summary>
        static void AddToList<T, TNode>(ref ValueList<BoundNode> result, MemberValue<TNode> m, ICallSiteContext calling_class)
            where T : MergedTableNode<T, TNode>, TNode, new()
            where TNode : class
        {
            if (m.HasValue)
            {
                // Merged members are split so each declaration is offered on its own rather than
                // as one combined node.
                if (MergedTableNode<T, TNode>.IsMerged(m.Member, out var nonmergedmembers) && nonmergedmembers != null)
                {
                    // {nonmergedmembers} we have to split merged member to list of members it's composed by:
                    for (int i = 0; i < nonmergedmembers.Count; i++)
                    {
                        if (nonmergedmembers[i] is INode member)
                        {
                            result.Add(BoundNode.Create(member, m.ContainingClass.With(calling_class)));
                        }
                    }
                }
                else
                {
                    // we've got an ordinary INode:
                    if (m.Member is INode member)
                    {
                        result.Add(BoundNode.Create(member, m.ContainingClass.With(calling_class)));
                    }
                }
            }
        }

        /// <summary>
        /// Looks up fields, class constants and methods named by the element in one class
        /// reference, keeping visible members separate from those the current scope cannot access.
        /// The visible list is returned when not empty, otherwise the protected one.
        /// </summary>
        static System.ReadOnlySpan<BoundNode> ResolveMemberNodes(IDynamicTables tables, ClassRefNode type, ICodeSenseNodeInfo info, ClassRefGraph graph, bool isStaticMember)
        {
            Renvilia.PHP.ControlFlow.Collections.ValueList<BoundNode> result = default;
            Renvilia.PHP.ControlFlow.Collections.ValueList<BoundNode> result_protected = default;

            // result:
            if ((info.NodeKind & NodeKind.Property) == NodeKind.Property)
            {
                // resolve field access, starting in type node:
                var var = type.ResolveField(new VariableName(info.ElementName), graph);

                // dynamic field access:
                if (!var.HasValue && tables != null)
                {
                    // When the field is not declared, dynamic properties recorded for the type's
                    // base types are searched, stopping at the first one found.
                    var baseTypes = graph.GetBaseTypes(type).GetEnumerator();
                    do
                    {
                        // Any dynamic property found is reported as contained in the requested
                        // type.
                        var = new MemberValue<ITableVar>()
                        {
                            Member = tables.GetDynamicProperty(new Renvilia.PHP.ControlFlow.Analysis.Dynamic.DynamicPropertyKey(baseTypes.Current.QualifiedName, new VariableName(info.ElementName))),
                            ContainingClass = type,
                        };
                    } while (!var.HasValue && baseTypes.MoveNext());
                    baseTypes.Dispose();
                }

                //
                if (var.HasValue)
                {
                    // A merged field is split into its declarations, each checked for visibility
                    // on its own.
                    if (MergedTableNode<MergedVar, ITableVar>.IsMerged(var.Member, out var ms))
                    {
                        for (int i = 0; i < ms.Count; i++)
                        {
                            var v = ms[i];

                            // filter out constants or other elements, which were marked as vars with the same name:
                            if (v is ITableTypeMember m)
                            {
                                // Only type members are kept, which drops same-named entries of
                                // another sort recorded as variables.
                                var vm = new MemberValue<ITableVar>() { Member = v, ContainingClass = type };
                                AddToList<MergedVar, ITableVar>(
                                    ref result,
                                    ref result_protected,
                                    vm, type,
                                    m.IsVisible(var.ContainingClass.QualifiedName, info.Context.TypeDecl, info.Context.Routine?.NewScope, graph));
                            }
                        }
                    }
                    else
                    {
                        // A single field is added only when it is a type member.
                        if (var.Member is ITableTypeMember m)
                        {
                            AddToList<MergedVar, ITableVar>(
                                ref result,
                                ref result_protected,
                                var, type,
                                m.IsVisible(var.ContainingClass.QualifiedName, info.Context.TypeDecl, info.Context.Routine?.NewScope, graph));
                        }
                    }
                }
            }

            //
            if ((info.NodeKind & (NodeKind.Member | NodeKind.Constant)) == (NodeKind.Member | NodeKind.Constant))
            {
                // Resolve pseudo class constants:
                if (ParserFactory.IsClassPseudoConstant(info.ElementName))
                {
                    // The "class" pseudo constant resolves to a synthetic node holding the type's
                    // qualified name.
                    result.Add(BoundNode.Create(new Tables.Implementation.PseudoClassConstNode(PseudoClassConstUse.Types.Class, tables as ISummaryTables, type.QualifiedName)));
                }
                else
                {
                    // resolve class constant:
                    var constMember = type.GetConstant(new VariableName(info.ElementName), graph);

                    // result:
                    if (constMember.HasValue)
                    {
                        // Class constants are always added to the visible list, without a
                        // visibility check.
                        AddToList<MergedConstant, ITableConstant>(ref result, constMember, type);
                    }
                }
            }

            // Resolve instance or static method:
            if ((info.NodeKind & NodeKind.Method) == NodeKind.Method)
            {
                // resolve method
                var methodsPool = ListPool<PhpMemberResolution.ResolvedMember<ITableFunction>>.s_Pool;
                // The pooled list receives every method resolved over the type mask; it is freed
                // after the loop.
                var methods = methodsPool.Allocate();

                // A fresh context is used to turn the class reference into a type mask for member
                // resolution.
                var ctx = new TypeRefContext();

                PhpMemberResolution.ResolveMember<ITableFunction, Name>(
                    info.Context.Routine,
                    graph,
                    ctx,
                    methods,
                    type.GetTypeRefMask(ctx),
                    null,
                    (_node, _name) => _node.GetMethod(_name),
                    new Name(info.ElementName),
                    default);

                // result:
                for (int i = 0; i < methods.Count; i++)
                {
                    var method = methods[i];
                    // Each method is bound to its declaring class and calling class, and
                    // visibility is judged against the declaring class.
                    AddToList<MergedFunction, ITableFunction>(
                        ref result,
                        ref result_protected,
                        new MemberValue<ITableFunction>() { Member = method.Member, ContainingClass = method.DeclaringClass },
                        method.CallingClass,
                        (method.Member as ITableTypeMember).IsVisible(method.DeclaringClass.QualifiedName, info.Context.TypeDecl, info.Context.Routine?.NewScope, graph));
                }

                methodsPool.Free(methods);
            }

            // Visible members win; protected ones are returned only when nothing visible was
            // found.
            return (result.Count > 0 ? result : result_protected).AsSpan();
        }

        /// <summary>
        /// Walks the elements in order and returns the innermost namespace or type member
        /// containing position, or else the first element that ends at or after it. For a caret
        /// between two classes this is the second class; null is returned when every element ends
        /// before position.
        /// </summary>
        protected static LangElement FindScopeBelow<T>(IList<T> list, int position) where T : LangElement
        {
            for (int i = 0; i < list.Count; i++)
            {
                var element = list[i];

                var type = element as NamespaceDecl;

                // A namespace is measured from its start to the end of its body, so its whole
                // block counts as containing the caret.
                var span = type != null
                    ? Span.FromBounds(type.Span.Start, type.Body.Span.End)
                    : element.Span;

                if (span.End >= position)
                {
                    if (span.Contains(position))
                    {
                        if (type != null)
                        {
                            // Inside a namespace the search goes into its statements, falling back
                            // to the namespace itself.
                            return FindScopeBelow(type.Body.Statements, position) ?? type;
                        }
                        else if (element is TypeDecl td)
                        {
                            // Inside a type declaration the search goes into its members, falling
                            // back to the type itself.
                            return FindScopeBelow(td.Members, position) ?? td;
                        }
                        else
                            return element;
                    }
                    else
                        return element;
                }
            }

            return null;

        }

        /// <summary>
        /// Looks for a template type name declared in the scope at the caret, compared by exact
        /// name, and wraps a match as a template type node.
        /// </summary>
        static bool TryGetTemplateTypeName(ICodeSenseNodeInfo info, out INode node)
        {
            // find scope where a template name may be declared:
            var scope = FindScopeBelow(info.Context.File.Ast.Statements, info.Context.Position);
            foreach (var t in scope.TemplateTypeVars())
            {
                if (t.Name.Value == info.ElementName)
                {
                    node = new Tables.Implementation.TemplateTypeNode(t.Tag, t.Scope);
                    return true;
                }
            }

            //
            node = null;
            return false;
        }

        private static bool TryResolveClassNameFast(ClassRefGraph graph, ICodeSenseNodeInfo info, out ClassRefNode tref)
        {
            if (info.IsMemberOf != null)
            {
                // Only $this inside a trait is resolved here, to the trait itself, since the using
                // class is not known from the trait's own code.
                if (info.IsMemberOf.IsThisVariable())
                {
                    if (info.Context.TypeDecl != null &&
                        info.Context.TypeDecl.MemberAttributes.IsTrait())
                    {
                        tref = graph[info.Context.TypeDecl.QualifiedName];
                        return true;
                    }
                }
            }

            //
            tref = default(ClassRefNode);
            return false;
        }

        protected static TypeRefMask GetTemplateTypesConstraints(TypeRefContext ctx, TypeRefMask tmask)
        {
            // Adds the constraints of template types found in the mask, including inherited ones.
            return ctx.TypeArgumentsConstraints(tmask, includeInherited: true);
        }

        /// <summary>
        /// Yields possible parent types of the classes using the given trait.
        /// </summary>
        protected static IEnumerable<ClassRefNode> GuessTraitParentType(INodesCollection tables, ClassRefGraph graph, TypeDecl trait)
        {
            // Yields the classes a trait can be used in, from the trait's declared parent
            // requirement or, when that is any type, from the parent types of the classes that use
            // the trait. The sequence is lazy, so nothing is resolved until it is enumerated.
            var ctx = new TypeRefContext();
            var types = ctx.ResolveTraitParentTypeMask(trait);
            if (types.IsAnyType)
            {
                // update typemask based on trait users:
                if (tables is ITypeInheritanceGraph itypeinheritance)
                {
                    var users = itypeinheritance.GetTraitUsers(trait.QualifiedName);
                    if (users != null && users.Length != 0)
                    {
                        // The parent types of all users are merged into one mask in the same
                        // context.
                        types = ctx.MergeMixedAware(users.Select(t => t.GetParentTypeRef(ctx)));
                    }
                }
            }

            foreach (var tref in ctx.GetTypes(types))
            {
                // Only object types that are not primitive are bound to class references with
                // their type arguments.
                if (tref.IsObject && !tref.IsPrimitiveType)
                {
                    yield return graph[tref.QualifiedName].Bind(graph, ctx, tref.TypeArguments);
                }
            }
        }

        /// <summary>
        /// Keeps a structured object type together with the type context it was resolved in, which
        /// is needed to read its property types.
        /// </summary>
        protected struct StructuredObjectNode
        {
            public StructuredObjectNode(TypeRefContext typeRefContext, IStructuredObjectTypeRef @object)
            {
                TypeRefContext = typeRefContext;
                Object = @object;
            }

            public TypeRefContext TypeRefContext { get; }
            public IStructuredObjectTypeRef Object { get; }
        }

        /// <summary>
        /// Accepts only named classes whose element carries a PHPDoc block with an annotation tag.
        /// </summary>
        protected static readonly System.Func<ITypeNode, bool> s_isDoctrineAnnotationType = tnode =>
        {
            return tnode is INodeWithElement withElement && tnode.IsClass && tnode.IsAnonymous == false &&
                withElement.Element.GetPHPDoc() is var doc && doc != null && doc.GetElementOfType<Renvilia.PHP.DocComments.Tags.AnnotationTag>() != null;
        };

        protected static void ResolveExpressionType(INodesCollection tables, CodeSenseContext context, Expression expression, StateAtMode mode, out TypeRefContext tctx, out TypeRefMask tmask)
        {
            // The state is analysed at the caret, and the table it produces provides the type
            // context the mask belongs to.
            var routine = context.Routine;

            // We need to work with last typectx used for resolving
            var resourceState = State.AnalyseStateAt(expression, context.Position, routine, tables, mode);
            tctx = resourceState.Table.TypeRefContext;
            // When the analysed state has no type for the expression, the expression's own type
            // info is used.
            tmask = resourceState.TryGetExpressionType(expression, out var tref) ? tref : (TypeRefMask)expression.TypeInfoValue;
            // Template type parameters in the mask also contribute their constraints, so members
            // of the bound type can be found.
            tmask |= GetTemplateTypesConstraints(tctx, tmask);
        }

        /// <summary>
        /// Gets class references the "isMemberOf" variable may have.
        /// If "isMemberOf" is null, gets all specified types in "typeNames" (types records resolved from ctx).
        /// </summary>
        /// <exception cref="System.ArgumentException">If original info node is not a type/constant class, which is explicit CodeSenseInfo contract.</exception>
        protected static void GetIsMemberOf(ClassRefGraph graph, INodesCollection tables, ICodeSenseNodeInfo info, StateAtMode mode, out ClassRefNode[] nodes, out StructuredObjectNode[] structuredObjects)
        {
            // Only member requests have a receiver or type names, so other kinds throw.
            if ((info.NodeKind & NodeKind.Member) == 0)
            {
                throw new System.ArgumentException();
            }

            // Both outputs start empty, which is also the result when there is neither a receiver
            // nor type names.
            structuredObjects = EmptyArray<StructuredObjectNode>.Instance;
            nodes = EmptyArray<ClassRefNode>.Instance;

            if (info.IsMemberOf != null)
            {
                // specials types "static", "self"...
                if (TryResolveClassNameFast(graph, info, out var tref))
                {
                    // The fast path yields exactly one class reference and skips expression
                    // analysis.
                    nodes = new[] { tref };
                }
                else
                {
                    // resolved records, ctx
                    ResolveExpressionType(tables, info.Context, info.IsMemberOf, mode, out var ctx, out var objmask);

                    // resolve to ClassRef's
                    nodes = resolve(ctx, objmask);
                    // When the receiver has no object type, string-like types with a known type
                    // argument, such as a class name held in a string, are tried as class names.
                    if (nodes.Length == 0)
                    {
                        // resolve string as type name
                        var tmask = (TypeRefMask)0UL;
                        foreach (var t in ctx.GetTypes(objmask))
                        {
                            if (t is IStringLikeTypeRef literaltref)
                            {
                                // String types without a known type argument give no name and are
                                // skipped.
                                if (!literaltref.TypeArgument.IsAnyType)
                                {
                                    tmask |= literaltref.TypeArgument;
                                }
                            }
                        }

                        nodes = resolve(ctx, tmask);
                    }

                    // structured objects
                    var real_nodes = new ValueList<ClassRefNode>();
                    // Primitive types are also checked: structured object types are kept for
                    // property lookup, and any with a declared class in the graph are added as
                    // nodes.
                    foreach (var t in ctx.GetPrimitiveTypes(objmask))
                    {
                        if (t is IStructuredObjectTypeRef structured)
                        {
                            structuredObjects = ArrayUtils.Concat(structuredObjects, new StructuredObjectNode(ctx, structured));
                        }

                        var rnode = graph[t.QualifiedName];
                        if (rnode.Exists)
                        {
                            real_nodes.Add(rnode);
                        }
                    }

                    // These nodes are appended to the bound ones and may duplicate them;
                    // ResolveNodes removes duplicate members later.
                    if (real_nodes.Count != 0)
                    {
                        // merge with existing:
                        nodes = ArrayUtils.Concat(nodes, real_nodes.ToArray());
                    }
                }

                // Returns an array of the Select results. Each object type is bound with its type arguments, so generic members
                // resolve against the concrete arguments.
                ClassRefNode[] resolve(TypeRefContext ctx, TypeRefMask objmask)
                {
                    // bound node
                    return ctx.GetObjectTypes(objmask).Select(_tref => graph[_tref.QualifiedName].Bind(graph, ctx, _tref.TypeArguments)).ToArray();
                }
            }
            else if (info.TypeNames != null)
            {
                // The pooled list is released when the scope ends, after its contents are copied
                // to the output array.
                using (Renvilia.PHP.DocComments.ObjectPool.ObjectPoolsExtensions.ObjectPoolScope<List<ClassRefNode>> scope = Renvilia.PHP.DocComments.ObjectPool.ListPool<ClassRefNode>.Scoped(out var traitsubs))
                {
                    foreach (var qname in info.TypeNames)
                    {
                        var translatedQName = qname;
                        // Names that are not fully qualified are translated through the namespace
                        // and aliases. Fully qualified names are looked up as written.
                        if (qname.IsFullyQualifiedName == false)
                        {
                            // Translation runs through the namespace, aliases and the enclosing
                            // type, so self becomes the enclosing class name.
                            translatedQName = qname.Translate(info.Context.Naming).TranslateReserved(info.Context.TypeDecl);    // translate "self" or "Type"
                            if (translatedQName.IsReservedClassName)
                            {
                                // A parent name in a trait cannot be translated, so the possible
                                // parents of the classes that use the trait are added instead.
                                if (translatedQName.IsParentClassName && info.Context.TypeDecl != null && info.Context.TypeDecl.MemberAttributes.IsTrait())
                                {
                                    foreach (var ttypename in GuessTraitParentType(tables, graph, info.Context.TypeDecl))
                                    {
                                        traitsubs.Add(ttypename);
                                    }
                                }

                                // Names that remain reserved after translation are skipped, since
                                // they do not name a class.
                                continue;
                            }
                        }

                        // The graph gives a reference even for undeclared names; ResolveNodes
                        // later skips those that do not exist.
                        var node = graph[translatedQName];

                        traitsubs.Add(node);
                    }

                    nodes = traitsubs.ToArray();
                }
            }
        }

        /// <summary>
        /// Gets the graph of type and member references for the given tables.
        /// </summary>
        protected static ClassRefGraph GetGraph(ITables tables)
        {
            // Every caller gets the graph from here, so graph lookup for given tables is handled
            // in one place.
            return ClassRefGraph.Get(tables);
        }
    }
}
