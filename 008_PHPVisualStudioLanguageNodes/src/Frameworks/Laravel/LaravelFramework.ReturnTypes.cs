/*
 * Supplies Laravel-specific knowledge to the PHP analysis. It lists Blade components and
 * directives read from _ide_json, and it builds a table of return-type callbacks that
 * TryAnalyseFunction consults for each analysed call. It also answers expected-argument and
 * base-path queries and gives a lambda type to closures passed to Macroable::macro. Each callback
 * returns 0 when it has nothing to add, and TryAnalyseFunction then keeps the mask it already
 * inferred.
 */
using Renvilia.PHP.Blade.Keywords;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.ControlFlow.Nodes;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.CodeSense;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Generators;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes.Frameworks.Blade;
using PHP.VisualStudio.Language.Nodes.Project;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PHP.VisualStudio.Language.Nodes.Ast;
using Model = PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.Model;
using PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.Model;
using static PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.LaravelFrameworkExtensions;

namespace PHP.VisualStudio.Language.Nodes.Frameworks.Laravel
{
    sealed partial class LaravelFramework : BasePhpFramework, ICfgAnalysisExtension, IProjectFrameworks, ILaravelFramework, IExpectedArgumentsProvider, IWellKnownSemanticProvider, IBladeComponentsProvider, IBladeDirectivesProvider, ISerializablePhpFramework, IPhpCodeGeneratorsProvider, IDisposable
    {
        #region IBladeComponentsProvider

        /// <summary>
        /// This provider never reports views; only Components draws on ide.json data.
        /// </summary>
        IEnumerable<BladeComponentMeta> IBladeComponentsProvider.Views => BladeComponentMeta.EmptyArray;

        IEnumerable<BladeComponentMeta> IBladeComponentsProvider.Components
        {
            get
            {
                // With no ide.json data the getter skips all work and returns the shared empty
                // array.
                if (!_ide_json.IsEmpty)
                {
                    // The list is pooled and goes back to the pool when the using block ends, so
                    // the result is copied out with ToArray rather than returned directly.
                    using (ListPool<BladeComponentMeta>.Scoped(out var list))
                    {
                        // The selector uses null-conditionals, so a missing blade or components
                        // section gives null instead of throwing.
                        foreach (var v in _ide_json.Enumerate(static m => m.blade?.components?.list))
                        {
                            // Entries without a name are dropped, but duplicate names are kept as
                            // separate components.
                            if (!string.IsNullOrEmpty(v.name))
                            {
                                //quickinfo class references
                                QualifiedName classQN = QualifiedName.Parse(v.className, true);

                                // classQN is declared inside the loop, so each lazy closure
                                // captures its own class. PublicationOnly means that under
                                // concurrent first access GetViewVariables may run more than once,
                                // but only one result is kept.
                                list.Add(new BladeComponentMeta(BladeComponentMeta.BladeComponentType.ViewComponent, null, v.name, lazyAttributes: new(() => GetViewVariables(_project, classQN), LazyThreadSafetyMode.PublicationOnly)));
                            }
                        }

                        // When no entry had a name, the shared empty array is returned instead of
                        // a new zero-length array.
                        if (list.Count != 0)
                        {
                            return list.ToArray();
                        }
                    }
                }

                return BladeComponentMeta.EmptyArray;
            }
        }

        IEnumerable<BladeComponentMeta> IBladeComponentsProvider.LivewireViews => BladeComponentMeta.EmptyArray;

        #endregion

        #region IBladeDirectivesProvider

