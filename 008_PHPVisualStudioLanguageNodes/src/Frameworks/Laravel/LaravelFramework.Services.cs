/*
 * Connects Laravel projects to the PHP tooling in four ways. It resolves a route action string
 * such as 'index' inside a Route::controller group to a method of that controller, and it offers
 * an artisan make:class generator for each project root that holds an artisan file. It writes
 * collected lang strings and routes into library content, and it scans PHP syntax trees for
 * service container bindings and aliases, merging them by service name. The per-project caches
 * exist only when the project is an IProjectContainer: the constructor builds them, Frameworks
 * reports this framework only while they exist, and Dispose releases them.
 */
using Renvilia.PHP;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PHP.VisualStudio.Language.Nodes.Helpers;
using Renvilia.PHP.ControlFlow.Nodes;
using Renvilia.PHP.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Frameworks.Blade;
using PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.Model;
using PHP.VisualStudio.Language.Nodes.Builtin;
using System.Diagnostics;
using PHP.VisualStudio.Language.Nodes.Project;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.Nodes.Generators;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.CodeSense.Completion;
namespace PHP.VisualStudio.Language.Nodes.Frameworks.Laravel
{
    /// <summary>
    /// Provides type information for Laravel framework's APIs.
    /// </summary>
    internal sealed partial class LaravelFramework : BasePhpFramework,
        ICfgAnalysisExtension,
        IProjectFrameworks,
        ILaravelFramework,
        IExpectedArgumentsProvider,
        IWellKnownSemanticProvider,
        IBladeComponentsProvider,
        IBladeDirectivesProvider,
        ISerializablePhpFramework,
        IPhpCodeGeneratorsProvider,
        IDisposable
    {
        /// <summary>
        /// Succeeds only in one case: the literal is a valid identifier, it is the action argument
        /// of Route::get, post or put, and that call sits in a lambda passed to a call chained onto
        /// Route::controller(...). For example, in
        /// Route::controller(UserController::class)-&gt;group(function () { Route::get('/users',
        /// 'index'); }) the literal 'index' yields kind MethodDecl, with memberOf set to the
        /// UserController type reference.
        /// </summary>
        bool IWellKnownSemanticProvider.TryResolveSymbol(StringLiteral literal, out NodeKind kind, out ILangElement memberOf)
        {
            // The out values are set before any test, so every false return leaves kind Undefined
            // and memberOf null.
            kind = NodeKind.Undefined;
            memberOf = null;

            if (literal.ContainingElement is DirectStMtdCall call && call.TargetType is INamedTypeRef typeRef)
            {
                if (typeRef.ClassName.Equals(LaravelFrameworkExtensions.s_route) &&
                    SyntaxFacts.IsValidIdentifier(literal.Value.AsSpan(), false))
                {
                    if (call.MethodName.Name.Equals(NameUtils.SpecialNames.get) || call.MethodName.Name.Equals("post") || call.MethodName.Name.Equals("put"))
                    {
                        // The literal must be the very expression that GetParamExpr returns for
                        // position 1 or the name action; a route path given at position 0 does not
                        // qualify.
                        if (SyntaxFacts.GetParamExpr(call.CallSignature, 1, "action") == literal)
                        {
                            // Only the nearest enclosing function counts, and only a lambda passes
                            // the cast. A route call placed directly in a method or named function
                            // gets null here and is not resolved.
                            var lambda = call.LookupContainingElement<IFunctionDeclaration>() as ILambdaExpression;
                            if (lambda != null && _isInsideRouteGrouping(lambda, out IExpression controllerClassName))
                            {
                                kind = NodeKind.MethodDecl;
                                memberOf = controllerClassName;

                                // A Foo::class argument is replaced by its type reference. Any
                                // other argument, such as a string literal, is left as the
                                // original expression.
                                if (SyntaxFacts.IsClassConstUse(memberOf as IExpression, out TypeRef cRef))
                                {
                                    memberOf = cRef;
                                }
                                else if (memberOf is StringLiteral l)
                                {
                                    SyntaxFacts.IsValidIdentifier(l.Value.AsSpan(), true);
                                }
                                // True is returned whatever form the controller argument takes, so
                                // callers must handle memberOf being either a type reference or an
                                // expression.
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Checks whether the lambda is an argument of a call chained to <c>Route::controller(...)</c>
        /// and gets the controller argument of that call.
        /// </summary>
        static bool _isInsideRouteGrouping(ILambdaExpression lambda, out IExpression controllerClassName)
        {
            // The lambda must be a direct argument of a function call, for example the group(...)
            // call. From there the loop walks left along the method chain through IsMemberOf.
            if (lambda != null && lambda.ContainingElement is FunctionCall call_lambda)
            {
                var cur = call_lambda;
                while (cur != null)
                {
                    if (cur is DirectStMtdCall call && call.TargetType is INamedTypeRef typeRef)
                    {
                        if (typeRef.ClassName.Equals(LaravelFrameworkExtensions.s_route))
                        {
                            if (call.MethodName.Name.Equals("controller"))
                            {
                                controllerClassName = call.CallSignature.GetParamExpr(0);
                                return true;
                            }
                        }
                    }
                    // The walk ends when the left-hand side is not a function call, for example a
                    // variable or nothing at all. A chain such as $r->group(...) therefore finds
                    // no controller.
                    cur = cur.IsMemberOf as FunctionCall;
                }
            }
            // On failure controllerClassName is null, which TryResolveSymbol relies on never
            // reading.
            controllerClassName = null;
            return false;
        }

        /// <summary>
        /// Yields one task for each project root that contains an artisan file, so two such roots
        /// produce two identical make:class tasks.
        /// </summary>
        IEnumerable<IPhpCodeGenerator> IPhpCodeGeneratorsProvider.ResolveGenerators(IProject project)
        {
            foreach (var root in project.ProjectRootDirectories(true))
            {
                // The file scheme is stripped from the root so that the string can be combined
                // with a file name and checked on disk as a plain path.
                if (File.Exists(Path.Combine(PathUtils.TrimFileScheme(root), "artisan")))
                {
                    // The arguments pass "--" followed by a ${name} placeholder, which has the
                    // same name as the single required parameter declared above.
                    yield return new ArtisanTask(
                    "make:class",
                    "Create a new class",
                    new CodeGeneratorParameter[] {
                        new CodeGeneratorParameter("name", "The name of the class", "string", false, false),
                    },
                    new string[] { "--", "${name}" });
                }
            }
        }
        /// <summary>
        /// LangIds and Routes are created only when there is something to add, so a project without
        /// lang strings or routes leaves both null in the content.
        /// </summary>
        public void SerializeTo(LibraryNodeContent content)
        {
            // Process lang strings
            var langids = CollectLangStrings();
            foreach (var node in langids)
            {
                if (content.LangIds == null) content.LangIds = new Dictionary<string, string>();
                // A lang id that has no default value is still recorded, with a null value; a
                // later duplicate key overwrites the earlier entry.
                content.LangIds[node.Key] = node.GetDefaultValue(out var def, out _) ? def : null;
            }

            // Process routes
            if (!_routes.IsEmpty)
            {
                foreach (var route in _routes.EnumerateNodes())
                {
                    if (content.Routes == null) content.Routes = new List<LaravelRoute>();
                    content.Routes.Add(route);
                }
            }
        }

        /// <summary>
        /// The expected-argument rules are filled by InitializeExpectedArgumentRules from the
        /// constructor, and only for container projects. The ide.json rules and directory file
        /// lists use concurrent dictionaries because they sit beside counters that the file-change
        /// handler resets.
        /// </summary>
        readonly Dictionary<ArgumentRule, RuleCallback> _expectedArgumentRules = new Dictionary<ArgumentRule, RuleCallback>(164);
        readonly ConcurrentDictionary<ArgumentRule, RuleCallback> _ideJsonRules = new ConcurrentDictionary<ArgumentRule, RuleCallback>();
        readonly ConcurrentDictionary<ArgumentRule, string[]> _ideJsonDirectoryFiles = new ConcurrentDictionary<ArgumentRule, string[]>();

        /// <summary>
        /// A null project throws at once. The caches and the ide.json handler are set up only for
        /// an IProjectContainer, but return type overrides are always created.
        /// </summary>
        public LaravelFramework(IProject project)
        {
            _project = project ?? throw new ArgumentNullException(nameof(project));
            if (project is IProjectContainer container)
            {
                _services = new KnownServicesCache(container);
                _configs = new KnownConfigCache(container);
                _paths = new LaravelPathCache(container);
                _routes = new RoutesCache(container);
                _modelAttributesCache = new ModelAttributesCache(container);
                _ide_json = new IdeJsonCollection(container);
                _ide_json.OnFilesChange += (object o, EventArgs e) =>
                {
                    // On any ide.json file change, both counters are reset to zero so that the
                    // ide.json-derived rules and file lists are treated as not yet populated.
                    _ideJsonRulesPopulated = 0;
                    _ideJsonDirectoryFilesPopulated = 0;
                };
                InitializeExpectedArgumentRules();
            }
            _returnTypeOverrides = CreateReturnTypeOverrides();
        }
        /// <summary>
        /// Every member is disposed or cleared through ?. because the caches stay null for projects
        /// that are not containers.
        /// </summary>
        public void Dispose()
        {
            _services?.Dispose();
            _configs?.Dispose();
            _paths?.Dispose();
            _routes?.Dispose();
            _modelAttributesCache?.Dispose();
            _ide_json?.Dispose();
            _returnTypeOverrides?.Clear();
            _expectedArgumentRules?.Clear();
            _ideJsonDirectoryFiles?.Clear();
            _ideJsonRules?.Clear();
        }
        /// <summary>
        /// Reports this framework only when the service cache exists, that is, when the constructor
        /// received an IProjectContainer.
        /// </summary>
        public IEnumerable<IPhpFramework> Frameworks => _services != null ? new IPhpFramework[] { this } : EmptyArray<IPhpFramework>.Instance;
        void FireFrameworksChanged()
        {
            // Listeners receive the project this framework was built for.
            FrameworksChanged?.Invoke(this, new FrameworksChangedEventArgs(_project));
        }
        public event EventHandler<FrameworksChangedEventArgs> FrameworksChanged;

        #region Nested Class: KnownServicesCache

        /// <summary>
        /// Key of a service in the cache of known services.
        /// </summary>
        [DebuggerDisplay("service: {ServiceName}")]
        private struct ServiceKey : IEquatable<ServiceKey>
        {
            /// <summary>
            /// Equality uses string ==, which is ordinal and case-sensitive, so 'Mailer' and
            /// 'mailer' are separate services.
            /// </summary>
            public string ServiceName;
            public bool Equals(ServiceKey other) => ServiceName == other.ServiceName;
            public override bool Equals(object obj) => obj is ServiceKey k && Equals(k);
            /// <summary>
            /// A null name hashes to 0, which keeps the hash consistent with Equals, where two null
            /// names are equal.
            /// </summary>
            public override int GetHashCode() => ServiceName == null ? 0 : ServiceName.GetHashCode();

            /// <summary>
            /// The implicit conversion lets GetKey turn a service name straight into a key.
            /// </summary>
            public static implicit operator ServiceKey(string serviceName) => new ServiceKey
            {
                ServiceName = serviceName,
            };
        }

        /// <summary>
        /// Records a direct binding from a service name to the class that implements it; the name
        /// is required.
        /// </summary>
        [DebuggerDisplay("service: {ServiceName} -> {ServiceClass}")]
        private class ServiceInstance : IServiceInstance
        {
            public ServiceInstance(string serviceName, QualifiedName serviceClass)
            {
                ServiceName = serviceName ?? throw new ArgumentNullException(nameof(serviceName));
                ServiceClass = serviceClass;
            }

            public string ServiceName { get; }
            public QualifiedName ServiceClass { get; }
        }

        [DebuggerDisplay("alias: {ServiceName} -> {TargetServiceName}")]
        private class ServiceAlias : IServiceInstance
        {
            public string ServiceName { get; }
            public string TargetServiceName { get; }

            /// <summary>
            /// The arguments are stored crosswise: alias('mailer', 'mail') yields ServiceName
            /// 'mail' pointing at TargetServiceName 'mailer', so the cache keys the entry by the
            /// alias.
            /// </summary>
            public ServiceAlias(string serviceName, string alias)
            {
                ServiceName = alias;
                TargetServiceName = serviceName;
            }
        }

        /// <summary>
        /// Holds every binding found for one service name across the project's files, as produced
        /// by the cache's merge step.
        /// </summary>
        [DebuggerDisplay("service: {ServiceName} => ({Instances})")]
        private sealed class MergedServiceInstances : IServiceInstance
        {
            public string ServiceName { get; }

            public IReadOnlyList<IServiceInstance> Instances { get; }

            public MergedServiceInstances(string serviceName, IReadOnlyList<IServiceInstance> instances)
            {
                // Null arguments are replaced by an empty name and an empty list, so consumers
                // never see null members.
                ServiceName = serviceName ?? string.Empty;
                Instances = instances ?? Array.Empty<IServiceInstance>();
            }
        }

        private sealed partial class KnownServicesCache : ProjectTablesCache<IServiceInstance, ServiceKey>
        {
            public KnownServicesCache(IProjectContainer project) : base(project) { }

            /// <summary>
            /// Keying by service name makes bindings of the same name from different files come
            /// together in MergeNodes.
            /// </summary>
            protected override ServiceKey GetKey(IServiceInstance node) => (ServiceKey)node.ServiceName;

            /// <summary>
            /// Each file's syntax tree is scanned on its own; the cache base class combines the
            /// results per key.
            /// </summary>
            protected override IServiceInstance[] GetNodes(IFileInfo node) => ServiceBindingResolver.Collect(node.Ast);

            /// <summary>
            /// The merged entry takes its name from the first node, since every node under one key
            /// shares that name. An empty or null list yields no entry.
            /// </summary>
            protected override IServiceInstance MergeNodes(IReadOnlyList<IServiceInstance> nodes)
            {
                if (nodes == null || nodes.Count == 0) return null;
                return new MergedServiceInstances(nodes[0].ServiceName, nodes);
            }

            private partial class ServiceBindingResolver : TreeVisitor
            {
                /// <summary>
                /// The list is allocated on the first binding only, so files without bindings
                /// allocate nothing.
                /// </summary>
                List<IServiceInstance> _lazyResult;

                void Add(IServiceInstance instance)
                {
                    if (_lazyResult == null) _lazyResult = new List<IServiceInstance>(1);
                    _lazyResult.Add(instance);
                }

                void AddInstance(string serviceName, QualifiedName serviceClass)
                    => Add(new ServiceInstance(serviceName, serviceClass));

                void AddAlias(string serviceName, string alias)
                    => Add(new ServiceAlias(serviceName, alias));

                public static IServiceInstance[] Collect(GlobalCode ast)
                {
                    var visitor = new ServiceBindingResolver();
                    visitor.VisitGlobalCode(ast);
                    // A file with no bindings returns the shared empty array, which array
                    // covariance lets pass as IServiceInstance[].
                    return visitor._lazyResult == null
                        ? EmptyArray<ServiceInstance>.Instance
                        : visitor._lazyResult.ToArray();
                }

                /// <summary>
                /// Accepts a string literal, such as 'mailer' giving mailer, or a Foo::class
                /// constant giving the qualified class name as text. Anything else, such as a
                /// variable, fails.
                /// </summary>
                static bool TryGetServiceName(IExpression expr, out string serviceName)
                {
                    if (expr is StringLiteral literal)
                    {
                        serviceName = literal.Value;
                        return true;
                    }

                    if (expr.IsClassConstUse(out var classRef))
                    {
                        if (classRef is INamedTypeRef namedTypeRef)
                        {
                            serviceName = namedTypeRef.ClassName.ToString();
                            return true;
                        }
                    }

                    serviceName = null;
                    return false;
                }

                /// <summary>
                /// Follows the binding's second argument recursively down to a class name. For
                /// example, function () { return new Mailer(); } has no declared return type, so
                /// the body block is searched, its return statement is followed, and the new
                /// expression gives Mailer. A declared lambda return type is used before the body.
                /// </summary>
                static bool TryGetServiceClass(ILangElement element, out QualifiedName serviceClass)
                {
                    if (element is IExpression expr && expr.IsClassConstUse(out var classRef))
                    {
                        if (classRef is INamedTypeRef namedTypeRef)
                        {
                            serviceClass = namedTypeRef.ClassName;
                            return true;
                        }
                    }
                    else if (element is ILambdaExpression lambda)
                    {
                        if (lambda.ReturnType is INamedTypeRef namedTypeRef)
                        {
                            serviceClass = namedTypeRef.ClassName;
                            return true;
                        }
                        return TryGetServiceClass(lambda.Body, out serviceClass);
                    }
                    else if (element is BlockStmt block)
                    {
                        foreach (var stmt in block.Statements)
                        {
                            // Statements are tried in order and the first jump that resolves wins.
                            // Break or continue jumps fail in the Return-only branch, so the
                            // search moves on.
                            if (stmt is JumpStmt && TryGetServiceClass(stmt, out serviceClass))
                            {
                                return true;
                            }
                        }
                    }
                    else if (element is JumpStmt jump && jump.Type == JumpStmt.Types.Return)
                    {
                        return TryGetServiceClass(jump.Expression, out serviceClass);
                    }
                    else if (element is NewEx obj)
                    {
                        if (obj.ClassNameRef is INamedTypeRef namedTypeRef)
                        {
                            serviceClass = namedTypeRef.ClassName;
                            return true;
                        }
                    }
                    else if (element is DirectFcnCall call)
                    {
                        // Member calls named make need at least one argument, and the first must
                        // be Foo::class. Extra arguments are allowed, unlike app() and resolve()
                        // below.
                        if (call.IsMemberOf != null)
                        {
                            //$this->app->make(ClassName::class, ...);
                            if (call.FullName.OriginalName.Name.Equals(@"make"))
                            {
                                if (call.CallSignature.Parameters != null && call.CallSignature.Parameters.Length >= 1)
                                {
                                    if (call.CallSignature.Parameters[0].Expression.IsClassConstUse(out var argRef) && argRef is INamedTypeRef named)
                                    {
                                        serviceClass = named.ClassName;
                                        return true;
                                    }
                                }
                            }
                        }

                        if (call.IsMemberOf == null)
                        {
                            if (call.FullName.OriginalName.IsSimpleName)
                            {
                                //app(ClassName::class) or resolve(ClassName::class)
                                if (call.FullName.OriginalName.Name.Equals(@"app") || call.FullName.OriginalName.Name.Equals(@"resolve"))
                                {
                                    // Exactly one argument is required, so app(Foo::class,
                                    // $params) is not recognized.
                                    if (call.CallSignature.Parameters != null && call.CallSignature.Parameters.Length == 1)
                                    {
                                        if (call.CallSignature.Parameters[0].Expression.IsClassConstUse(out var argRef) && argRef is INamedTypeRef named)
                                        {
                                            serviceClass = named.ClassName;
                                            return true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else if (element is DirectStMtdCall stCall)
                    {
                        //ClassName::create(...)
                        if (stCall.MethodName.Name.Equals(@"create"))
                        {
                            if (stCall.TargetType is INamedTypeRef namedTypeRef)
                            {
                                serviceClass = namedTypeRef.ClassName;
                                return true;
                            }
                        }
                    }
                    else if (element is DirectVarUse varUse)
                    {
                        if (varUse.IsMemberOf == null)
                        {
                            // $this on its own resolves to the class that contains it, for a
                            // binding like bind('x', fn() => $this). Outside a type the match
                            // fails.
                            if (varUse.VarName.IsThisVariableName)
                            {
                                var typeDecl = varUse.ContainingType;
                                if (typeDecl != null)
                                {
                                    serviceClass = typeDecl.QualifiedName;
                                    return true;
                                }
                            }
                        }
                    }
                    else if (element is AssignEx assign)
                    {
                        // For an assignment the assigned value is followed, so return $x = new
                        // Foo(); resolves to Foo.
                        return TryGetServiceClass(assign.RValue, out serviceClass);
                    }

                    // On failure the out value is an empty-name QualifiedName rather than a
                    // default struct.
                    serviceClass = new QualifiedName(Name.EmptyBaseName);
                    return false;
                }

                /// <summary>
                /// Bind-style methods with two or more arguments need both a service name and a
                /// resolvable class. A single Foo::class argument binds the class to its own name,
                /// as in singleton(TokenGuard::class), which registers TokenGuard under
                /// 'TokenGuard'. The alias method needs exactly two name arguments.
                /// </summary>
                bool TryAdd(Name bindName, ActualParam[] ps)
                {
                    // $this->app->bind('mailer', MailerContract::class);
                    if (ps != null && ps.Length >= 1 && s_bindMethodNames.Contains(bindName))
                    {
                        // When two or more arguments are given but either one cannot be resolved,
                        // the call is dropped, without falling back to the one-argument form.
                        if (ps.Length >= 2)
                        {
                            if (TryGetServiceName(ps[0].Expression, out var serviceName) &&
                               TryGetServiceClass(ps[1].Expression, out var serviceClass))
                            {
                                AddInstance(serviceName, serviceClass);

                                return true;
                            }
                        }
                        else if (ps.Length == 1 && ps[0].Expression.IsClassConstUse(out var classRef))
                        {
                            // $this->app->singleton(TokenGuard::class);
                            if (classRef is INamedTypeRef namedTypeRef)
                            {
                                var serviceName = namedTypeRef.ClassName.ToString();
                                AddInstance(serviceName, namedTypeRef.ClassName);
                                return true;
                            }
                        }
                    }
                    else if (ps != null && ps.Length == 2 && bindName.Equals("alias"))
                    {
                        if (TryGetServiceName(ps[0].Expression, out var serviceName) &&
                           TryGetServiceName(ps[1].Expression, out var alias))
                        {
                            AddAlias(serviceName, alias);
                        }
                    }

                    return false;
                }
            }
        }
        #endregion

        #region Serialization methods

        /// <summary>
        /// Collects fields recursively: a merged class contributes the fields of every part, and a
        /// class reference is unwrapped to its type info. Any other table type yields none. The
        /// ITypeNodeEx test comes first, so such types are read directly.
        /// </summary>
        internal static IEnumerable<IFieldNode> GetAllFields(ITableType ttype)
        {
            if (ttype is ITypeNodeEx)
                return (ttype as ITypeNodeEx).GetFields(null, TypeMemberFilter.All);
            if (ttype is MergedClass)
                return (ttype as MergedClass)?.Nodes.SelectMany((ITableType t) =>
                {
                    return GetAllFields(t);
                });
            if (ttype is ClassRefNode)
                return GetAllFields((ttype as ClassRefNode)?.TypeInfo);
            return Enumerable.Empty<IFieldNode>();
        }

        /// <summary>
        /// Every listed modifier must hold, so ["public", "static"] accepts only public static
        /// fields. A null filter or a null modifier list accepts every non-null field, and strings
        /// that are not modifiers are skipped.
        /// </summary>
        internal static bool MatchesFieldsFilter(IFieldNode _field, FieldsFilterModel _filter)
        {
            if (_field == null) return false;
            if (_filter?.modifier != null)
            {
                Renvilia.PHP.Syntax.PhpMemberAttributes flags = _field.MemberAttributes;
        
                for (var i = 0; i < _filter.modifier.Count; i++)
                {
                    // Modifiers are trimmed before lookup, so " static " is matched the same as
                    // "static".
                    if (Renvilia.PHP.Syntax.SyntaxFacts.TryGetModifierKind(_filter.modifier[i].AsSpan().Trim(), out var token, out var _))
                    {
                        switch (token)
                        {
                            // Visibility is compared exactly, so requiring public rejects
                            // protected and private fields.
                            case Renvilia.PHP.Syntax.Tokens.T_PUBLIC: if (flags.Visibility() != Renvilia.PHP.Syntax.PhpMemberAttributes.Public) return false; break;
                            case Renvilia.PHP.Syntax.Tokens.T_PROTECTED: if (flags.Visibility() != Renvilia.PHP.Syntax.PhpMemberAttributes.Protected) return false; break;
                            case Renvilia.PHP.Syntax.Tokens.T_PRIVATE: if (flags.Visibility() != Renvilia.PHP.Syntax.PhpMemberAttributes.Private) return false; break;
                            case Renvilia.PHP.Syntax.Tokens.T_STATIC: if (!flags.IsStatic()) return false; break;
                            case Renvilia.PHP.Syntax.Tokens.T_FINAL: if (!flags.IsFinal()) return false; break;
                            case Renvilia.PHP.Syntax.Tokens.T_ABSTRACT: if (!flags.IsAbstract()) return false; break;
                            case Renvilia.PHP.Syntax.Tokens.T_READONLY: if (!flags.IsReadOnly()) return false; break;
                        }
                    }
                }
            }
            return true;
        }

        internal static IExpression CreateBladeComponentExpression(string id, BladeComponentMeta meta, CompletionListedDelegate displayCallback = null)
        {
            return SpecializedArgumentsCompletion.AsExpr(
                id,
                meta.FilePath != null ? NodeSpanFactory.CreateSpanRef(meta.FilePath, meta.FilePosition) : null,
                meta.FilePath != null ? $"\r\n**File:** [`{PathUtils.GetFileName(meta.FilePath.AsSpan()).ToString()}`]({new Uri(meta.FilePath).AbsoluteUri}#L{meta.FilePosition.Line})\r\n" : null,
                displayCallback);
        }
        #endregion
    }
}
