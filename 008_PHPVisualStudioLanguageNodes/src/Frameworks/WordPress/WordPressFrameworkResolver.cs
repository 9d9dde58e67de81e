/*
 * Provides WordPress-specific editor help for hook names and hook callbacks. It completes hook
 * names in the first argument of the filter and action functions, offers a callback snippet and
 * lambda type for the second argument of add_filter and add_action, and marks literals in
 * hook-name positions as WordPress hooks. Hook data comes from a bundled JSON model, merged with
 * hooks found by scanning project files for add_filter and add_action calls whose hook name is a
 * string literal. The resolver hands PhpFrameworkEnabler a factory that creates a
 * WordPressFramework per project. Disposing that framework disposes its project-scanning cache.
 */
using Renvilia.PHP.CodeSense.Completion;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.ControlFlow.Nodes;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.DocComments.Parser;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Comparison;
using Renvilia.PHP.Syntax.Query;
using Renvilia.PHP.Text;
using Renvilia.Text.Snippets;
using PHP.VisualStudio.Language.Nodes.Frameworks.Helpers;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Resources;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PHP.VisualStudio.Language.Nodes.Frameworks.WordPress
{
    sealed class WordPressFrameworkResolver : IPhpFrameworkResolver
    {
        static readonly QualifiedName s_add_filter = new(new Name("add_filter"));
        static readonly QualifiedName s_add_action = new(new Name("add_action"));
        static readonly QualifiedName s_apply_filters = new(new Name("apply_filters"));

        static readonly QualifiedName s_WP_User = new(new Name("WP_User"));
        static readonly QualifiedName s_WP_Post = new(new Name("WP_Post"));
        static readonly QualifiedName s_WP_Theme = new(new Name("WP_Theme"));

        /// <summary>
        /// Passes the framework name, the project, the factory and two name lists (WordPress
        /// classes and hook functions) to PhpFrameworkEnabler; what those lists trigger is decided
        /// there.
        /// </summary>
        public IProjectFrameworks ResolveFrameworks(IProject a) => new PhpFrameworkEnabler("WordPress",
            a, p => new WordPressFramework(p),
            new[] { s_WP_User, s_WP_Post, s_WP_Theme },
            new[] { s_add_action, s_apply_filters });

        /// <summary>
        /// One instance serves one project and answers completion, type-inference and symbol
        /// queries from the same hook data.
        /// </summary>
        sealed class WordPressFramework : BasePhpFramework, ICfgAnalysisExtension, IExpectedArgumentsProvider, IWellKnownSemanticProvider, IDisposable
        {
            private readonly IProject _project;
            /// <summary>
            /// Null when the project is not an IProjectContainer; hook lists then come only from
            /// the bundled JSON.
            /// </summary>
            private readonly WpActionsCache? _wp_actions;

            private readonly Dictionary<ArgumentRule, RuleCallback> _expectedArgumentRules = new(64);
            /// <summary>
            /// Deserialized once per instance during field initialization, so it exists before the
            /// constructor builds the rules; the result may be null, which every reader checks.
            /// </summary>
            private readonly JsonHooksModel? _hooks = JsonHooksModel.Deserialize(JsonHookStream.GetJsonStream("hooks.g"));

            /// <summary>
            /// Maps a (function, argument index) pair to a hook kind; every entry uses index 0, the
            /// hook-name argument. The same table chooses the completion list and decides which
            /// literals TryResolveSymbol treats as hooks.
            /// </summary>
            static readonly Dictionary<ArgumentRule, string> s_hookPlaces = new()
            {
                { ArgumentRule.Create(s_add_filter, 0), "filter" },
                { ArgumentRule.Create(s_apply_filters, 0), "filter" },
                { ArgumentRule.Create("apply_filters_ref_array", 0), "filter" },
                { ArgumentRule.Create("has_filter", 0), "filter" },
                { ArgumentRule.Create("remove_filter", 0), "filter" },
                { ArgumentRule.Create("remove_all_filters", 0), "filter" },
                { ArgumentRule.Create("doing_filter", 0), "filter" },
                { ArgumentRule.Create("did_filter", 0), "filter" },

                { ArgumentRule.Create(s_add_action, 0), "action" },
                { ArgumentRule.Create("do_action_ref_array", 0), "action" },
                { ArgumentRule.Create("has_action", 0), "action" },
                { ArgumentRule.Create("remove_action", 0), "action" },
                { ArgumentRule.Create("remove_all_actions", 0), "action" },
                { ArgumentRule.Create("doing_action", 0), "action" },
                { ArgumentRule.Create("did_action", 0), "action" },
                { ArgumentRule.Create("do_action", 0), "action" },
            };

            public WordPressFramework(IProject a)
            {
                _project = a;
                _wp_actions = a is IProjectContainer pc ? new WpActionsCache(pc) : null;

                // The callbacks built here capture this instance and read _hooks and _wp_actions
                // lazily, when completion asks for them.
                this.InitializeExpectedArgumentRules();
            }

            /// <summary>
            /// Yields hooks of one kind with duplicate names removed, bundled hooks first, so a
            /// bundled "init" hides a project-scanned "init". The pooled set lives for the whole
            /// enumeration and is returned when the iterator finishes or is disposed.
            /// </summary>
            IEnumerable<HookModel> ListHooks(string type)
            {
                using (HashSetPool<string>.Scoped(out var visited))
                {
                    if (_hooks is { hooks: { } ds })
                    {
                        foreach (var item in ds)
                        {
                            if (item.type == type && visited.Add(item.name))
                            {
                                yield return item;
                            }
                        }
                    }

                    if (_wp_actions != null)
                    {
                        foreach (var item in _wp_actions.EnumerateNodes())
                        {
                            if (item.type == type && visited.Add(item.name))
                            {
                                yield return item;
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Resolves where a hook is defined, trying candidates in order and stopping at the
            /// first match. A name starting with "wp-" skips the direct check. A name containing
            /// "://" or already known to the project tables is used as is. Otherwise the name is
            /// kept if it lies under a project root, or else joined with each root and checked on
            /// disk. Returns null when the file name is empty or nothing matches.
            /// </summary>
            INodeSpan? GetHookDefinitionLocation(HookModel h)
            {
                if (!string.IsNullOrEmpty(h.file))
                {
                    string? filename = null;
                    if (h.file.StartsWith("wp-", StringComparison.Ordinal))
                    {
                        // bundled
                        filename = null;
                    }
                    else if (h.file.IndexOf("://", StringComparison.Ordinal) >= 0 ||
                        _project.Tables.GetFile(h.file) != null)
                    {
                        filename = h.file;
                    }

                    if (filename == null)
                    {
                        // is in project
                        foreach (var root in _project.ProjectRootDirectories(true))
                        {
                            // Case-insensitive, so a hook path that differs only in letter case
                            // from a root still counts as inside the project.
                            if (PathUtils.IsSubPath(root.AsSpan(), h.file.AsSpan(), out _, StringComparison.InvariantCultureIgnoreCase))
                            {
                                filename = h.file;
                                break;
                            }
                        }
                    }

                    if (filename == null)
                    {
                        foreach (var root in _project.ProjectRootDirectories(true))
                        {
                            var the_file = System.IO.Path.Combine(PathUtils.TrimFileScheme(root), h.file);
                            if (System.IO.File.Exists(the_file))
                            {
                                filename = the_file;
                                break;
                            }
                        }
                    }

                    if (filename != null)
                    {
                        var file = _project.Tables.GetFile(filename) ?? _project.Tables.GetFile($"file:///{filename.Replace('\\', '/')}");
                        // Looks for a function named like the hook, then with a "wp_" prefix, so
                        // hook "foo" can also match a function wp_foo.
                        var func =
                            file?.Functions.FirstOrDefault(QualifiedName.Parse(h.name, true)) ??
                            file?.Functions.FirstOrDefault(QualifiedName.Parse("wp_" + h.name, true));
                        if (func is not null && func.TryGetNodeSpan(out var span))
                        {
                            return span;
                        }

                        // The file is known but no function matched, so the location points only
                        // to the file.
                        return NodeSpanFactory.CreateSpanRef(filename, ShortPosition.Invalid);
                    }
                }

                return null;
            }

            /// <summary>
            /// Builds the completion item for one hook. When the name contains a "{$...}" part, a
            /// quoted snippet turns that part into a placeholder. For
            /// "save_post_{$post-&gt;post_type}" the snippet is 'save_post_' plus the placeholder
            /// post-&gt;post_type plus the closing quote.
            /// </summary>
            IExpression AsExpr(HookModel h)
            {
                SnippetDefinition custom;
                custom = SnippetDefinition.Empty;

                string hook_name = h.name;
                int context_var_start = hook_name.IndexOf("{$", StringComparison.Ordinal);
                if (context_var_start >= 0)
                {
                    int context_var_end = hook_name.IndexOf('}', context_var_start);
                    // Only the first "{$" and the next "}" after it are used; later dynamic parts
                    // stay literal, and a "{$" with no closing brace leaves the snippet empty.
                    if (context_var_end > context_var_start)
                    {
                        using (var bld = new SnippetBuilder())
                        {
                            bld.Add("'");
                            bld.Add(hook_name.Substring(0, context_var_start));
                            // The start index plus 2 skips "{$", and the length stops just before
                            // "}", so the placeholder holds only the inner text.
                            bld.AddPlaceholder(hook_name.Substring(context_var_start + 2, context_var_end - context_var_start - 2));
                            bld.Add(hook_name.Substring(context_var_end + 1));
                            bld.Add("'");
                            custom = bld.Build();
                        }
                    }
                }

                return SpecializedArgumentsCompletion.WithArgumentsCompletion(
                    SpecializedArgumentsCompletion.AsExpr(h.name, GetHookDefinitionLocation(h), h.description),
                    null, null, null, custom);
            }

            /// <summary>
            /// Aliases become plain items without a snippet but share the main hook's definition
            /// location and description. The location is resolved again for each alias, and that
            /// lookup may check the disk.
            /// </summary>
            IReadOnlyList<IExpression> SelectAsExpr(IEnumerable<HookModel> hs)
            {
                var list = new List<IExpression>();
                foreach (var item in hs)
                {
                    list.Add(AsExpr(item));

                    // add aliases
                    if (item.aliases != null)
                    {
                        foreach (var alias in item.aliases)
                        {
                            list.Add(SpecializedArgumentsCompletion.AsExpr(alias, GetHookDefinitionLocation(item), item.description));
                        }
                    }
                }

                return list;
            }

            /// <summary>
            /// Searches only the bundled JSON, not hooks found by scanning the project. It matches
            /// the hook's name or any alias ordinally and takes the first hit. A null or empty name
            /// gives false.
            /// </summary>
            bool TryGetHookByName(string hook_name, out HookModel hook)
            {
                hook = null;
                if (!string.IsNullOrEmpty(hook_name))
                {
                    hook = _hooks?.hooks?.FirstOrDefault(h => h.name == hook_name || h.aliases?.Contains(hook_name, StringComparer.Ordinal) == true);
                }
                return hook != null;
            }

            private void InitializeExpectedArgumentRules()
            {
                var rules = _expectedArgumentRules;
                // Two shared callbacks that rebuild the list on each request, so newly scanned
                // project hooks appear without rebuilding the rules.
                var f = new RuleCallback(_ => SelectAsExpr(ListHooks("filter")));
                var a = new RuleCallback(_ => SelectAsExpr(ListHooks("action")));
                foreach (var place in s_hookPlaces)
                {
                    // Any kind other than "filter" gets the action list.
                    rules[place.Key] = place.Value == "filter" ? f : a;
                }

                // The second argument of add_filter and add_action shares one callback. It yields
                // a suggestion only when the argument the callback receives is a string literal
                // naming a known bundled hook; otherwise it returns an empty list.
                rules[ArgumentRule.Create(s_add_filter, 1)] = rules[ArgumentRule.Create(s_add_action, 1)] = new RuleCallback((firstArg) =>
                {
                    if (firstArg.IsStringLiteral(out var hook_name) &&
                        TryGetHookByName(hook_name, out var hook))
                    {
                        SnippetDefinition snippet;
                        using (var @default = new SnippetBuilder())
                        {
                            @default.Add("function (");

                            int c = 0;
                            // For parameters $post_id and $post the snippet becomes "function
                            // ($post_id, $post) {", then a tab stop, then "}".
                            foreach (var p in hook.Params)
                            {
                                if (c++ > 0) @default.Add(", ");
                                @default.Add(p.variable);
                            }

                            @default.Add(") {");
                            @default.AddTabStop();
                            @default.Add("}");
                            snippet = @default.Build();
                        }

                        // The lambda expression gets parameter names without the leading '$', and
                        // its documentation prefers the long description.
                        return [
                            SpecializedArgumentsCompletion.WithArgumentsCompletion(
                                new LambdaFunctionExpr(Span.Invalid, Span.Invalid,
                                    new Signature(false, hook.Params.Select(p => new FormalParam(Span.Invalid, new VariableName(p.variable!.TrimStart('$')))).AsArray(), Span.Invalid),
                                    null,
                                    null,
                                    new BlockStmt(Span.Invalid, null)),
                                null,
                                hook.long_description ?? hook.description,
                                null,
                                snippet),
                        ];
                    }

                    return [];
                });
            }

            #region IExpectedArgumentsProvider

            /// <summary>
            /// This framework adds no base paths.
            /// </summary>
            void IExpectedArgumentsProvider.CollectBasePaths(IFileInfo file, ISet<string> paths, string qname) { }

            IReadOnlyList<IExpression> IExpectedArgumentsProvider.GetExpectedArguments(IRoutine currentRoutine, ITableFunction function, ExpectedArgumentPlace place, IExpression expr, ICallSiteContext site)
            {
                // The rule key is built from the called function and the argument place, so only
                // functions listed in the rule table get suggestions; a null callback result is
                // turned into an empty list.
                if (_expectedArgumentRules.TryGetValue(ArgumentRule.Create(function, place), out var cb))
                {
                    return cb(expr) ?? [];
                }

                return [];
            }

            #endregion

            #region ICfgAnalysisExtension

            /// <summary>
            /// Returns false and leaves result unchanged, so normal analysis decides.
            /// </summary>
            bool ICfgAnalysisExtension.TryAnalyseFunction(LocalsState state, ClassRefGraph graph, IRoutine x, ClassRefNode node, QualifiedName qname, CallSignature callsite, ref TypeRefMask result)
            {
                return false;
            }

            /// <summary>
            /// Returns false and leaves result unchanged.
            /// </summary>
            bool ICfgAnalysisExtension.TryGetArrayItemType(TypeRefContext ctx, ClassRefGraph graph, ITypeContext caller, ClassRefNode @class, Expression expr, ref TypeRefMask result)
            {
                return false;
            }

            /// <summary>
            /// Gives the callback passed as argument 1 of add_action or add_filter a lambda type
            /// built from the hook's documented parameters, when argument 0 is a literal naming a
            /// bundled hook.
            /// </summary>
            bool ICfgAnalysisExtension.TryGetExpectedLambdaType(TypeRefContext ctx, Renvilia.PHP.ControlFlow.TypeRef.IFunctionCallContext x, int lambdaParamIndex, ref TypeRefMask phase)
            {
                if (lambdaParamIndex == 1)
                {
                    // add_action("hook_name", function () {})
                    // add_filter("hook_name", function () {})
                    if (x.Function.QualifiedName.Equals(s_add_action) || x.Function.QualifiedName.Equals(s_add_filter))
                    {
                        if (x.Parameters.Length >= 1 &&
                            x.Parameters[0].Expression.IsStringLiteral(out var hook_name) &&
                            TryGetHookByName(hook_name, out var hook))
                        {

                            // Parameter names drop the '$', parameter types are parsed from the
                            // hook's type text, and the return type is left as any type.
                            phase = ctx.GetTypeMask(LambdaTypeRef.Create(ctx, TypeRefMask.AnyType, default,
                                hook.Params.Select(p => new NameElementPair<TypeRefMask>(p.variable?.TrimStart('$'), Span.Invalid, ctx.GetTypeMask(p.type.AsSpan(), null, null), false, false, false)).ToArray()));

                            return true;
                        }
                    }
                }

                return false;
            }

            #endregion

            #region IWellKnownSemanticProvider

            /// <summary>
            /// Forwards to the public overload and drops the display text.
            /// </summary>
            bool IWellKnownSemanticProvider.TryResolveSymbol(StringLiteral literal, out NodeKind kind, out ILangElement memberOf) => TryResolveSymbol(literal, out kind, out memberOf, out _);

            /// <summary>
            /// Recognizes a literal only by where it sits in the call, through s_hookPlaces; it
            /// does not check that the hook exists. The symbol is null in every case.
            /// </summary>
            public bool TryResolveSymbol(StringLiteral stringLiteral, out NodeKind wellKnownType, out ILangElement? symbol, out string? text)
            {
                if (ArgumentRule.FromAstElement(stringLiteral, out var rule) &&
                    s_hookPlaces.TryGetValue(rule, out var rt))
                {
                    wellKnownType = NodeKind.WPHook;
                    symbol = null;
                    text = Texts.WordPressHook;
                    return true;
                }

                wellKnownType = NodeKind.Undefined;
                symbol = null;
                text = null;
                return false;
            }

            #endregion

            /// <summary>
            /// Releases the project scan cache when there is one.
            /// </summary>
            void IDisposable.Dispose()
            {
                _wp_actions?.Dispose();
            }

            /// <summary>
            /// Scans each project file for add_filter and add_action calls with a literal hook name
            /// and keys the results by hook name.
            /// </summary>
            sealed class WpActionsCache : ProjectTablesCache<HookModel, string>
            {
                public WpActionsCache(IProjectContainer project) : base(project)
                {
                }

                protected override string GetKey(HookModel node) => node.name!;

                protected override HookModel[] GetNodes(IFileInfo file)
                {
                    ValueList<HookModel> result = default;
                    // Only direct function calls are examined, so method calls and calls through
                    // variables are ignored.
                    foreach (var call in file.Ast.ElementsOfType<DirectFcnCall>())
                    {
                        if (IsAddActionFunction(call, out var name, out var type))
                        {
                            // The file name is recorded so GetHookDefinitionLocation can later
                            // find the declaring file.
                            result.Add(new HookModel() { name = name, type = type, file = file.FileName });
                        }
                    }

                    return result.ToArray();
                }

                /// <summary>
                /// Matches a plain, unqualified, non-member call with at least two arguments named
                /// add_filter or add_action. It succeeds only when the hook-name argument is a
                /// string literal.
                /// </summary>
                private static bool IsAddActionFunction(DirectFcnCall call, out string? name, out string? type)
                {
                    if (call.IsMemberOf == null && call.FullName.OriginalName.IsSimpleName)
                    {
                        if (call.CallSignature.Parameters.Length >= 2)
                        {
                            var fname = call.SimpleName;
                            if (fname.Equals(s_add_filter.Name) || fname.Equals(s_add_action.Name))
                            {
                                type = fname.Equals(s_add_filter.Name) ? "filter" : "action";

                                // hook_name
                                return call.CallSignature.Parameters.GetParamExpr(0, "hook_name").IsStringLiteral(out name);
                            }
                        }
                    }

                    type = null;
                    name = null;
                    return false;
                }

                /// <summary>
                /// When several files register the same hook name, the first entry is kept.
                /// </summary>
                protected override HookModel MergeNodes(IReadOnlyList<HookModel> list) => list[0];
            }

            /// <summary>
            /// Takes an argument expression and returns the suggested expressions for that argument
            /// place.
            /// </summary>
            delegate IReadOnlyList<IExpression> RuleCallback(IExpression arg);
        }
    }
}