        IEnumerable<BladeKeywordMeta> IBladeDirectivesProvider.Directives
        {
            get
            {
                // The query is deferred, so each enumeration reads _ide_json again. Each plain
                // directive gives one keyword, and each if-directive gives three: for example, the
                // name "admin" yields admin (flagged isIfDirective), elseadmin and endadmin.
                return _ide_json.IsEmpty
                    ? BladeKeywordMeta.EmptyArray
                    : _ide_json.Enumerate(static m => m.blade?.directives)
                        .Select(static d => new BladeKeywordMeta(d.name, null))
                        .Concat(_ide_json.Enumerate(static m => m.blade?.ifDirectives).SelectMany(static d => (IEnumerable<BladeKeywordMeta>)new BladeKeywordMeta[] { new(d.name, null, isIfDirective: true), new("else" + d.name, null), new("end" + d.name, null) }));
            }
        }

        #endregion

        #region Function overrides

        /// <summary>
        /// Builds the map from a function or method key to a callback that may replace the inferred
        /// return mask. The callbacks capture this instance for _isLaravel and _project.
        /// </summary>
        private Dictionary<FunctionKey, ReturnTypeCallback> CreateReturnTypeOverrides()
        {
            var result = new Dictionary<FunctionKey, ReturnTypeCallback>(16);

            //
            ReturnTypeCallback queryReturn = (state, ctx, graph, routine, callingClass, function, callSignature, freturn) =>
            {
                // check if the function returns a builder
                if (callingClass != null && NameUtils.StartsWith(callingClass.QualifiedName, s_App_Models) && _isLaravel())
                {
                    // wrongTypes gathers the bits of freturn that will be replaced by a properly
                    // typed Builder.
                    var wrongTypes = default(TypeRefMask);
                    // When the inferred type is unknown or not an object, the whole mask is
                    // treated as wrong.
                    if (freturn.IsVoidOrAnyType || !ctx.IsObject(freturn))
                    {
                        wrongTypes = TypeRefMask.AnyType;
                    }
                    else
                    {
                        // The enumerator is walked by hand because CurrentMask, the bit of the
                        // type being visited, is needed.
                        var types = ctx.GetObjectTypes(freturn).GetEnumerator();
                        while (types.MoveNext())
                        {
                            var type = types.Current;
                            // A bare Builder, or a Builder whose first type argument is void or
                            // any, is marked for replacement. A class that is assignable to
                            // Builder but is not Builder itself stops the callback with 0, so the
                            // inferred type stays.
                            if (type.QualifiedName == s_Illuminate_Database_Eloquent_Builder)
                            {
                                if (type.TypeArguments.Length == 0 || type.TypeArguments[0].IsVoidOrAnyType)
                                {
                                    wrongTypes |= types.CurrentMask; //Void|Builder<static>
                                }
                            }
                            else if (graph.IsAssignableFrom(s_Illuminate_Database_Eloquent_Builder, type.QualifiedName))
                            {
                                // Builder<?>
                                return 0;
                            }
                        }
                    }

                    //
                    if (wrongTypes != 0)
                    {
                        //Remove wrong types, then create Builder<this|Model>
                        freturn = freturn & ~wrongTypes;
                        // The wrong bits are cleared first, so the new Builder mask for the
                        // calling class's own type is not mixed with the untyped one.
                        freturn |= GetBuilderTypeMask(ctx, routine, callingClass, callingClass.GetTypeRefMask(ctx));

                        return freturn;
                    }
                }

                //
                return 0;
            };
            // The same callback is registered for query and newQuery under both the Model name and
            // s_Eloquent.
            foreach (var qn in new QualifiedName[] { s_Illuminate_Database_Eloquent_Model, s_Eloquent })
            {
                result[FunctionKey.Method(qn, "query")] = queryReturn;
                result[FunctionKey.Method(qn, "newQuery")] = queryReturn;
            }

            //
            result[FunctionKey.Method(s_Illuminate_Database_Eloquent_Builder, "find")] =  //typeRefMask Find(typeRefMask...)
                (state, ctx, graph, routine, callingClass, function, callSignature, freturn) =>
                {
                    // The override applies only when the first argument is inferred as an integer,
                    // which matches a lookup by key.
                    var firstParam = SyntaxFacts.GetParamExpr(callSignature, 0);
                    if (firstParam != null && ctx.IsInteger(firstParam.TypeInfoValue)
                        && callingClass != null && _isLaravel())
                    {
                        // $model = App\User::find(), $model = User::query()->find();
                        QualifiedName modelName;
                        // When the call is made on a Builder bound to exactly one type argument,
                        // the model comes from that argument. If the argument has no object type,
                        // modelName falls back to default.
                        if (callingClass.QualifiedName.Equals(s_Illuminate_Database_Eloquent_Builder) &&
                            callingClass is BoundClassRefNode ts && ts.BoundTypeArguments.Length == 1)
                        {
                            // the model is taken from the generic param type
                            modelName = ts.TypeRefContext.GetObjectTypes(ts.BoundTypeArguments[0]).FirstOrDefault()?.QualifiedName ?? default;
                        }
                        else
                            modelName = callingClass.QualifiedName;

                        // Only classes under the s_App_Models prefix get a model type.
                        if (NameUtils.StartsWith(modelName, s_App_Models))
                        {
                            var mask = ctx.GetTypeMask(modelName, TypeContextExtensions.EmptyTypeContext);
                            // The result is the union of the model type and the Builder mask for
                            // that model.
                            return mask | GetBuilderTypeMask(ctx, routine, callingClass, mask);
                        }
                    }

                    return 0;
                };

            //
            ReturnTypeCallback appReturn = (state, ctx, graph, routine, callingClass, function, callSignature, freturn) =>
            {
                // Outside a Laravel project no override is made.
                if (!_isLaravel())
                    return 0;
                // A null callingClass is the global app() call; otherwise the class must be
                // assignable to the App facade or to Application.
                if (callingClass == null || graph.IsAssignableFrom(s_Illuminate_Support_Facades_App, callingClass) || graph.IsAssignableFrom(s_Illuminate_Foundation_Application, callingClass))
                {
                    // app() with no argument or a literal null gives no override, since that call
                    // yields the container rather than a service.
                    var firstParam = SyntaxFacts.GetParamExpr(callSignature.Parameters, 0);
                    if (firstParam == null || AstHelpers.IsNull(firstParam))
                        return 0;

                    // Foo::class resolves to Foo. A string literal is resolved through the
                    // project's service map. Any other expression gives no override.
                    if (firstParam.IsClassConstUse(out TypeRef classConstUse))
                        return ctx.GetTypeMask(classConstUse, routine);
                    else if (firstParam is StringLiteral strLit && _project.Tables is ILaravelFramework fmw && fmw.TryResolveServiceClass(strLit.Value, out var serviceQName))
                        return ctx.GetTypeMask(serviceQName, routine);
                }

                //
                return 0;
            };
            // One callback serves app(), App::make and Application::make.
            result[FunctionKey.Function("app")] = appReturn;
            result[FunctionKey.Method(s_Illuminate_Support_Facades_App, s_make)] = appReturn;
            result[FunctionKey.Method(s_Illuminate_Foundation_Application, s_make)] = appReturn;

            //
            ReturnTypeCallback userReturn = (state, ctx, graph, routine, callingClass, function, callSignature, freturn) =>
            {
                // user() as a global function is not handled; only class calls can match.
                if (callingClass == null)
                    return 0;

                if (graph.IsAssignableFrom(s_Illuminate_Support_Facades_Request, callingClass) || graph.IsAssignableFrom(s_Illuminate_Support_Facades_Auth, callingClass) || graph.IsAssignableFrom(s_Illuminate_Contracts_Auth_Guard, callingClass))
                {
                    var freturnTypes = freturn;
                    // The override is made only when the inferred type is unknown or already
                    // includes Authenticatable, so a narrower declared type is kept.
                    if (freturnTypes.IsVoidOrAnyType || ctx.GetTypes(freturnTypes).Any(s_Illuminate_Contracts_Auth_Authenticatable))
                    {
                        var projectContainer = routine.SourceUnit.GetProject();
                        if (projectContainer != null)
                        {
                            // Candidates are tried in order: the App\Models\User class, then the
                            // framework's Auth User, then the Authenticatable contract. The first
                            // one found in the project tables wins.
                            var auth = projectContainer.Tables.GetClass(s_App_Models_User) as ITableType
                                ?? projectContainer.Tables.GetClass(s_Illuminate_Foundation_Auth_User) as ITableType
                                ?? projectContainer.Tables.GetClass(s_Illuminate_Contracts_Auth_Authenticatable) as ITableType;
                            if (auth != null)
                            {
                                return ctx.GetTypeMask(auth.QualifiedName);
                            }
                        }
                    }
                }

                return 0;
            };
            result[FunctionKey.Method(s_Illuminate_Support_Facades_Request, s_user)] = userReturn;
            result[FunctionKey.Method(s_Illuminate_Contracts_Auth_Guard, s_user)] = userReturn;
            result[FunctionKey.Method(s_Illuminate_Support_Facades_Auth, s_user)] = userReturn;

            //
            result[FunctionKey.Method(s_Illuminate_Support_Facades_Storage, s_fake)] = (state, ctx, graph, routine, callingClass, function, callSignature, freturn) =>
            {
                // FilesystemAdapter
                if (graph.IsAssignableFrom(s_Illuminate_Support_Facades_Storage, callingClass))
                {
                    // The argument is looked up by index 0 or by the name "disk".
                    var firstParam = SyntaxFacts.GetParamExpr(callSignature, 0, "disk");
                    if (firstParam != null)
                    {
                        // Artificial CFG patch, Storage::disk(...) with the passed expression is of type FilesystemAdapter
                        var call = new DirectStMtdCall(Span.Invalid, new Renvilia.PHP.Syntax.Ast.ClassTypeRef(Span.Invalid, s_Illuminate_Support_Facades_Storage), new NameRef(Span.Invalid, "disk"), new CallSignature(new[] { new ActualParam(Span.Invalid, firstParam) }, Span.Invalid));
                        // The type is recorded for a synthesized Storage::disk(arg) expression
                        // with invalid spans, not for the fake call itself. The callback then
                        // returns 0, so fake's own return type is unchanged.
                        state.SetExpressionType(call, ctx.GetTypeMask(QualifiedName.Parse("Illuminate\\Filesystem\\FilesystemAdapter", true), routine));
                    }
                }

                //
                return 0;
            };

            //
            return result;
        }

