/*
 * Builds two project-wide caches for Laravel code: one holds named routes found in route files,
 * the other holds column lists gathered from migrations, factories and model casts. Each cache
 * derives from ProjectTablesCache and supplies GetNodes to extract entries from one file, GetKey
 * to index them and MergeNodes to combine entries that share a key. Routes are found by walking
 * each `->name('...')` call back through its receiver chain to a static route call. Columns come
 * from Schema::create and Schema::table callbacks in migration up() methods, where dropped or
 * renamed columns are recorded with the overwritten flag. Merged column lists are ordered by their
 * source file path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.ControlFlow.Nodes;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Generators;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Query;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Frameworks.Blade;
using PHP.VisualStudio.Language.Nodes.Project;

namespace PHP.VisualStudio.Language.Nodes.Frameworks.Laravel
{
    /// <summary>
    /// Represents the Laravel framework.
    /// </summary>
    internal sealed partial class LaravelFramework : BasePhpFramework, ILaravelFramework
    {
        /// <summary>
        /// Route table keyed by the full route name, including any group prefix; entries come only
        /// from files whose path contains a routes segment.
        /// </summary>
        private sealed class RoutesCache : ProjectTablesCache<LaravelRoute, LaravelFramework.RouteKey>
        {
            public RoutesCache(IProjectContainer project)
                : base(project)
            {
            }

            /// <summary>
            /// Files without a routes path segment (compared ordinally) return the shared empty
            /// array, as does a routes file that declares no named route.
            /// </summary>
            protected override LaravelRoute[] GetNodes(IFileInfo node)
            {
                if (node.FileName.AsSpan().IndexOfPathSegment("routes".AsSpan(), StringComparison.Ordinal) >= 0)
                {
                    // The list is pooled and goes back to the pool when the scope ends, so ToArray
                    // copies the routes out before that happens.
                    using (ListPool<LaravelRoute>.Scoped(out var result))
                    {
                        LaravelFramework.RoutesCache.CollectRoutes(result, node.Ast);

                        if (result.Count != 0)
                        {
                            return result.ToArray();
                        }
                    }
                }

                return Renvilia.PHP.Syntax.EmptyArray<LaravelRoute>.Instance;
            }

            /// <summary>
            /// The key is the RouteName built in CollectRoutes, so "admin.users" and "users" are
            /// different keys.
            /// </summary>
            protected override LaravelFramework.RouteKey GetKey(LaravelRoute node) => (LaravelFramework.RouteKey)node.RouteName;
            /// <summary>
            /// When several entries share a route name, only the first node in the list handed over
            /// by the base class is kept.
            /// </summary>
            protected override LaravelRoute MergeNodes(IReadOnlyList<LaravelRoute> nodes) => nodes[0];

            /// <summary>
            /// Starts at the name() call and moves outward through IsMemberOf, one receiver at a
            /// time, testing each static method call. For Route::get('/books',
            /// $h)-&gt;name('books'), the name() call is skipped and its receiver, the static get
            /// call, is recognised. The loop ends with false once a receiver is null or not a
            /// VarLikeConstructUse.
            /// </summary>
            private static bool IsRouteCall(VarLikeConstructUse expr, out string uri, out string prefix)
            {
                while (expr != null)
                {
                    var call = expr as DirectStMtdCall;
                    if (call != null)
                    {
                        if (LaravelRoute.IsRouteCall(call, out var uriExpr, out prefix))
                        {
                            // A route whose URI argument is not a string literal is still
                            // accepted, but its Uri is null.
                            uri = (uriExpr as StringLiteral)?.Value;
                            return true;
                        }
                    }

                    expr = expr.IsMemberOf as VarLikeConstructUse;
                }

                uri = null;
                prefix = null;
                return false;
            }

            /// <summary>
            /// Scans every direct call in the file and keeps those called name() on some receiver
            /// whose first argument is a non-empty string literal.
            /// </summary>
            private static void CollectRoutes(List<LaravelRoute> result, GlobalCode ast)
            {
                foreach (var call in ast.ElementsOfType<DirectFcnCall>())
                {
                    if (call.IsMemberOf != null)
                    {
                        if (call.FullName.Name.QualifiedName.Name.Equals("name")) // laravel route alias ( ->name(string) )
                        {
                            if (call.CallSignature.GetParamExpr(0) is StringLiteral routeNameExpr && routeNameExpr.Value.Length != 0)
                            {
                                if (IsRouteCall(call, out var uri, out var prefix))
                                {
                                    // Without a span factory the position is null, and the route
                                    // is stored with the default position.
                                    var position = ast.ContainingSourceUnit.TryGetNodeSpanFactory()?.CreateNodeSpan(ast.ContainingSourceUnit, routeNameExpr.Span).PositionInFile;
                                    // The PHPDoc block above the enclosing statement supplies the
                                    // route's Description summary; it stays null when there is no
                                    // block.
                                    IStatement stmt = routeNameExpr.LookupContainingElement<IStatement>();
                                    var docBlock = stmt.GuessPHPDocAbove();

                                    // A prefix reported by the route call is joined with a dot, so
                                    // prefix "admin" and name "users" give "admin.users".
                                    result.Add(new LaravelRoute()
                                    {
                                        FilePath = ast.ContainingSourceUnit.FilePath,
                                        FilePosition = position ?? default,
                                        RouteName = (prefix != null ? $"{prefix}.{routeNameExpr.Value}" : routeNameExpr.Value),
                                        Uri = uri,
                                        Description = docBlock?.GetSummary(),
                                    });
                                }
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// One column entry. Its fields are public and mutable, so the collectors fill overwritten
        /// and sort through object initializers.
        /// </summary>
        private struct ModelColumn
        {
            public string name;

            /// <summary>
            /// Optional.
            /// For predictting warnings.
            /// </summary>
            public string type;

            /// <summary>
            /// Determines if the column should be removed,
            /// because it was overwritten by another column.
            /// </summary>
            public bool overwritten;

            /// <summary>
            /// For sorting the columns by file or line.
            /// Note: doesn't need to be serialized.
            /// </summary>
            public string sort;

            /// <summary>
            /// Cast target read from a model's casts array: either the string value or the fully
            /// qualified class name from a Foo::class value.
            /// </summary>
            public string castTo;

            /// <summary>
            /// New columns start not overwritten and with a null sort; only the migration collector
            /// assigns sort.
            /// </summary>
            public ModelColumn(string name, string type = null, string castTo = null)
            {
                this.name = name;
                this.type = type;
                this.overwritten = false;
                this.sort = null;
                this.castTo = castTo;
            }
        }

        /// <summary>
        /// Column list for one key. Equality and hashing use ModelOrName only, so two values with
        /// different columns but the same name compare equal.
        /// </summary>
        private class ModelAttributesValue : IEquatable<ModelAttributesValue>
        {
            /// <summary>
            /// Holds a model's qualified class name for casts entries, or the table name wrapped in
            /// a QualifiedName for migration entries.
            /// </summary>
            public QualifiedName ModelOrName { get; }
            public ModelColumn[] Columns { get; }

            public ModelAttributesValue(QualifiedName modelOrName, ModelColumn[] columns)
            {
                ModelOrName = modelOrName;
                Columns = columns;
            }

            /// <summary>
            /// Merge constructor: it takes the name from the first node, so the list must not be
            /// empty. It concatenates every node's columns and sorts them by sort, ignoring case.
            /// string.Compare places null before any string, so columns from casts (null sort) come
            /// before columns from a file such as "database/migrations/create_books_table.php".
            /// Array.Sort is not stable, so columns with the same sort value may change their
            /// relative order.
            /// </summary>
            public ModelAttributesValue(IReadOnlyList<ModelAttributesValue> nodes)
            {
                ModelOrName = nodes[0].ModelOrName;
                var allcolumns = nodes
                    .SelectMany(n => n.Columns)
                    .ToArray();

                // sort columns!
                Array.Sort(allcolumns, (a, b) => string.Compare(a.sort, b.sort, StringComparison.InvariantCultureIgnoreCase));

                Columns = allcolumns;

            }

            public override bool Equals(object obj) => obj is ModelAttributesValue v && Equals(v);
            /// <summary>
            /// The hash uses the same field as equality, which keeps the two consistent for keyed
            /// lookups.
            /// </summary>
            public override int GetHashCode() => ModelOrName.GetHashCode();
            public bool Equals(ModelAttributesValue other) => ModelOrName == other.ModelOrName;
        }

        private sealed partial class ModelAttributesCache : ProjectTablesCache<ModelAttributesValue, QualifiedName>
        {
            public ModelAttributesCache(IProjectContainer project)
                : base(project)
            {
            }

            /// <summary>
            /// Entries from several files merge when they share this name, for example two
            /// migrations that both touch the "books" table.
            /// </summary>
            protected override QualifiedName GetKey(ModelAttributesValue node) => node.ModelOrName;

            /// <summary>
            /// Dispatches on the file path. Once the enumerator reaches a database segment, the
            /// following segment decides: migrations and factories (matched ignoring case) each get
            /// their own collector. Any other file, including one under database with another next
            /// segment, falls through to the model casts check.
            /// </summary>
            protected override ModelAttributesValue[] GetNodes(IFileInfo node) // this method refers to the file
            {
                var pathSegments = node.FileName.AsSpan().EnumerateSegments().GetEnumerator();
                if (pathSegments.MoveTo("database".AsSpan()) && pathSegments.MoveNext())
                {
                    if (pathSegments.Current.EqualsOrdinalIgnoreCase("migrations"))
                    {
                        var classes = node.Ast.GetDeclaredTypes();
                        return CollectModelFromMigration(classes, node.FileName);
                    }
                    else if (pathSegments.Current.EqualsOrdinalIgnoreCase("factories"))
                    {
                        // collect columns from factories namespace as well:
                        var classes = node.Ast.GetDeclaredTypes();
                        return CollectModelFromFactory(classes);
                    }
                }

                var fileund = ((LangElement)node.Ast).ContainingSourceUnit as IPhpSourceUnit;
                if (fileund != null)
                {
                    fileund.Has(FoundSpecialElements.DirectStMtdCall);
                }

                // collect columns from models as well:
                var modelclasses = node.Types;
                // Only the first declared type whose qualified name starts with the s_App_Models
                // prefix is used; later types in the same file are ignored.
                for (int i = 0; i < modelclasses.Length; i++)
                {
                    if (modelclasses[i].QualifiedName.StartsWith(LaravelFrameworkExtensions.s_App_Models))
                    {
                        // The cast gives null for a non-TypeNode, and the callee returns the empty
                        // array for null.
                        return CollectModelFromModelCasts((modelclasses[i] as TypeNode)?.TypeDecl);
                    }
                }

                return Renvilia.PHP.Syntax.EmptyArray<ModelAttributesValue>.Instance;
            }

            protected override ModelAttributesValue MergeNodes(IReadOnlyList<ModelAttributesValue> nodes) => new ModelAttributesValue(nodes);

            /// <summary>
            /// Walks the class members in order, and the first match wins: either a declaration of
            /// exactly one field named casts with an array initializer, or a method named casts
            /// with a body. A declaration that lists several fields is skipped, even if one of them
            /// is casts.
            /// </summary>
            private static ModelAttributesValue[] CollectModelFromModelCasts(TypeDecl t)
            {
                // Retrieve "casts" array from class:
                //  - field "casts" or
                //  - method "casts()"

                if (t != null && t.QualifiedName.StartsWith(LaravelFrameworkExtensions.s_App_Models))
                {
                    for (int i = 0; i < t.Members.Count; i++)
                    {
                        var f = t.Members[i] as FieldDeclList;
                        if (f != null && f.Fields.Count == 1 &&
                            f.Fields[0].Name.Equals("casts") &&
                            f.Fields[0].Initializer is ArrayEx arr)
                        {
                            return CollectModelFromModelCasts(t, arr);
                        }

                        var m = t.Members[i] as MethodDecl;
                        if (m != null && m.Name.Name.Equals("casts") && m.Body != null)
                        {
                            // get first return statement
                            var stmt = m.ElementsInScope<JumpStmt>().FirstOrDefault(jmp => jmp.Type == JumpStmt.Types.Return);
                            return CollectModelFromModelCasts(t, stmt?.Expression as ArrayEx);
                        }
                    }
                }

                return Renvilia.PHP.Syntax.EmptyArray<ModelAttributesValue>.Instance;
            }

            /// <summary>
            /// Each array item with a string literal key becomes a column. For 'published_at' =&gt;
            /// 'datetime', the column is published_at with castTo "datetime". A Foo::class value
            /// gives Foo's fully qualified name, and any other value gives a null castTo. Items
            /// without a string key are skipped, and type is always left null here.
            /// </summary>
            private static ModelAttributesValue[] CollectModelFromModelCasts(TypeDecl t, ArrayEx arr)
            {
                ValueList<ModelColumn> columns = default;

                if (arr != null && arr.Items.Length != 0)
                {
                    var items = arr.Items;
                    for (int i = 0; i < items.Length; i++)
                    {
                        var item = items[i];
                        if (item.Index is StringLiteral index)
                        {
                            string name = index.Value;
                            string type = null;
                            string castTo = ((item.Value as StringLiteral)?.Value) ?? (item.Value.IsClassConstUse(out var tref) && tref is INamedTypeRef ntref ? ntref.ClassName.ToFQNString() : null);
                            columns.Add(new ModelColumn(name, type, castTo));
                        }
                    }
                }

                // A casts array with no usable items returns the shared empty array, not a
                // one-element array with no columns.
                if (columns.Count == 0)
                {
                    return Renvilia.PHP.Syntax.EmptyArray<ModelAttributesValue>.Instance;
                }

                // This entry is keyed by the model class's qualified name, while migration entries
                // are keyed by table name.
                return new ModelAttributesValue[]
                {
                    new ModelAttributesValue(t.QualifiedName, columns.ToArray()),
                };
            }

            /// <summary>
            /// Collects column definitions from migration Up() method.
            /// Class must be derived from "Migration".
            /// </summary>
            /// <param name="types"></param>
            /// <returns></returns>
            private static ModelAttributesValue[] CollectModelFromMigration(TypeDecl[] types, string fpath)
            {
                // One entry per qualifying Schema call. A file that calls Schema::table twice on
                // the same table yields two entries, which MergeNodes later combines.
                ValueList<ModelAttributesValue> result = default;

                // Abstract classes, interfaces, traits and enums are skipped. The base class must
                // be exactly the Migration class, because only the direct base is compared.
                foreach (var t in types)
                {
                    // e.g. CreateBooksTable

                    if ((t.MemberAttributes & (PhpMemberAttributes.Abstract | PhpMemberAttributes.Interface | PhpMemberAttributes.Trait | PhpMemberAttributes.Enum)) != 0)
                    {
                        continue;
                    }

                    // check if the class is derived from "Migration":
                    if (t.BaseClass?.ClassName.Equals(LaravelFrameworkExtensions.s_Illuminate_Database_Migrations_Migration) != true)
                        continue;

                    // find method "Up" whose body can create / modify database table
                    // within method "Up"
                    // find calls of "\Illuminate\Support\Facades\Schema\create"
                    // and "\Illuminate\Support\Facades\Schema\table"

                    var mup = t.LookupMethod(new Name("up"));
                    // Classes without an up method contribute nothing. Abstract types were
                    // filtered out above, so the method is expected to have a body.
                    if (mup != null)
                    {
                        // Only static calls on the Schema facade named create or table are used.
                        // Any other facade method or any other class is passed over.
                        foreach (var call in mup.Body.ElementsInScope<DirectStMtdCall>())
                        {
                            if (call.TargetType is INamedTypeRef cr)
                            {
                                if (cr.ClassName.Equals(LaravelFrameworkExtensions.s_Illuminate_Support_Facades_Schema))
                                {
                                    var methodname = call.MethodName;
                                    if (!(methodname.Name.Equals("create") || methodname.Name.Equals("table")))
                                    {
                                        continue;
                                    }

                                    // Both conditions must hold: the table name is a string
                                    // literal, and the second argument is a closure with exactly
                                    // one parameter. For example, Schema::create('books', function
                                    // (Blueprint $table) { ... }) yields an entry keyed "books".
                                    var schemaname = call.CallSignature.GetParamExpr(0);
                                    if (schemaname is StringLiteral str_schemaname)
                                    {
                                        if (call.CallSignature.GetParamExpr(1) is LambdaFunctionExpr lmbToBlueprint)
                                        {
                                            if (lmbToBlueprint.Signature.FormalParams.Length == 1)
                                            {
                                                ValueList<ModelColumn> columns = default;

                                                // collect columns
                                                CollectColumnsInBlueprintFn(ref columns, lmbToBlueprint, fpath);
                                                // A table whose callback records no columns produces
                                                // no entry.
                                                if (columns.Count != 0)
                                                {
                                                    result.Add(new ModelAttributesValue(new QualifiedName(new Name(str_schemaname.Value)), columns.ToArray()));
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                return result.ToArray();
            }

            /// <summary>
            /// Collects column definitions from the Blueprint callback of a schema call.
            /// </summary>
            private static void CollectColumnsInBlueprintFn(ref ValueList<ModelColumn> list, LambdaFunctionExpr callable, string fpath)
            {
                // Returns without work for a null or wrong-arity callable. This matters because
                // the after branch passes a cast that can be null.
                if (callable != null && callable.Signature.FormalParams.Length == 1)
                {
                    // The closure's parameter name, for example "table" for $table, is the
                    // receiver that column calls must use.
                    var blueprint = callable.Signature.FormalParams[0].Name.Name;
                    if (string.IsNullOrEmpty(blueprint.Value))
                    {
                        return; // formal parameter without name?
                    }

                    // all column definitions:
                    foreach (var call in callable.Body.ElementsInScope<DirectFcnCall>())
                    {
                        // Only calls made directly on the blueprint variable count. In
                        // $table->string('title')->nullable(), the string call matches, while
                        // nullable, whose receiver is that call, is skipped.
                        if (call.IsMemberOf is DirectVarUse v && v.VarName.Equals(blueprint))
                        {
                            var mname = call.FullName.Name.QualifiedName.Name;

                            // Null when the first argument is missing or is not a literal. Most
                            // branches below depend on it.
                            var stringliteral1 = (call.CallSignature.GetParamExpr(0) as StringLiteral); // commonly a column name

                            // Branch order matters. Exact names are tested before suffix tests,
                            // and the add branches for timestamps, softDeletes and morphs exclude
                            // names starting with drop, so dropTimestamps reaches its own drop
                            // branch.
                            if (mname.Equals("rename"))
                            {
                            }
                            else if (mname.Equals("renameColumn"))
                            {
                                // renameColumn('old', 'new') records old as overwritten and new as
                                // a plain column. Nothing is recorded unless both arguments are
                                // literals.
                                if (stringliteral1 != null)
                                {
                                    var stringliteral2 = (call.CallSignature.GetParamExpr(1) as StringLiteral);
                                    if (stringliteral2 != null)
                                    {
                                        list.Add(new ModelColumn(stringliteral1.Value) { overwritten = true, sort = fpath });
                                        list.Add(new ModelColumn(stringliteral2.Value) { sort = fpath });
                                    }
                                }
                            }
                            else if (mname.Equals("removeColumn"))
                            {
                                if (stringliteral1 != null && !string.IsNullOrEmpty(stringliteral1.Value))
                                {
                                    list.Add(new ModelColumn(stringliteral1.Value) { overwritten = true, sort = fpath });
                                }
                            }
                            else if (mname.Equals("dropColumn"))
                            {
                                // Every argument is read, so dropColumn('a', 'b') and
                                // dropColumn(['a', 'b']) both add overwritten entries for a and b.
                                // Arguments that are not literals are skipped.
                                foreach (var a in call.CallSignature.Parameters.AsSpan())
                                {
                                    if (a.Expression is StringLiteral stringliteral3)
                                    {
                                        list.Add(new ModelColumn(stringliteral3.Value) { overwritten = true, sort = fpath });
                                    }
                                    else if (a.Expression is ArrayEx arr)
                                    {
                                        foreach (var item in arr.Items)
                                        {
                                            if (item.Value is StringLiteral stringliteral4)
                                            {
                                                list.Add(new ModelColumn(stringliteral4.Value) { overwritten = true, sort = fpath });
                                            }
                                        }
                                    }
                                }
                            }
                            else if (mname.Equals("addColumn")) // $blueprint->addColumn('string', 'title');
                            {
                                // addColumn takes the type first and the name second, so
                                // addColumn('string', 'title') gives column title with type
                                // "string".
                                if (call.CallSignature.GetParamExpr(1) is StringLiteral stringliteral5) // commonly a column name
                                {
                                    list.Add(new ModelColumn(stringliteral5.Value, stringliteral1?.Value) { sort = fpath });
                                }
                            }

                            else if (mname.Equals("id"))
                            {
                                // id() defaults to the name "id", and id('book_id') uses the given
                                // name; both are typed "int".
                                list.Add(new ModelColumn(stringliteral1?.Value ?? "id", "int") { sort = fpath });
                            }
                            else if ((mname.Value.EndsWithOrdinalIgnoreCase("timestamps") || mname.Value.EndsWithOrdinalIgnoreCase("timestampsTz")) && !mname.Value.StartsWith("drop", StringComparison.OrdinalIgnoreCase))
                            {
                                // The suffix test also matches variants such as nullableTimestamps
                                // and timestampsTz. Each adds created_at and updated_at typed with
                                // the Carbon class's fully qualified name.
                                list.Add(new ModelColumn("created_at", LaravelFrameworkExtensions.s_Illuminate_Support_Carbon.ToFQNString()) { sort = fpath });
                                list.Add(new ModelColumn("updated_at", LaravelFrameworkExtensions.s_Illuminate_Support_Carbon.ToFQNString()) { sort = fpath });
                            }
                            else if (mname.Value.EndsWithOrdinalIgnoreCase("dropTimestamps") || mname.Value.EndsWithOrdinalIgnoreCase("dropTimestampsTz"))
                            {
                                // The drop variants record the same two columns flagged as
                                // overwritten.
                                list.Add(new ModelColumn("created_at", LaravelFrameworkExtensions.s_Illuminate_Support_Carbon.ToFQNString()) { overwritten = true, sort = fpath });
                                list.Add(new ModelColumn("updated_at", LaravelFrameworkExtensions.s_Illuminate_Support_Carbon.ToFQNString()) { overwritten = true, sort = fpath });
                            }
                            else if ((mname.Value.EndsWithOrdinalIgnoreCase("softDeletes") || mname.Value.EndsWithOrdinalIgnoreCase("softDeletesTz")) && !mname.Value.StartsWith("drop", StringComparison.OrdinalIgnoreCase))
                            {
                                // softDeletes defaults to deleted_at and records no type, whereas
                                // the drop branch below records the Carbon type.
                                list.Add(new ModelColumn(stringliteral1?.Value ?? "deleted_at") { sort = fpath });
                            }
                            else if (mname.Value.EndsWithOrdinalIgnoreCase("dropSoftDeletes") || mname.Value.EndsWithOrdinalIgnoreCase("dropSoftDeletesTz"))
                            {
                                list.Add(new ModelColumn(stringliteral1?.Value ?? "deleted_at", LaravelFrameworkExtensions.s_Illuminate_Support_Carbon.ToFQNString()) { overwritten = true, sort = fpath });
                            }
                            else if (mname.Equals("rememberToken"))
                            {
                                // rememberToken takes no name argument, so the column name is
                                // fixed at remember_token.
                                list.Add(new ModelColumn("remember_token", "string") { sort = fpath });
                            }
                            else if (mname.Equals("dropRememberToken"))
                            {
                                list.Add(new ModelColumn("remember_token", "string") { overwritten = true, sort = fpath });
                            }
                            else if (mname.Value.EndsWithOrdinalIgnoreCase("morphs") && !mname.Value.StartsWith("drop", StringComparison.OrdinalIgnoreCase))
                            {
                                // The suffix test also matches variants such as nullableMorphs and
                                // uuidMorphs. morphs('commentable') adds commentable_id typed
                                // "int" and commentable_type, and without a literal name nothing
                                // is added.
                                if (stringliteral1 != null)
                                {
                                    list.Add(new ModelColumn(stringliteral1.Value + "_id", type: "int") { sort = fpath });
                                    list.Add(new ModelColumn(stringliteral1.Value + "_type") { sort = fpath });
                                }
                            }
                            else if (mname.Value.EndsWithOrdinalIgnoreCase("dropMorphs"))
                            {
                                if (stringliteral1 != null)
                                {
                                    list.Add(new ModelColumn(stringliteral1.Value + "_id", type: "int") { overwritten = true, sort = fpath });
                                    list.Add(new ModelColumn(stringliteral1.Value + "_type") { overwritten = true, sort = fpath });
                                }
                            }
                            else if (mname.Equals("after"))
                            {
                                // after('column', function ($t) { ... }) recurses into the closure
                                // given as the second argument. Its own parameter name then
                                // becomes the receiver that matches.
                                CollectColumnsInBlueprintFn(ref list, call.CallSignature.GetParamExpr(1) as LambdaFunctionExpr, fpath);
                            }
                            else if (
                                mname.Equals("engine") ||
                                mname.Equals("charset") ||
                                mname.Equals("collation") ||
                                mname.Equals("comment") ||
                                mname.Value.EndsWithOrdinalIgnoreCase("index") || // index(), dropIndex(), spatialIndex(), ...
                                mname.Value.EndsWithOrdinalIgnoreCase("fullText") || // fullText(), dropFullText()
                                mname.Value.EndsWithOrdinalIgnoreCase("unique") || // unique(), dropUnique()
                                mname.Value.EndsWithOrdinalIgnoreCase("primary") || // primary(), dropPrimary()
                                mname.Value.EndsWithOrdinalIgnoreCase("foreign") // foreign(), dropForeign()
                                )
                            {
                                // do nothing, ignore
                            }
                            else if (stringliteral1 != null && !string.IsNullOrEmpty(stringliteral1.Value))
                            {
                                // Fallback: any other call with a non-empty literal first argument
                                // is taken as a column definition. Only timestamp, string and
                                // boolean set a type, so $table->integer('pages') records pages
                                // with no type.
                                var type = new ModelColumn() { name = stringliteral1.Value, sort = fpath };
                                if (mname.Equals("timestamp"))
                                {
                                    type.type = LaravelFrameworkExtensions.s_Illuminate_Support_Carbon.ToString();
                                }
                                else if (mname.Equals("string"))
                                {
                                    type.type = mname.Value;
                                }
                                else if (mname.Equals("boolean"))
                                {
                                    type.type = "bool";
                                }
                                list.Add(type);
                            }
                        }
                    }
                }
            }
        }
    }
}
