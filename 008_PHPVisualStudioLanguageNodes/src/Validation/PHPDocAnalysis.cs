/*
 * Validates PHPDoc blocks. AnalysePHPDoc walks a block's entries and runs independent checks on
 * each tag, sending every finding to an ICommonErrorObserver. Type-name text is parsed by
 * TypeNameParser, with the single TypeNameAnalysisHelper instance receiving the parser callbacks.
 * The helper's own overrides return default and exist only to report errors along the way.
 * Per-call state reaches the helper through TArgument, including the document span of the type
 * text, so that spans relative to that text can be moved into document coordinates. Unknown tags
 * are checked with GetTypoSuggestion, which looks in the lazily built KnownTypos table first.
 */
using System;
using System.Collections.Generic;
using System.Resources;
using Renvilia.PHP.Ast.DocBlock;
using CommonTag = Renvilia.PHP.DocComments.Tags.CommonTag;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Errors;
using ExtendsImplementsTag = Renvilia.PHP.DocComments.Tags.ExtendsImplementsTag;
using Span = Renvilia.PHP.Text.Span;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using ErrorInfo = Renvilia.PHP.ControlFlow.Analysis.Errors.ErrorInfo;
using ErrorSeverity = Renvilia.PHP.ControlFlow.Analysis.Errors.ErrorSeverity;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.DocComments;
using PHP.VisualStudio.Language.Nodes.Resources;
using Renvilia.PHP.DocComments.Parser;

namespace PHP.VisualStudio.Language.Nodes.Validation
{
    /// <summary>
    /// Performs analysis of PHPDocs.
    /// </summary>
    public static partial class PHPDocAnalysis
    {
        /// <summary>
        /// Error descriptor bound to ErrorGroup.PhpDoc; format strings come from the Texts
        /// resources, while the description and name resource managers are null.
        /// </summary>
        class PhpDocErrorInfo : ErrorInfo
        {
            public PhpDocErrorInfo(int id, string key, ErrorSeverity severity)
                : base(id, key, severity, ErrorGroup.PhpDoc)
            {
            }

            protected override ResourceManager DescriptionResourceManager => null;

            protected override ResourceManager FormatStringResourceManager => Texts.ResourceManager;

            protected override ResourceManager NameResourceManager => null;
        }

        public static class PhpDocErrors
        {
            /// <summary>
            /// The first three errors share the PHPDocTagUseInstead format and differ only by id;
            /// AnalysePHPDoc formats them with the misspelled tag and the suggested replacement.
            /// </summary>
            public readonly static ErrorInfo KnownTypo = new PhpDocErrorInfo(6501, nameof(Texts.PHPDocTagUseInstead), ErrorSeverity.Information);
            public readonly static ErrorInfo TypeUsedWithoutVar = new PhpDocErrorInfo(6502, nameof(Texts.PHPDocTagUseInstead), ErrorSeverity.Information);
            public readonly static ErrorInfo KnownTagTypo = new PhpDocErrorInfo(6503, nameof(Texts.PHPDocTagUseInstead), ErrorSeverity.Information);

            public readonly static ErrorInfo UnknownType = new PhpDocErrorInfo(6504, nameof(Texts.PHPDocTypeSuggestion), ErrorSeverity.Information);

            /// <summary>
            /// InvalidType defaults to Warning, but several call sites lower a specific report to
            /// Information with WithSeverity.
            /// </summary>
            public readonly static ErrorInfo InvalidType = new PhpDocErrorInfo(6505, nameof(Texts.PHPDocInvalidTypeUsed), ErrorSeverity.Warning);

            public readonly static ErrorInfo NotFullyQualifiedTypeName = new PhpDocErrorInfo(6506, nameof(Texts.PHPDocNotFullyQualifiedTypeName), ErrorSeverity.Information);

            public readonly static ErrorInfo MissingVariableName = new PhpDocErrorInfo(6507, nameof(Texts.MissingVariableName), ErrorSeverity.Warning);

            public readonly static ErrorInfo UnknownParameterName = new PhpDocErrorInfo(6508, nameof(Texts.UnknownParameterName), ErrorSeverity.Warning);