        bool ICfgAnalysisExtension.TryAnalyseFunction(LocalsState state, ClassRefGraph graph, IRoutine routine, ClassRefNode callingClass, QualifiedName function, CallSignature callSignature, ref TypeRefMask tmask)
        {
            // Method calls are keyed by the calling class's name plus the short method name; free
            // functions are keyed by their full name.
            var key = callingClass != null
                ? FunctionKey.Method(callingClass.QualifiedName, function.Name)
                : FunctionKey.Function(function);

            if (_returnTypeOverrides.TryGetValue(key, out var callback))
            {
                // The current mask is passed in as freturn so the callback can refine it rather
                // than rebuild it.
                var overriden_t = callback(state, state.TypeRefContext, graph, routine, callingClass, function, callSignature, tmask);
                // A void or any result counts as "no opinion", so tmask is left untouched and
                // false is returned.
                if (!overriden_t.IsVoidOrAnyType)
                {
                    tmask = overriden_t;
                    return true;
                }
            }


            return false;
        }
        #endregion

        #region Function Call Arguments

        IReadOnlyList<IExpression> IExpectedArgumentsProvider.GetExpectedArguments(IRoutine currentRoutine, ITableFunction function, ExpectedArgumentPlace arg, IExpression firstArgument, ICallSiteContext binding)
        {
            // Members are matched by declaring type and member name, and free functions by
            // qualified name. In both cases the argument place is part of the rule.
            var rule = function is ITableTypeMember tf
                ? ArgumentRule.Create(tf.MemberOf, tf.MemberName, arg)
                : ArgumentRule.Create(((ITableWithQualifiedName)function).QualifiedName, arg);

            // Built-in rules are checked first and ide.json rules second. null means neither set
            // knows the argument.
            if (_expectedArgumentRules.TryGetValue(rule, out var callback) ||
                EnsureIdeJsonRules().TryGetValue(rule, out callback))
            {
                return callback(currentRoutine, firstArgument, binding);
            }

            return null;
        }

