/*
 * Extracts Laravel project facts from PHP syntax trees into per-project caches. A tree visitor
 * records service container aliases and instances. A config cache flattens the arrays returned by
 * files in a `config` folder into dotted keys. A path cache gathers view and translation folders
 * that code registers at runtime. Each cache derives from ProjectTablesCache and supplies GetNodes
 * to extract entries from one file, GetKey to group them, and MergeNodes to fold entries that
 * share a key into one value.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using Renvilia.PHP.Blade;
using Renvilia.PHP.CodeSense;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.ControlFlow.Graph;
using Renvilia.PHP.ControlFlow.Nodes;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Generators;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Comparison;
using Renvilia.PHP.Syntax.Query;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Frameworks.Blade;
using PHP.VisualStudio.Language.Nodes.Project;

namespace PHP.VisualStudio.Language.Nodes.Frameworks.Laravel
{
    internal sealed partial class LaravelFramework : BasePhpFramework, ICfgAnalysisExtension, IProjectFrameworks, ILaravelFramework, IExpectedArgumentsProvider, IWellKnownSemanticProvider, IBladeComponentsProvider, IBladeDirectivesProvider, ISerializablePhpFramework, IPhpCodeGeneratorsProvider, IDisposable
    {
        #region KnownServicesCache

        private sealed partial class KnownServicesCache : ProjectTablesCache<IServiceInstance, ServiceKey>
        {
            private partial class ServiceBindingResolver : TreeVisitor
            {
                private static readonly QualifiedName s_ServiceProvider = QualifiedNameExtension.MakeQN(new[] { "Illuminate", "Support", "ServiceProvider" });

                /// <summary>
                /// Attribute name that VisitTypeDecl looks for; a class carrying it is registered
                /// under an alias id.
                /// </summary>
                private static readonly QualifiedName s_AsAlias = QualifiedNameExtension.MakeQN(new[] { "Symfony", "Component", "DependencyInjection", "Attribute", "AsAlias" });

                /// <summary>
                /// Container method names of interest (bind, singleton, scoped, instance, extend),
                /// held as a HashSet so lookup by Name is a hash probe rather than a scan.
                /// </summary>
                private static readonly HashSet<Name> s_bindMethodNames = new HashSet<Name>()
                {
                    new Name("bind"),
                    new Name("singleton"),
                    new Name("scoped"),
                    new Name("instance"),
                    new Name("extend"),
                };

                /// <summary>
                /// Matches the shape of a registerCoreContainerAliases body: a foreach over an
                /// array literal that maps an alias string to an array of `Foo::class` constants.
                /// Each class constant yields one AddAlias call, so `'app' =&gt;
                /// [Application::class, Container::class]` adds two aliases for "app". Anything
                /// that does not fit the shape is skipped silently rather than treated as an error.
                /// </summary>
                private void AddCoreContainerAliases(MethodDecl method)
                {
                    // A method without a body, such as an abstract one, has nothing to scan.
                    if (method is not
                        {
                            Body:
                            {
                                Statements:
                                {
                                    } statements
                            }
                        })
                    {
                        return;
                    }

                    foreach (var item1 in statements)
                    {
                        // Only foreach loops whose enumerated value is an array literal are
                        // considered; the alias table must be written inline.
                        if (item1 is not ForeachStmt
                            {
                                Enumeree: ArrayEx
                                {
                                    Items:
                                    {
                                    } alias_items
                                }
                            })
                        {
                            continue;
                        }

                        foreach (var item in alias_items)
                        {
                            // Both the key and the value must be literals: a string alias mapping
                            // to an array of class names.
                            if (item.Index is not StringLiteral { Value: var alias } str
                                || item.Value is not ArrayEx
                                {
                                    Items:
                                    {
                                    } array_items
                                })
                            {
                                continue;
                            }

                            foreach (var arrItem in array_items)
                            {
                                // Only `Name::class` constants that resolve to a named type
                                // contribute; strings and other expressions are ignored.
                                if (!arrItem.Value.IsClassConstUse(out var typeRef)
                                    || typeRef is not INamedTypeRef namedRef)
                                {
                                    continue;
                                }

                                AddAlias(alias, namedRef.ClassName.ToString());
                            }
                        }
                    }
                }

                /// <summary>
                /// The id comes from the first positional argument or the named `id` argument, but
                /// only when it evaluates to a constant string. Without one, a class that
                /// implements exactly one interface is aliased by that interface's name. The method
                /// returns true in every case, so the caller tests id for null to tell whether any
                /// alias was found.
                /// </summary>
                private static bool TryResolveAsAlias(IAttributeElement attr, TypeDecl tdecl, out string id)
                {
                    id = null;
                    if (attr.CallSignature.Parameters is { } parameters
                        && parameters.GetParamExpr(0, "id") is { } idPhpValue
                        && ExpressionValue.TryGetValue(idPhpValue, out var value)
                        && value is string aliass)
                    {
                        id = aliass;
                    }

                    if (id == null && tdecl.ImplementsList is [var iface])
                    {
                        id = iface.ClassName.ToString();
                    }

                    return true;
                }

                /// <summary>
                /// Not calling the base method means the walk does not descend into this node.
                /// Calls inside closures, if and switch branches, arguments, parameters, echo and
                /// concatenation or binary expressions are therefore never recorded as bindings.
                /// </summary>
                public override void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
                {
                    // stop walking
                }

                public override void VisitIfStmt(IfStmt x)
                {
                    // stop walking
                }

                public override void VisitEchoStmt(EchoStmt x)
                {
                    // stop walking
                }

                public override void VisitActualParam(ActualParam x)
                {
                    // stop walking
                }

                public override void VisitFormalParam(FormalParam x)
                {
                    // stop walking
                }

                public override void VisitConstDeclList(ConstDeclList x)
                {
                    // stop walking
                }

                public override void VisitSwitchStmt(SwitchStmt x)
                {
                    // stop walking
                }

                public override void VisitIndirectFcnCall(IndirectFcnCall x)
                {
                    // stop walking
                }

                public override void VisitConcatEx(ConcatEx x)
                {
                    // stop walking
                }

                public override void VisitBinaryEx(BinaryEx x)
                {
                    // stop walking
                }

                /// <summary>
                /// Only classes are considered: the flag mask excludes traits, enums and
                /// interfaces. The base call still runs for every type, so member visitors such as
                /// VisitFieldDecl and VisitMethodDecl are reached.
                /// </summary>
                public override void VisitTypeDecl(TypeDecl x)
                {
                    if ((x.MemberAttributes & (PhpMemberAttributes.Trait | PhpMemberAttributes.Enum | PhpMemberAttributes.Interface)) == 0
                        && x.GetAttributes().HasAttribute(s_AsAlias, out var attr)
                        && TryResolveAsAlias(attr, x, out var id)
                        && id != null)
                    {
                        AddAlias(id, x.QualifiedName.ToString());
                    }
                    base.VisitTypeDecl(x);
                }

                /// <summary>
                /// Any instance method call, whatever its receiver, hands its method name and
                /// arguments to TryAdd. The base method is not called, so calls nested in the
                /// receiver or arguments are not walked.
                /// </summary>
                public override void VisitDirectFcnCall(DirectFcnCall x)
                {
                    if (x.IsMemberOf is not null)
                    {
                        this.TryAdd(x.FullName.OriginalName.Name, x.CallSignature.Parameters);
                    }
                }

                /// <summary>
                /// Static calls count only when the target class is named App, as in
                /// `App::singleton(...)`; calls on every other class are dropped.
                /// </summary>
                public override void VisitDirectStMtdCall(DirectStMtdCall x)
                {
                    if (x.TargetType is not INamedTypeRef namedRef
                        || !namedRef.ClassName.Name.Equals("App"))
                    {
                        return;
                    }

                    this.TryAdd(x.MethodName.Name, x.CallSignature.Parameters);
                }

                /// <summary>
                /// Reads the `singletons` property of a class. Each array entry whose key resolves
                /// to a service name and whose value resolves to a service class becomes an
                /// instance. Other fields, and fields without an initializer, are ignored.
                /// </summary>
                public override void VisitFieldDecl(FieldDecl x)
                {
                    if (x.Initializer is null)
                    {
                        return;
                    }

                    if (x.Name.Equals("singletons") && x.Initializer is ArrayEx { Items: { } items })
                    {
                        foreach (var item in items)
                        {
                            if (TryGetServiceName(item.Index, out var name) && TryGetServiceClass(item.Value, out var value))
                            {
                                this.AddInstance(name, value);
                            }
                        }
                    }
                }

                /// <summary>
                /// registerCoreContainerAliases is read by the pattern matcher alone. Its body is
                /// not walked, so the calls inside it are not taken for bindings; every other
                /// method is walked normally.
                /// </summary>
                public override void VisitMethodDecl(MethodDecl x)
                {
                    if (x.Name.Name.Equals("registerCoreContainerAliases"))
                    {
                        AddCoreContainerAliases(x);
                        return;
                    }

                    base.VisitMethodDecl(x);
                }
            }
        }

        #endregion


        #region Laravel Files Cache

        /// <summary>
        /// Dotted config key such as "app.name", compared with ordinal, case-sensitive rules; the
        /// hash uses the same comparer so that equal keys hash equally.
        /// </summary>
        private readonly struct ConfigKey : IEquatable<ConfigKey>
        {
            readonly string Key;

            public ConfigKey(string key) => Key = key;

            public bool Equals(ConfigKey other) => string.Equals(other.Key, Key, StringComparison.Ordinal);

            public override bool Equals(object obj) => obj is ConfigKey other && Equals(other);

            public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Key);
        }

        [DebuggerDisplay("'{Key}' => ...")]
        private class SimpleConfigValue : IConfigValue
        {
            /// <summary>
            /// Joins a prefix and a key with a dot; an empty prefix returns the key unchanged. For
            /// example, prefix "database.connections" with key "mysql" gives
            /// "database.connections.mysql", and an empty prefix with "app" gives "app".
            /// </summary>
            public static string CreateKey(ReadOnlySpan<char> prefix, string key)
            {
                if (prefix.IsEmpty)
                {
                    return key;
                }

                return prefix.ToString() + "." + key;
            }

            public SimpleConfigValue(string key, IExpression value)
            {
                this.Key = key;
                this.Value = value;
            }

            public SimpleConfigValue(ReadOnlySpan<char> prefix, string key, IExpression value)
            {
                this.Key = CreateKey(prefix, key);
                this.Value = value;
            }

            public string Key { get; }
            public IExpression Value { get; }
        }


        /// <summary>
        /// Maps each dotted config key to the expression assigned to it in a config file.
        /// </summary>
        private sealed class KnownConfigCache : ProjectTablesCache<IConfigValue, ConfigKey>
        {
            public KnownConfigCache(IProjectContainer project)
                : base(project)
            {

            }

            /// <summary>
            /// Accepts a file only when a `config` path segment is directly followed by a segment
            /// ending in ".php". The file name without extension becomes the key prefix, so
            /// `config/app.php` yields keys under "app", while `config/sub/x.php` is rejected
            /// because the segment after `config` is "sub".
            /// </summary>
            protected override IConfigValue[] GetNodes(IFileInfo node)
            {
                var fileName = node.FileName.AsSpan();
                var segments = PathUtils.EnumerateSegments(fileName).GetEnumerator();
                if (segments.MoveTo("config".AsSpan()) && segments.MoveNext() && segments.Current.EndsWith(".php".AsSpan(), StringComparison.Ordinal))
                {
                    var name = PathUtils.GetFileNameWithoutExtension(segments.Current);
                    // The pooled list goes back to the pool when the scope ends, so ToArray copies
                    // its contents out first. An empty result returns the shared empty array
                    // instead of allocating.
                    using var _ = ListPool<IConfigValue>.Scoped(out var result);
                    this.CollectConfigValues(result, name, node.Ast?.Statements);
                    if (result.Count != 0)
                    {
                        return result.ToArray();
                    }
                }

                return EmptyArray<IConfigValue>.Instance;
            }

            void CollectConfigValues(List<IConfigValue> result, ReadOnlySpan<char> prefix, Statement[] statements)
            {
                // A missing AST arrives as null statements. Files with 32 or more top-level
                // statements are skipped entirely, so at most 31 statements are ever scanned.
                if (statements is null || statements.Length >= 32)
                {
                    // we're not going to scan a file this big to match a simple pattern
                    return;
                }

                // Scans top-level statements from the end, so the last top-level return is used.
                // Returns nested inside blocks are never seen.
                for (int i = statements.Length - 1; i >= 0; i--)
                {
                    if (statements[i] is JumpStmt { Type: JumpStmt.Types.Return } ret)
                    {
                        this.CollectConfigValues(result, prefix, ret.Expression);
                        return;
                    }
                }
            }

            /// <summary>
            /// Only string-keyed entries are read. A nested array recurses with the extended
            /// prefix, so only leaves are stored: `['db' =&gt; ['host' =&gt; x]]` in database.php
            /// yields just "database.db.host". The first entry without a string key stops the loop,
            /// so `['a' =&gt; 1, 2, 'b' =&gt; 3]` yields only the "a" entry.
            /// </summary>
            void CollectConfigValues(List<IConfigValue> result, ReadOnlySpan<char> prefix, IExpression? config)
            {
                // return [...];
                if (config is IArrayExpression array)
                {
                    // ['foo' => ..., 'bar' => ...]
                    foreach (var item in array.Items)
                    {
                        // 'foo' => ...
                        if (item.Index is StringLiteral { Value: var key } lit)
                        {
                            // A nested array, even an empty one, produces no entry for its own
                            // key, only for its leaves.
                            if (item.Value is IArrayExpression nestedArray)
                            {
                                // 'foo' => [...]
                                this.CollectConfigValues(result, SimpleConfigValue.CreateKey(prefix, key).AsSpan(), nestedArray);
                            }
                            else
                            {
                                result.Add(new SimpleConfigValue(prefix, key, item.Value));
                            }
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }

            protected override ConfigKey GetKey(IConfigValue node)
            {
                return new ConfigKey(node.Key);
            }

            /// <summary>
            /// Folds entries that share one key, taken from different files, into one value. If
            /// every value is an array literal, their items are concatenated in list order, so
            /// arrays of 2 and 3 items give one array of 5 items with no source span. If any value
            /// is not an array, the merged value is null.
            /// </summary>
            protected override IConfigValue MergeNodes(IReadOnlyList<IConfigValue> nodes)
            {
                var hasInvalidItems = false;
                using var _ = ListPool<ArrayItem>.Scoped(out var items);
                for (var i = 0; i < nodes.Count; i++)
                {
                    if (nodes[i].Value is IArrayExpression arr)
                    {
                        items.AddRange(arr.Items);
                    }
                    else
                    {
                        hasInvalidItems = true;
                    }
                }

                return new SimpleConfigValue(
                    nodes[0].Key,
                    hasInvalidItems ? null : ArrayEx.CreateArray(Span.Invalid, items.ToArray(), true));
            }
        }

        #endregion

        #region LaravelPathCache

        /// <summary>
        /// Key by path kind only, so every views folder from every file lands under one key and is
        /// merged into one value per kind.
        /// </summary>
        private struct LaravelPathKey : IEquatable<LaravelPathKey>
        {
            public enum PathType
            {
                Unknown,
                Views,
                Routes,
                Lang,
            }

            public PathType Type;

            public LaravelPathKey(PathType type)
            {
                this.Type = type;
            }

            public bool Equals(LaravelPathKey other)
            {
                return this.Type == other.Type;
            }

            public override int GetHashCode()
            {
                return (int)Type;
            }
        }

        /// <summary>
        /// One path kind plus the folders registered for it. Each folder may carry a view namespace
        /// and a prefix.
        /// </summary>
        private struct LaravelPathValue
        {
            public readonly LaravelPathKey Key;
            public readonly LaravelPathData[] Paths;

            /// <summary>
            /// Merge constructor: takes the key of the first value and concatenates the paths of
            /// all values in list order.
            /// </summary>
            public LaravelPathValue(IReadOnlyList<LaravelPathValue> list)
            {
                this.Key = list[0].Key;
                var arr = new ValueList<LaravelPathData>(list.Count);
                for (int i = 0; i < list.Count; i++)
                {
                    arr.AddRange(list[i].Paths);
                }
                this.Paths = arr.ToArray();
            }

            /// <summary>
            /// Builds a value that holds exactly one folder.
            /// </summary>
            public LaravelPathValue(LaravelPathKey.PathType type, string path, string? @namespace = null, string? prefix = null)
            {
                this.Key = new LaravelPathKey(type);
                this.Paths = new[]
                {
                    new LaravelPathData()
                    {
                        FullPath = path,
                        Namespace = @namespace,
                        Prefix = prefix,
                    }
                };
            }
        }

        private sealed class LaravelPathCache : ProjectTablesCache<LaravelPathValue, LaravelPathKey>
        {
            public LaravelPathCache(IProjectContainer project) : base(project)
            {
            }

            protected override LaravelPathKey GetKey(LaravelPathValue node)
            {
                return node.Key;
            }

            protected override LaravelPathValue MergeNodes(IReadOnlyList<LaravelPathValue> nodes)
            {
                return new LaravelPathValue(nodes);
            }

            /// <summary>
            /// Collects folders from two sources: View facade and service-provider calls, and
            /// Spatie `configurePackage` methods. Calls that never name a string namespace yield
            /// folders with a null namespace, which represents plain, unnamespaced views.
            /// </summary>
            protected override LaravelPathValue[] GetNodes(IFileInfo node)
            {
                var parsed = new ValueList<LaravelPathValue>();
                var file = (node.Ast as LangElement)?.ContainingSourceUnit as IPhpSourceUnit;
                // The source unit's found-elements flags gate the call scan, so files without such
                // calls are not searched at all.
                if (file is not null
                    && file.Has(FoundSpecialElements.View_StMtdCall | FoundSpecialElements.Laravel_loadFrom_MtdCall))
                {
                    foreach (var call in node.Ast.ElementsOfType<FunctionCall>(
                        predicate: element => element is IStatement || element is FunctionCall || element is IFunctionDeclaration))
                    {
                        // Static calls on the View class. `addLocation(path)` adds an unnamespaced
                        // views folder. The namespace methods need a string-literal namespace as
                        // the first argument; their second argument is either an array of folders
                        // or a single folder.
                        if (call is DirectStMtdCall
                            {
                                TargetType: INamedTypeRef namedTypeRef
                            } stMtdCall
                            && namedTypeRef.ClassName.IsViewClass())
                        {
                            if (stMtdCall.MethodName.Name.Equals("addLocation"))
                            {
                                if (call.CallSignature.Parameters.GetParamExpr(0, "location").TryResolveFullLaravelPath(out var folder))
                                {
                                    parsed.Add(new LaravelPathValue(LaravelPathKey.PathType.Views, folder));
                                }
                            }
                            else if (stMtdCall.MethodName.Name.Equals("addNamespace")
                                     || stMtdCall.MethodName.Name.Equals("prependNamespace")
                                     || stMtdCall.MethodName.Name.Equals("replaceNamespace"))
                            {
                                if (call.CallSignature.Parameters.GetParamExpr(0, "namespace") is not StringLiteral { Value: var ns })
                                {
                                    continue;
                                }

                                var hintsOrPath = call.CallSignature.Parameters.GetParamExpr(1, "hints");
                                // With an array of folders, each resolvable item becomes its own
                                // entry. The continue then skips the single-path handling below.
                                if (hintsOrPath is ArrayEx { Items: var paths })
                                {
                                    foreach (var path in paths)
                                    {
                                        if (path.Value.TryResolveFullLaravelPath(out var folder))
                                        {
                                            parsed.Add(new LaravelPathValue(LaravelPathKey.PathType.Views, folder, ns));
                                        }
                                    }

                                    continue;
                                }

                                if (hintsOrPath.TryResolveFullLaravelPath(out var viewPath))
                                {
                                    parsed.Add(new LaravelPathValue(LaravelPathKey.PathType.Views, viewPath, ns));
                                }
                            }
                        }
                        else if (call.IsInstanceMethodCall(new Name("loadViewsFrom"), out var viewFromParams, out var _))
                        {
                            var pathExpr = viewFromParams.GetParamExpr(0, "path");
                            var namespaceExpr = viewFromParams.GetParamExpr(1, "namespace");
                            if (pathExpr.TryResolveFullLaravelPath(out var folder))
                            {
                                parsed.Add(new LaravelPathValue(LaravelPathKey.PathType.Views, folder, ExpressionValue.GetValue(namespaceExpr) as string));
                            }
                        }
                        else if (call.IsInstanceMethodCall(new Name("loadTranslationsFrom"), out var loadTransParams, out var _)
                                 || call.IsInstanceMethodCall(new Name("loadJsonTranslationsFrom"), out loadTransParams, out var _))
                        {
                            var pathExpr = loadTransParams.GetParamExpr(0, "path");
                            var namespaceExpr = loadTransParams.GetParamExpr(1, "namespace");
                            if (pathExpr.TryResolveFullLaravelPath(out var folder))
                            {
                                parsed.Add(new LaravelPathValue(LaravelPathKey.PathType.Lang, folder, ExpressionValue.GetValue(namespaceExpr) as string));
                            }
                        }
                    }
                }

                // Second source: the file must declare exactly one type, a class with a base
                // class, whose configurePackage method takes one parameter typed as Spatie's
                // Package. A missing method body rules the file out.
                if (file is not null && file.Has(FoundSpecialElements.configurePackage_Mtd)
                    && node.Types.Length == 1
                    && node.Types[0] is { IsClass: true, BaseClassName.HasValue: true })
                {
                    if (node.Types[0].GetMethod(LaravelFrameworkExtensions.s_configurePackage) is MethodNode { ParamsCount: 1 } configureMethod
                        && configureMethod.GetParameterType(0).TypeRefOptional is INamedTypeRef { } configureParam
                        && configureMethod.MethodDecl.Body is not null
                        && configureParam.ClassName.Equals(LaravelFrameworkExtensions.s_Spatie_LaravelPackageTools_Package))
                    {
                        var paramName = new VariableName(configureMethod.GetParameterName(0));
                        // Each plain use of the parameter variable, excluding property accesses on
                        // other objects, starts its own fluent chain. `$package->name('x');
                        // $package->hasViews();` written as two statements therefore emits views
                        // with a null namespace, because the second chain sees no name call.
                        foreach (var varUse in configureMethod.MethodDecl.Body.ElementsInScope<DirectVarUse>())
                        {
                            if (varUse.IsMemberOf is not null || !varUse.VarName.Equals(paramName))
                            {
                                continue;
                            }

                            // we found something - just check if it's a value we want
                            // $package->name('laravel-foo')
                            var hasViews = false;
                            var name = (string?)null;
                            var memberingElement = varUse as VarLikeConstructUse;
                            // Climbs outward while each enclosing call is made on the current
                            // element, visiting `$package->name(...)->hasViews()` from the inside
                            // out.
                            while (memberingElement?.ContainingElement is DirectFcnCall memberCall
                                   && memberCall.IsMemberOf == memberingElement)
                            {
                                if (memberCall.SimpleName.Equals("name"))
                                {
                                    if (ExpressionValue.GetValue(memberCall.CallSignature.Parameters.GetParamExpr(0, "name")) is string n)
                                    {
                                        // Text up to and including the first "laravel-" is
                                        // dropped, so both "laravel-foo" and "spatie/laravel-foo"
                                        // become "foo". `??=` keeps the first name seen in the
                                        // chain.
                                        var dashIndex = n.IndexOf("laravel-", StringComparison.Ordinal);
                                        if (dashIndex >= 0)
                                        {
                                            n = n.Substring(dashIndex + "laravel-".Length);
                                        }

                                        name ??= n;
                                    }
                                }
                                else if (memberCall.SimpleName.Equals("hasViews"))
                                {
                                    // if we have only call to hasViews and not to name we still need to emit but we don't know the namespace
                                    hasViews = true;
                                    // A string passed to hasViews replaces any name taken from the
                                    // name call, because it is assigned directly rather than with
                                    // `??=`.
                                    if (ExpressionValue.GetValue(memberCall.CallSignature.Parameters.GetParamExpr(0, "name")) is string n)
                                    {
                                        // let's use the explicit name
                                        name = n;
                                    }
                                }

                                memberingElement = memberCall;
                            }

                            // A folder is emitted only when hasViews appears in the chain and
                            // "resources/views" resolves relative to this file.
                            if (hasViews && file.Ast.TryResolveFullLaravelPath("resources/views", out var fullViewPath))
                            {
                                parsed.Add(new LaravelPathValue(LaravelPathKey.PathType.Views, fullViewPath, name));
                            }
                        }
                    }
                }

                return parsed.ToArray();
            }
        }
        #endregion

        #region Routes

        /// <summary>
        /// Key for a route, compared by name with ordinal, case-insensitive rules, so "Home" and
        /// "home" collide. A null name hashes to 0 and equals only another null name. The implicit
        /// conversion lets a plain string be passed where a RouteKey is expected.
        /// </summary>
        [DebuggerDisplay("route: {RouteName}")]
        private struct RouteKey : IEquatable<RouteKey>
        {
            public string? RouteName;

            public RouteKey(string? routeName)
            {
                this.RouteName = routeName;
            }

            public bool Equals(RouteKey other)
            {
                return string.Equals(RouteName, other.RouteName, StringComparison.OrdinalIgnoreCase);
            }

            public override bool Equals(object obj)
            {
                return obj is RouteKey other && Equals(other);
            }

            public override int GetHashCode()
            {
                return RouteName is null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(RouteName);
            }

            public static implicit operator RouteKey(string? routeName) => new RouteKey(routeName);
        }
        #endregion
    }
}
