/*
 * Discovers Blade views, anonymous and class-backed components, Livewire views and custom
 * directives in a PHP project and hands them to the Blade language services. Three per-project
 * caches each turn one project file into metadata. The first maps concrete PHP classes under an
 * app or src View/Livewire folder to components. The second maps every .blade.php file to a view
 * whose @props attributes, sections and extended layout are parsed only when first read. The third
 * collects names registered through static calls on the Blade facade. BladeFramework owns the
 * caches, concatenates their results per component type, works out which variables a Blade file
 * sees, and writes every entry out on serialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Phar;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.CodeGenerator;
using Renvilia.PHP.Syntax.Query;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Ast;
using Renvilia.PHP.Blade;
using Renvilia.PHP.Blade.Keywords;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.PHP.Syntax.Comparison;
using Renvilia.Text;
using IFileInfo = Renvilia.PHP.Nodes.Project.IFileInfo;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Builtin;
using PHP.VisualStudio.Language.Nodes.Frameworks.Laravel;
using PHP.VisualStudio.Language.Nodes.Project;

namespace PHP.VisualStudio.Language.Nodes.Frameworks.Blade
{
    /// <summary>
    /// Framework resolver for Blade; each ResolveFrameworks call builds a new BladeFramework, which
    /// holds the caches for that project.
    /// </summary>
    internal sealed class BladeFrameworkProvider : IPhpFrameworkResolver
    {
        /// <summary>
        /// Member attribute bits that exclude a member from the resolved component members.
        /// </summary>
        const int ExcludedMemberAttributesMask = 11;

        /// <summary>
        /// Presents a component attribute as a parameter-kind table variable, so completion and
        /// scope code can treat attributes like variables. TryGetSummary reports false when Summary
        /// is null.
        /// </summary>
        abstract class BaseAttributeNode : ITableVar
        {
            /// <inheritdoc />
            public NodeKind Kind => NodeKind.Parameter;

            /// <inheritdoc />
            public abstract string Name { get; }

            /// <inheritdoc />
            public abstract INodeSpan NodeSpan { get; }

            /// <inheritdoc />
            public virtual TypeRefMask GetExpectedType(ITypeRefContext ctx, ICallSiteContext binding, bool declared = false)
            {
                // Props and name-only attributes carry no declared type, so the default accepts
                // anything; only the parameter-backed node narrows it.
                return TypeRefMask.AnyType;
            }

            /// <inheritdoc />
            public bool TryGetSummary(out string? summary)
                => (summary = Summary) != null;

            /// <inheritdoc />
            public abstract string? Summary { get; }
        }

        /// <summary>
        /// Attribute backed by the parameter at _pindex of a function, used for Livewire mount()
        /// parameters; name, summary and expected type are all read from the function on each
        /// access rather than copied.
        /// </summary>
        sealed class AttributeFromParameterNode : BaseAttributeNode
        {
            readonly IFunctionNode _fn;
            readonly int _pindex;

            public AttributeFromParameterNode(IFunctionNode fn, int pindex)
            {
                // The function is required because every member dereferences it; the index is not
                // range-checked here and is expected to lie in 0..ParamsCount-1.
                _fn = fn ?? throw new ArgumentNullException(nameof(fn));
                _pindex = pindex;
            }

            /// <inheritdoc />
            public override string Name => _fn.GetParameterName(_pindex);

            /// <inheritdoc />
            public override INodeSpan? NodeSpan => (_fn as INodeWithSpan)?.NodeSpan;

            /// <inheritdoc />
            public override string? Summary => _fn.GetParameterSummary(_pindex);

            /// <inheritdoc />
            public override TypeRefMask GetExpectedType(ITypeRefContext ctx, ICallSiteContext binding, bool declared = false)
            {
                // The expected type comes from the parameter's type at this index, resolved
                // against the caller's type context and call-site binding.
                return _fn.GetExpectedParamType(ctx, _pindex, binding);
            }
        }

        sealed class AttributeFromPropsNode : BaseAttributeNode
        {
            readonly StringLiteral _key;
            readonly IExpression? _value;

            public AttributeFromPropsNode(StringLiteral key, IExpression? value)
            {
                _key = key ?? throw new ArgumentNullException(nameof(key));
                _value = value;
            }

            /// <inheritdoc />
            public override string Name => _key.Value;

            /// <inheritdoc />
            public override INodeSpan? NodeSpan
            {
                get
                {
                    // A key without a valid span cannot be navigated to, so no span is reported
                    // instead of a bogus location.
                    if (!_key.Span.IsValid) return null;

                    // The span reference is built against the AST of the source unit that contains
                    // the key literal.
                    return NodeSpanFactory.CreateSpanRef(_key.ContainingSourceUnit?.Ast, _key.Span);
                }
            }

            /// <inheritdoc />
            public override string? Summary => _value == null ? $"`@props('{_key.Value}')`" : $"`@props('{_key.Value}' => {_value.GenerateCode()})`";
        }

        /// <summary>
        /// Name-only attribute with no span or summary, used for the synthetic "component"
        /// attribute of dynamic-component.
        /// </summary>
        sealed class SimpleAttributeNode : BaseAttributeNode
        {
            public SimpleAttributeNode(string name)
            {
                Name = name;
            }

            /// <inheritdoc />
            public override string Name { get; }

            /// <inheritdoc />
            public override INodeSpan? NodeSpan => null;

            /// <inheritdoc />
            public override string? Summary => null;
        }

        /// <summary>
        /// Resolve HTML attributes defined by a new class.
        /// </summary>
        internal static IEnumerable<ITableVar> ResolveComponentAttributes(ITypeNode tnode, bool isLivewireComponent)
        {
            // Fields become attributes only when none of their member attribute bits overlap
            // ExcludedMemberAttributesMask; a type node that is not ITypeNodeEx yields no fields
            // at all.
            var attributes = tnode is not ITypeNodeEx tex ? EmptyArray<ITableVar>.Instance
                : tex.GetFields().Where(f => ((int)f.MemberAttributes & ExcludedMemberAttributesMask) == 0).OfType<ITableVar>();

            // Livewire:
            var mountfn = isLivewireComponent
                ? tnode.GetMethod(LaravelFrameworkExtensions.s_mount.Name) as IFunctionNode
                : null;

            // For Livewire components the mount() parameters come first, followed by the fields.
            // For example, mount($id, $title) on a class with field $count gives id, title, count.
            // A mount() without parameters leaves the field list unchanged.
            if (mountfn != null && mountfn.ParamsCount > 0)
            {
                // Deferred: one parameter node per index from 0 to ParamsCount-1, created when the
                // sequence is enumerated.
                attributes = Enumerable.Range(0, mountfn.ParamsCount)
                    .Select(pindex => new AttributeFromParameterNode(mountfn, pindex))
                    .ConcatSafe(attributes);
            }

            return attributes;
        }

        /// <summary>
        /// Resolves component methods.
        /// </summary>
        internal static IEnumerable<ITableFunction> ResolveComponentActions(ITypeNode tnode)
        {
            // Methods use the same exclusion mask as fields; these become the actions offered for
            // Livewire components.
            return tnode is not ITypeNodeEx tex ? EmptyArray<ITableFunction>.Instance
                : tex.GetMethods().Where(f => ((int)f.MemberAttributes & ExcludedMemberAttributesMask) == 0).OfType<ITableFunction>();
        }

        /// <inheritdoc />
        public IProjectFrameworks ResolveFrameworks(IProject project)
        {
            // Caches are only created inside BladeFramework when the project is an
            // IProjectContainer.
            return new BladeFramework(project);
        }

        /// <summary>
        /// Per-file cache of class-backed components keyed by RawName; each PHP file contributes at
        /// most one entry.
        /// </summary>
        sealed class BladeComponentsClassCache : ProjectTablesCache<BladeComponentMeta, string>
        {
            public BladeComponentsClassCache(IProjectContainer project)
                : base(project)
            {
            }

            /// <inheritdoc />
            protected override string GetKey(BladeComponentMeta node) => node.RawName;

            /// <inheritdoc />
            protected override BladeComponentMeta[] GetNodes(IFileInfo node)
            {
                // Walks the path segment by segment and positions the enumerator on an app or src
                // segment, ignoring case; files without one produce nothing.
                var path = PathUtils.EnumerateSegments(node.FileName.AsSpan()).GetEnumerator();
                if (path.MoveToAny("app|src".AsSpan(), StringComparison.OrdinalIgnoreCase))
                {
                    // The remainder after that segment, trimmed of slashes and without extension,
                    // becomes the relative path. For example, /proj/app/View/Components/Alert.php
                    // gives "View/Components/Alert".
                    var relativePath = path.Tail.Trim("/\\".AsSpan()).TrimExtension();

                    // The segment right after app/src must be View or Livewire, ignoring case; a
                    // class in app/Http/... is rejected here.
                    if (path.MoveNext() &&
                        (path.Current.Equals("view".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                         path.Current.Equals("livewire".AsSpan(), StringComparison.OrdinalIgnoreCase)))
                    {
                        // The bare file name is matched against class names, so Alert.php must
                        // declare a class named Alert.
                        var fileName = node.FileName.AsSpan().GetFileNameWithoutExtension();

                        foreach (var t in node.Types)
                        {
                            // Only a concrete (non-abstract) class whose short name equals the
                            // file name, ignoring case, qualifies; other types in the file are
                            // skipped.
                            if (fileName.Equals(t.QualifiedName.Name.Value.AsSpan(), StringComparison.OrdinalIgnoreCase) &&
                                t.IsClass && !t.IsAbstract)
                            {
                                // A class without a base class is passed over and the search
                                // continues with the next type in the file.
                                if (t.BaseClassName.HasValue)
                                {
                                    // The type is chosen in order: a Livewire subtree gives
                                    // LivewireView, otherwise View/Components gives ViewComponent,
                                    // otherwise View. For example, "Livewire/Counter" is
                                    // LivewireView, "View/Components/Alert" is ViewComponent and
                                    // "View/Layout" is View.
                                    var isLivewireComponent = PathUtils.IsSubPath("livewire".AsSpan(), relativePath, out _, StringComparison.InvariantCultureIgnoreCase);
                                    // Returns on the first qualifying class. FilePath holds the
                                    // forward-slash relative path and fileName the full path.
                                    // Attributes, summary and, for Livewire only, actions are
                                    // lazy. Under PublicationOnly, concurrent first readers may
                                    // each compute a value, but only one is kept. Sections and
                                    // extends stay unset for classes.
                                    return new[] { new BladeComponentMeta(
                                            isLivewireComponent ? BladeComponentMeta.BladeComponentType.LivewireView :
                                                    PathUtils.IsSubPath("view/components".AsSpan(), relativePath, out var _, StringComparison.InvariantCultureIgnoreCase) ? BladeComponentMeta.BladeComponentType.ViewComponent : BladeComponentMeta.BladeComponentType.View,
                                            searchPrefix: null,
                                            filePath: relativePath.ToString().Replace('\\', '/'),
                                            className: t.QualifiedName,
                                            fileName: node.FileName,
                                            position: (t as INodeWithSpan)?.NodeSpan?.PositionInFile ?? ShortPosition.Invalid,
                                            new Lazy<IEnumerable<ITableVar>>(() => ResolveComponentAttributes(t, isLivewireComponent).ToArray(), LazyThreadSafetyMode.PublicationOnly),
                                            isLivewireComponent ? new Lazy<IEnumerable<ITableFunction>>(() => ResolveComponentActions(t).ToArray(), LazyThreadSafetyMode.PublicationOnly) : default,
                                            default,
                                            default,
                                            new Lazy<string?>(() => t.Summary, LazyThreadSafetyMode.PublicationOnly)
                                            )};
                                }
                            }
                        }
                    }
                }

                //
                return BladeComponentMeta.EmptyArray;
            }

            /// <inheritdoc />
            protected override BladeComponentMeta MergeNodes(IReadOnlyList<BladeComponentMeta> nodes)
            {
                // When several files produce the same RawName, the first entry wins and the rest
                // are dropped.
                return nodes[0];
            }

            /// <summary>
            /// Collects views of given type using defined filter.
            /// </summary>
            static bool Is(BladeComponentMeta meta, string prefix, BladeComponentMeta.BladeComponentType type, BladeComponentMeta.BladeComponentType? _filter, out BladeComponentMeta transformed)
            {
                // A null filter accepts every component type; otherwise only the requested type
                // goes on.
                if (_filter == null || _filter.Value == type)
                {
                    // Prefix stripping and retyping are left to the metadata's TrimPrefix; a false
                    // result excludes the entry for this prefix.
                    if (meta.TrimPrefix(prefix, type, out transformed))
                    {
                        return true;
                    }
                }

                // On rejection the out value is the default struct, which callers never yield.
                transformed = default;
                return false;
            }

            /// <summary> Returns estimated Blade view </summary>
            public IEnumerable<BladeComponentMeta> EnumerateViews(BladeComponentMeta.BladeComponentType? filter = null)
            {
                // An empty cache yields nothing without enumerating nodes.
                if (IsEmpty) yield break;

                // Each entry is tested against all three prefixes independently rather than in an
                // if/else chain. With a filter set, only the check whose type matches can pass.
                foreach (var meta in EnumerateNodes())
                {
                    if (Is(meta, "view/", BladeComponentMeta.BladeComponentType.View, filter, out var transformed))     // resources/views/*.blade.php
                    {
                        yield return transformed;
                    }

                    if (Is(meta, "view/components/", BladeComponentMeta.BladeComponentType.ViewComponent, filter, out transformed))
                    {
                        yield return transformed;
                    }

                    if (Is(meta, "livewire/", BladeComponentMeta.BladeComponentType.LivewireView, filter, out transformed))
                    {
                        yield return transformed;
                    }
                }
            }
        }

        /// <summary>
        /// Per-file cache of Blade templates keyed by RawName; each .blade.php file gives one entry
        /// whose parsed details are lazy.
        /// </summary>
        sealed class BladeFilesCache : ProjectTablesCache<BladeComponentMeta, string>
        {
            public BladeFilesCache(IProjectContainer project)
                : base(project)
            {
            }

            /// <inheritdoc />
            protected override string GetKey(BladeComponentMeta node) => node.RawName;

            /// <inheritdoc />
            protected override BladeComponentMeta[] GetNodes(IFileInfo node)
            {
                // Only files ending in .blade.php contribute; any other file yields an empty
                // array.
                if (node.FileName.EndsWithOrdinal(".blade.php"))
                {
                    // The type comes from the full path, checked in order: a livewire segment
                    // gives LivewireView, then a components segment gives ViewComponent, otherwise
                    // View. For example, resources/views/components/button.blade.php is
                    // ViewComponent. Unlike the class cache, FilePath here is the whole path;
                    // EnumerateViews later makes it relative to each view root.
                    var path = node.FileName.AsSpan();
                    return new[] { new BladeComponentMeta(
                        path.IndexOfPathSegment("livewire".AsSpan(), StringComparison.Ordinal) >= 0 ? BladeComponentMeta.BladeComponentType.LivewireView :
                            (path.IndexOfPathSegment("components".AsSpan(), StringComparison.Ordinal) >= 0 ? BladeComponentMeta.BladeComponentType.ViewComponent : BladeComponentMeta.BladeComponentType.View),
                        null,
                        path.ToString().Replace('\\', '/'),
                        null,
                        node.FileName,
                        ShortPosition.Invalid,
                        new Lazy<IEnumerable<ITableVar>>(() => ResolveBladeViewAttributes(node.Ast), LazyThreadSafetyMode.PublicationOnly),
                        null,
                        new Lazy<IEnumerable<BladeSectionMeta>>(() => ResolveBladeSections(node.Ast), LazyThreadSafetyMode.PublicationOnly),
                        new Lazy<string?>(() => ResolveBladeExtends(node.Ast), LazyThreadSafetyMode.PublicationOnly),
                        null
                        ) };
                }

                return BladeComponentMeta.EmptyArray;
            }

            /// <summary>
            /// Scans the Blade AST for calls to the parser's __props function and turns each string
            /// item of its first array argument into an attribute. A list with no items becomes the
            /// shared empty array.
            /// </summary>
            static IEnumerable<ITableVar> ResolveBladeViewAttributes(GlobalCode ast)
            {
                var attributes = new List<ITableVar>();

                foreach (var call in ast.ElementsOfType<DirectFcnCall>())
                {
                    if (call.IsFunctionCall(new QualifiedName(BladeBlockParser.FakeFunctions.__props), out var param))
                    {
                        // Only an array literal as the first argument is read; any other argument
                        // shape contributes no attributes.
                        if (param.GetParamExpr(0) is ArrayEx props)
                        {
                            foreach (var item in props.Items)
                            {
                                // A list item like 'message' has only a Value, which names the
                                // attribute with no default. A keyed item like 'type' => 'info'
                                // has the name in Index and 'info' as its default. Non-string
                                // names are skipped.
                                if ((item.Index ?? item.Value) is StringLiteral key)
                                {
                                    attributes.Add(new AttributeFromPropsNode(key, item.Index != null ? item.Value : null));
                                }
                            }
                        }
                    }
                }

                //
                return attributes.Count == 0 ? EmptyArray<ITableVar>.Instance : attributes;
            }

            /// <summary>
            /// Yields section names from static Illuminate View Factory calls whose first argument
            /// is a non-blank string literal and whose method is one of the listed section methods.
            /// Duplicates are kept. Because this is an iterator, the Lazy holding it caches only
            /// the iterator, so each enumeration walks the AST again.
            /// </summary>
            static IEnumerable<BladeSectionMeta> ResolveBladeSections(GlobalCode ast)
            {
                foreach (var call in ast.ElementsOfType<DirectStMtdCall>())
                {
                    if (call.TargetType is INamedTypeRef tref)
                    {
                        if (tref.ClassName.Equals(LaravelFrameworkExtensions.s_Illuminate_View_Factory))
                        {
                            // A blank or whitespace literal is not a usable section name and is
                            // skipped before the method name is checked.
                            if (call.CallSignature.GetParamExpr(0) is StringLiteral layout && !string.IsNullOrWhiteSpace(layout.Value))
                            {
                                var name = call.MethodName.Name;
                                if (name.Equals("startSection") || name.Equals("extendSection") || name.Equals("yieldContent") || name.Equals("hasSection") || name.Equals("sectionMissing") || name.Equals("inject"))
                                {
                                    yield return new BladeSectionMeta(layout.Value);
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Finds the layout this template extends: the first string passed to Factory make()
            /// that sits inside a plain __extends call within the same statement, for example a
            /// layout name such as 'layouts.app'. Returns null when no such call is found.
            /// </summary>
            static string? ResolveBladeExtends(GlobalCode ast)
            {
                foreach (var call in ast.ElementsOfType<DirectStMtdCall>())
                {
                    if (call.TargetType is INamedTypeRef tref)
                    {
                        if (tref.ClassName.Equals(LaravelFrameworkExtensions.s_Illuminate_View_Factory))
                        {
                            if (call.CallSignature.GetParamExpr(0) is StringLiteral layout)
                            {
                                if (call.MethodName.Name.Equals(LaravelFrameworkExtensions.s_make))
                                {
                                    // Climbs from the make() call through its ancestors and stops
                                    // at the first statement or at the root, so an __extends call
                                    // elsewhere in the template does not match.
                                    for (var parent = call.ContainingElement; parent != null && parent is not IStatement; parent = parent.ContainingElement)
                                    {
                                        // IsMemberOf being null restricts the match to plain
                                        // function calls, not method calls that happen to have the
                                        // same name.
                                        if (parent is DirectFcnCall fncall && fncall.IsMemberOf == null)
                                        {
                                            if (fncall.FullName.OriginalName.Name.Equals(BladeBlockParser.FakeFunctions.__extends))
                                            {
                                                return layout.Value;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                //
                return null;
            }

            /// <inheritdoc />
            protected override BladeComponentMeta MergeNodes(IReadOnlyList<BladeComponentMeta> nodes)
            {
                // Duplicate keys across files keep only the first entry.
                return nodes[0];
            }

            /// <summary>
            /// Collects views of given type using defined filter.
            /// </summary>
            static bool Is(BladeComponentMeta meta, ReadOnlySpan<char> relative, string prefix, BladeComponentMeta.BladeComponentType type, BladeComponentMeta.BladeComponentType? filter, out BladeComponentMeta transformed)
            {
                // A null filter lets every type through; otherwise only the requested one is
                // checked.
                if (filter == null || filter.Value == type)
                {
                    // The remainder under the prefix is written back into relative, and it must
                    // end with .blade.php ignoring case; otherwise the entry is rejected for this
                    // prefix.
                    if (PathUtils.IsSubPath(prefix.AsSpan(), relative, out relative, StringComparison.InvariantCultureIgnoreCase) &&
                        relative.EndsWith(".blade.php".AsSpan(), StringComparison.OrdinalIgnoreCase))
                    {
                        // Drops the .blade.php suffix, so "alert.blade.php" becomes "alert".
                        relative = relative.Slice(0, relative.Length - ".blade.php".Length);

                        // index.blade.php
                        if (relative.GetFileName().Equals("index".AsSpan(), StringComparison.Ordinal) && relative.Length > "index".Length)
                        {
                            // A trailing index names its folder: "forms/index" becomes "forms".
                            // The "- 1" removes the separator before index. The length check keeps
                            // a bare "index" from being cut to nothing.
                            relative = relative.Slice(0, relative.Length - "index".Length - 1);
                        }

                        // The new entry gets the given type and the slash-normalized view name.
                        transformed = meta.With(type, null, relative.ToString().Replace('\\', '/'));
                        return true;
                    }
                }

                transformed = default;
                return false;
            }

            /// <summary> Returns estimated Blade view </summary>
            public IEnumerable<BladeComponentMeta> EnumerateViews(IProject project, BladeComponentMeta.BladeComponentType? filter = null)
            {
                // An empty cache returns at once, before the Laravel view roots are asked for.
                if (IsEmpty) return BladeComponentMeta.EmptyArray;

                // The pooled list returns to the pool when the scope ends, which is why results go
                // into a fresh list instead of views.
                using var scoped = ListPool<KeyValuePair<string, string>>.Scoped(out var views);
                // View names are only derived relative to Laravel view roots; without a Laravel
                // framework on the project tables, no entries come from this cache.
                if (project.Tables is ILaravelFramework laravel)
                {
                    // Fills views with pairs whose Value is a root directory that file paths are
                    // compared against; the Key is attached to each result as its search prefix.
                    laravel.ResolveViewPaths(project, views);
                    if (views.Count == 0) return BladeComponentMeta.EmptyArray;

                    var results = new List<BladeComponentMeta>();
                    // Every root is checked against every file, so a file under two roots is
                    // listed once per root with different search prefixes.
                    for (int i = 0; i < views.Count; i++)
                    {
                        var viewpath = views[i];

                        foreach (var meta in EnumerateNodes())
                        {
                            // Files outside this root are skipped; relativePath receives the part
                            // of the file path below the root.
                            if (PathUtils.IsSubPath(viewpath.Value.AsSpan(), meta.FilePath.AsSpan(), out var relativePath, StringComparison.InvariantCultureIgnoreCase))
                            {
                                // The three checks are independent: "" for plain views,
                                // "components" for components and "livewire" for Livewire views.
                                // The filter limits which of them can succeed.
                                if (Is(meta, relativePath, "", BladeComponentMeta.BladeComponentType.View, filter, out var transformed))     // resources/views/*.blade.php
                                {
                                    results.Add(transformed.With(searchPrefix: viewpath.Key));
                                }

                                if (Is(meta, relativePath, "components", BladeComponentMeta.BladeComponentType.ViewComponent, filter, out transformed))
                                {
                                    results.Add(transformed.With(searchPrefix: viewpath.Key));
                                }

                                if (Is(meta, relativePath, "livewire", BladeComponentMeta.BladeComponentType.LivewireView, filter, out transformed))
                                {
                                    results.Add(transformed.With(searchPrefix: viewpath.Key));
                                }
                            }
                        }
                    }

                    return results;
                }

                //
                return BladeComponentMeta.EmptyArray;
            }
        }

        /// <summary>
        /// Key of a registered alias: two keys are equal only when kind and name both match, with
        /// names compared ordinally. alias must be non-null, because GetHashCode calls into it.
        /// </summary>
        struct BladeAliasKey : IEquatable<BladeAliasKey>
        {
            /// <summary>
            /// What a Blade facade registration names: a component tag, an included view, a
            /// directive or an if-style directive.
            /// </summary>
            public enum Kind
            {
                component, // x
                view,
                directive,
                ifDirective,
            }

            public string alias;
            public Kind aliasKind;

            /// <inheritdoc />
            public bool Equals(BladeAliasKey other)
                => other.aliasKind == aliasKind && other.alias == alias;

            /// <inheritdoc />
            public override int GetHashCode()
                => (int)aliasKind ^ alias.GetHashCode();

            /// <inheritdoc />
            public override bool Equals(object? obj)
                => obj is BladeAliasKey other && Equals(other);
        }

        /// <summary>
        /// One registered alias and the names it came from: a class or view path for components and
        /// views, none for directives. Prefix is the component namespace prefix, if one was given.
        /// </summary>
        class BladeAlias
        {
            public BladeAliasKey Alias;
            public string[] From;
            public string Prefix;

            public BladeAlias(BladeAliasKey alias, string from)
            {
                Alias = alias;
                // A null or empty source gives an empty From, which is how directive registrations
                // are built.
                From = string.IsNullOrEmpty(from) ? EmptyArray<string>.Instance : new[] { from };
            }

            /// <summary>
            /// Merge constructor: the key comes from the first alias and From joins the sources of
            /// all of them in order. Prefix is left unset here.
            /// </summary>
            public BladeAlias(IReadOnlyList<BladeAlias> aliases)
            {
                Alias = aliases[0].Alias;
                From = aliases.SelectMany(static a => a.From).ToArray();
            }
        }

        /// <summary>
        /// Per-file cache of names registered through static calls on the Blade facade, keyed by
        /// kind and alias.
        /// </summary>
        sealed class BladeAliasesCache : ProjectTablesCache<BladeAlias, BladeAliasKey>
        {
            public BladeAliasesCache(IProjectContainer project)
                : base(project)
            {
            }

            /// <inheritdoc />
            protected override BladeAliasKey GetKey(BladeAlias node) => node.Alias;

            /// <inheritdoc />
            protected override BladeAlias[]? GetNodes(IFileInfo node)
            {
                // quick precheck: has Blade::
                if (node.Ast.ContainingSourceUnit is IPhpSourceUnit unit &&
                    unit.Has(FoundSpecialElements.Blade_StMtdCall) == false)
                {
                    // Only a definite false from the precheck skips the AST walk; a source unit of
                    // another kind is always scanned.
                    return EmptyArray<BladeAlias>.Instance;
                }

                //
                ValueList<BladeAlias> aliases = default;

                // The selector keeps only static calls whose target is the Blade facade, written
                // either fully qualified or as the bare short name. Every other element maps to
                // null and is left out.
                foreach (var call in node.Ast.ElementsOfType<DirectStMtdCall>(e =>
                {
                    if (e is DirectStMtdCall call)
                    {
                        if (call.TargetType is INamedTypeRef tref && (tref.ClassName.Equals(LaravelFrameworkExtensions.s_Illuminate_Support_Facades_Blade) ||
                            tref.ClassName.Equals(new QualifiedName(LaravelFrameworkExtensions.s_Illuminate_Support_Facades_Blade.Name))))
                        {
                            return call;
                        }
                    }

                    return null;
                }))
                {
                    // param1 and param2 are the first and second arguments (indexes 0 and 1);
                    // missing arguments come back null.
                    var param1 = call.CallSignature.GetParamExpr(0);
                    var param2 = call.CallSignature.GetParamExpr(1);

                    var methodName = call.MethodName.Name;
                    // For example, Blade::component('App\Alert', 'alert', 'pkg::') registers alias
                    // "alert" from "App\Alert" with prefix "pkg".
                    if (methodName.Equals("component"))          // expects param0:ClassName, param1:OPTIONAL{Alias:String}, param2:OPTIONAL{Prefix : String}
                    {
                        var prefix = call.CallSignature.GetParamExpr(2);

                        var fromValue = (param1 as StringLiteral)?.Value;
                        // The alias is guessed from the source only when the second argument is
                        // absent. A non-literal second argument gives null, and the registration
                        // is dropped.
                        var aliasValue = param2 != null ? (param2 as StringLiteral)?.Value : GuessAliasFromName(fromValue);
                        if (aliasValue != null)
                        {
                            var aliasKey = new BladeAliasKey() { alias = aliasValue, aliasKind = BladeAliasKey.Kind.component };
                            var alias = new BladeAlias(aliasKey, fromValue);
                            // TrimEnd removes every trailing colon, so "pkg::" becomes "pkg"; a
                            // missing or non-literal prefix leaves Prefix null.
                            alias.Prefix = (prefix as StringLiteral)?.Value?.TrimEnd(':');
                            aliases.Add(alias);
                        }
                    }
                    else if (methodName.Equals("include") || methodName.Equals("aliasInclude"))    // expects param0:ViewPath, param1:OPTIONAL{Alias:String}
                    {
                        // Handled like component but without a prefix:
                        // Blade::include('includes.input') registers view alias "input".
                        var fromValue = (param1 as StringLiteral)?.Value;
                        var aliasValue = param2 != null ? (param2 as StringLiteral)?.Value : GuessAliasFromName(fromValue);
                        if (aliasValue != null)
                        {
                            var aliasKey = new BladeAliasKey() { alias = aliasValue, aliasKind = BladeAliasKey.Kind.view };
                            var alias = new BladeAlias(aliasKey, fromValue);
                            aliases.Add(alias);
                        }
                    }
                    else if (methodName.Equals("directive"))
                    {
                        // The first argument names the directive itself; a non-literal name is
                        // ignored.
                        var fromValue = (param1 as StringLiteral)?.Value;
                        if (fromValue != null)
                        {
                            var aliasKey = new BladeAliasKey() { alias = fromValue, aliasKind = BladeAliasKey.Kind.directive };
                            var alias = new BladeAlias(aliasKey, null);
                            aliases.Add(alias);
                        }
                    }
                    else if (methodName.Equals("if"))
                    {
                        // An if-style directive is recorded by its first argument, like a plain
                        // directive but with its own kind.
                        var fromValue = (param1 as StringLiteral)?.Value;
                        if (fromValue != null)
                        {
                            var aliasKey = new BladeAliasKey() { alias = fromValue, aliasKind = BladeAliasKey.Kind.ifDirective };
                            var alias = new BladeAlias(aliasKey, null);
                            aliases.Add(alias);
                        }
                    }
                }

                //
                return aliases.ToArray();

                //
                string? GuessAliasFromName(string? name)
                {
                    // Returns the text after the last '.' or '/', for example "components.alert"
                    // gives "alert". A name with no separator, such as "alert", or one ending in a
                    // separator gives null.
                    if (!string.IsNullOrEmpty(name))
                    {
                        var last = name.AsSpan().LastIndexOfAny('.', '/');
                        if (last >= 0 && last < name.Length - 1)
                        {
                            return name.Substring(last + 1);
                        }
                    }

                    //
                    return null;
                }
            }

            /// <inheritdoc />
            protected override BladeAlias MergeNodes(IReadOnlyList<BladeAlias> nodes)
            {
                // Registrations with the same key from several files merge into one alias listing
                // all their sources.
                return new BladeAlias(nodes);
            }

            /// <summary>
            /// Only component and view aliases produce metadata; directive kinds are handled by
            /// Directives instead. Component entries carry the alias prefix as their search prefix.
            /// </summary>
            public IEnumerable<BladeComponentMeta> EnumerateViews(BladeComponentMeta.BladeComponentType? filter = null)
            {
                if (IsEmpty) yield break;

                foreach (var alias in EnumerateNodes())
                {
                    switch (alias.Alias.aliasKind)
                    {
                        case BladeAliasKey.Kind.component:
                            if (filter == null || filter.Value == BladeComponentMeta.BladeComponentType.ViewComponent)
                            {
                                yield return new BladeComponentMeta(BladeComponentMeta.BladeComponentType.ViewComponent, alias.Prefix, alias.Alias.alias);
                            }
                            break;
                        case BladeAliasKey.Kind.view:
                            if (filter == null || filter.Value == BladeComponentMeta.BladeComponentType.View)
                            {
                                yield return new BladeComponentMeta(BladeComponentMeta.BladeComponentType.View, null, alias.Alias.alias);
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Project-level Blade framework: merges the three caches into the component, view,
        /// Livewire and directive lists, answers per-file scope queries, and serializes its
        /// entries.
        /// </summary>
        sealed class BladeFramework : BasePhpFramework, IProjectFrameworks, IBladeComponentsProvider, IBladeDirectivesProvider, IBladeFileScopeProvider, ISerializablePhpFramework
        {
            readonly IProject _project;
            readonly BladeComponentsClassCache? _classesCache;
            readonly BladeFilesCache? _bladeFilesCache;
            readonly BladeAliasesCache? _aliases;

            public BladeFramework(IProject project)
            {
                _project = project ?? throw new ArgumentNullException(nameof(project));

                // Non-container projects get no caches; every enumeration then falls back to empty
                // arrays through the null checks below.
                if (project is IProjectContainer container)
                {
                    _classesCache = new BladeComponentsClassCache(container);
                    _bladeFilesCache = new BladeFilesCache(container);
                    _aliases = new BladeAliasesCache(container);
                }
            }

            /// <inheritdoc />
            public void Dispose()
            {
                // Disposes each cache that was created; the null-conditional calls cover
                // non-container projects.
                _classesCache?.Dispose();
                _bladeFilesCache?.Dispose();
                _aliases?.Dispose();
            }

            /// <inheritdoc />
            public IEnumerable<IPhpFramework> Frameworks => new[] { this };

            void FireFrameworksChanged()
            {
                FrameworksChanged?.Invoke(this, new FrameworksChangedEventArgs(_project));
            }

            /// <inheritdoc />
            public event EventHandler<FrameworksChangedEventArgs>? FrameworksChanged;

            IEnumerable<BladeAlias> EnumerateAliases(Func<BladeAliasKey, bool> predicate)
            {
                if (_aliases == null || _aliases.IsEmpty) return EmptyArray<BladeAlias>.Instance;
                // A null predicate evaluates to null, which differs from false, so every alias
                // passes.
                return _aliases.EnumerateNodes().Where(a => predicate?.Invoke(a.Alias) != false);
            }

            #region IBladeComponentsProvider

            /// <summary>
            /// Views from classes, Blade templates and include aliases are concatenated lazily and
            /// in that order; duplicates across sources are not removed.
            /// </summary>
            IEnumerable<BladeComponentMeta> IBladeComponentsProvider.Views
            {
                get
                {
                    return
                        (_classesCache?.EnumerateViews(BladeComponentMeta.BladeComponentType.View) ??
                            BladeComponentMeta.EmptyArray)
                        .Concat
                        (
                        _bladeFilesCache?.EnumerateViews(_project, BladeComponentMeta.BladeComponentType.View) ??
                            BladeComponentMeta.EmptyArray
                        )
                        .Concat
                        (
                        _aliases?.EnumerateViews(BladeComponentMeta.BladeComponentType.View) ??
                            BladeComponentMeta.EmptyArray
                        );
                }
            }

            /// <summary>
            /// Components from all three sources, followed by a synthetic dynamic-component entry
            /// whose only attribute is "component"; that entry is created anew on every read.
            /// </summary>
            IEnumerable<BladeComponentMeta> IBladeComponentsProvider.Components
            {
                get
                {
                    return
                        (_classesCache?.EnumerateViews(BladeComponentMeta.BladeComponentType.ViewComponent) ??
                            BladeComponentMeta.EmptyArray)
                        .Concat
                        (
                        _bladeFilesCache?.EnumerateViews(_project, BladeComponentMeta.BladeComponentType.ViewComponent) ??
                            BladeComponentMeta.EmptyArray
                        )
                        .Concat
                        (
                        _aliases?.EnumerateViews(BladeComponentMeta.BladeComponentType.ViewComponent) ??
                            BladeComponentMeta.EmptyArray
                        )
                        .Concat
                        (
                        new[]
                        {
                            new BladeComponentMeta(BladeComponentMeta.BladeComponentType.ViewComponent, null, "dynamic-component", null, null, default,
                                new Lazy<IEnumerable<ITableVar>>(() => new SimpleAttributeNode[]{ new("component") })
                                )
                        }
                        );
                }
            }

            /// <summary>
            /// Livewire views come only from classes and templates, since alias registrations never
            /// produce this type.
            /// </summary>
            IEnumerable<BladeComponentMeta> IBladeComponentsProvider.LivewireViews
            {
                get
                {
                    return
                        (_classesCache?.EnumerateViews(BladeComponentMeta.BladeComponentType.LivewireView) ??
                            BladeComponentMeta.EmptyArray)
                        .Concat
                        (
                        _bladeFilesCache?.EnumerateViews(_project, BladeComponentMeta.BladeComponentType.LivewireView) ??
                            BladeComponentMeta.EmptyArray
                        );
                }
            }

            /// <summary>
            /// Built-in keywords followed by directives registered through the facade, with
            /// isIfDirective set for if-style registrations.
            /// </summary>
            IEnumerable<BladeKeywordMeta> IBladeDirectivesProvider.Directives
            {
                get
                {
                    return KnownBladeKeywords.Keywords
                        .Concat(
                            EnumerateAliases(a => a.aliasKind == BladeAliasKey.Kind.directive || a.aliasKind == BladeAliasKey.Kind.ifDirective)
                                .Select(a => new BladeKeywordMeta(a.Alias.alias, null, null, null, isIfDirective: a.Alias.aliasKind == BladeAliasKey.Kind.ifDirective))
                        );
                }
            }

            #endregion

            #region IBladeFileScopeProvider

            /// <summary>
            /// Matches on FilePath ignoring case and takes the first hit. A miss leaves the default
            /// struct with a null FilePath, which makes the result false.
            /// </summary>
            static bool TryFindComponentByFilePath(IEnumerable<BladeComponentMeta> components, string filePath, out BladeComponentMeta meta)
            {
                meta = components.FirstOrDefault(x => filePath.Equals(x.FilePath, StringComparison.InvariantCultureIgnoreCase));
                return meta.FilePath != null;
            }

            /// <summary>
            /// Attribute names become untyped variables; only $this gets a type in the scope data.
            /// </summary>
            static KeyValuePair<VariableName, QualifiedName?> ToPair(IHasName attr) => new KeyValuePair<VariableName, QualifiedName?>(new VariableName(attr.Name), default);
            static KeyValuePair<VariableName, QualifiedName?> ToPair(BladeComponentMeta.CompletionItem item) => new KeyValuePair<VariableName, QualifiedName?>(new VariableName(item.Name), default);

            /// <summary>
            /// Components are searched first, then Livewire views. Short-circuit evaluation leaves
            /// metas set to whichever collection produced the match, or to the Livewire one if both
            /// missed. Every entry in that collection with the same kebab-case id then adds its
            /// attributes, and each entry with a class adds $this. Plain views add attributes only.
            /// A file that matches nothing gets an empty list.
            /// </summary>
            IEnumerable<KeyValuePair<VariableName, QualifiedName?>> IBladeFileScopeProvider.GetCorrespondingComponentData(SourceUnit unit)
            {
                IEnumerable<BladeComponentMeta> metas;
                ValueList<KeyValuePair<VariableName, QualifiedName?>> list = default;

                if (
                    TryFindComponentByFilePath(metas = _project.Collect<IBladeComponentsProvider, BladeComponentMeta>(provider => provider.Components), unit.FilePath, out var meta)    // search components (them and classes)
                    ||
                    TryFindComponentByFilePath(metas = _project.Collect<IBladeComponentsProvider, BladeComponentMeta>(provider => provider.LivewireViews), unit.FilePath, out meta)) // search livewire components
                {
                    // The 'x' prefix cannot be here, but it breaks matching here:
                    var unitViewId = meta.KebabCaseId;
                    // Ids compare ordinally ignoring case, so several entries describing one
                    // component merge their attributes into one scope.
                    foreach (var view in metas.Where(x => x.KebabCaseId.AsSpan().EqualsOrdinalIgnoreCase(unitViewId)))
                    {
                        // attributes
                        list.AddRange(view.GetAttributes().Select(ToPair));

                        // component -> $this
                        if (view.ClassName != null)
                        {
                            // A class-backed entry makes $this inside the template resolve to that
                            // class.
                            list.Add(new KeyValuePair<VariableName, QualifiedName?>(VariableName.ThisVariableName, view.ClassName.Value));
                        }
                    }
                }
                else if (TryFindComponentByFilePath(_project.Collect<IBladeComponentsProvider, BladeComponentMeta>(provider => provider.Views), unit.FilePath, out meta))    // search views
                {
                    // A plain view contributes only its @props attributes and never a $this
                    // binding.
                    return meta.GetAttributes().Select(ToPair);
                }

                return list.ToArray();
            }

            #endregion

            /// <summary>
            /// Resolves Type from its node and adds basic information that is exported in resulting XML file.
            /// </summary>
            private static BladeComponentMeta Resolve(BladeComponentMeta meta)
            {
                // Named wrapper so Select can take a method group; calls Resolve with true.
                return meta.Resolve(true);
            }

            #region ISerializablePhpFramework

            /// <summary>
            /// Adds every cached entry, unfiltered by type, to content.Components and creates the
            /// list only when there is something to add. Class entries are resolved with false,
            /// while template and alias entries go through Resolve with true.
            /// </summary>
            public void SerializeTo(LibraryNodeContent content)
            {
                if (_classesCache != null && !_classesCache.IsEmpty)
                {
                    if (content.Components == null)
                        content.Components = new List<BladeComponentMeta>();

                    content.Components.AddRange(_classesCache.EnumerateViews().Select(x => x.Resolve(false)));
                }

                if (_bladeFilesCache != null && !_bladeFilesCache.IsEmpty)
                {
                    if (content.Components == null)
                        content.Components = new List<BladeComponentMeta>();

                    // Template entries need the project to find the Laravel view roots; without
                    // them this adds nothing.
                    content.Components.AddRange(_bladeFilesCache.EnumerateViews(_project).Select(Resolve));
                }

                if (_aliases != null && !_aliases.IsEmpty)
                {
                    if (content.Components == null)
                        content.Components = new List<BladeComponentMeta>();

                    content.Components.AddRange(_aliases.EnumerateViews().Select(Resolve));
                }
            }

            #endregion
        }
    }
}