            public readonly static ErrorInfo InvalidExtendsImplementsType = new PhpDocErrorInfo(6509, nameof(Texts.InvalidExtendsImplementsType), ErrorSeverity.Warning);

            public readonly static ErrorInfo SuggestTagInstead = new PhpDocErrorInfo(6510, nameof(Texts.SuggestTagInstead), ErrorSeverity.Information);

            public readonly static ErrorInfo InvalidRequireExtendsImplementsContext = new PhpDocErrorInfo(6511, nameof(Texts.InvalidRequireExtendsImplementsContext), ErrorSeverity.Warning);

            public readonly static ErrorInfo MissingTypeName = new PhpDocErrorInfo(6512, nameof(Texts.MissingTypeName), ErrorSeverity.Warning);
        }

        #region Typos
        /// <summary>
        /// Backing field for KnownTypos; it stays null until the property is first read.
        /// </summary>
        static Dictionary<string, string> _knownTypos;
        internal static Dictionary<string, string> KnownTypos
        {
            get =>
                _knownTypos ?? (_knownTypos = new Dictionary<string, string>(16, StringComparer.OrdinalIgnoreCase)
                {
                    { "@type"           , "@var" },
                    { "@car"            , "@var" },
                    { "@fixme"          , "@todo" },
                    { "@parm"           , "@param" },
                    { "@depreacted"     , "@deprecated" },
                    { "@supress"        , "@suppress" },
                    { "@suppres"        , "@suppress" },
                    { "@supresswarnings", "@SuppressWarnings" },
                });
        }
        #endregion
        #region Helpers
        /// <summary>
        /// Helper data structure performing analysis over the type name.
        /// </summary>
        sealed class TypeNameAnalysisHelper : DefaultTypeNameFactory<int, TypeNameAnalysisHelper.TArgument>
        {
            /// <summary>
            /// Fully qualified names count only when the last segment starts with 'T' (for example
            /// "\TKey"), so that Type can match a backslash-prefixed template parameter and report
            /// it; simple non-reserved names always count, and other qualified names such as
            /// "Foo\Bar" never do.
            /// </summary>
            static bool CanBeTemplateTypeName(QualifiedName qname)
            {
                if (qname.IsFullyQualifiedName)
                {
                    return !qname.Name.IsEmpty() && qname.Name.Value[0] == 'T';
                }
                return qname.IsSimpleName && !qname.IsReservedClassName;
            }

            /// <summary>
            /// Checks <c>&#64;extends</c> and <c>&#64;implements</c> usages.
            /// </summary>
            static bool CheckInvalidExtendsImplements(TArgument arg, ExtendsImplementsTag etag, QualifiedNameRef qname)
            {
                // The check applies only when the doc block belongs to a type declaration;
                // otherwise nothing is reported and false is returned.
                if (!(arg.phpdoc.ContainingElement is TypeDecl type))
                {
                    return false;
                }

                // A name that matches the base class is valid; if the tag is not @extends (for
                // example @implements Base), only a tag suggestion is reported.
                if (type.BaseClass != null && type.BaseClass.ClassName == qname)
                {
                    if (!(etag is ExtendsTag))
                    {
                        arg.errors.OnError(PhpDocErrors.SuggestTagInstead.At(etag.NameSpan, "extends").WithSuggestion("@extends"));
                    }
                    return false;
                }

                foreach (var m in type.ImplementsList)
                {
                    if (m.ClassName == qname)
                    {
                        // A name found in the implements list is valid, but @extends is flagged
                        // unless the declaring type is an interface.
                        if (etag is ExtendsTag && !type.MemberAttributes.IsInterface())
                        {
                            arg.errors.OnError(PhpDocErrors.SuggestTagInstead.At(etag.NameSpan, "implements").WithSuggestion("@implements"));
                        }
                        return false;
                    }
                }

                // The name matches neither the base class nor an implemented type, so it is
                // reported and true is returned; the caller in Type ignores this value.
                arg.errors.OnError(PhpDocErrors.InvalidExtendsImplementsType.At(qname.Span, etag is ExtendsTag ? "extends" : "implements", qname.ToString()));
                return true;
            }

