/*
 * Static extension helpers for analyzing Laravel PHP code. They recognize Laravel names, resolve
 * project-relative file paths and collect Eloquent model property lists. Path resolution walks up
 * from an element's source file to the nearest folder holding composer.json, package.json or
 * artisan. That folder is combined with a relative path taken from a string literal, a two-string
 * concatenation or a resource_path() call. ResolveViewPaths uses it for config view folders and
 * falls back to resources/views under each project root. Model helpers merge @property tags or
 * framework-provided attributes keyed by model, factory and table name, and
 * TranslateCastToColumnType turns $casts entries into PHP type names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Comparison;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Helpers;
using static Renvilia.PHP.CodeSense.Parser.QualifiedNameExtension;

#nullable enable

namespace PHP.VisualStudio.Language.Nodes.Frameworks.Laravel;

/// <summary>
/// Holds only static state: the name constants below are built once and shared by every caller, and
/// the expression-bodied properties build a new QualifiedName on each access.
/// </summary>
public static class LaravelFrameworkExtensions
{
    public static readonly string s_laravel_ide = "_laravel_ide";
        
    /// <summary>
    /// Config key read by ResolveViewPaths through TryGetConfigValue; its value is expected to be
    /// an array expression of path expressions.
    /// </summary>
    internal const string _view_paths = "view.paths";

    /// <summary>
    /// Unqualified QualifiedName values for global helper functions, matched by function name; the
    /// plain Name values after them are method names.
    /// </summary>
    internal static readonly QualifiedName s_config = new QualifiedName(new Name("config"));
    internal static readonly QualifiedName s_view = new QualifiedName(new Name("view"));
    internal static readonly QualifiedName s_mount = new QualifiedName(new Name("mount"));
    internal static readonly QualifiedName s_route = new QualifiedName(new Name("route"));
    internal static readonly QualifiedName s_to_route = new QualifiedName(new Name("to_route"));
    internal static readonly Name s_renderEach = new Name("renderEach");
    internal static readonly Name s_make = new Name("make");
    internal static readonly Name s_user = new Name("user");
    internal static readonly Name s_fake = new Name("fake");
    /// <summary>
    /// Reads the shared special name for get on each access; TranslateCastToColumnType uses it to
    /// find a caster class's get method.
    /// </summary>
    internal static Name s_get => NameUtils.SpecialNames.get;
    internal static readonly Name s_bound = new Name("bound");
    internal static readonly Name s_configurePackage = new Name("configurePackage");
    internal static readonly QualifiedName s_resource_path = new QualifiedName(new Name("resource_path"));
    /// <summary>
    /// Maps route registration method names, compared with Name.Comparer, to the index of the
    /// argument holding the URI. get, post and the others take the URI first (index 0). match,
    /// addRoute and newRoute take it second (index 1), after the HTTP methods argument.
    /// </summary>
    internal static readonly Dictionary<string, int> s_RouteMethods_UriIndex = new(Name.Comparer)
    {
        ["get"] = 0,
        ["post"] = 0,
        ["put"] = 0,
        ["patch"] = 0,
        ["delete"] = 0,
        ["options"] = 0,
        ["any"] = 0,
        ["redirect"] = 0,
        ["permanentRedirect"] = 0,
        ["view"] = 0,

        ["match"] = 1,
        ["addRoute"] = 1,
        ["newRoute"] = 1,
    };

    internal static readonly QualifiedName s_Illuminate_Translation_Translator = MakeQN("Illuminate", "Translation", "Translator");
    internal static readonly QualifiedName s_Illuminate_Contracts_View_View = MakeQN("Illuminate", "Contracts", "View", "View");
    internal static readonly QualifiedName s_Illuminate_Contracts_Auth_Authenticatable = MakeQN("Illuminate", "Contracts", "Auth", "Authenticatable");
    internal static readonly QualifiedName s_Illuminate_Contracts_Auth_Guard = MakeQN("Illuminate", "Contracts", "Auth", "Guard");
    /// <summary>
    /// Namespace segment arrays shared by several QualifiedName constants below, so each name
    /// reuses one array.
    /// </summary>
    static readonly Name[] s_namespace_Illuminate_Support = { new("Illuminate"), new("Support") };
    static readonly Name[] s_namespace_Illuminate_Support_Facades = { new("Illuminate"), new("Support"), new("Facades") };
    static readonly Name[] s_namespace_Livewire = { new("Livewire") };
    static readonly Name[] s_namespace_Livewire_Attributes = { new("Livewire"), new("Attributes") };

    internal static readonly QualifiedName s_Illuminate_Config_Repository = MakeQN("Illuminate", "Config", "Repository");
    internal static readonly QualifiedName s_Illuminate_View_Factory = MakeQN("Illuminate", "View", "Factory");
    internal static readonly QualifiedName s_Illuminate_Support_Facades_App = new(new Name("App"), s_namespace_Illuminate_Support_Facades, true);
    internal static readonly QualifiedName s_Illuminate_Foundation_Application = MakeQN("Illuminate", "Foundation", "Application");
    internal static readonly QualifiedName s_Illuminate_Support_Facades_View = new(new Name("View"), s_namespace_Illuminate_Support_Facades, true);
    internal static readonly QualifiedName s_Illuminate_Support_Facades_Config = new(new Name("Config"), s_namespace_Illuminate_Support_Facades, true);
    internal static readonly QualifiedName s_Illuminate_Support_Facades_Route = new(new Name("Route"), s_namespace_Illuminate_Support_Facades, true);
    internal static readonly QualifiedName s_Illuminate_Support_Facades_Request = new(new Name("Request"), s_namespace_Illuminate_Support_Facades, true);
    internal static readonly QualifiedName s_Illuminate_Support_Facades_Auth = new(new Name("Auth"), s_namespace_Illuminate_Support_Facades, true);
    internal static readonly QualifiedName s_Illuminate_Support_Facades_Url = new(new Name("Url"), s_namespace_Illuminate_Support_Facades, true);
    internal static readonly QualifiedName s_Illuminate_Support_Facades_Blade = new(new Name("Blade"), s_namespace_Illuminate_Support_Facades, true);
    internal static readonly QualifiedName s_Illuminate_Support_Facades_Facade = new(new Name("Facade"), s_namespace_Illuminate_Support_Facades, true);
    internal static readonly QualifiedName s_Illuminate_Support_Facades_Schema = new(new Name("Schema"), s_namespace_Illuminate_Support_Facades, true);
    internal static readonly QualifiedName s_Illuminate_Support_Facades_Storage = new(new Name("Storage"), s_namespace_Illuminate_Support_Facades, true);

    internal static readonly QualifiedName s_Illuminate_Support_Carbon = new(new Name("Carbon"), s_namespace_Illuminate_Support, true);
    internal static readonly QualifiedName s_Illuminate_Support_Collection = new(new Name("Collection"), s_namespace_Illuminate_Support, true);

    public static readonly QualifiedName s_Livewire_Component = new(new Name("Component"), s_namespace_Livewire, true);
    internal static readonly QualifiedName s_Livewire_Atributes_Computed = new(new Name("Computed"), s_namespace_Livewire_Attributes, true);
    internal static readonly QualifiedName s_Livewire_Livewire = new(new Name("Livewire"), s_namespace_Livewire, true);
    internal static readonly QualifiedName s_Livewire_LivewireManager = new(new Name("LivewireManager"), s_namespace_Livewire, true);
    internal static readonly QualifiedName s_App_Livewire = MakeQN("App", "Livewire");
        
    static readonly Name[] s_namespace_Illuminate_Database_Eloquent = { new("Illuminate"), new("Database"), new("Eloquent") };
    static readonly Name[] s_namespace_Illuminate_Database_Eloquent_Attributes = { new("Illuminate"), new("Database"), new("Eloquent"), new("Attributes") };
    static readonly Name[] s_namespace_Illuminate_Contracts_Database_Eloquent = { new("Illuminate"), new("Contracts"), new("Database"), new("Eloquent") };
    static readonly Name s_name_Builder = new Name("Builder");
    static readonly Name s_name_Model = new Name("Model");
    static readonly Name s_name_Scope = new Name("Scope");

    internal static QualifiedName s_Illuminate_Contracts_Container_Container = MakeQN("Illuminate", "Contracts", "Container", "Container");
    internal static QualifiedName s_Illuminate_Container_Container = MakeQN("Illuminate", "Container", "Container");
    /// <summary>
    /// Built by parsing a backslash-separated string rather than from separate segments.
    /// </summary>
    internal static QualifiedName s_Spatie_LaravelPackageTools_Package = QualifiedName.Parse("Spatie\\LaravelPackageTools\\Package", true);
    internal static QualifiedName s_Eloquent = new QualifiedName(new Name("Eloquent"));

    internal static readonly QualifiedName s_Illuminate_Database_Query_Builder = MakeQN("Illuminate", "Database", "Query", "Builder");
    internal static QualifiedName s_Illuminate_Contracts_Database_Eloquent_Builder => new(s_name_Builder, s_namespace_Illuminate_Contracts_Database_Eloquent);
    internal static QualifiedName s_Illuminate_Database_Eloquent_Builder => new(s_name_Builder, s_namespace_Illuminate_Database_Eloquent);
    internal static QualifiedName s_Illuminate_Contracts_Database_Eloquent_CastsAttributes => new(new Name("CastsAttributes"), s_namespace_Illuminate_Contracts_Database_Eloquent);
    internal static QualifiedName s_Illuminate_Database_Eloquent_Attributes_Scope => new(s_name_Scope, s_namespace_Illuminate_Database_Eloquent_Attributes);
    internal static QualifiedName s_Illuminate_Database_Eloquent_Model => new(s_name_Model, s_namespace_Illuminate_Database_Eloquent);
    /// <summary>
    /// Used as a namespace prefix by ResolveModelFactory to spot models declared under App\Models.
    /// </summary>
    internal static readonly QualifiedName s_App_Models = MakeQN("App", "Models");
    internal static readonly QualifiedName s_App_Models_User = MakeQN("App", "Models", "User");
    internal static readonly QualifiedName s_Illuminate_Foundation_Auth_User = MakeQN("Illuminate", "Foundation", "Auth", "User");
    internal static readonly QualifiedName s_Illuminate_Database_Eloquent_Attributes_UseFactory = MakeQN("Illuminate", "Database", "Eloquent", "Attributes", "UseFactory");
    internal static readonly QualifiedName s_Illuminate_Database_Eloquent_Factories_HasFactory = MakeQN("Illuminate", "Database", "Eloquent", "Factories", "HasFactory");
    internal static readonly QualifiedName s_Illuminate_Database_Migrations_Migration = MakeQN("Illuminate", "Database", "Migrations", "Migration");
    /// <summary>
    /// Prefix for conventional factory names: App\Models\Blog\Post maps to
    /// Database\Factories\Blog\PostFactory.
    /// </summary>
    static readonly Name[] s_namespace_Database_Factories = { new("Database"), new("Factories") };

    /// <summary>
    /// Case-insensitive map from cast keywords to PHP type names. Keywords not listed here pass
    /// through TranslateCastToColumnType unchanged, for example "integer" stays "integer".
    /// </summary>
    static readonly Dictionary<string, string> s_attribute_casting = new(StringComparer.OrdinalIgnoreCase)
    {
        ["hashed"] = "string",
        ["datetime"] = s_Illuminate_Support_Carbon.ToFQNString(),
        ["immutable_datetime"] = s_Illuminate_Support_Carbon.ToFQNString(),
        ["collection"] = s_Illuminate_Support_Collection.ToFQNString(),
        ["object"] = "stdclass"
    };

    /// <summary>
    /// Always yields the fixed relative folder "resources", whatever the services instance;
    /// ResolveViewPaths combines it with each project root for the fallback views folder.
    /// </summary>
    public static string resource_path(this ILaravelFramework services) => "resources";

    /// <summary>
    /// Finds the project root by walking up from the element's file. For
    /// /srv/app/resources/views/a.php it checks /srv/app/resources/views, then /srv/app/resources,
    /// then /srv/app, and stops at the first folder holding composer.json, package.json or artisan.
    /// </summary>
    static bool TryResolveRootPath(ILangElement expr, out string? rootPath)
    {
        if (expr.TryResolveFilePath(out var filename))
        {
            // find non-empty laravel folder
            var folderPath = filename.AsSpan().TrimFileScheme();
            // At most 16 parent folders are checked, and the walk stops once the directory text is
            // one character or shorter, as with a bare root.
            const int MAX_COUNT = 16;
            for (var i = 0; i < MAX_COUNT && (folderPath = folderPath.GetDirectoryName()).Length > 1; i++)
            {
                var folder = folderPath.ToString();
                if (File.Exists(Path.Combine(folder, "composer.json")) ||
                    File.Exists(Path.Combine(folder, "package.json")) ||
                    File.Exists(Path.Combine(folder, "artisan")))
                {
                    rootPath = folderPath.ToString();
                    return true;
                }
            }
        }

        // On failure rootPath holds the trimmed file name, not a directory;
        // TryResolveFullLaravelPath only uses rootPath when true is returned.
        rootPath = filename.TrimFileScheme();
        return false;
    }

    /// <summary>
    /// Combines the project root with the relative path and normalizes it with Path.GetFullPath.
    /// Any exception, such as from invalid path characters, is swallowed, so fullpath stays null
    /// and false is returned.
    /// </summary>
    public static bool TryResolveFullLaravelPath(this ILangElement element, string relative, out string? fullpath)
    {
        fullpath = null;
        try
        {
            fullpath = TryResolveRootPath(element, out var projpath)
                ? Path.GetFullPath(Path.Combine(projpath, relative))
                : null;
        }
        catch
        {
        }

        return fullpath != null;
    }

    /// <summary>
    /// Only three expression forms yield a relative path: a constant string, a concatenation of two
    /// operands that both evaluate to strings, or resource_path('x'). Every other form returns
    /// false without touching the file system.
    /// </summary>
    public static bool TryResolveFullLaravelPath(this IExpression expression, out string? fullpath)
    {
        fullpath = null;

        // resolve relative path

        string? relativepath = null;
        if (expression.GetValue() is string strpath)
        {
            relativepath = strpath;
        }
        else if (expression is IBinaryExpression binary && binary.Operation == Operations.Concat)
        {
            // Only when both operands evaluate to strings; if either side is not constant, no path
            // is produced.
            if (binary.Left.GetValue() is string leftpath && binary.Right.GetValue() is string rightpath)
            {
                relativepath = leftpath + rightpath;
            }
        }
        else if (expression.IsFunctionCall(s_resource_path, out var @params) &&
                 @params.GetParamExpr(0, "path").GetValue() is string respath)
        {
            try
            {
                // Leading and trailing slashes are trimmed before combining, so
                // resource_path('/views/') gives resources/views. Path.Combine exceptions leave
                // relativepath null.
                relativepath = Path.Combine("resources", respath.Trim('/'));
            }
            catch
            {
            }
        }

        // resolve fullpath

        return relativepath != null && TryResolveFullLaravelPath(expression, relativepath, out fullpath);
    }

    /// <summary>
    /// Gets paths (fullpath, namespace) for views.
    /// </summary>
    /// <param name="services"></param>
    /// <param name="project"></param>
    /// <param name="hints"></param>
    public static void ResolveViewPaths(this ILaravelFramework services, IProject project, List<KeyValuePair<string?, string?>> hints)
    {
        #region view.paths

        // Each item of the view.paths config array that resolves to a full path is added with a
        // null namespace. Nested arrays and unresolvable items are skipped.
        if (services.TryGetConfigValue(_view_paths, out var value))
        {
            if (value is IArrayExpression ax)
            {
                foreach (var x in ax.Items)
                {
                    if (x.Value != null && x.Value is not ArrayEx && TryResolveFullLaravelPath(x.Value, out var fullpath))
                    {
                        hints.Add(new(null, fullpath));
                    }
                }
            }
        }

        #endregion

        #region Paths

        // Registered view paths are added with their namespaces every time, after the config
        // entries.
        foreach (var x in services.Paths)
        {
            hints.Add(new(x.Namespace, x.FullPath));
        }

        #endregion


        #region Try With Root Directory

        // The fallback runs only when the list is still empty. Entries already in the list the
        // caller passed also count, so a non-empty input list skips the root-directory fallback.
        if (hints.Count == 0)
        {
            foreach (var rootDirectory in project!.ProjectRootDirectories(true))
            {
                // Adds one <root>/resources/views entry per project root directory, with the file
                // scheme trimmed from the root.
                hints.Add(new(null, Path.Combine(PathUtils.TrimFileScheme(rootDirectory), services.resource_path(), "views")));
            }
        }

        #endregion
    }

    /// <summary>
    /// Always yields the fixed relative path framework/views and returns true.
    /// </summary>
    public static bool TryResolveViewCompiledPath(this ILaravelFramework services, IProject? project, out string path)
    {
        path = "framework/views";
        return true;
    }

    /// <summary>
    /// True for a bare View name with no namespace, for Illuminate\Support\Facades\View, or for
    /// Illuminate\View\Factory. Foo\View gives false because it has a namespace that is not the
    /// facade's.
    /// </summary>
    public static bool IsViewClass(this QualifiedName qn)
    {
        var name = qn.Name;
        if (name.Equals(s_Illuminate_Support_Facades_View.Name))
        {
            return qn.Namespaces.Length == 0 || qn.Equals(s_Illuminate_Support_Facades_View);
        }

        if (qn.Equals(s_Illuminate_View_Factory))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Looks for a UseFactory attribute whose first argument is X::class naming a type, and returns
    /// X. For merged classes it searches each part in turn; on failure factoryQN is left as
    /// default.
    /// </summary>
    static bool HasUseFactoryAttribute(ITableType tnode, out QualifiedName factoryQN)
    {
        if (tnode is INodeWithElement nodeWithElement)
        {
            var attrs = nodeWithElement.Element.GetAttributes();
            if (SemanticUtils.HasAttribute(attrs, s_Illuminate_Database_Eloquent_Attributes_UseFactory, out var factoryAttribute))
            {
                if (factoryAttribute.CallSignature.GetParamExpr(0).IsClassConstUse(out var typeArg) &&
                    typeArg is INamedTypeRef named)
                {
                    factoryQN = named.ClassName;
                    return true;
                }
                
            }
        }
        else if (tnode is MergedClass mclass)
        {
            for (var i = 0; i < mclass.Nodes.Count; i++)
            {
                // Skipping the node itself keeps the recursion from looping if a merged class
                // lists itself among its parts.
                if (!ReferenceEquals(mclass.Nodes[i], tnode) && HasUseFactoryAttribute(mclass.Nodes[i], out factoryQN))
                {
                    return true;
                }
            }
        }

        factoryQN = default;
        return false;
    }

    /// <summary>
    /// Builds the mask for Illuminate\Database\Eloquent\Builder with the model mask as its single
    /// type argument, e.g. Builder&lt;Post&gt;.
    /// </summary>
    public static TypeRefMask GetBuilderTypeMask(ITypeRefContext ctx, ITypeContext types, ICallSiteContext? binding, TypeRefMask tModelTypeMask)
    {
        return ctx.GetTypeMask(s_Illuminate_Database_Eloquent_Builder, types, binding, new[] { tModelTypeMask });
    }

    /// <summary>
    /// Translates Laravel attribute casting definition to database table column type.
    /// https://laravel.com/docs/10.x/eloquent-mutators#attribute-casting
    /// </summary>
    internal static string? TranslateCastToColumnType(INodesCollection tables, string castTo)
    {
        // Empty or null casts yield null before any lookup.
        if (string.IsNullOrEmpty(castTo)) return null;

        if (s_attribute_casting.TryGetValue(castTo, out string? result))
            return result;
        else
        {
            // Handles "type:args" casts. "datetime:Y-m-d" splits to "datetime", which maps to the
            // Carbon class. A leading colon (index 0) is not treated as a separator.
            var indexOfColon = castTo.IndexOf(':');
            if (indexOfColon > 0)
            {
                var castType = castTo.Remove(indexOfColon);

                if (s_attribute_casting.TryGetValue(castType, out result))
                    return result;

                // "encrypted:array" recurses on "array", which has no table entry, colon or
                // backslash, so "array" is returned.
                if (castType == "encrypted")
                    return TranslateCastToColumnType(tables, castTo.Substring(indexOfColon + 1)); // recursive

                // Other prefixed casts drop their arguments: "decimal:2" continues as "decimal".
                castTo = castType;
            }

            // A backslash marks a class-based cast. The caster's get return type is used first;
            // failing that, castUsing's declared CastsAttributes<T> return gives T.
            if (castTo.IndexOf('\\') >= 0)
            {
                var castType = QualifiedName.Parse(castTo, true);

                var getMethod = tables.GetClass(castType)?.GetMethod(s_get);
                if (getMethod != null)
                {
                    var tcontext = new TypeRefContext();
                    var actx = new AnalysisContext();
                    // Each class-based cast gets a fresh type context and analysis context, and no
                    // call-site binding is given.
                    var returnType = getMethod.GetReturnType(tcontext, null, ref actx);

                    if (!returnType.IsVoidOrAnyType)
                        return tcontext.ToString(returnType, false, fqnType: TypeRefContext.QualifiedNameToStringType.FQN);
                }

                // `public static function castUsing(array $arguments): CastsAttributes` ?
                var castUsingMethod = tables.GetClass(castType)?.GetMethod(new Name("castUsing"));
                if (castUsingMethod != null)
                {
                    var tcontext = new TypeRefContext();
                    var actx = new AnalysisContext();
                    var returnType = castUsingMethod.GetReturnType(tcontext, null, ref actx);

                    // When castUsing exists but its return type is not an object or not
                    // CastsAttributes with a type argument, the result is null rather than the
                    // cast text.
                    if (!returnType.IsVoidOrAnyType && tcontext.IsObject(returnType))
                    {
                        foreach (var t in tcontext.GetObjectTypes(returnType))
                        {
                            // class ExampleCaster implements CastsAttributes
                            if (t.QualifiedName == s_Illuminate_Contracts_Database_Eloquent_CastsAttributes &&
                                t.TypeArguments.Length >= 1)
                            {
                                return tcontext.ToString(t.TypeArguments[0]);
                            }
                        }
                    }

                    return null;
                }
            }

            // Reached for plain keywords and for class casts lacking both get and castUsing, so
            // the cast string is returned as written, without its arguments.
            return castTo;
        }
    }

    /// <summary>
    /// A UseFactory attribute wins. Otherwise a model under App\Models gets a conventional factory
    /// name; any other model gets a default QualifiedName, whose empty name callers test for.
    /// </summary>
    internal static QualifiedName ResolveModelFactory(ITables tables, QualifiedName modelQN)
    {
        QualifiedName factoryQN;

        if (HasUseFactoryAttribute(tables.GetClass(modelQN)!, out factoryQN))
        {
            // [UseFactory(DatabaseFactory::class)]
        }
        else if (modelQN.StartsWith(s_App_Models) && modelQN.Namespaces.Length >= 2)
        {
            // Drops the first two namespace segments (App, Models) and keeps the rest, so
            // App\Models\Blog\Post becomes Database\Factories\Blog\PostFactory.
            factoryQN = new QualifiedName(new Name(modelQN.Name.Value + "Factory"),
                ArrayUtils<Name>.Concat(s_namespace_Database_Factories.AsSpan(), modelQN.Namespaces.AsSpan(2)));
        }

        return factoryQN;
    }

    /// <summary>
    /// Returns the model's $table field value only when its initializer is a string literal; a
    /// missing class, missing field or any other initializer gives null.
    /// </summary>
    static string? ExplicitModelTableName(TypeDecl? modelClass)
    {
        if (modelClass != null && modelClass.LookupField(new Name("table")) is
            {
                InitialValue: StringLiteral { Value: var table_name }
            })
        {
            return table_name;
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// Snake-cases the short class name and appends "s" unless it already ends in "s": Post gives
    /// posts, while Address stays address.
    /// </summary>
    static string DefaultModelTableName(QualifiedName modelQN)
    {
        var result = modelQN.Name.Value.ToSnakeCase();
        if (result.Length != 0 && result[result.Length - 1] != 's')
        {
            result = result + "s";
        }
        return result;
    }

    public static IReadOnlyList<(string Property, string PropertyType)> ResolveModelProperties(INodesCollection tables, QualifiedName modelQN, bool nothingIfItHasPhpDocProperty = false)
    {
        if (tables is null) throw new ArgumentNullException(nameof(tables));

        var tableName = DefaultModelTableName(modelQN);
        // The as-cast gives null when tables does not implement ILaravelFramework.
        var services = tables as ILaravelFramework;
        var modelClass = tables.GetClass(modelQN); // AST of the model class to look for attributes

            // Class has its own PhpDoc
        if (modelClass != null)
        {
            var fromPhpDoc = ResolveModelPropertiesFromPhpDoc(modelClass);
            if (fromPhpDoc != null && fromPhpDoc.Count != 0)
            {
                // With nothingIfItHasPhpDocProperty set, a model with @property tags yields an
                // empty list, so a caller can avoid adding properties already documented.
                return nothingIfItHasPhpDocProperty ? EmptyArray<(string Property, string PropertyType)>.Instance : fromPhpDoc;
            }
        }
        else
        {
            // custom model class has not been declared, just refer from based on snake_case using laravel framework
            if (services.TryGetModelAttributes(MakeQN(tableName), out var attributes) && attributes != null)
            {
                // For an undeclared class, attributes are looked up only by the default table
                // name: App\Models\Post is looked up as posts.
                return attributes;
            }
            else
            {
                return EmptyArray<(string Property, string PropertyType)>.Instance;
            }
        }
            
        // try annotated attributes of the model class

        var annotations = new ValueList<(string Property, string PropertyType)>();

        // Attributes keyed directly by the model's qualified name come first.
        if (services.TryGetModelAttributes(modelQN, out var tmp) && tmp != null)
            annotations.AddRange(tmp);

        // models factory
        //   [UseFactory(DatabaseFactory::class)]
        //   protected static string $factory = DatabaseFactory::class;
        var factoryqn = ResolveModelFactory(tables, modelQN);
        // Factory attributes are added only when a factory name was resolved and its attribute
        // list is non-empty.
        if (!string.IsNullOrEmpty(factoryqn.Name.Value) && services.TryGetModelAttributes(factoryqn, out tmp) && tmp != null && tmp.Count != 0)
        {
            annotations.AddRange(tmp);
        }

        // tableName
        var actualTableName = MergedClass.IsMerged(modelClass, out var mergedNodes)
                // modelClass might be SpecializedTableClass, we actually need AST info
            ? mergedNodes.OfType<INodeWithElement>().Select(n => ExplicitModelTableName(n.Element as TypeDecl)).FirstOrDefault()
            : ExplicitModelTableName(((modelClass as INodeWithElement)?.Element as TypeDecl));

        // Uses the explicit $table name when found, else the default snake-case name. For merged
        // classes the name comes from the first part that carries an element.
        if (services.TryGetModelAttributes(new QualifiedName(new Name(actualTableName ?? tableName)), out var additional) && additional != null)
        {
            annotations.AddRange(additional);
        }

        // Returns an array copy of the gathered entries, which may be empty.
        return annotations.ToArray();
    }

    static IReadOnlyList<(string Property, string PropertyType)>? ResolveModelPropertiesFromPhpDoc(ITableType tinfo)
    {
        var annotations = new ValueList<(string Property, string PropertyType)>();

        if (MergedClass.IsMerged(tinfo, out var nodes))
        {
            for (var i = 0; i < nodes.Count; i++)
            {
                var tmp = ResolveModelPropertiesFromPhpDoc(nodes[i]);
                if (tmp != null)
                    annotations.AddRange(tmp);
            }

            if (annotations.Count != 0)
                return annotations.AsReadOnly();
        }
        else if (tinfo is INodeWithDocBlock docNode)
        {
            foreach (var property in docNode.DocBlock.OfType<PropertyTag>())
                annotations.Add(new(property.Variable.Name.Value, property.TypeName));

            if (annotations.Count != 0)
                return annotations.AsReadOnly();
        }

        return null;
    }

    /// <summary>
    /// Decides whether a class or trait belongs to an Eloquent model. A direct Model base returns
    /// true without a lookup; otherwise the class reference graph is queried. With null tables,
    /// only that direct-base case can give true.
    /// </summary>
    public static bool IsEloquentModel(this ITables tables, QualifiedName fqn, QualifiedName baseclass, bool istrait)
    {
        if (baseclass == s_Illuminate_Database_Eloquent_Model) // speeding up
        {
            return true;
        }
        else if (tables != null)
        {
            var graph = ClassRefGraph.Get(tables);

            // is fqn subclass of Illuminate\Database\Eloquent\Model ?
            if (graph.IsSubclassOf(fqn, s_Illuminate_Database_Eloquent_Model))
            {
                return true;
            }

            // is trait used by models ?
            // Illuminate\Database\Eloquent\Concerns\HasAttributes
            // Illuminate\Database\Eloquent\Concerns\HasEvents
            // Illuminate\Database\Eloquent\Concerns\HasGlobalScopes
            // Illuminate\Database\Eloquent\Concerns\HasRelationships
            // Illuminate\Database\Eloquent\Concerns\HasTimestamps
            // Illuminate\Database\Eloquent\Concerns\HasUlids
            // Illuminate\Database\Eloquent\Concerns\HasUniqueStringIds
            // Illuminate\Database\Eloquent\Concerns\HasUuids
            // Illuminate\Database\Eloquent\Concerns\HasVersion4Uuids
            if (istrait)
            {
                // A trait counts as a model trait when any class using it is a subclass of Model.
                // This check needs tables to also implement ITypeInheritanceGraph; otherwise it is
                // skipped and false is returned.
                if (tables is ITypeInheritanceGraph cgraph)
                {
                    var users = cgraph.GetTraitUsers(fqn);
                    foreach (var tuser in users)
                    {
                        if (graph.IsSubclassOf(tuser.QualifiedName, s_Illuminate_Database_Eloquent_Model))
                        {
                            return true;
                        }
                    }
                }
            }
        }

        return false;
    }
}
