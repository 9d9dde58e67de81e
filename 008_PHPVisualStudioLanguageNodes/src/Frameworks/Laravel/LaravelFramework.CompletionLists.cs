/*
 * Builds Laravel completion lists: Blade section names gathered along the `@extends` chain and
 * from views that extend the current one, Livewire views, route names and route parameters, public
 * controller methods for a route group, config keys, `.env` variable names and translation keys.
 * Each list method turns its source data into string-literal expressions and may attach a source
 * span or hover text as properties. Translation keys take two steps: `CollectLangStrings` gathers
 * language directories from the project roots and the lang path table, then parses PHP and JSON
 * files into one cache that `_listLaravelLangKeys` deduplicates. Most methods return the shared
 * empty array rather than a new empty list.
 */
using Renvilia.PHP.CodeSense.Completion;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.ControlFlow.Nodes;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Comparison;
using Renvilia.PHP.Text;
using Renvilia.Text;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Frameworks.Blade;
using PHP.VisualStudio.Language.Nodes.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace PHP.VisualStudio.Language.Nodes.Frameworks.Laravel
{
    partial class LaravelFramework : PHP.VisualStudio.Language.Nodes.Frameworks.Blade.IBladeDirectivesProvider
    {
        #region Views

        /// <summary>Returns all Laravel Blade <c>@section(...)</c> names available to the given routine, starting with the sections
        /// declared in the current Blade file and walking the <c>@extends(...)</c> chain up the parent Blade files.
        /// Returns an empty list when the routine does not belong to a <c>.blade.php</c> file.</summary>
        private IReadOnlyList<IExpression> _listLaravelSections(IRoutine routine)
        {
            // Only Blade files can declare sections, so any other file returns at once without
            // indexing the project views.
            var fileInfo = routine.GetFileInfo();
            if (!fileInfo.FileName.EndsWithOrdinal(".blade.php"))
            {
                return EmptyArray<IExpression>.Instance;
            }

            // Index all known project views by their name for quick lookup along the @extends chain.
            var byName = new Dictionary<string, BladeComponentMeta>(StringComparer.InvariantCultureIgnoreCase);
            // `current` becomes the view whose `FilePath` matches this file, ignoring case; if no
            // view matches, there is no chain to walk and the empty array is returned.
            BladeComponentMeta? current = null;
            foreach (var view in _project.Collect<IBladeComponentsProvider, BladeComponentMeta>(f => f.Views, true))
            {
                var path = view.FilePath;
                if (path == null)
                {
                    continue;
                }

                // Only Blade views are indexed by name, so an `@extends` value can only resolve to
                // a Blade view.
                if (path.EndsWithOrdinal(".blade.php"))
                {
                    // Ids are compared case-insensitively and a later view with the same
                    // kebab-case id overwrites an earlier one, so the last collected view wins.
                    byName[view.KebabCaseId] = view;
                }

                if (path.Equals(fileInfo.FileName, StringComparison.InvariantCultureIgnoreCase))
                {
                    current = view;
                }
            }

            if (current == null)
            {
                return EmptyArray<IExpression>.Instance;
            }

            var result = new List<IExpression>();
            // `visitedPaths` stops cycles: the loop ends when a file path repeats, as with A
            // extends B extends A. The same set is reused below, so views already counted in the
            // chain are not added a second time.
            using (HashSetPool<string>.Scoped(out var visitedPaths))
            {
                // The loop condition is the `Add` call itself, which returns false for a path
                // already seen.
                for (BladeComponentMeta node = current.Value; visitedPaths.Add(node.FilePath);)
                {
                    var sections = node.LazySections?.Value;
                    if (!sections.IsEmptyForSure())
                    {
                        result.AddRange(sections.Select(s => s.SectionName.AsExpr()));
                    }

                    // `TryGetValue` overwrites `node` with the parent view; when there is no
                    // parent or the parent name is unknown, the lookup misses and the walk ends.
                    if (!byName.TryGetValue(node.LazyExtends?.Value ?? string.Empty, out node))
                    {
                        break;
                    }
                }

                using (HashSetPool<string>.Scoped(out var visitedBladeNames))
                {
                    // The name set is seeded with the current view only, not its ancestors, so
                    // this phase finds views extending the current one and, through names added
                    // along the way, their descendants.
                    visitedBladeNames.Add(current.Value.KebabCaseId);

                    // Also pull in @sections of views that extend the current view, transitively,
                    // for a limited number of rounds.
                    const int MAX_FIXPOINT_ITERATIONS = 5;
                    // A name added during a round can already match views enumerated later in that
                    // same round. For example, if c extends b and b extends the current view, both
                    // are found in round 1 when b comes first, but c waits for round 2 otherwise.
                    // At most five rounds run, and the loop stops early once a round adds nothing.
                    for (int iter = 0; iter < MAX_FIXPOINT_ITERATIONS; iter++)
                    {
                        bool added = false;
                        foreach (BladeComponentMeta meta in byName.Values)
                        {
                            // The `visitedPaths.Add` check also skips views already taken from the
                            // ancestor chain or from an earlier round.
                            if (!visitedBladeNames.Contains(meta.LazyExtends?.Value ?? string.Empty) || !visitedPaths.Add(meta.FilePath))
                            {
                                continue;
                            }

                            visitedBladeNames.Add(meta.KebabCaseId);
                            added = true;
                            var otherSections = meta.LazySections?.Value;
                            if (!otherSections.IsEmptyForSure())
                            {
                                result.AddRange(otherSections.Select(s => s.SectionName.AsExpr()));
                            }
                        }

                        if (!added)
                        {
                            break;
                        }
                    }
                }
            }

            return result;
        }


        private IReadOnlyList<IExpression> _listLivewireComponents()
        {
            // Livewire views are mapped to expressions by `CollectViewsAsExpressions`; an empty
            // result is swapped for the shared empty array.
            var result = CollectViewsAsExpressions(f => f.LivewireViews);
            return result.Count == 0
                ? EmptyArray<IExpression>.Instance
                : result;
        }

        #endregion

        /// <summary>Returns all known Laravel route names as a deduplicated list of string-literal expressions.
        /// Each expression carries the route description, uri and source location as properties.</summary>
        private IReadOnlyList<IExpression> _listLaravelRoutes()
        {
            // The list is created lazily, so no allocation happens when there are no routes.
            List<IExpression>? result = null;
            if (!_routes.IsEmpty)
            {
                using (HashSetPool<string>.Scoped(out var visitedRoutes))
                {
                    foreach (var route in _routes.EnumerateNodes())
                    {
                        // Only the first route with a given name is kept; later routes with the
                        // same name are dropped, so the hover text and span come from the first
                        // one enumerated.
                        if (!visitedRoutes.Add(route.RouteName))
                        {
                            continue;
                        }

                        result ??= new List<IExpression>();
                        var literal = StringLiteral.Create(Span.Invalid, route.RouteName);
                        // Hover text is built only when the uri is known. It lists the
                        // description, the uri and a file link whose anchor is 1-based: a
                        // `FilePosition.Line` of 9 yields `#L10`. The backslash after the uri line
                        // acts as a Markdown line break.
                        if (route.Uri != null)
                        {
                            literal.SetProperty(
                                $"\r\n{route.Description}\r\n" +
                                $"\r\n**Uri:** `{route.Uri}`\\" +
                                $"\r\n**File:** [`{PathUtils.GetFileName(route.FilePath.AsSpan()).ToString()}`]({new System.Uri(route.FilePath).AbsoluteUri}#L{route.FilePosition.Line + 1})\r\n");
                        }
                        // The span reference is attached even when the uri is unknown, so every
                        // item points at the route's location in its source file.
                        literal.SetProperty<INodeSpan>(NodeSpanFactory.CreateSpanRef(route.FilePath, route.FilePosition));
                        result.Add(literal);
                    }
                }
            }

            // The cast gives both operands of `??` the same type so a null list falls back to the
            // array.
            return (IReadOnlyList<IExpression>)result ?? EmptyArray<IExpression>.Instance;
        }

        /// <summary>Returns the route parameter names for the given route &#8212; used to autocomplete the parameters of
        /// <c>route('<see cref="LaravelRoute.RouteName"/>', [...])</c> and variants. Returns an empty list when <paramref name="routeName"/> is null/empty or uri is unknown.</summary>
        private IReadOnlyList<IExpression> _listLaravelRouteParameters(string? routeName)
        {
            // Parameters are offered only for a known route whose uri has a `{` placeholder:
            // `users/{id}` passes, while `users` returns the empty array. The names come from
            // `route.Parameters`, not from parsing the uri here.
            if (_routes != null && !_routes.IsEmpty
                && !string.IsNullOrEmpty(routeName)
                && (_routes.GetNode(new RouteKey(routeName!)) is LaravelRoute route)
                && route.Uri != null && route.Uri.IndexOf('{') >= 0)
            {
                return route.Parameters.Select(p => p.name.AsExpr()).ToList();
            }

            return EmptyArray<IExpression>.Instance;
        }

        /// <summary>
        /// Collects public methods of the controller class referenced by the enclosing route group.
        /// </summary>
        private IReadOnlyList<IExpression> CollectControllerMethods(IRoutine? currentRoutine, IExpression firstArgument, ICallSiteContext? binding = null)
        {
            // Works recursively: a merged class is split into its parts, and each part's public
            // methods are added. Each item carries the method name, its span when one is
            // available, and its header followed by its summary as hover text.
            void CollectControllerMethods(List<IExpression> result, ITableType type)
            {
                if (type is ITypeNodeEx typeNode)
                {
                    result.AddRange(
                        typeNode.GetMethods(null, TypeMemberFilter.MagicStatic)
                            .Where(m => m.MemberAttributes.Visibility() == PhpMemberAttributes.Public)
                            .Select(m => m.Name.AsExpr(m.TryGetNodeSpan(out var span) ? span : null, m.HeaderString() + "\n\n" + m.Summary)));
                }
                else if (MergedTableNode<MergedClass, ITableType>.IsMerged(type, out var types))
                {
                    for (int i = 0; i < types.Count; i++)
                    {
                        CollectControllerMethods(result, types[i]);
                    }
                }
            }

            // Runs only when `_isInsideRouteGrouping` recognizes the enclosing lambda. The matched
            // expression names the controller either as `Foo::class` or as a string literal parsed
            // into a qualified name; any other form yields no class.
            if (currentRoutine != null && _isInsideRouteGrouping(currentRoutine.Element as ILambdaExpression, out var lambdaExpr))
            {
                var classNameArg = SyntaxFacts.IsClassConstUse(lambdaExpr, out var typeRef)
                    ? typeRef.QualifiedName
                    : lambdaExpr.IsStringLiteral(out var stringValue)
                        ? (QualifiedName?)QualifiedName.Parse(stringValue, true)
                        : null;

                if (classNameArg != null)
                {
                    var result = new List<IExpression>();
                    // If the resolved class is neither a type node nor a merged type, nothing is
                    // added and a new empty list is returned.
                    CollectControllerMethods(result, _project.GetClass(classNameArg.Value));

                    return result;
                }
            }

            return EmptyArray<IExpression>.Instance;
        }

        #region Configuration

        /// <summary>Returns known Laravel config keys,
        /// optionally limited to keys starting with <paramref name="prefix"/>.</summary>
        private IReadOnlyList<IExpression> _listLaravelConfigKeys(string? prefix = null)
        {
            List<IExpression>? result = null;

            // Config keys come only from project tables that implement `ILaravelFramework`;
            // otherwise the empty array is returned.
            if (_project.Tables is ILaravelFramework laravelFramework)
            {
                using (HashSetPool<string>.Scoped(out var visited))
                {
                    foreach (var key in laravelFramework.Configs)
                    {
                        if (string.IsNullOrEmpty(key))
                        {
                            continue;
                        }

                        // The prefix match ignores case, so prefix `app.` keeps `App.name`. A null
                        // prefix keeps every key, and so does an empty one, because every string
                        // starts with an empty string.
                        if (prefix != null && !key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // Duplicates are dropped after the prefix filter, so only keys that
                        // survive filtering take up entries in the set.
                        if (!visited.Add(key))
                        {
                            continue;
                        }

                        result ??= new List<IExpression>();
                        var literal = StringLiteral.Create(Span.Invalid, key);
                        // A span is attached only when the config value is a syntax element with a
                        // valid span inside a source unit, which lets the item point at the place
                        // where the value is defined.
                        if (laravelFramework.TryGetConfigValue(key, out var value) && value is LangElement langElement && langElement.Span.IsValid)
                        {
                            var tree = langElement.ContainingSourceUnit;
                            if (tree != null)
                            {
                                literal.SetProperty<INodeSpan>(NodeSpanFactory.CreateSpanRef(tree.Ast, langElement.Span));
                            }
                        }

                        result.Add(literal);
                    }
                }
            }

            return (IReadOnlyList<IExpression>)result ?? EmptyArray<IExpression>.Instance;
        }

        /// <summary>Returns <c>.env</c> variables as expressions.</summary>
        private IReadOnlyList<IExpression> _listEnvVars()
        {
            // Positions point at column 0 of the 0-based line where the variable is defined.
            IExpression Create(string filePath, ReadOnlySpan<char> name, int lineNo) => name.ToString().AsExpr(NodeSpanFactory.CreateSpanRef(filePath, new ShortPosition(lineNo, 0)));

            List<IExpression>? result = null;

            // A multi-folder project reads only the first folder's `.env`; any other project is
            // cast to `IProjectFolder`.
            var projectRoot = _project is IProjectMultipleFolders multipleFoldersProject
                ? multipleFoldersProject.GetFolder(0)?.ProjectDir
                : ((IProjectFolder)_project).ProjectDir;
            projectRoot = projectRoot.TrimFileScheme();
            if (!string.IsNullOrEmpty(projectRoot))
            {
                // A missing or unreadable `.env` ends up in the empty catch, keeping whatever was
                // collected before the failure.
                try
                {
                    var path = Path.Combine(projectRoot, ".env");
                    // `lineNo` starts at -1 and is incremented before the skip checks, so blank
                    // and comment lines still count and the first line is 0.
                    var lineNo = -1;
                    foreach (var line in File.ReadLines(path))
                    {
                        // The check runs before each add, so at most 257 names are collected.
                        if (result is not null && result.Count > 256)
                        {
                            break; // Defensive performance guard
                        }

                        lineNo++;
                        var span = line.AsSpan().Trim();

                        if (span.IsEmpty || span[0] == '#')
                        {
                            continue;
                        }

                        var equalsIndex = span.IndexOf('=');
                        // Requiring an index above 0 rejects lines without `=` and lines like `=x`
                        // that have no name. For `APP_NAME = Laravel` the trimmed name is
                        // `APP_NAME`.
                        if (equalsIndex > 0)
                        {
                            var name = span.Slice(0, equalsIndex).Trim();
                            result ??= new List<IExpression>();
                            result.Add(Create(path, name, lineNo));
                        }
                    }
                }
                catch
                {
                    // pass
                }
            }

            // Unlike the other list methods, this one returns null when no variable is found.
            return result; // null is fine
        }

        #endregion

        private IEnumerable<LaravelLangString> CollectLangStrings()
        {
            // Maps each language directory to its translation namespace: project directories map
            // to null, and package paths carry their own namespace. Keys ignore case, so a package
            // path equal to a project directory overwrites the null, because it is assigned later.
            var directories = new Dictionary<string, string?>(StringComparer.InvariantCultureIgnoreCase);

            // NOTE: Legacy language path => <Project-Root>/<Resource-Path>/lang"
            //
            // Language files read from:
            // * Project-Root-1/lang/*/*.php
            // * Project-Root-1/<LaravelResourcePath()>/lang/*/*.php

            foreach (var projectRoot in _project.ProjectRootDirectories(true))
            {
                var projectRootDir = projectRoot.TrimFileScheme();
                if (!string.IsNullOrEmpty(projectRootDir))
                {
                    try
                    {
                        // Both `<root>/lang` and `<root>/<resource_path>/lang` are tried; a
                        // `Path.Combine` failure skips only that root.
                        directories[Path.Combine(projectRootDir, "lang")] = null;
                        directories[Path.Combine(projectRootDir, this.resource_path(), "lang")] = null;
                    }
                    catch
                    {
                        // pass
                    }
                }
            }

            // Language files read from:
            // * <path.lang>

            var packageLangPathData = _paths.GetNode(new LaravelPathKey(LaravelPathKey.PathType.Lang));
            // A lang path entry without paths falls back to an empty array.
            foreach (var pair in packageLangPathData.Paths ?? LaravelPathData.EmptyArray)
            {
                try
                {
                    // `GetFullPath` normalizes the path so it can match a project directory key.
                    var filePath =  System.IO.Path.GetFullPath(pair.FullPath.TrimSlash());
                    directories[filePath!] = pair.Namespace;
                }
                catch
                {
                    // pass
                }
            }

            Dictionary<string, LaravelLangString>? cache = null;
            foreach (var pair in directories)
            {
                var dir = pair.Key;
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                {
                    // pass
                    continue;
                }

                try
                {
                    // The cache is created once any directory exists, even when that directory
                    // holds no files.
                    cache ??= new Dictionary<string, LaravelLangString>(StringComparer.InvariantCulture);
                    foreach (var filePath in Directory.GetFiles(dir, "*.php", SearchOption.AllDirectories))
                    {
                        // `relativeSpan` is the file path relative to the directory being scanned.
                        if (!dir.AsSpan().IsSubPath(filePath.AsSpan(), out var relativeSpan, StringComparison.InvariantCultureIgnoreCase))
                        {
                            continue;
                        }

                        ReadOnlySpan<char> group = default;
                        var groupFileName = default(ReadOnlySpan<char>);
                        var relativePathSegmentsIt = relativeSpan.EnumerateSegments().GetEnumerator();
                        // For `en/messages.php`, `group` is `en` and `groupFileName` is
                        // `messages.php`. For `vendor/pkg/en/messages.php`, the `vendor` and `pkg`
                        // segments are skipped first, giving the same result.
                        if (relativePathSegmentsIt.MoveNext())
                        {
                            if (relativePathSegmentsIt.Current.Equals("vendor".AsSpan(), StringComparison.Ordinal))
                            {
                                if (relativePathSegmentsIt.MoveNext())
                                {
                                    relativePathSegmentsIt.MoveNext();
                                }
                            }

                            group = relativePathSegmentsIt.Current;

                            groupFileName = relativePathSegmentsIt.MoveNext() ? relativePathSegmentsIt.Current : default;
                        }

                        // A file is accepted only when no segment follows the file name and the
                        // name ends in `.php`. `en/sub/x.php` is rejected because a segment
                        // remains after `sub`, and a file lying directly in the directory is
                        // rejected because it has no second segment.
                        if (!relativePathSegmentsIt.MoveNext() && !group.IsEmpty && groupFileName.EndsWith(".php".AsSpan()))
                        {
                            var language = groupFileName.GetFileNameWithoutExtension();
                            // A file that fails to parse is logged and skipped, and the scan goes
                            // on with the next file.
                            try
                            {
                                LaravelLangString.Add(
                                    cache,
                                    CodeSourceUnit.ParseCode(File.ReadAllText(filePath), filePath),
                                    group.ToString(), language.ToString(), pair.Value);
                            }
                            catch (Exception ex)
                            {
                                _project.LogError($"Error parsing language file '{filePath}': {ex.Message}.");
                            }
                        }
                    }

                    // JSON files are read only at the top level of each directory. The file name
                    // is the language, so `fr.json` gives `fr`, and each pair is added without a
                    // namespace.
                    foreach (var filePath in Directory.GetFiles(dir, "*.json", SearchOption.TopDirectoryOnly))
                    {
                        try
                        {
                            var jsonString = File.ReadAllText(filePath);
                            // A value that is not a string makes deserialization throw, so that
                            // whole file is logged and skipped.
                            var jsonObject = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(jsonString);
                            if (jsonObject != null && jsonObject.Count > 0)
                            {
                                var language = PathUtils.GetFileNameWithoutExtension(filePath.AsSpan()).ToString();
                                foreach (var pair2 in jsonObject)
                                {
                                    LaravelLangString.Add(cache, language, pair2.Key, pair2.Value, null);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _project.LogError($"Error reading '{filePath}': {ex.Message}");
                        }
                    }
                }
                catch
                {
                    // pass
                }
            }

            // Returns the collected strings, or an empty sequence when no language directory
            // exists.
            return cache?.Values ?? Enumerable.Empty<LaravelLangString>();
        }

        /// <summary>
        /// Picks the first folder whose directory contains the file. When none does, it falls back
        /// to the first non-null folder directory. The result is stripped of a file scheme and
        /// trailing slash, and false is returned when it ends up empty.
        /// </summary>
        bool GuessProjectRoot(string currentFilePath, out string root)
        {
            root = null;
            if (_project is IProjectMultipleFolders multipleFoldersProject)
            {
                for (int i = 0; i < multipleFoldersProject.FoldersCount; i++)
                {
                    var folder = multipleFoldersProject.GetFolder(i);
                    var projectDir = folder.ProjectDir;
                    if (!string.IsNullOrEmpty(projectDir) && projectDir.AsSpan().IsSubPath(currentFilePath.AsSpan(), out _, StringComparison.InvariantCultureIgnoreCase))
                    {
                        root = projectDir;
                        break; // best match
                    }

                    root ??= projectDir;
                }
            }
            else
            {
                root = ((IProjectFolder)_project).ProjectDir;
            }

            // A null root becomes an empty span here, so the method returns false instead of
            // throwing.
            root = root.AsSpan().TrimFileScheme().TrimSlash().ToString();
            return !string.IsNullOrEmpty(root);
        }

        private IReadOnlyList<IExpression> _listLaravelLangKeys()
        {
            List<IExpression>? result = null;
            using (HashSetPool<string>.Scoped(out var visited))
            {
                foreach (var key in CollectLangStrings())
                {
                    // Only the first string with a given key is kept, in the order the cache
                    // yields its values.
                    if (!visited.Add(key.Key))
                    {
                        continue;
                    }

                    result ??= new List<IExpression>();
                    var literal = StringLiteral.Create(Span.Invalid, key.Key);
                    // When a default value is found, the hover text shows the key with that value,
                    // and its span lets the item point at the definition.
                    if (key.GetDefaultValue(out var text, out var span))
                    {
                        literal.SetProperty($"'{key.Key}' = '{text}'");
                        literal.SetProperty(span);
                    }

                    result.Add(literal);
                }
            }

            return (IReadOnlyList<IExpression>)result ?? EmptyArray<IExpression>.Instance;
        }
    }
}
