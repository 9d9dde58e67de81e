/*
 * Builds the table of argument-completion rules for Laravel code. Each key is an ArgumentRule: a
 * global function, or a type and method name, plus an argument index and an ExpectedArgumentPlace.
 * Each value is a RuleCallback that returns the expressions offered as suggestions for that
 * argument. The callbacks delegate to helper lists such as _listLaravelViews, _listLaravelRoutes
 * and _listLaravelConfigKeys, and many of them first check _isLaravel. Chained indexer assignments
 * and loops let one callback instance serve many keys.
 */
using System;
using System.Linq;
using Renvilia.PHP.CodeSense.Completion;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.ControlFlow.Nodes;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Generators;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace PHP.VisualStudio.Language.Nodes.Frameworks.Laravel
{
    internal sealed partial class LaravelFramework : BasePhpFramework,
        ISerializablePhpFramework,
        IProjectFrameworks,
        ILaravelFramework,
        Blade.IBladeComponentsProvider, Blade.IBladeDirectivesProvider,
        IExpectedArgumentsProvider,
        ICfgAnalysisExtension,
        IWellKnownSemanticProvider,
        IPhpCodeGeneratorsProvider,
        IDisposable
    {
        #region Expected Arguments

        /// <summary>
        /// Fills _expectedArgumentRules through its indexer and returns nothing. A key built more
        /// than once is assigned more than once, so the last assignment made for it in this method
        /// is the one that stands.
        /// </summary>
        void InitializeExpectedArgumentRules()
        {
            // Short local alias for _expectedArgumentRules; every assignment below writes through
            // it.
            var rules = _expectedArgumentRules;

            // env("KEY"); Env::get("...")
            rules[ArgumentRule.Create(QualifiedNameExtension.MakeQN("env"), 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
            rules[ArgumentRule.Create(QualifiedNameExtension.MakeQN(new[]{ "Illuminate", "Support", "Env" }), "get", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] = (routine, arg, binding) =>
            {
                // Both the global env function and the Env get method share this callback through
                // the chained assignment. Unlike the view and route callbacks, it calls
                // _listEnvVars without checking _isLaravel first.
                return _listEnvVars();
            };

            // view('...')
            rules[ArgumentRule.Create(LaravelFrameworkExtensions.s_view, 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] = (routine, arg, binding) =>
            {
                // When _isLaravel reports false, the shared EmptyArray instance is returned, so
                // the caller gets an empty suggestion list instead of view names.
                return _isLaravel() ? _listLaravelViews() : EmptyArray<IExpression>.Instance;
            };

            // View::make('...'); view()->make('...'); ...
            rules[ArgumentRule.Create(LaravelFrameworkExtensions.s_Illuminate_Support_Facades_View, LaravelFrameworkExtensions.s_make, 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
            rules[ArgumentRule.Create(LaravelFrameworkExtensions.s_Illuminate_Contracts_View_View, LaravelFrameworkExtensions.s_make, 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
            rules[ArgumentRule.Create(LaravelFrameworkExtensions.s_Illuminate_View_Factory, LaravelFrameworkExtensions.s_make, 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
            rules[ArgumentRule.Create(LaravelFrameworkExtensions.s_Illuminate_View_Factory, "renderEach", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
            rules[ArgumentRule.Create(LaravelFrameworkExtensions.s_Illuminate_View_Factory, "renderWhen", 1, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
            rules[ArgumentRule.Create(LaravelFrameworkExtensions.s_Illuminate_View_Factory, "renderUnless", 1, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
            rules[ArgumentRule.Create(LaravelFrameworkExtensions.s_Illuminate_View_Factory, "first", 0, ExpectedArgumentPlace.ArgumentPlace.FirstArrayElement)] =
            // Route::view('...', ...)
            rules[ArgumentRule.Create(LaravelFrameworkExtensions.s_Illuminate_Support_Facades_Route, new Name("view"), 1, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
            // Route::view('...', ...)
            rules[ArgumentRule.Create(LaravelFrameworkExtensions.s_route, "view", 1, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
            // Blade::include('...', ...)
            rules[ArgumentRule.Create(LaravelFrameworkExtensions.s_Illuminate_Support_Facades_Blade, "include", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
            // Blade::aliasInclude('...', ...)
            rules[ArgumentRule.Create(LaravelFrameworkExtensions.s_Illuminate_Support_Facades_Blade, "aliasInclude", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] = (routine, arg, binding) =>
            {
                // C# assignment is right-associative, so every indexer in this chain receives the
                // same lambda. The argument index follows where the view name sits in each call: 1
                // for renderWhen, renderUnless and both Route view rules, and 0 for the rest.
                // Factory first uses FirstArrayElement because its names come inside an array.
                // This callback lists views without an _isLaravel check.
                return _listLaravelViews();
            };

            // view()->section('...'); view()->yieldContent('...'); ...
            rules[ArgumentRule.Create(LaravelFrameworkExtensions.s_Illuminate_View_Factory, "startSection", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
            rules[ArgumentRule.Create(LaravelFrameworkExtensions.s_Illuminate_View_Factory, "extendSection", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
            rules[ArgumentRule.Create(LaravelFrameworkExtensions.s_Illuminate_View_Factory, "yieldContent", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
            rules[ArgumentRule.Create(LaravelFrameworkExtensions.s_Illuminate_View_Factory, "hasSection", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
            rules[ArgumentRule.Create(LaravelFrameworkExtensions.s_Illuminate_View_Factory, "sectionMissing", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
            rules[ArgumentRule.Create(LaravelFrameworkExtensions.s_Illuminate_View_Factory, "inject", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] = (routine, arg, binding) =>
            {
                // This is the only callback in the view groups that passes the routine on, so the
                // section list can depend on the code being completed. It is shared by the six
                // Factory section methods chained above, all on argument 0.
                return _listLaravelSections(routine);
            };

            // Blade::component('...', ...)
            rules[ArgumentRule.Create(LaravelFrameworkExtensions.s_Illuminate_Support_Facades_Blade, "component", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
            rules[ArgumentRule.Create(LaravelFrameworkExtensions.s_Illuminate_Support_Facades_Blade, "components", 0, ExpectedArgumentPlace.ArgumentPlace.FirstArrayElement)] = (routine, arg, binding) =>
            {
                // Blade component takes the name as a plain first argument. Blade components
                // registers the FirstArrayElement place instead, so suggestions appear for the
                // first entry of an array argument.
                return _listLaravelComponents();
            };

            // route('...', ..., 'name'); Url::route('...', ..., 'name')
            RuleCallback routeNameCallback = (routine, arg, binding) =>
            {
                // Shared by every route-name key in the loop below. It returns an empty array
                // outside Laravel.
                return _isLaravel() ? _listLaravelRoutes() : EmptyArray<IExpression>.Instance;
            };

            // route('name', ['param1' => '...', 'param2' => ...]); Url::route('name', ['param1' => '...', 'param2' => ...])
            RuleCallback routeParamsCallback = (routine, _nameExpr, binding) =>
            {
                // The second callback argument is cast with as, so any expression that is not a
                // StringLiteral gives a null Value, and null is what _listLaravelRouteParameters
                // receives. A call like route('home', [...]) passes "home". A call whose argument
                // is a variable passes null.
                return _isLaravel() ? _listLaravelRouteParameters((_nameExpr as StringLiteral)?.Value) : EmptyArray<IExpression>.Instance;
            };

            // Each entry here is registered twice in the loop body. As given, it covers argument
            // 0. Its WithArgument copy covers the first array element of argument 1. So
            // route('home', ['id' => ...]) gets name suggestions at 'home' and parameter
            // suggestions inside the array.
            foreach (var rule in new ArgumentRule[] {
                ArgumentRule.Create(LaravelFrameworkExtensions.s_route, 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext),
                ArgumentRule.Create(LaravelFrameworkExtensions.s_to_route, 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext),
                ArgumentRule.Create("signedRoute", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext),

                ArgumentRule.Create(LaravelFrameworkExtensions.s_Illuminate_Support_Facades_Url, LaravelFrameworkExtensions.s_route.Name, 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext),
                ArgumentRule.Create(LaravelFrameworkExtensions.s_Illuminate_Support_Facades_Url, "signedRoute", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext),
                ArgumentRule.Create(QualifiedNameExtension.MakeQN(new[]{ "Illuminate", "Routing", "Redirector" }), LaravelFrameworkExtensions.s_route.Name, 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext),
                ArgumentRule.Create(QualifiedNameExtension.MakeQN(new[]{ "Illuminate", "Routing", "Redirector" }), "signedRoute", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext),
                ArgumentRule.Create(QualifiedNameExtension.MakeQN(new[]{ "Illuminate", "Http", "RedirectResponse" }), LaravelFrameworkExtensions.s_route.Name, 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext),
            })
            {
                // The rule exactly as created in the array, at argument 0 with FirstOrNext, maps
                // to the route-name list.
                rules[rule] = routeNameCallback;
                // WithArgument builds a second key from the same function or method but at
                // argument 1 with FirstArrayElement, and that key maps to the route-parameter
                // callback.
                rules[rule.WithArgument(ExpectedArgumentPlace.Create(1, ExpectedArgumentPlace.ArgumentPlace.FirstArrayElement))] = routeParamsCallback;
            }

            // Route::get('...', [PostController::class, '...'])
            rules[ArgumentRule.Create(LaravelFrameworkExtensions.s_route, "get", 1, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] = CollectControllerMethods;
            // The method group CollectControllerMethods converts to RuleCallback here. Only get
            // and post are registered, each on argument 1, where the controller-and-method array
            // goes.
            rules[ArgumentRule.Create(LaravelFrameworkExtensions.s_route, "post", 1, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] = CollectControllerMethods;

            // The same two verbs are registered again under the Route facade type, so both the
            // s_route name and the facade class lead to controller-method suggestions.
            rules[ArgumentRule.Create(LaravelFrameworkExtensions.s_Illuminate_Support_Facades_Route, "get", 1, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] = CollectControllerMethods;
            rules[ArgumentRule.Create(LaravelFrameworkExtensions.s_Illuminate_Support_Facades_Route, "post", 1, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] = CollectControllerMethods;

            // Livewire::mount('...')
            rules[ArgumentRule.Create(LaravelFrameworkExtensions.s_Livewire_Livewire, LaravelFrameworkExtensions.s_mount.Name, 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
            rules[ArgumentRule.Create(LaravelFrameworkExtensions.s_Livewire_LivewireManager, LaravelFrameworkExtensions.s_mount.Name, 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] = (routine, arg, binding) =>
            {
                // Livewire and LivewireManager mount share this callback on argument 0. It lists
                // Livewire components with no _isLaravel check.
                return _listLivewireComponents();
            };

            // config('...'); config()->string('...'); Config::get('...'); Config::string('...'); Config::getMany('...');
            RuleCallback configCallback = (routine, arg, binding) => _isLaravel() ? _listLaravelConfigKeys(null) : EmptyArray<IExpression>.Instance;

            // configCallback always passes null to _listLaravelConfigKeys and returns an empty
            // array outside Laravel.
            rules[ArgumentRule.Create(LaravelFrameworkExtensions.s_config, 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] = configCallback;
            // Repository string is registered here, outside the loop below, so among the string
            // methods only Repository's gets a rule.
            rules[ArgumentRule.Create(LaravelFrameworkExtensions.s_Illuminate_Config_Repository, "string", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] = configCallback;

            // For both the Config facade and Repository, get is registered at two places: a plain
            // first argument and the first element of an array argument. getMany is registered
            // only at the array place.
            foreach (var type in new[] { LaravelFrameworkExtensions.s_Illuminate_Support_Facades_Config, LaravelFrameworkExtensions.s_Illuminate_Config_Repository })
            {
                rules[ArgumentRule.Create(type, "get", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] = configCallback;
                rules[ArgumentRule.Create(type, "get", 0, ExpectedArgumentPlace.ArgumentPlace.FirstArrayElement)] = configCallback;
                rules[ArgumentRule.Create(type, "getMany", 0, ExpectedArgumentPlace.ArgumentPlace.FirstArrayElement)] = configCallback;
            }

            // app('...'); app()->make('...'); bound('...'); isShared('...')
            RuleCallback appServicesCallback = (routine, arg, binding) =>
            {
                // Outside Laravel this callback returns null, whereas the other gated callbacks in
                // this method return an empty array.
                if (!_isLaravel()) return null;

                // _project.Tables is cast with as, so a tables object that does not implement
                // ILaravelFramework makes the callback return null.
                var tables = _project.Tables as ILaravelFramework;
                if (tables == null) return null;

                // Each service id is turned into an expression by
                // SpecializedArgumentsCompletion.AsExpr. ToList materializes the result, so the
                // Services sequence is read once per call.
                return tables.Services.Select((id) => SpecializedArgumentsCompletion.AsExpr(id)).ToList();
            };

            // app and five more keys share appServicesCallback: the App facade make, bound and
            // isShared, and Application make. All of them apply to argument 0.
            rules[ArgumentRule.Create("app", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
            rules[ArgumentRule.Create(LaravelFrameworkExtensions.s_Illuminate_Support_Facades_App, LaravelFrameworkExtensions.s_make, 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
            rules[ArgumentRule.Create(LaravelFrameworkExtensions.s_Illuminate_Foundation_Application, LaravelFrameworkExtensions.s_make, 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
            rules[ArgumentRule.Create(LaravelFrameworkExtensions.s_Illuminate_Support_Facades_App, LaravelFrameworkExtensions.s_bound, 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
            rules[ArgumentRule.Create(LaravelFrameworkExtensions.s_Illuminate_Support_Facades_App, "isShared", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] = appServicesCallback;

            // Lang::get('...'); Lang::has('...')
            rules[ArgumentRule.Create(LaravelFrameworkExtensions.s_Illuminate_Translation_Translator, LaravelFrameworkExtensions.s_get, 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
            rules[ArgumentRule.Create(LaravelFrameworkExtensions.s_Illuminate_Translation_Translator, "has", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
            rules[ArgumentRule.Create(QualifiedNameExtension.MakeQN(new[] { "Illuminate", "Support", "Facades", "Lang" }), LaravelFrameworkExtensions.s_get, 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
            rules[ArgumentRule.Create(QualifiedNameExtension.MakeQN(new[] { "Illuminate", "Support", "Facades", "Lang" }), "has", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] = (routine, arg, binding) =>
            {
                // Translator and Lang facade get and has all reach _listLaravelLangKeys here with
                // no _isLaravel check. The __ and trans helpers below do apply that check.
                return _listLaravelLangKeys();
            };

            // trans('...'); __('...')
            RuleCallback langKeysCallback = (routine, arg, binding) => _isLaravel() ? _listLaravelLangKeys() : EmptyArray<IExpression>.Instance;

            // The global __ and trans functions are registered through MakeQN and share
            // langKeysCallback on argument 0.
            rules[ArgumentRule.Create(QualifiedNameExtension.MakeQN("__"), 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
            rules[ArgumentRule.Create(QualifiedNameExtension.MakeQN("trans"), 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] = langKeysCallback;

            // Converting the method group once to a local delegate lets the view and View make
            // rules below share one RuleCallback instance.
            RuleCallback viewAttrAsExpressionCallback = CollectViewAttributesAsExpressions;

            // view('...', ['xyz' => '', 'name|age' => '']);
            rules[ArgumentRule.Create(LaravelFrameworkExtensions.s_view, 1, ExpectedArgumentPlace.ArgumentPlace.FirstArrayElement)] =
            // View::make('...', ['xyz' => '', 'name|age' => '']);
            rules[ArgumentRule.Create(LaravelFrameworkExtensions.s_Illuminate_Support_Facades_View, LaravelFrameworkExtensions.s_make, 1, ExpectedArgumentPlace.ArgumentPlace.FirstArrayElement)] = viewAttrAsExpressionCallback;

            // Only binding reaches CollectModelAttributes. The routine and the argument expression
            // are ignored.
            RuleCallback modelPropertiesCallback = (routine, arg, binding) => CollectModelAttributes(binding);

            // Lists model properties as suggestions in query arguments: create(['key']), having('c'), orderBy('c'), orderByDesc('c'), find($id, ['c']), ...
            foreach (var type in new[] { LaravelFrameworkExtensions.s_Illuminate_Database_Eloquent_Builder, LaravelFrameworkExtensions.s_Illuminate_Database_Query_Builder, LaravelFrameworkExtensions.s_Eloquent })
            {
                // For each of the three builder types, every key in this chain gets
                // modelPropertiesCallback. Some methods, such as get and where, are registered at
                // both places, plain argument and first array element. select is registered at
                // argument 0 with FirstArrayElement and at index -1 with FirstOrNext. find uses
                // argument 1, the array that follows the id.
                rules[ArgumentRule.Create(type, "create", 0, ExpectedArgumentPlace.ArgumentPlace.FirstArrayElement)] =
                rules[ArgumentRule.Create(type, "having", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
                rules[ArgumentRule.Create(type, "orderBy", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
                rules[ArgumentRule.Create(type, "orderByDesc", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
                rules[ArgumentRule.Create(type, "find", 1, ExpectedArgumentPlace.ArgumentPlace.FirstArrayElement)] =
                rules[ArgumentRule.Create(type, "value", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
                rules[ArgumentRule.Create(type, "soleValue", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
                rules[ArgumentRule.Create(type, "get", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
                rules[ArgumentRule.Create(type, "get", 0, ExpectedArgumentPlace.ArgumentPlace.FirstArrayElement)] =
                rules[ArgumentRule.Create(type, "pluck", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
                rules[ArgumentRule.Create(type, "implode", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
                rules[ArgumentRule.Create(type, "count", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
                rules[ArgumentRule.Create(type, "min", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
                rules[ArgumentRule.Create(type, "max", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
                rules[ArgumentRule.Create(type, "sum", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
                rules[ArgumentRule.Create(type, "average", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
                rules[ArgumentRule.Create(type, "reorder", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
                rules[ArgumentRule.Create(type, "select", 0, ExpectedArgumentPlace.ArgumentPlace.FirstArrayElement)] =
                rules[ArgumentRule.Create(type, "select", -1, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
                rules[ArgumentRule.Create(type, "where", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
                rules[ArgumentRule.Create(type, "where", 0, ExpectedArgumentPlace.ArgumentPlace.FirstArrayElement)] =
                rules[ArgumentRule.Create(type, "whereAll", 0, ExpectedArgumentPlace.ArgumentPlace.FirstArrayElement)] =
                rules[ArgumentRule.Create(type, "whereAny", 0, ExpectedArgumentPlace.ArgumentPlace.FirstArrayElement)] =
                rules[ArgumentRule.Create(type, "whereIn", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
                rules[ArgumentRule.Create(type, "whereColumn", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
                rules[ArgumentRule.Create(type, "whereNot", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
                rules[ArgumentRule.Create(type, "whereNull", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
                rules[ArgumentRule.Create(type, "orHaving", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
                rules[ArgumentRule.Create(type, "orWhere", 0, ExpectedArgumentPlace.ArgumentPlace.FirstOrNext)] =
                rules[ArgumentRule.Create(type, "orWhereAll", 0, ExpectedArgumentPlace.ArgumentPlace.FirstArrayElement)] =
                rules[ArgumentRule.Create(type, "orWhereAny", 0, ExpectedArgumentPlace.ArgumentPlace.FirstArrayElement)] = modelPropertiesCallback;
            }
        }

        #endregion
    }
}
