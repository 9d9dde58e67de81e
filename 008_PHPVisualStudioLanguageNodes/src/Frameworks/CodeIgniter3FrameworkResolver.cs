/*
 * Adds CodeIgniter 3 knowledge to the PHP analysis. The resolver creates a CI3Framework for a
 * project, together with the class names CI_Loader and CI_Controller. CI3Framework types calls
 * such as load_class, DB, model and get_instance for the control-flow analysis. It also offers
 * completion strings for the first argument of $this->load->model and $this->load->view. It
 * publishes one synthetic CI_Controller class, whose fields come from a FieldsCache filled by
 * scanning autoload.php, CodeIgniter.php and load->model/library calls. The cache, the fake type
 * node and its fake field nodes share the per-project field table; the fields resolve their
 * declared names into type masks through the project's tables.
 */
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.ControlFlow.Nodes;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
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
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Project;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PHP.VisualStudio.Language.Nodes.Frameworks
{
    /// <summary>
    /// An implementation of <see cref="IPhpFrameworkResolver"/> which looks up symbols
    /// used by CodeIgniter 3 framework.
    /// </summary>
    internal sealed partial class CodeIgniter3FrameworkResolver : IPhpFrameworkResolver
    {
        /// <summary>
        /// <see cref="IPhpFramework"/> for PHP CodeIgniter 3.x.
        /// </summary>
        private sealed partial class CI3Framework : BasePhpFramework, ICfgAnalysisExtension, IExpectedArgumentsProvider, IReference, INodesCollection, ITables
        {
            /// <summary>
            /// The underlying referenced project.
            /// </summary>
            readonly IProject _project;

            /// <summary>
            /// Fields cached per framework not per type.
            /// Nothing here is 100% correct and is a kind of approximation.
            /// </summary>
            readonly FieldsCache _fieldcache;

            /// <summary>
            /// Fake type analogous to <c>CI_Controller</c>.
            /// </summary>
            readonly FakeCITypeNode _fake_ci_controller;

            /// <summary>
            /// Creates new instance of <see cref="CI3Framework"/>.
            /// </summary>
            /// <param name="project">The parent project.</param>
            public CI3Framework(IProject project)
            {
                // A null project is rejected at once, so every later member may read _project
                // without a check.
                _project = project ?? throw new ArgumentNullException(nameof(project));

                // Only a project that is also an IProjectContainer gets the field cache and the
                // synthetic controller. For any other project both fields stay null, so Types is
                // empty, GetClass returns null and Dispose has nothing to release.
                if (project is IProjectContainer container)
                {
                    _fieldcache = new FieldsCache(container);
                    // The synthetic class takes the real CI_Controller name and reads its fields
                    // from the shared cache.
                    _fake_ci_controller = new FakeCITypeNode(s_CI_Controller, _fieldcache);
                }
            }

            // ITables
            public int Version => _project.Version << 1;

            // ICfgAnalysisExtension
            bool ICfgAnalysisExtension.TryAnalyseFunction(LocalsState state, ClassRefGraph graph, IRoutine routine, ClassRefNode callingClass, QualifiedName fqn, CallSignature callsignature, ref TypeRefMask tmask)
            {
                // All masks built below come from this context, so they are valid in the state
                // being analysed.
                var ctx = state.TypeRefContext;

                // A null calling class means a global function call. Otherwise the call is a
                // method on callingClass.
                if (callingClass == null)
                {
                    // load_class('Name') is typed as class CI_Name from the class graph. For
                    // example, load_class('Router') yields CI_Router. A non-literal first argument
                    // leaves calledclass null and the method falls through to false.
                    if (fqn == s_load_class)
                    {
                        var argclass = callsignature.Parameters.GetParamExpr(0, "class");
                        var argdirectory = callsignature.Parameters.GetParamExpr(1, "directory");

                        //
                        var calledclass = argclass is StringLiteral classname ? graph[new QualifiedName(new Name(CI_prefix + classname.Value))] : null;
                        // The prefixed class has to exist in the graph; otherwise the mask stays
                        // untouched and no result is claimed.
                        if (calledclass != null && calledclass.Exists)
                        {
                            // The class type is combined with the incoming mask by MergeMixedAware
                            // instead of a plain OR.
                            tmask = ctx.MergeMixedAware(tmask, ctx.GetTypeMask(calledclass.QualifiedName, routine));
                            return true;
                        }
                    }
                    else if (fqn == s_DB)
                    {
                        // DB() is typed as CI_DB_driver whatever its arguments are.
                        tmask = ctx.MergeMixedAware(tmask, ctx.GetTypeMask(s_CI_DB_driver, routine)); // default
                        return true;
                    }
                }
                else
                {
                    // A method named model called on CI_Loader is typed as returning CI_Loader,
                    // added to the existing mask with OR.
                    if (fqn.Name == s_model && callingClass.QualifiedName == s_CI_Loader)
                    {
                        tmask |= ctx.GetTypeMask(s_CI_Loader, routine);
                        return true;
                    }

                    // get_instance called from a subclass of CI_Controller gets the calling
                    // class's own type. Inside Welcome extends CI_Controller it yields Welcome,
                    // not the base class.
                    if (fqn.Name == s_get_instance && graph.IsSubclassOf(callingClass.QualifiedName, s_CI_Controller))
                    {
                        tmask |= ctx.GetTypeMask(callingClass.QualifiedName, routine);
                        return true;
                    }
                }

                // Returning false leaves the call to the regular analysis or to other extensions.
                return false;
            }
            bool ICfgAnalysisExtension.TryGetArrayItemType(TypeRefContext ctx, ClassRefGraph graph, ITypeContext types, ClassRefNode type, Expression index, ref TypeRefMask tmask)
            {
                // This framework adds nothing to array item typing; the mask is never changed.
                return false;
            }
            bool ICfgAnalysisExtension.TryGetExpectedLambdaType(TypeRefContext ctx, Renvilia.PHP.ControlFlow.TypeRef.IFunctionCallContext call, int pindex, ref TypeRefMask tmask)
            {
                // No expected closure types are supplied; the mask stays as passed.
                return false;
            }

            // IExpectedArgumentsProvider
            IReadOnlyList<IExpression> IExpectedArgumentsProvider.GetExpectedArguments(IRoutine currentRoutine, ITableFunction function, ExpectedArgumentPlace arg, IExpression firstArgument, ICallSiteContext binding)
            {
                // Suggestions from either branch below are gathered here and returned as an array.
                var result = default(ValueList<IExpression>);

                //
                // create list of strings and CI class names
                //
                IExpression CreateItem(string strvalue, string summary, INodeSpan span)
                {
                    // Each suggestion is a string literal with an invalid span. The summary is
                    // attached as a property, and so is the declaration span when it is known.
                    var fn = StringLiteral.Create(Span.Invalid, strvalue);
                    fn.SetProperty(summary);
                    if (span != null)
                    {
                        fn.SetProperty(span);
                    }

                    return fn;
                }

                // The file of the routine being edited supplies the project whose types and files
                // are searched.
                var file = currentRoutine.GetFileInfo();

                //
                // CI3:
                // - $this->load->model("...")
                // - $this->load->view("...")
                //
                if (function is ITableTypeMember m && m.MemberOf == s_CI_Loader)    // $this->load->...
                {
                    // Only the first argument of load->model gets class suggestions.
                    if (function.QualifiedName.Name == s_model && arg.ArgumentIndex == 0)
                    {
                        // Suggestions are offered inside single quotes, inside double quotes or
                        // with no quote yet typed.
                        if (arg.At == ExpectedArgumentPlace.ArgumentPlace.Within_Quote_q ||
                            arg.At == ExpectedArgumentPlace.ArgumentPlace.Within_Quote_d ||
                            arg.At == ExpectedArgumentPlace.ArgumentPlace.Within_No_Quote)
                        {
                            // Every type in the project is examined; no index by base class is
                            // used.
                            foreach (var type in file.Project.Types)
                            {
                                // A candidate must be a non-namespaced, concrete class assignable
                                // to CI_Model.
                                if (type.QualifiedName.IsSimpleName &&
                                    !type.IsAbstract &&
                                    type.IsClass &&
                                    file.Project.GetClassRefGraph().IsAssignableFrom(s_CI_Model, type.QualifiedName))
                                {
                                    // CI_Model itself passes the assignability test but is not
                                    // offered.
                                    if (type.QualifiedName == s_CI_Model)
                                    {
                                        continue;
                                    }

                                    // A class not found under a models folder is suggested by its
                                    // bare name.
                                    var prefix = "";

                                    // check whether the class is defined under "models" folder -> add folderpath/ prefix
                                    if (type.TryGetFilePath(out var path))
                                    {
                                        var models = "models";
                                        // The loop repeats while another "models" segment remains,
                                        // so the prefix reflects the path after the last such
                                        // segment. For application/models/shop/Cart_model.php the
                                        // cut leaves shop/Cart_model.php, the directory is "shop"
                                        // and the suggestion becomes "shop/Cart_model".
                                        while (true)
                                        {
                                            var models_index = PathUtils.IndexOfPathSegment(path.AsSpan(), models.AsSpan(), StringComparison.Ordinal);
                                            if (models_index < 0)
                                            {
                                                break;
                                            }

                                            // The +1 skips the separator that follows the "models"
                                            // segment.
                                            path = path.Substring(models_index + models.Length + 1);
                                            // The directory of a file directly under "models" is
                                            // empty, so such classes get no prefix.
                                            var dir = PathUtils.GetDirectoryName(path.AsSpan()).ToString();
                                            prefix = dir.Length != 0 ? dir + "/" : "";
                                        }
                                    }

                                    // The suggestion text is the folder prefix plus the class
                                    // name, with the type's summary and declaration span attached.
                                    result.Add(CreateItem(prefix + type.QualifiedName.Name.Value, type.Summary, type.TryGetNodeSpan(out var span) ? span : null));
                                }
                            }

                            // Returning here means the view branch is never reached for a model
                            // call.
                            return result.ToArray();
                        }
                    }

                    // View names are suggested only inside single quotes for the first argument.
                    if (function.QualifiedName.Name == s_view && arg.ArgumentIndex == 0 && arg.At == ExpectedArgumentPlace.ArgumentPlace.Within_Quote_q)
                    {
                        // lookup "application" directory
                        var basename = "application";
                        // If the current file's path has no "application" segment, basepath stays
                        // null and no view suggestions are produced.
                        string basepath = null;

                        // A leading file scheme is removed so the segments are plain path parts.
                        var pathspan = file.FileName.AsSpan().TrimFileScheme();
                        var segments = pathspan.EnumerateSegments().GetEnumerator();
                        // Each match of "application" overwrites basepath, so the last one wins.
                        // For /site/application/controllers/Home.php the result is
                        // /site/application/views.
                        while (segments.MoveTo(basename.AsSpan()))
                        {
                            basepath = pathspan.Slice(0, segments.CurrentSpan.End).ToString() + "/views";
                        }

                        if (basepath != null)
                        {
                            // find files in basepath
                            foreach (var f in file.Project.Files)
                            {
                                // Project files below the views folder are matched
                                // case-insensitively, and the relative part of the path is kept.
                                if (basepath.AsSpan().IsSubPath(f.FileName.AsSpan(), out var relativespan, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    // The extension is dropped and backslashes become forward
                                    // slashes, so views\blog\post.php is suggested as "blog/post".
                                    // The span points at the view file's syntax tree.
                                    result.Add(CreateItem(relativespan.TrimExtension().ToString().Replace('\\', '/'), null, NodeSpanFactory.CreateSpanRef(f.Ast, Span.Invalid)));
                                }
                            }
                        }
                    }
                }

                // Reached after a view lookup or when no branch applied. In the latter case
                // nothing has been added.
                return result.ToArray();
            }

            void IExpectedArgumentsProvider.CollectBasePaths(IFileInfo currentFile, ISet<string> result, string basePathType)
            {
                // nothing to do
            }

            // IReference
            public IReference[] References => EmptyArray<IReference>.Instance;

            // INodesCollection
            public IEnumerable<IFunctionNode> Functions => EmptyArray<IFunctionNode>.Instance;
            /// <summary>
            /// The synthetic controller is the only type this table exposes, and only for container
            /// projects.
            /// </summary>
            public IEnumerable<ITypeNode> Types => _fake_ci_controller != null ? new[] { _fake_ci_controller } : EmptyArray<ITypeNode>.Instance;
            public IEnumerable<IConstantNode> Constants => EmptyArray<IConstantNode>.Instance;
            public IEnumerable<IVariableNode> GlobalVars => EmptyArray<IVariableNode>.Instance;

            // ITables
            public ITableType GetClass(QualifiedName qname)
            {
                // Namespaced names are never matched here.
                if (qname.IsSimpleName)
                {
                    // The prefix test is a cheap filter; the name must still equal the synthetic
                    // controller's own name.
                    if (qname.Name.Value.StartsWith(CI_prefix, StringComparison.OrdinalIgnoreCase) && _fake_ci_controller != null && qname == _fake_ci_controller.QualifiedName)
                    {
                        return _fake_ci_controller;
                    }
                }

                return null;
            }
            /// <summary>
            /// The framework declares no functions, constants, globals or files of its own, so each
            /// of these lookups returns null.
            /// </summary>
            public ITableFunction GetFunction(QualifiedName qname) => null;
            public ITableConstant GetConstant(QualifiedName qname) => null;
            public ITableVar GetGlobalVar(VariableName name) => null;
            public IFileInfo GetFile(string fname) => null;

            public void Dispose()
            {
                // The cache exists only for container projects, hence the null-conditional call.
                _fieldcache?.Dispose();
            }

            /// <summary>
            /// Minimal metadata about a dynamically loaded CI field.
            /// </summary>
            private struct CI_FieldType
            {
                /// <summary>
                /// The field name, used as the cache key.
                /// </summary>
                public VariableName Name;

                /// <summary>
                /// Candidate class names for the field. Null when the field was recorded without a
                /// type.
                /// </summary>
                public Name[] Types;

                public CI_FieldType(string name, Name type)
                {
                    Name = new VariableName(name);
                    // An empty type name is stored as null Types rather than as an array holding
                    // an empty name.
                    Types = type.IsEmpty() ? null : new[] { type };
                }

                /// <summary>
                /// Merges all cached entries that share one field name. The name comes from the
                /// first entry, so the list must not be empty, and every entry's Types are
                /// concatenated, with null treated as none. Two files loading "cart" as Cart_model
                /// and as Basket give Types [Cart_model, Basket].
                /// </summary>
                public static CI_FieldType From(IReadOnlyList<CI_FieldType> nodes)
                {
                    var type = default(ValueList<Name>);

                    for (int i = 0; i < nodes.Count; i++)
                    {
                        type.AddRange(nodes[i].Types ?? EmptyArray<Name>.Instance);
                    }

                    return new CI_FieldType { Name = nodes[0].Name, Types = type.ToArray() };
                }
            }

            /// <summary>
            /// Manages cache for each entry <see cref="CI_FieldType"/>.
            /// </summary>
            private sealed class FieldsCache : ProjectTablesCache<CI_FieldType, VariableName>
            {
                public FieldsCache(IProjectContainer project) : base(project)
                {
                }

                /// <summary>
                /// Entries are keyed by field name; entries with the same name from different files
                /// are combined through MergeNodes.
                /// </summary>
                protected override VariableName GetKey(CI_FieldType node) => node.Name;

                /// <summary>
                /// Extracts field entries from one file. Which rules apply depends on whether the
                /// path ends in application/config/autoload.php, in system/core/CodeIgniter.php, or
                /// neither.
                /// </summary>
                protected override CI_FieldType[] GetNodes(IFileInfo node)
                {
                    var result = default(ValueList<CI_FieldType>);

                    //
                    // fields in `application/config/autoload.php`
                    //
                    if (node.FileName.AsSpan().EndsWithPath("application/config/autoload.php".AsSpan()))
                    {
                        // Every assignment in the file's scope is inspected for the
                        // $autoload['...'] = array(...) pattern.
                        var elements = node.Ast.ElementsInScope<IAssignmentEx>();

                        foreach (var ass in elements)
                        {
                            if (ass.Target is ItemUse iu &&
                                iu.Array.IsLocalVarUse("autoload"))
                            {
                                if (ass.RValue is ArrayEx arrEx)
                                {
                                    // In autoload's model list, an unkeyed item 'Foo_model'
                                    // becomes field foo_model of type Foo_model. A keyed item
                                    // 'Foo_model' => 'foo' becomes field foo of type Foo_model.
                                    if (iu.Index.IsStringLiteral("model"))
                                    {
                                        foreach (var item in arrEx.Items)
                                        {
                                            if (item.Index == null && item.Value.IsStringLiteral(out var modelArg))
                                            {
                                                var qname = QualifiedName.Parse(modelArg, true);
                                                // Parsing with namespace separators keeps only the
                                                // last name part. The field name is that part in
                                                // lower case.
                                                result.Add(new CI_FieldType(qname.Name.Value.ToLowerInvariant(), qname.Name));
                                            }
                                            else if (item.Index.IsStringLiteral(out modelArg) && item.Value.IsStringLiteral(out var nameArg))
                                            {
                                                var qname = QualifiedName.Parse(modelArg, nsSeparatorSupport: true);
                                                result.Add(new CI_FieldType(nameArg, qname.Name));
                                            }
                                        }
                                    }
                                    else if (iu.Index.IsStringLiteral("libraries"))
                                    {
                                        // Library items are handled by TryParseLibrary; for
                                        // example, 'email' becomes field email of class CI_email.
                                        foreach (var item in arrEx.Items)
                                        {
                                            if (item.Index == null && TryParseLibrary(item.Value, null, out var @class, out var objectName) ||
                                                item.Index != null && TryParseLibrary(item.Index, item.Value, out @class, out objectName))
                                            {
                                                result.Add(new CI_FieldType(objectName, @class));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    //
                    // fields in `system/core/CodeIgniter.php`
                    //
                    else if (node.FileName.AsSpan().EndsWithPath("system/core/CodeIgniter.php".AsSpan()))
                    {
                        // $instance =& load_class($method, $class, $param);
                        var elements = node.Ast.ElementsOfType<DirectFcnCall>(
                            e => e is DirectFcnCall fcn && fcn.IsMemberOf == null && fcn.FullName.OriginalName == s_load_class ? fcn : null);

                        // Each load_class call whose class argument is a literal adds a core
                        // field. load_class('Router', 'core') becomes field router of type
                        // CI_Router.
                        foreach (var fcn in elements)
                        {
                            if (fcn.CallSignature.Parameters.GetParamExpr(0, "class").IsStringLiteral(out var value))
                            {
                                var fullname = CI_prefix + value;
                                result.Add(new CI_FieldType(value.ToLowerInvariant(), new Name(fullname)));
                            }
                        }
                    }
                    else
                    {
                        // In every other file, only method calls on a load property that is itself
                        // a member access, such as $this->load->..., are collected.
                        var elements = node.Ast.ElementsOfType<DirectFcnCall>(
                            e => e is DirectFcnCall fcn && fcn.IsMemberOf is DirectVarUse v && v.IsMemberOf != null && v.VarName.Equals("load") ? fcn : null);

                        foreach (var fcn in elements)
                        {
                            if (fcn.SimpleName.Equals("model"))
                            {
                                if (fcn.CallSignature.Parameters.GetParamExpr(0, "model").IsStringLiteral(out var modelArg))
                                {
                                    // Any folder path before the last '/' is dropped, so
                                    // 'shop/Cart_model' records type Cart_model.
                                    modelArg = modelArg.Substring(modelArg.LastIndexOf('/') + 1);
                                    // Without a non-empty literal second argument, the field is
                                    // named after the model exactly as written. Unlike autoload
                                    // entries, this name is not lowercased.
                                    if (!fcn.CallSignature.Parameters.GetParamExpr(1, "name").IsStringLiteral(out var nameArg) || string.IsNullOrEmpty(nameArg))
                                    {
                                        nameArg = modelArg;
                                    }
                                    result.Add(new CI_FieldType(nameArg, new Name(modelArg)));
                                }
                            }
                            else if (fcn.SimpleName.Equals("library"))
                            {
                                var library_expr = fcn.CallSignature.Parameters.GetParamExpr(0, "library");

                                // A literal "database" is skipped; db, dbutil and dbforge are
                                // supplied as fixed fields by FakeCITypeNode.
                                if (library_expr.IsStringLiteral(out var strLibrary) && strLibrary != "database")
                                {
                                    // The third argument of library() is the object name used as
                                    // the field name.
                                    var class_name_expr = fcn.CallSignature.Parameters.GetParamExpr(2, "object_name");
                                    if (TryParseLibrary(library_expr, class_name_expr, out var @class, out var objectName))
                                    {
                                        result.Add(new CI_FieldType(objectName, @class));
                                    }
                                }
                                else if (library_expr is IArrayExpression arrayLibrary)
                                {
                                    foreach (var item in arrayLibrary.Items)
                                    {
                                        if (item.Index == null && TryParseLibrary(item.Value, null, out var @class, out var objectName) ||
                                            item.Index != null && TryParseLibrary(item.Index, item.Value, out @class, out objectName))
                                        {
                                            result.Add(new CI_FieldType(objectName, @class));
                                        }
                                    }
                                }
                            }
                        }
                    }

                    return result.ToArray();
                }

                protected override CI_FieldType MergeNodes(IReadOnlyList<CI_FieldType> nodes)
                {
                    // Entries sharing a key are combined by CI_FieldType.From.
                    return CI_FieldType.From(nodes);
                }

                /// <summary>
                /// Helper testing whether given expression specifies load of some library.
                /// </summary>
                internal static bool TryParseLibrary(IExpression library_expr, IExpression class_name_expr, out Name @class, out string object_name)
                {
                    if (class_name_expr == null && library_expr.IsStringLiteral(out var strValue))
                    {
                        var qname = QualifiedName.Parse(strValue, nsSeparatorSupport: true);
                        @class = new Name(CI_prefix + qname.Name.Value);
                        object_name = qname.Name.Value.ToLowerInvariant();

                        return true;
                    }

                    if (library_expr.IsStringLiteral(out var strName) && class_name_expr.IsStringLiteral(out object_name))
                    {
                        var qname = QualifiedName.Parse(strName, nsSeparatorSupport: true);
                        @class = new Name(CI_prefix + qname.Name.Value);

                        return true;
                    }

                    // On failure the outputs are reset so callers never see partial values.
                    @class = default;
                    object_name = null;
                    return false;
                }
            }

            /// <summary>
            /// Represents fake <see cref="IFieldNode"/> instance.
            /// </summary>
            private partial class FakeCIFieldNode : IFieldNode
            {
                private readonly CI_FieldType _entry;

                /// <summary>
                /// The tables are null for the fixed db fields, which turns off the alias lookup in
                /// GetExpectedType.
                /// </summary>
                private readonly ITables _tables; // can be null

                public FakeCIFieldNode(ITables tables, CI_FieldType entry)
                {
                    _tables = tables;
                    _entry = entry;
                }

                /// <summary>
                /// A field counts as typed only when at least one candidate class name was
                /// recorded.
                /// </summary>
                public bool HasTypeHint => _entry.Types != null && _entry.Types.Length != 0;

                public PhpMemberAttributes MemberAttributes => default;

                public string Name => _entry.Name.Value;

                public Name MemberName => new Name(Name);

                /// <summary>
                /// Every synthetic field reports CI_Controller as its owner, whichever file it came
                /// from.
                /// </summary>
                public QualifiedName MemberOf => s_CI_Controller;

                public string VariableKeyword => "dynamic";

                public string InitialValue => null;

                public string Summary => null;

                public NodeKind Kind => NodeKind.Field;

                /// <summary>
                /// Builds an OR of the masks of all candidate names. The binding and declared
                /// arguments are not read.
                /// </summary>
                public TypeRefMask GetExpectedType(ITypeRefContext ctx, ICallSiteContext binding, bool declared = false)
                {
                    var types = _entry.Types;
                    if (types != null && types.Length != 0)
                    {
                        TypeRefMask tmask = 0UL;

                        for (int i = 0; i < types.Length; i++)
                        {
                            var name = types[i];

                            // aliased types testing:

                            if (name.Value != null &&
                                name.Value.StartsWith(CI_prefix, StringComparison.Ordinal) &&
                                _tables != null)
                            {
                                // A CI_-prefixed name is first looked up as written and then
                                // without the prefix. If only Email exists, CI_Email resolves to
                                // Email, and that class's name is used for the mask.
                                var type =
                                    _tables.GetClass(new QualifiedName(name)) ??
                                    _tables.GetClass(new QualifiedName(new Name(name.Value.Substring(CI_prefix.Length))));

                                if (type != null)
                                {
                                    name = type.QualifiedName.Name;
                                }
                            }

                            // retrieve context mask:

                            tmask |= ctx.GetTypeMask(new QualifiedName(name), types: TypeContextExtensions.EmptyTypeContext);
                        }

                        return tmask;
                    }

                    // A field without recorded types yields a mask with every bit set.
                    return ulong.MaxValue;
                }
            }

            /// <summary>
            /// Represents fake <see cref="ITypeNode"/> instance.
            /// Can be used in many case where only <see cref="ITypeNode.Fields"/> are inspected.
            /// </summary>
            private class FakeCITypeNode : ITypeNode
            {
                private readonly FieldsCache _fields;

                /// <summary>
                /// These three fields are always present and take no tables, so their CI_ names are
                /// used as written.
                /// </summary>
                private readonly FakeCIFieldNode _fake_dbutil = new FakeCIFieldNode(null, new CI_FieldType("dbutil", new Name("CI_DB_utility")));
                private readonly FakeCIFieldNode _fake_dbforge = new FakeCIFieldNode(null, new CI_FieldType("dbforge", new Name("CI_DB_forge")));
                private readonly FakeCIFieldNode _fake_db = new FakeCIFieldNode(null, new CI_FieldType("db", new Name("CI_DB_driver")));

                public FakeCITypeNode(QualifiedName fqn, FieldsCache fields)
                {
                    QualifiedName = fqn;
                    _fields = fields ?? throw new ArgumentNullException(nameof(fields));
                }

                public bool IsClass => true;

                public IEnumerable<IMethodNode> Methods => EmptyArray<IMethodNode>.Instance;

                public IEnumerable<IFieldNode> Fields
                {
                    get
                    {
                        // A new list is built on every read: cached fields first, then the three
                        // fixed db fields.
                        var fields = new List<IFieldNode>();

                        foreach (var @field in _fields.EnumerateNodes())
                        {
                            fields.Add(new FakeCIFieldNode(_fields.Project, @field));
                        }

                        fields.Add(_fake_dbutil);
                        fields.Add(_fake_dbforge);
                        fields.Add(_fake_db);

                        return fields;
                    }
                }

                public IEnumerable<IConstantNode> Constants => EmptyArray<IConstantNode>.Instance;

                public QualifiedNameSpec BaseClassName => QualifiedNameSpec.Empty;

                public QualifiedNameSpec[] Implements => EmptyArray<QualifiedNameSpec>.Instance;

                public bool IsFinal => false;

                public bool IsInterface => false;

                public bool IsEnum => false;

                public bool IsTrait => false;

                public bool IsAbstract => false;

                public bool IsAnonymous => false;

                public TypeAliasRef[] TypeArguments => TypeAliasRef.EmptyArray;

                public string Summary => null;

                public NodeKind Kind => NodeKind.ClassDecl;

                public string Name => QualifiedName.ToString();

                public QualifiedName QualifiedName { get; }

                public ITableConstant GetConstant(VariableName name) => null;

                public ITableVar GetField(VariableName name)
                {
                    // A lookup miss shows up as an entry with an empty name, so cached entries
                    // take precedence and the fixed db fields are only the fallback.
                    var entry = _fields.GetNode(name);
                    if (!string.IsNullOrEmpty(entry.Name.Value))
                    {
                        return new FakeCIFieldNode(_fields.Project, entry);
                    }

                    if (name.Equals(_fake_db.Name))
                    {
                        return _fake_db;
                    }

                    if (name.Equals(_fake_dbutil.Name))
                    {
                        return _fake_dbutil;
                    }

                    if (name.Equals(_fake_dbforge.Name))
                    {
                        return _fake_dbforge;
                    }

                    // Unknown names give null, the same as for a real class without that property.
                    return null;
                }

                public ITableFunction GetMethod(Name name, HashSet<QualifiedName> visited = null) => null;

                /// <summary>
                /// The synthetic class has no parent, so its parent mask is empty.
                /// </summary>
                public TypeRefMask GetParentTypeRef(ITypeRefContext ctx) => 0UL;

                /// <summary>
                /// The class itself serves as the type context for its own mask.
                /// </summary>
                public TypeRefMask GetSelfTypeRef(ITypeRefContext ctx) => ctx.GetTypeMask(QualifiedName, types: this);

                public bool TryGetTypeArgument(ITypeRefContext ctx, Name name, ICallSiteContext binding, out TypeRefMask tmask)
                {
                    // The class has no type arguments, so the output mask is empty and the lookup
                    // fails.
                    tmask = 0UL;
                    return false;
                }
            }
        }

        #region CI names

        /// <summary>
        /// Framework class and function names that the analysis and completion code compares
        /// against.
        /// </summary>
        public static readonly QualifiedName s_CI_Loader = new QualifiedName(new Name("CI_Loader"));              // class
        public static readonly QualifiedName s_CI_Controller = new QualifiedName(new Name("CI_Controller"));      // class
        public static readonly QualifiedName s_CI_Model = new QualifiedName(new Name("CI_Model"));                // class
        public static readonly QualifiedName s_CI_DB_driver = new QualifiedName(new Name("CI_DB_driver"));        // abstract class
        public static readonly QualifiedName s_load_class = new QualifiedName(new Name("load_class"));            // function
        public static readonly QualifiedName s_DB = new QualifiedName(new Name("DB"));                            // function

        /// <summary>
        /// A property, so each read creates a new Name.
        /// </summary>
        public static Name s_model => new Name("model");                                          // method
        public static Name s_view => new Name("view");                                            // method
        public static readonly Name s_get_instance = new Name("get_instance");                    // global function

        /// <summary>
        /// Prefix that CodeIgniter adds to core class names, prepended by load_class typing,
        /// library parsing and alias lookups.
        /// </summary>
        private static string CI_prefix = "CI_";

        #endregion

        #region IPhpFrameworkResolver

        public IProjectFrameworks ResolveFrameworks(IProject project)
        {
            // The factory builds a CI3Framework for each project. CI_Loader and CI_Controller are
            // handed to the enabler along with it.
            return new PhpFrameworkEnabler(
                "CodeIgniter 3",
                project,
                (p) => new CI3Framework(p),
                new[] { s_CI_Loader, s_CI_Controller });
        }

        #endregion
    }
}