        void IExpectedArgumentsProvider.CollectBasePaths(IFileInfo currentFile, ISet<string> result, string fn)
        {
            // The rule always refers to argument index 0 of fn taken as a global function,
            // whatever fn is.
            var rule = ArgumentRule.Create(new QualifiedName(new Name(fn)), 0, default(ExpectedArgumentPlace.ArgumentPlace));

            // For example, with a guessed root of C:/app, asset() adds "C:/app/public/". Both
            // built-in branches run only in a Laravel project whose root can be found.
            if (fn == "asset" || fn == "secure_asset" || fn == "public_path" || fn == "mix")
            {
                if (_isLaravel() &&
                    GuessProjectRoot(currentFile.FileName, out var laravel_path))
                {
                    result.Add(laravel_path + "/public/");
                }
            }
            else if (fn == "storage_path")
            {
                if (_isLaravel() &&
                    GuessProjectRoot(currentFile.FileName, out var laravel_path))
                {
                    result.Add(laravel_path + "/storage/");
                }
            }

            // The directory rules are not gated on _isLaravel. Each path is appended directly to
            // the guessed root, so the stored paths are expected to begin with a separator.
            if (EnsureDirectoryFilesRules().TryGetValue(rule, out var paths) && paths != null)
            {
                foreach (var path in paths)
                {
                    if (GuessProjectRoot(currentFile.FileName, out var laravel_path))
                    {
                        result.Add(laravel_path + path);
                    }
                }
            }
        }

