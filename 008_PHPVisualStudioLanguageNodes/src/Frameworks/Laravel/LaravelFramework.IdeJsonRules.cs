/*
 * Turns the completion entries of the project's ide.json model into argument rules, each mapped to
 * a completion callback, and supplies the Laravel-specific value lists those callbacks return.
 * Each completion's condition expands into ArgumentRule keys: one per function, class method or
 * constructor, crossed with each parameter index. The completion kind picks the RuleCallback.
 * EnsureIdeJsonRules and EnsureDirectoryFilesRules fill their shared dictionaries only on the call
 * that flips their flag from 0 to 1. The collector methods build completion expressions from the
 * call-site binding and from the project's tables and Blade providers.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Nodes;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.CodeSense;
using Renvilia.PHP.CodeSense.Completion;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Generators;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Nodes.Frameworks.Blade;
using PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.Model;
using PHP.VisualStudio.Language.Nodes.Helpers;

namespace PHP.VisualStudio.Language.Nodes.Frameworks.Laravel
{
    sealed partial class LaravelFramework : BasePhpFramework, IProjectFrameworks, ILaravelFramework
    {
        /// <summary>
        /// Flattens every condition into its rules. A null or empty list yields an empty sequence
        /// rather than null, so callers can always enumerate the result.
        /// </summary>
        private IEnumerable<ArgumentRule> ConditionToArgumentRule(IList<ConditionModel> conditions)
        {
            if (conditions == null || conditions.Count == 0)
            {
                return System.Linq.Enumerable.Empty<ArgumentRule>();
            }

            return conditions.SelectMany(this.ConditionToArgumentRule);
        }

        /// <summary>
        /// An iterator, so rules are produced lazily while the caller enumerates. A null condition
        /// or an unrecognised place yields nothing.
        /// </summary>
        private IEnumerable<ArgumentRule> ConditionToArgumentRule(ConditionModel condition)
        {
            if (condition == null)
            {
                yield break;
            }

            // Matching is case-insensitive. A missing place or "parameter" means the argument
            // itself, and both "arrayKey" and "arrayValue" map to MemberKey. Any other text
            // becomes the -1 sentinel checked below.
            var place = string.IsNullOrEmpty(condition.place) ? ExpectedArgumentPlace.ArgumentPlace.FirstArgument
                : condition.place.EqualsOrdinalIgnoreCase("parameter") ? ExpectedArgumentPlace.ArgumentPlace.FirstArgument
                : condition.place.EqualsOrdinalIgnoreCase("arrayKey") ? ExpectedArgumentPlace.ArgumentPlace.MemberKey
                : condition.place.EqualsOrdinalIgnoreCase("arrayValue") ? ExpectedArgumentPlace.ArgumentPlace.MemberKey
                : (ExpectedArgumentPlace.ArgumentPlace)(-1);

            if (place == (ExpectedArgumentPlace.ArgumentPlace)(-1))
            {
                yield break;
            }

            // The model's parameter numbers are 1-based and are shifted to 0-based indexes, e.g.
            // [1, 3] becomes [0, 2]. With no parameters given, only the first argument (index 0)
            // is used.
            var parameters = condition.parameters != null
                ? condition.parameters.SelectToArray(i1 => i1 - 1)
                : new[] { 0 };

            // The fully qualified list takes precedence. If functionFqn is non-null but empty, the
            // pattern fails and functionNames is not consulted at all, because ?? only falls back
            // on null.
            if((condition.functionFqn ?? condition.functionNames) is { Count: > 0 } entities)
                foreach (var name in entities)
                {
                    // Each name is parsed as a fully qualified name, producing one rule per name
                    // and parameter index.
                    var fqn = QualifiedName.Parse(name, true);
                    foreach (var parameter in parameters)
                    {
                        yield return ArgumentRule.Create(fqn, parameter, place);
                    }
                }

            // Method rules need both class names and method names. The output is their cross
            // product with the parameters, e.g. 2 classes, 1 method and parameters [0, 1] give 4
            // rules.
            if((condition.classFqn ?? condition.classNames) is { Count: > 0 } classnames &&
                condition.methodNames is { Count: > 0 } methods)
                foreach (var name in classnames)
                {
                    var fqn = QualifiedName.Parse(name, true);
                    foreach (var method in methods)
                    {
                        foreach (var parameter in parameters)
                        {
                            yield return ArgumentRule.Create(fqn, method, parameter, place);
                        }
                    }
                }

            // For "new" expressions, each class name is paired with the constructor's special
            // method name, so arguments of new X(...) match like a method call.
            if((condition.newClassFqn ?? condition.newClassNames) is { Count: > 0 } newclassnames)
                foreach  (var name in newclassnames)
                {
                    var fqn = QualifiedName.Parse(name, true);
                    foreach (var parameter in parameters)
                    {
                        yield return ArgumentRule.Create(fqn, Name.SpecialMethodNames.Construct, parameter, place);
                    }
                }
        }

        /// <summary>
        /// Maps the completion kind, compared case-insensitively, to a callback. Most callbacks
        /// ignore all three arguments, and only classFields and eloquentFields use the call-site
        /// binding. The lists are computed on every invocation, and the captured completion's
        /// options are read at call time. Unknown kinds and directoryFiles return null, which makes
        /// EnsureIdeJsonRules skip the entry.
        /// </summary>
        private RuleCallback CompletionToCallback(CompletionModel completion)
        {
            if (completion == null || string.IsNullOrEmpty(completion.complete))
            {
                return null;
            }

            if(completion.complete.EqualsOrdinalIgnoreCase("routeName"))
            {
                return (_, _, _) => this._listLaravelRoutes();
            }
            if (completion.complete.EqualsOrdinalIgnoreCase("configKey"))
            {
                return (_, _, _) => this._listLaravelConfigKeys(completion.options?.prefix);
            }
            if (completion.complete.EqualsOrdinalIgnoreCase("viewName"))
            {
                return (_, _, _) => this._listLaravelViews();
            }
            if (completion.complete.EqualsOrdinalIgnoreCase("translationKey"))
            {
                return (_, _, _) => this._listLaravelLangKeys();
            }
            if (completion.complete.EqualsOrdinalIgnoreCase("staticStrings"))
            {
                // Returns each configured string as a completion expression, or the shared empty
                // array when none are configured.
                return (_, _, _) => completion.options?.strings is { Count: > 0 } strings
                    ? strings.SelectToArray(value => SpecializedArgumentsCompletion.AsExpr(value))
                    : EmptyArray<IExpression>.Instance;
            }
            if (completion.complete.EqualsOrdinalIgnoreCase("livewireComponent"))
            {
                return (_, _, _) => this._listLivewireComponents();
            }
            if (completion.complete.EqualsOrdinalIgnoreCase("classFields"))
            {
                return (_, _, binding) => this.CollectCalleeClassFields(binding, completion.options?.fieldsFilter);
            }
            if (completion.complete.EqualsOrdinalIgnoreCase("eloquentFields"))
            {
                return (_, _, binding) => this.CollectModelAttributes(binding);
            }
            if (completion.complete.EqualsOrdinalIgnoreCase("environmentVariable"))
            {
                return (_, _, _) => this._listEnvVars();
            }
            if (completion.complete.EqualsOrdinalIgnoreCase("directoryFiles"))
            {
                // handled by EnsureDirectoryFilesRules
                return null;
            }

            return null;
        }

        /// <summary>
        /// CompareExchange lets exactly one caller that sees the flag at 0 rebuild the map.
        /// Clearing first drops rules left from an earlier population. When two completions produce
        /// the same rule, the later one in enumeration order overwrites the earlier callback.
        /// </summary>
        private ConcurrentDictionary<ArgumentRule, RuleCallback> EnsureIdeJsonRules()
        {
            if (Interlocked.CompareExchange(ref _ideJsonRulesPopulated, 1, 0) == 0)
            {
                _ideJsonRules.Clear();
                foreach (var completion in _ide_json.Enumerate(m => m.completions))
                {
                    // Completions whose kind produces no callback add no rules.
                    if (this.CompletionToCallback(completion) is not { } callback)
                    {
                        continue;
                    }

                    foreach (var rule in ConditionToArgumentRule(completion.condition))
                    {
                        _ideJsonRules[rule] = callback;
                    }
                }
            }

            return _ideJsonRules;
        }

        /// <summary>
        /// Builds the map from argument rules to directory prefixes under the same one-shot flag
        /// pattern. directoryFiles entries need a condition and options.directories. assetPath
        /// entries need only a condition and always map to "/public/".
        /// </summary>
        private ConcurrentDictionary<ArgumentRule, string[]> EnsureDirectoryFilesRules()
        {
            if (Interlocked.CompareExchange(ref this._ideJsonDirectoryFilesPopulated, 1, 0) == 0)
            {
                this._ideJsonDirectoryFiles.Clear();
                foreach (var completion in this._ide_json.Enumerate(m => m.completions))
                {
                    if (completion.complete.EqualsOrdinalIgnoreCase("directoryFiles") && completion.condition != null && completion.options != null && completion.options.directories != null)
                    {
                        foreach (var rule in ConditionToArgumentRule(completion.condition))
                        {
                            // The directory list is copied into an array per rule, so each rule
                            // holds its own array.
                            this._ideJsonDirectoryFiles[rule] = completion.options.directories.ToArray();
                        }
                    }

                    if (completion.complete.EqualsOrdinalIgnoreCase("assetPath") && completion.condition != null)
                    {
                        foreach (var rule in ConditionToArgumentRule(completion.condition))
                        {
                            this._ideJsonDirectoryFiles[rule] = new[] { "/public/" };
                        }
                    }
                }

                // Special case for \Illuminate\Foundation\Vite::__invoke()  
                this._ideJsonDirectoryFiles[
                    ArgumentRule.Create(QualifiedName.Parse("Illuminate\\Foundation\\Vite", true), "__invoke", 0, ExpectedArgumentPlace.ArgumentPlace.MemberKey)] = ["/"];
            }

            return this._ideJsonDirectoryFiles;
        }

        /// <summary>
        /// Laravel is detected by the presence of the container class in the project's class
        /// tables.
        /// </summary>
        private bool _isLaravel()
        {
            return this._project.Tables.GetClass(LaravelFrameworkExtensions.s_Illuminate_Container_Container) != null;
        }

        /// <summary>
        /// Works only when the first argument is a non-empty string literal. That literal is
        /// compared with both the kebab-case and the original-case id of every view collected from
        /// the Blade providers. Attributes of each matching view are added with their summaries,
        /// skipping unnamed ones. The method returns null instead of an empty list when nothing is
        /// found.
        /// </summary>
        private IReadOnlyList<IExpression> CollectViewAttributesAsExpressions(IRoutine currentRoutine, IExpression firstArgument, ICallSiteContext binding = null)
        {
            if (firstArgument is StringLiteral { Value: { Length: >0 } value })
            {
                var result = new List<IExpression>();
                foreach (var meta in this._project.Collect((IBladeComponentsProvider p) => p.Views, true))
                {
                    if (meta.KebabCaseId == value || meta.OriginalCaseId == value)
                    {
                        foreach (var item in meta.GetAttributes())
                        {
                            if (!string.IsNullOrEmpty(item.Name))
                            {
                                result.Add(SpecializedArgumentsCompletion.AsExpr(item.Name, null, item.Summary));
                            }
                        }
                    }
                }

                if (result.Count > 0)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Completes field names of the object the call is made on. Returns null when there is no
        /// binding, when the calling type is void or any or not an object, and when no fields are
        /// found.
        /// </summary>
        private IReadOnlyList<IExpression> CollectCalleeClassFields(ICallSiteContext binding, FieldsFilterModel filter = null)
        {
            if (binding == null)
            {
                return null;
            }

            var typeCtx = new TypeRefContext();
            var typeRef = binding.GetCallingTypeRef(typeCtx);
            if (typeRef.IsVoidOrAnyType || !typeCtx.IsObject(typeRef))
            {
                return null;
            }

            var res = new List<IExpression>();
            var graph = this._project.GetClassRefGraph();

            foreach (var it in typeCtx.GetObjectTypes(typeRef))
            {
                // The class node is bound with the type's arguments, so generic classes resolve
                // with their concrete type arguments.
                ClassRefNode r = graph[it.QualifiedName].Bind(graph, typeCtx, it.TypeArguments);
                var fields = from f in GetAllFields(r) where MatchesFieldsFilter(f, filter) select f;
                // A filter fetch value of "all", in any letter case, also pulls matching fields
                // from every base type in the class graph. Otherwise only the class's own fields
                // are offered.
                if (string.Equals(filter?.fetch, "all", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var it2 in graph.GetBaseTypes(r))
                    {
                        fields = fields.Concat(from f in GetAllFields(it2) where MatchesFieldsFilter(f, filter) select f);
                    }
                }

                res.AddRange(fields.Select(f => SpecializedArgumentsCompletion.AsExpr(f)));
            }

            return res.Count == 0 ? null : res;
        }

        /// <summary>
        /// Completes Eloquent model attribute names for the calling object. When the object is an
        /// Eloquent or query Builder, the model is taken from its first type argument, e.g.
        /// Builder&lt;User&gt; resolves to User. A Builder without type arguments contributes
        /// nothing.
        /// </summary>
        private IReadOnlyList<IExpression> CollectModelAttributes(ICallSiteContext binding)
        {
            if (binding == null)
            {
                return null;
            }

            var typeCtx = new TypeRefContext();
            var typeRef = binding.GetCallingTypeRef(typeCtx);
            if (!typeCtx.IsObject(typeRef))
            {
                return null;
            }

            // The pooled set removes duplicates, so a model reached both directly and through a
            // Builder is resolved once. The scope returns the set to the pool when the block
            // exits.
            using (HashSetPool<QualifiedName>.Scoped(out var classTypeRef))
            {
                foreach (var item in typeCtx.GetObjectTypes(typeRef))
                {
                    if (item.QualifiedName.Equals(LaravelFrameworkExtensions.s_Illuminate_Database_Eloquent_Builder) ||
                        item.QualifiedName.Equals(LaravelFrameworkExtensions.s_Illuminate_Database_Query_Builder))
                    {
                        // resolve the model type T of Builder<T>
                        if (item.TypeArguments.Length > 0)
                        {
                            foreach (var it2 in typeCtx.GetObjectTypes(item.TypeArguments[0]))
                            {
                                classTypeRef.Add(it2.QualifiedName);
                            }
                        }

                        continue;
                    }

                    classTypeRef.Add(item.QualifiedName);
                }
                var res = new List<IExpression>();
                foreach (var it in classTypeRef)
                {
                    // Each property is a tuple, and only its first item, the name, is used.
                    // Properties with empty names are skipped.
                    var modelProperties = LaravelFrameworkExtensions.ResolveModelProperties(this._project.Tables, it, false);

                    if (modelProperties is { Count: > 0 })
                    {
                        foreach (var item in modelProperties)
                        {
                            if (!string.IsNullOrEmpty(item.Item1))
                            {
                                res.Add(SpecializedArgumentsCompletion.AsExpr(item.Item1, null, null));
                            }
                        }
                    }
                }

                return res.Count > 0 ? res : null;
            }
        }

        /// <summary>
        /// Collects view or component metadata from all Blade providers through the selector. Each
        /// item becomes one or two entries carrying a display filter.
        /// </summary>
        private List<IExpression> CollectViewsAsExpressions(Func<IBladeComponentsProvider, IEnumerable<BladeComponentMeta>> selector)
        {
            var result = new List<IExpression>();

            foreach (var meta in _project.Collect(selector, true))
            {
                var kebabCaseId = meta.KebabCaseId;
                var originalCaseId = meta.OriginalCaseId;

                // The kebab-case entry is always added. Whether it is shown depends on the Kebab
                // flag in the project's component display setting, read when the filter runs; when
                // both ids are the same, it is the only entry and either flag shows it.
                var sameId = string.Equals(kebabCaseId, originalCaseId, StringComparison.Ordinal);
                // E.g. "my-alert" and "MyAlert" give a kebab entry gated by Kebab and a second
                // entry gated by OrigianlCase, while "alert" and "alert" give a single entry gated
                // by Both.
                var kebabFlags = sameId ? ProjectProperties.LaravelComponentDisplay.Both : ProjectProperties.LaravelComponentDisplay.Kebab;
                result.Add(CreateBladeComponentExpression(kebabCaseId, meta, (_, _f) => (_f.Project.GetSetting(ProjectProperties.Laravel_ComponentDisplay) & kebabFlags) != 0));

                // A second entry in original case is added whenever the two ids differ, including
                // ids that differ only in letter case.
                if (!sameId)
                {
                    result.Add(CreateBladeComponentExpression(originalCaseId, meta, (_, _f) => _f.Project.GetSetting(ProjectProperties.Laravel_ComponentDisplay).HasFlag(ProjectProperties.LaravelComponentDisplay.OrigianlCase)));
                }
            }

            return result;
        }

        /// <summary>
        /// Lists Blade views for the viewName completion.
        /// </summary>
        private IReadOnlyList<IExpression> _listLaravelViews()
        {
            return CollectViewsAsExpressions(f => f.Views);
        }

        /// <summary>
        /// Lists Blade components through the same collector, using the providers' Components
        /// instead of Views.
        /// </summary>
        private IReadOnlyList<IExpression> _listLaravelComponents()
        {
            return CollectViewsAsExpressions(f => f.Components);
        }
    }
}