            /// <summary>
            /// Single shared instance with no per-call fields; all state for a parse travels in
            /// TArgument.
            /// </summary>
            public static readonly TypeNameAnalysisHelper s_instance = new TypeNameAnalysisHelper();
            TypeNameAnalysisHelper() { }

            /// <summary>
            /// Context for one parse: offset is the document span of the type-name text, and the
            /// spans the parser passes are relative to its start.
            /// </summary>
            public struct TArgument
            {
                public ICommonErrorObserver errors;
                public bool reportUnknownTypes;
                public IDocEntry entry;
                public IDocBlock phpdoc;
                public Span offset;
                public ClassRefGraph graph;
            }

            /// <summary>
            /// A nullable marker needs no check.
            /// </summary>
            public override int Nullable(TArgument arg, Span questionmark_span, int element) => default;

            public override int Type(TArgument arg, Span identifier_span, ReadOnlySpan<char> identifier, int[] arguments)
            {
                // Moves the span into document coordinates, for example offset start 100 with
                // identifier start 6 and length 5 gives 106..111.
                var span = new Span(arg.offset.Start + identifier_span.Start, identifier_span.Length);

                {
                    // resolve types
                    identifier = identifier.Trim();
                    // Whitespace-only identifiers have nothing to resolve.
                    if (identifier.IsEmpty)
                    {
                        return default;
                    }

                    // handle fully-qualified names without reporting them:
                    if (identifier[0] == '\\')
                    {
                        // A lone "\" or a backslash followed by a known type name such as "\int"
                        // is accepted without a report.
                        if (identifier.Length == 1 || PHPDoc.IsKnownType(identifier.Slice(1)))
                        {
                            return default; // ignore fully qualified known typenames
                        }
                    }
                    // known types already covered
                    else if (PHPDoc.IsKnownType(identifier))
                    {
                        return default;
                    }
                }

                // transname starts as the written name and is replaced below only for names that
                // are not fully qualified.
                var name = QualifiedName.Parse(identifier, false);
                var transname = name;

                if (name.IsReservedClassName)
                {
                    return default; // e.g. in &#64;var class-string<parent>
                }

                // type variable resolution
                {
                    // evaluate type parameter
                    if (CanBeTemplateTypeName(name))
                    {
                        // Looks up a template parameter declared on the containing element by its
                        // last segment; if one is found, the name is a type parameter, and a
                        // spelling such as "\TValue" gets an Information-level InvalidType
                        // suggesting "TValue".
                        if (TemplateTypeHelpers.TryGetTemplateVar(arg.phpdoc.ContainingElement, name.Name, out var declaredTemplateType))
                        {
                            // report mismatched fully qualified name use
                            if (name.IsFullyQualifiedName)
                            {
                                arg.errors.OnError(PhpDocErrors.InvalidType.At(span, identifier.ToString()).WithSeverity(ErrorSeverity.Information).WithSuggestion(declaredTemplateType.Name.Value));
                            }

                            return default; // type param
                        }
                    }
                }

                // resolution of aliases => translate full name
                if (!name.IsFullyQualifiedName)
                {
                    // Relative names are resolved through the block's use-aliases and current
                    // namespace to get the name the graph is queried with.
                    var namingctx = arg.phpdoc.GetNamingContext();

                    // transname ~ translate
                    transname = QualifiedName.TranslateAlias(name, AliasKind.Type, namingctx.Aliases, namingctx.CurrentNamespace);
                }

                // Everything below depends on the class graph, so this flag turns all existence
                // reporting off.
                if (arg.reportUnknownTypes == false)
                {
                    return default;
                }

                // The type is not in the graph under its translated name.
                if (arg.graph[transname].Exists == false) // within defined aliases and current namespace
                {
                    // Ordinal comparisons mean only the exact lowercase spellings "callback" and
                    // "dynamic" get the callable and mixed suggestions; "Callback" falls through
                    // to the later cases.
                    if (identifier.Equals("callback".AsSpan(), StringComparison.Ordinal))
                    {
                        arg.errors.OnError(PhpDocErrors.UnknownType.At(span, "callback", "callable").WithSuggestion("callable"));    // use: callable
                    }
                    else if (identifier.Equals("dynamic".AsSpan(), StringComparison.Ordinal))
                    {
                        arg.errors.OnError(PhpDocErrors.UnknownType.At(span, "dynamic", PHPDoc.MixedTypeName).WithSuggestion(PHPDoc.MixedTypeName));         // use: mixed
                    }
                    else if (transname != name && arg.graph[name].Exists) // by fully qualified name
                    {
                        // type exists with other aliases
                        arg.errors.OnError(PhpDocErrors.NotFullyQualifiedTypeName.At(span, name.ToString()).WithSuggestion($"\\{name}"));   // try to fully qualify
                    }
                    else
                    {
                        // Generic unknown type: the name as written is wrapped in a
                        // TranslatedTypeRef holding the resolved name, with parent links set both
                        // ways and the outer ref anchored to the doc block before it is handed to
                        // UnknownTypeError.
                        var named_typeref = new ClassTypeRef(span, name);
                        var trans_typeref = new TranslatedTypeRef(span, transname, named_typeref) { ContainingElement = arg.phpdoc };
                        named_typeref.ContainingElement = trans_typeref;

                        var err = new UnknownTypeError(trans_typeref);

                        // handle case-errors
                        if (identifier.Equals("string".AsSpan(), StringComparison.OrdinalIgnoreCase))
                        {
                            // A case variant such as "String" that reached this point is given
                            // PHPDoc.String as its suggestion.
                            err.WithSuggestion(PHPDoc.String);    // use: string
                        }
                        arg.errors.OnError(err);
                    }
                }
                else
                {
                    // handle extends and implements
                    if (identifier_span.Start == 0 && arg.entry is ExtendsImplementsTag etag)
                    {
                        // Only the name at the very start of the type text is checked against the
                        // base class and implements list, for example "Base" in "@extends Base<T>"
                        // and not its type arguments.
                        CheckInvalidExtendsImplements(arg, etag, new QualifiedNameRef(span, transname));
                    }
                }

                return default;
            }