        #endregion

        #region ICfgAnalysisExtension

        /// <summary>
        /// No array item types are supplied, so the default analysis always applies.
        /// </summary>
        bool ICfgAnalysisExtension.TryGetArrayItemType(TypeRefContext ctx, ClassRefGraph graph, ITypeContext types, ClassRefNode type, Expression index, ref TypeRefMask tmask)
        {
            return false;
        }

        bool ICfgAnalysisExtension.TryGetExpectedLambdaType(TypeRefContext ctx, Renvilia.PHP.ControlFlow.TypeRef.IFunctionCallContext fncCall, int pindex, ref TypeRefMask tmask)
        {
            var function = fncCall.Function;
            // An aliased function is replaced by its original so that the macro check compares the
            // real declaring type.
            if (function is IAliasedNode f) function = (ITableFunction)f.Original;

            // Index 1 is the closure argument of macro(name, closure).
            if (pindex == 1)
            {
                if (function is ITableTypeMember tf)
                {
                    if (tf.MemberName.Equals("macro"))
                    {
                        if (tf.MemberOf.Equals(NameUtils.SpecialNames.Illuminate_Support_Traits_Macroable))
                        {
                            var receiverType = fncCall.GetCallingTypeRef(ctx);
                            if (!receiverType.IsVoidOrAnyType)
                            {
                                // The lambda type is built from AnyType and the receiver's type,
                                // so the closure body is analysed against the class that macro was
                                // called on.
                                var t = ctx.GetTypeMask(LambdaTypeRef.Create(ctx, TypeRefMask.AnyType, receiverType, null));
                                // The lambda type is merged into the existing mask rather than
                                // overwriting it.
                                tmask = ctx.MergeMixedAware(tmask, t);
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }
        #endregion
    }
}