            /// <summary>
            /// For a condition whose subject starts with '$', for example "$value", checks that the
            /// name without '$' is a parameter of the function or method this block documents.
            /// </summary>
            public override int ConditionalReturn(TArgument arg, Span span, ConditionOperation<int> operation, bool? conditionResult, int @true, int @false)
            {
                if (operation.identifier.Length > 0 && operation.identifier[0] == '$')
                {
                    var paramName = operation.identifier.Slice(1);
                    var element = arg.phpdoc.ContainingElement;

                    // the PHPDoc has to belong to the containing function or method
                    var elementDoc = element != null ? element.GetPHPDoc() : null;
                    // Reference comparison: the check runs only when this block is the containing
                    // element's own doc block, so names are compared with the signature it
                    // documents.
                    if ((object)elementDoc != arg.phpdoc)
                    {
                        return default;
                    }

                    // Functions are tried first, then methods; any other element gives null
                    // parameters and nothing is reported.
                    var parameters = element is IFunctionDeclaration function
                        ? function.Signature.FormalParams
                        : (element as MethodDecl)?.Signature.FormalParams;

                    if (parameters != null)
                    {
                        // Ensure the parameter name exists
                        bool foundParam = false;
                        for (int i = 0; i < parameters.Length; i++)
                        {
                            var param = parameters[i];
                            // The comparison is case-sensitive, so "$Value" does not match a
                            // parameter named "value".
                            if (param != null &&
                                param.Name.Name.Value != null &&
                                param.Name.Name.Value.AsSpan().Equals(paramName, StringComparison.InvariantCulture))
                            {
                                foundParam = true;
                                break;
                            }
                        }
                        if (!foundParam)
                        {
                            // The span starts at the condition's start and covers the '$' as well,
                            // for example offset 40, span start 1 and "$val" give 41..45.
                            var tspan = new Span(arg.offset.Start + span.Start, operation.identifier.Length);
                            arg.errors.OnError(PhpDocErrors.UnknownParameterName.At(tspan, paramName.ToString()));
                        }
                    }
                }

                return default;
            }

            public override int Negation(TArgument arg, Span span, int element)
            {
                // Negation such as "!int" is reported at Information level in any common tag
                // except @assert, and then handled as the base factory does.
                if (arg.entry is CommonTag etag && !(etag is AssertTag))
                {
                    var tspan = new Span(arg.offset.Start + span.Start, span.Length);
                    arg.errors.OnError(PhpDocErrors.InvalidType.At(tspan, "!").WithSeverity(ErrorSeverity.Information));                //! => never
                }

                return base.Negation(arg, span, element);
            }
        }

        #endregion

        /// <summary>
        /// Analyzes PHPDoc and reports occuring errors.
        /// </summary>
        internal static void AnalysePHPDoc(ClassRefGraph graph, IDocBlock phpdoc, ICommonErrorObserver errors, bool reportUnknownTypes)
        {
            // The checks below are separate ifs, so one entry can trigger several of them, for
            // example a PropertyTag is also a TypeVarDescTag.
            DocBlockEntriesEnumerator<IDocEntry> entries = phpdoc.GetEnumerator();
            while (entries.MoveNext())
            {
                IDocEntry e = entries.Current;

                if (e is CommonTag commonTag)
                {
                    // Each common tag first runs its own Validate against the same observer.
                    commonTag.Validate(errors);
                }

                if (e is UnknownTag u)
                {
                    // The stored name has no '@', so it is added back before the keyword lookup;
                    // "@{" and "@}" are skipped.
                    string tagname = "@" + u.Name;
                    if (!Manual.PhpDocNodes.PHPDocKeywords.ContainsKey(tagname) && tagname != "@{" && tagname != "@}")
                    {
                        // A typo is reported only when a suggestion exists and the name is not a
                        // type alias; with no naming context the ?. result is null, which does not
                        // equal true, so the report still happens.
                        if (GetTypoSuggestion(tagname, out string suggestion) is ErrorInfo kind &&
                            phpdoc.GetNamingContext()?.TryGetAlias(new Name(u.Name), AliasKind.Type, out var _) != true)
                        {
                            // The span covers only the "@name" text, with its length taken from
                            // tagname.
                            errors.OnError(kind.At(new Span(u.Span.Start, tagname.Length), tagname, suggestion).WithSeverity(ErrorSeverity.Information).WithSuggestion(suggestion));
                        }
                    }
                }

                if (e is TypeVarDescTag tvar && tvar.TypeName != null) // PHPDoc
                {
                    // self-check fully qualified names?, check type var tags bounds like class-string<SomeClass>
                    if (tvar.TypeNameSpan.IsValid)
                    {
                        // The offset is TypeNameSpan, so the relative spans from the parser land
                        // on the type text inside the tag.
                        var helper = new TypeNameAnalysisHelper.TArgument()
                        {
                            errors = errors,
                            reportUnknownTypes = reportUnknownTypes,
                            phpdoc = phpdoc,
                            entry = tvar,
                            offset = tvar.TypeNameSpan,
                            graph = graph,
                        };

                        // The parse runs only for the helper's error reports; its result is
                        // discarded.
                        TypeNameParser.Parse(tvar.TypeName.AsSpan(), TypeNameAnalysisHelper.s_instance, helper, out _);

                        // report errors
                        if (tvar.TypeName == "void")
                        {
                            if (tvar is ParamTag || tvar is VarTag || tvar is StaticVarTag || tvar is PropertyTag)
                            {
                                errors.OnError(PhpDocErrors.InvalidType.At(tvar.TypeNameSpan, tvar.TypeName));
                            }
                        }

                        // Exact equality, so "null|int" on a parameter passes and only a bare
                        // "null" is reported.
                        if (e is ParamTag && tvar.TypeName == "null")
                        {
                            errors.OnError(PhpDocErrors.InvalidType.At(tvar.TypeNameSpan, tvar.TypeName));
                        }
                    }
                }
                
                // A @property tag without a $name is reported at the tag name.
                if (e is PropertyTag propTag && !propTag.Variable.HasValue)
                {
                    errors.OnError(PhpDocErrors.MissingVariableName.At(propTag.NameSpan));
                }

                // For an import-type tag, only the source class text is parsed, with
                // ImportedFromSpan as the offset.
                if (e is TypeImportTag typeImport && typeImport.IsImportType(out string importedName, out string importedFrom))
                {
                    var helper = new TypeNameAnalysisHelper.TArgument()
                    {
                        errors = errors,
                        reportUnknownTypes = reportUnknownTypes,
                        phpdoc = phpdoc,
                        entry = typeImport,
                        offset = typeImport.ImportedFromSpan,
                        graph = graph,
                    };

                    TypeNameParser.Parse(importedFrom.AsSpan(), TypeNameAnalysisHelper.s_instance, helper, out _);
                }

                if (e is DataProviderTag providerTag)
                {
                    // When the provider method cannot be resolved through the graph, an unknown
                    // function is reported with the type's qualified name as scope, except inside
                    // traits and interfaces.
                    if (phpdoc.LookupContainingElement<TypeDecl>() is TypeDecl type)
                    {
                        if (!ResolveDataProviderMethod(type, providerTag.FunctionName.Name, graph, out _, out _) &&
                            !type.MemberAttributes.IsTrait() && !type.MemberAttributes.IsInterface())
                        {
                            // report unknown static function:
                            errors.OnError(new UnknownFunctionError(new TranslatedQualifiedName(new QualifiedName(providerTag.FunctionName.Name), providerTag.FunctionName.Span), new[] { type.QualifiedName }));
                        }
                    }
                }
                
                if (e is RequireExtendsImplementsTag reiTag)
                {
                    // report bad location
                    if (phpdoc.ContainingElement is TypeDecl type)
                    {
                        // only an interface or a trait can require another type
                        if ((type.MemberAttributes & (PhpMemberAttributes.Interface | PhpMemberAttributes.Trait)) == 0)
                        {
                            // Neither the Interface flag nor the Trait flag is set, so the require
                            // tag sits on a plain class.
                            errors.OnError(PhpDocErrors.InvalidRequireExtendsImplementsContext.At(reiTag.NameSpan, reiTag.Name));
                        }

                        if (string.IsNullOrEmpty(reiTag.TypeName))
                        {
                            // The missing type name is reported separately from the location
                            // check; both checks run only when the block belongs to a type
                            // declaration.
                            errors.OnError(PhpDocErrors.MissingTypeName.At(reiTag.NameSpan, reiTag.Name));
                        }
                    }
                }
            }
        }

        internal static ErrorInfo GetTypoSuggestion(string tagname, out string suggestion)
        {
            if (!string.IsNullOrEmpty(tagname) && tagname[0] == '@')
            {
                if (KnownTypos.TryGetValue(tagname, out suggestion))
                {
                    return PhpDocErrors.KnownTypo;
                }

                string tag = tagname.Substring(1);

                if (PHPDoc.IsKnownType(tag))
                {
                    // The type is lowercased, so "@Int" also gives "@var int".
                    suggestion = $"@var {tag.ToLowerInvariant()}";
                    return PhpDocErrors.TypeUsedWithoutVar;
                }

                if (tagname.EndsWithOrdinal("s") && Manual.PhpDocNodes.PHPDocKeywords.ContainsKey(tagname.Remove(tagname.Length - 1)))
                {
                    suggestion = tagname.Remove(tagname.Length - 1);
                    return PhpDocErrors.KnownTagTypo;
                }

                if (Manual.PhpDocNodes.PHPDocKeywords.ContainsKey(tagname + "s"))
                {
                    suggestion = tagname + "s";
                    return PhpDocErrors.KnownTagTypo;
                }
            }

            // Input that is null, empty or does not start with '@', or that matches nothing, gives
            // a null error and suggestion.
            suggestion = null;
            return null;
        }

        /// <summary>
        /// Finds the data provider method <paramref name="name"/> in the type, its base types, traits or mixins.
        /// </summary>
        static bool ResolveDataProviderMethod(TypeDecl type, Name name, ClassRefGraph graph, out ClassRefNode typeNode, out ITableFunction method)
        {
            // Returns true only when the type exists in the graph and GetMethod yields a member;
            // otherwise method is null.
            typeNode = graph[type.QualifiedName];
            method = typeNode.Exists ? typeNode.GetMethod(name, false, graph).Member : null;
            return method != null;
        }
    }
}
