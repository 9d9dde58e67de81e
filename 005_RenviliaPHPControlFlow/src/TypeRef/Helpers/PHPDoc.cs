using System;
using System.Collections.Generic;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.DocComments.Parser;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.Text.Collections;

namespace Renvilia.PHP.ControlFlow.TypeRef.Helpers
{
    /// <summary>
    /// Maps PHPDoc type keywords to type masks and locates documentation tags by variable name or
    /// position. PHP's own type keywords are looked up ignoring case, as PHP does, so "Int" is int;
    /// the other names are ordinal, so "Number" stays a class name.
    /// </summary>
    public static class PHPDoc
    {
        /// <summary>
        /// Represents the separator of types in a PHPDoc type description.
        /// </summary>
        public const char TypeNamesSeparator = '|';
        /// <summary>
        /// Intersection of types separator.
        /// </summary>
        public const char IntersectionSeparator = '&';

        /// <summary>
        /// PHP keyword <c>string</c>.
        /// </summary>
        public static string String => "string";

        /// <summary>
        /// Represents the type named <c>never</c> that means the value doesn't exist.
        /// </summary>
        public static string NeverTypeName => "never";

        /// <summary>
        /// PHPDoc standard pseudo-type <c>mixed</c> - any type.
        /// </summary>
        public static string MixedTypeName => QualifiedName.Mixed.Name.Value;

        /// <summary>
        /// PHPDoc pseudo-type <c>array</c>.
        /// </summary>
        public static string ArrayTypeName => QualifiedName.Array.Name.Value;

        /// <summary>
        /// The separator of tyoe names in PHPDoc as a string.
        /// </summary>
        public static readonly string TypeNamesSeparatorString = TypeNamesSeparator.ToString();
        /// <summary>
        /// Intersection separator.
        /// </summary>
        public static string IntersectionSeparatorString = IntersectionSeparator.ToString();

        /// <summary>
        /// Type names separator in array.
        /// </summary>
        public static readonly char[] TypeNamesSeparatorArray = new char[] { TypeNamesSeparator };

        /// <summary>
        /// Known semantic PHPDoc type names. The value indicates a type mask constructtor of a given name.
        /// </summary>
        static readonly StringDictionary<TypeMaskGetter> s_knownTypes = new StringDictionary<TypeMaskGetter>(StringComparison.Ordinal)
        {
            { "int", StringComparison.OrdinalIgnoreCase, (ctx, targs) => ctx.GetIntTypeMask() },
            { "integer", (ctx, targs) => ctx.GetIntTypeMask() },
            { "number", (ctx, targs) => ctx.GetNumberTypeMask() },
            { "numeric", (ctx, targs) => ctx.GetNumberTypeMask() },
            { "string", StringComparison.OrdinalIgnoreCase, (ctx, targs) => ctx.GetStringTypeMask() },
            { "bool", StringComparison.OrdinalIgnoreCase, (ctx, targs) => ctx.GetBooleanTypeMask() },
            { "boolean", (ctx, targs) => ctx.GetBooleanTypeMask() },
            { "true", StringComparison.OrdinalIgnoreCase, (ctx, targs) => ctx.GetBooleanTypeMask() },
            { "false", StringComparison.OrdinalIgnoreCase, (ctx, targs) => ctx.GetBooleanTypeMask() },
            { "float", StringComparison.OrdinalIgnoreCase, (ctx, targs) => ctx.GetDoubleTypeMask() },
            { "double", (ctx, targs) => ctx.GetDoubleTypeMask() },
            { "array", StringComparison.OrdinalIgnoreCase, (ctx, targs) => ctx.GetArrayTypeMask(targs) },
            { "list", (ctx, targs) => ctx.GetArrayTypeMask(targs) },
            { "resource", (ctx, targs) => ctx.GetTypeMask(TypeRefContext.ResourceTypeRef) },
            { "null", StringComparison.OrdinalIgnoreCase, (ctx, targs) => ctx.GetNullTypeMask() },
            { "void", StringComparison.OrdinalIgnoreCase, (ctx,targs) => default },
            { NeverTypeName, StringComparison.OrdinalIgnoreCase, (ctx,targs) => default },
            { "none", (ctx,targs) => default },
            { "callable", StringComparison.OrdinalIgnoreCase, (ctx,targs) => ctx.GetTypeMask(TypeRefContext.CallableTypeRef) },
            { "callback", (ctx,targs) => ctx.GetTypeMask(TypeRefContext.CallableTypeRef) },
            { "iterable", StringComparison.OrdinalIgnoreCase, (ctx,targs) => ctx.GetTypeMask(NameUtils.SpecialNames.Traversable, TypeContextExtensions.EmptyTypeContext, binding: null, typeargs: targs).WithSubClasses | ctx.GetArrayTypeMask(targs) },
            { "object", StringComparison.OrdinalIgnoreCase, (ctx,targs) => ctx.GetTypeMask(TypeRefContext.ObjectTypeRef) },
        { MixedTypeName, StringComparison.OrdinalIgnoreCase, (ctx,targs) => TypeRefMask.AnyType },
            { "dynamic",(ctx,targs) => TypeRefMask.AnyType },
            { "positive-int",(ctx,targs) => ctx.GetIntTypeMask() },
            { "int<0, max>",(ctx,_) => ctx.GetIntTypeMask() },
            { "int-mask",(ctx,_) => ctx.GetIntTypeMask() },
            { "int-mask-of",(ctx,_) => ctx.GetIntTypeMask() },
            { "negative-int",(ctx,targs) => ctx.GetIntTypeMask() },
            { "non-negative-int",(ctx,targs) => ctx.GetIntTypeMask() },
            { "array-key",(ctx,targs) => ctx.GetIntTypeMask() | ctx.GetStringTypeMask() },
            { "non-empty-array",(ctx,targs) => ctx.GetArrayTypeMask(targs) },
            { "non-empty-list",(ctx,targs) => ctx.GetArrayTypeMask(targs) },
            { "key-of",(ctx,targs) => ctx.GetIntTypeMask() | ctx.GetStringTypeMask() },
            { "value-of",(ctx,targs) => TypeRefMask.AnyType },
            { "non-empty-string", (ctx,targs) => ctx.GetStringTypeMask() },
            { "empty-string",(ctx,targs) => ((TypeRefContext)ctx).GetEmptyStringTypeMask() },
            { "non-empty-lowercase-string",(ctx,targs) => ctx.GetStringTypeMask() },
            { "non-empty-mixed", (ctx,targs) => TypeRefMask.AnyType },
            { "lowercase-string", (ctx,targs) => ctx.GetStringTypeMask() },
            { "non-falsy-string", (ctx,targs) => ctx.GetStringTypeMask() },
            { "truthy-string", (ctx,targs) => ctx.GetStringTypeMask() },
            { "never-return", (ctx,targs) => default },
            { "callable-string", (ctx,targs) => ctx.GetTypeMask(new CallableStringTypeRef(targs.Length == 1 ? targs[0] : TypeRefMask.AnyType)) },
            { "class-string", (ctx,targs) => ctx.GetTypeMask(new ClassStringTypeRef(targs.Length == 1 ? targs[0] : TypeRefMask.AnyType)) },
            { "interface-string", (ctx,targs) => ctx.GetTypeMask(new InterfaceStringTypeRef(targs.Length == 1 ? targs[0] : TypeRefMask.AnyType)) },
            { "trait-string", (ctx,targs) => ctx.GetTypeMask(new TraitStringTypeRef(targs.Length == 1 ? targs[0] : TypeRefMask.AnyType)) },
            { "enum-string", (ctx,targs) => ctx.GetTypeMask(new EnumStringTypeRef(targs.Length == 1 ? targs[0] : TypeRefMask.AnyType)) },
            { "numeric-string", (ctx,targs) => ctx.GetStringTypeMask() },
            { "literal-string", (ctx,targs) => ctx.GetStringTypeMask() },
            { "scalar", (ctx,targs) => ctx.GetBooleanTypeMask() | ctx.GetIntTypeMask() | ctx.GetDoubleTypeMask() | ctx.GetStringTypeMask() },
            { "literal-int", (ctx,targs) => ctx.GetIntTypeMask() },
            { "pure-callable", (ctx,targs) => ctx.GetTypeMask(TypeRefContext.CallableTypeRef) },
            { "pure-Closure", (ctx,targs) => ctx.GetTypeMask(TypeRefContext.CallableTypeRef) },
            { "PHP_EOL", (ctx,targs) => ctx.GetStringTypeMask() },
        };

        /// <summary>
        /// Lists every keyword in the table except "callback". "callback" still resolves through
        /// TryGetKnownTypeMask and IsKnownType, but it is never enumerated.
        /// </summary>
        public static IEnumerable<string> KnownTypes
        {
            get
            {
                foreach (var t in s_knownTypes)
                    if (t.Key != "callback")
                        yield return t.Key;
            }
        }

        /// <summary>
        /// Gets value indicating the given string identifies a PHPDoc known alias type.
        /// </summary>
        public static bool IsKnownType(string tname) => tname != null && IsKnownType(tname.AsSpan());

        /// <summary>
        /// Gets value indicating the given string identifies a PHPDoc known alias type.
        /// </summary>
        public static bool IsKnownType(ReadOnlySpan<char> tname) => tname.Length >= 3 && tname.IndexOf('\\') < 0 && (s_knownTypes.TryGetValue(tname, out _) || IsStringType(tname));

        /// <summary>
        /// Resolves if the type name is actually a "string type" with some additional specification.
        /// </summary>
        static bool IsStringType(ReadOnlySpan<char> tname)
        {
            // LastIndexOf returns -1 when there is no dash, so start becomes 0 and the whole name is
            // compared. For example, "string" matches and "strings" does not. For
            // "non-empty-string", start is 10 and the slice is "string".
            int start = tname.LastIndexOf('-') + 1;
            return tname.Slice(start).Equals("string".AsSpan(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Attempts to resolve the type mask for the specified known type.
        /// </summary>
        public static bool TryGetKnownTypeMask(ITypeRefContext typeCtx, ReadOnlySpan<char> tname, TypeRefMask[] arguments, out TypeRefMask tmask)
        {
            // Names shorter than three characters, or containing a namespace backslash, are never
            // treated as known keywords. They fall through to the false result, so the caller
            // resolves them as class names.
            if (tname.Length >= 3 && tname.IndexOf('\\') < 0)
            {
                if (s_knownTypes.TryGetValue(tname, out var getter))
                {
                    // A null argument array is replaced with an empty one, so getters can read
                    // targs.Length without a null check. WithHintFlag marks the result as coming
                    // from a documentation hint rather than from inferred code.
                    tmask = getter(typeCtx, arguments ?? EmptyArray<TypeRefMask>.Instance).WithHintFlag;
                    return true;
                }
                else if (IsStringType(tname))
                {
                    tmask = typeCtx.GetStringTypeMask();
                    return true;
                }
            }

            tmask = default;
            return false;
        }

        #region GetTypeMask, DecodeTypeMaskNoEval, EncodeTypeMask, MergeTypeMasks

        /// <summary>
        /// Parses the PHPDoc type string given its type context and returns an equivalent type mask.
        /// </summary>
        /// <param name="typeCtx"><see cref="TypeRefContext"/>.</param>
        /// <param name="tname">Type(s) string.</param>
        /// <param name="naming">Optional. Current naming context.</param>
        /// <param name="types">Optional. Current type context.</param>
        /// <param name="binding">Optional. Late static binding.</param>
        /// <param name="fullyQualified">Identifier is already resorved to a fully qualified name. Used by TypeContext.</param>
        /// <returns>Type mask encoding the type specification given.</returns>
        public static TypeRefMask GetTypeMask(
            ITypeRefContext typeCtx,
            string tname, NamingContext naming, ITypeContext types, ICallSiteContext binding = null, bool fullyQualified = false)
            => GetTypeMask(typeCtx, tname.AsSpan(), naming, types, binding, fullyQualified);

        /// <summary>
        /// Parses the PHPDoc type string given its type context and returns an equivalent type mask.
        /// </summary>
        /// <param name="typeCtx"><see cref="TypeRefContext"/>.</param>
        /// <param name="tname">Type(s) string.</param>
        /// <param name="naming">Optional. Current naming context.</param>
        /// <param name="types">Optional. Current type context.</param>
        /// <param name="binding">Optional. Late static binding.</param>
        /// <param name="fullyQualified">Identifier is already resorved to a fully qualified name. Used by TypeContext.</param>
        /// <returns>Type mask encoding the type specification given.</returns>
        public static TypeRefMask GetTypeMask(
            ITypeRefContext typeCtx,
            ReadOnlySpan<char> tname, NamingContext naming, ITypeContext types, ICallSiteContext binding = null, bool fullyQualified = false)
            => TypeRefMaskParser.GetTypeMask(typeCtx, tname, naming, types, binding, fullyQualified);

        #endregion

        #region PHPDoc helpers

        /// <summary>
        /// Resolves the <paramref name="name"/> is equal to the <paramref name="ptag"/> variable name.
        /// </summary>
        public static bool VariableNameEquals(this TypeVarDescTag ptag, VariableName name)
        {
            // A VariableName without a value never matches, even against a tag whose variable is
            // also unnamed.
            return name.Value != null
                ? name == ptag.Variable.Name
                : false;
        }

        /// <summary>Resolves the <paramref name="name"/> is equal to the <paramref name="ptag"/> variable name.</summary>
        public static bool VariableNameEquals(this NameTag ptag, VariableName name) => ptag.HasVariableName(out VariableNameRef ptagname) && ptagname.Name == name;

        /// <summary>
        /// Finds parameter type tag (<c>@param</c>) from the list of <paramref name="phpdoc"/> elements. Or returns <c>null</c>.
        /// </summary>
        /// <param name="phpdoc">PHPDoc element to search the tag in. Can be <c>null</c>.</param>
        /// <param name="paramIndex">0-based index of the parameter. Used as a backup option in case the variable name is not gonna match in untyped languages.</param>
        /// <param name="paramName">Exact name of the parameter.</param>
        /// <returns><c>@param</c> tag or <c>null</c>.</returns>
        public static ParamTag GetParamTag(this IDocBlock phpdoc, int paramIndex, VariableName paramName)
        {
            ParamTag tag = null;

            // A tag with a variable name has to match the parameter name exactly.
            // A tag without a variable name is matched by its position among the other parameter tags.

            if (phpdoc != null)
            {
                // gindex counts every @param tag seen, named or not, so a positional match refers
                // to the tag's place among all parameter tags, not only the unnamed ones.
                int gindex = 0; // global counter of parameters used only if there is no better suitable match
                foreach (var tt in phpdoc)
                {
                    if (tt is ParamTag ptag)
                    {
                        // Name matching is used only when both the tag and the parameter carry a
                        // name. A named tag checked against an empty parameter name falls to the
                        // positional branch instead.
                        if (ptag.Variable.HasValue && !string.IsNullOrEmpty(paramName.Value))
                        {
                            // [Name] Variable match
                            if (ptag.VariableNameEquals(paramName))
                            {
                                tag = ptag;
                                // A tag whose name differs in length from "param" is a prefixed
                                // variant. It ends the search immediately. A plain @param name
                                // match is kept, but the loop continues in case a prefixed tag for
                                // the same parameter follows.
                                if (ptag.Name.Length != "param".Length) // a prefixed parameter tag takes precedence
                                    break;   // we are not going to find any better match
                            }
                        }
                        else
                        {
                            // [Index] Positional match
                            if (gindex == paramIndex && tag == null)
                                tag = ptag;
                        }

                        gindex++;
                    }
                }
            }

            // Returns null when phpdoc is null, when no tag matches, or when paramIndex is outside
            // the number of @param tags.
            return tag;
        }

        /// <summary>
        /// Finds the <c>@var</c> tag for specified variable name. Or returns <c>null</c> if not found.
        /// </summary>
        /// <param name="phpdoc">PHPDoc to search the tag in. Can be <c>null</c>.</param>
        /// <param name="varname">Variable name.</param>
        /// <returns><c>@var</c> description or <c>null</c>.</returns>
        public static TypeVarDescTag GetVarTag(IDocBlock phpdoc, VariableName varname)
        {
            if (phpdoc != null)
            {
                // Only @var tags with a matching variable name are returned. The first match in
                // document order wins.
                foreach (var vtag in phpdoc.OfType<VarTag>())
                {
                    if (vtag.VariableNameEquals(varname))
                        return vtag;
                }
            }

            return null;
        }

        /// <summary>
        /// Finds the <c>@global</c> tag for the specified variable name. Or returns <c>null</c> if not found.
        /// </summary>
        /// <param name="phpdoc">PHPDoc to search the tag in. Can be <c>null</c>.</param>
        /// <param name="varname">Variable name.</param>
        /// <returns><c>@global</c> description or <c>null</c>.</returns>
        public static TypeVarDescTag GetGlobalTag(this IDocBlock phpdoc, VariableName varname)
        {
            if (phpdoc != null)
            {
                GlobalTag prevgtag = null;
                foreach (var tt in phpdoc)
                {
                    if (tt is GlobalTag gtag)
                    {
                        // A @global tag without a variable is remembered. A following name tag can
                        // then supply the variable, and the earlier @global tag is the one
                        // returned.
                        if (gtag.Variable.HasValue == false)
                        {
                            // Each later unnamed @global tag replaces the remembered one, so a
                            // trailing name is paired with the nearest preceding @global.
                            prevgtag = gtag; // @global mixed $x, @global $x
                        }
                        else if (gtag.VariableNameEquals(varname))
                        {
                            return gtag;
                        }
                    }
                    else if (tt is NameTag ntag && prevgtag != null)
                    {
                        if (ntag.VariableNameEquals(varname))
                        {
                            return prevgtag;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The <c>@template</c> tags of the element's own doc block, in the order they are written.
        /// </summary>
        public static IEnumerable<TemplateTag> TemplateVars(IAstNode context)
        {
            foreach (var tag in context.GetPHPDoc().OfType<TemplateTag>())
            {
                yield return tag;
            }
        }

        public static ExtendsTag GetExtendsTag(IDocBlock phpdoc)
        {
            // Returns null when phpdoc is null. When there are several, the choice of @extends tag
            // is up to GetElementOfType.
            return phpdoc?.GetElementOfType<ExtendsTag>();
        }

        public static QualifiedNameSpec GetTraitUseSpec(this IDocBlock phpdoc, QualifiedName qn)
        {
            // Unlike the other lookups, phpdoc must not be null here.
            foreach (var utag in phpdoc.OfType<UseTag>())
            {
                var strtypes = utag.TypeName;

                if (!string.IsNullOrEmpty(strtypes))
                {
                    // A @use tag may list several names in one string. Each one is resolved
                    // against the doc block's naming context before it is compared with qn.
                    foreach (var tname in TypeNameParser.Split(strtypes))
                    {
                        // The naming context is taken again for every name, so resolution follows
                        // the namespace and aliases in scope for this doc block.
                        var elem = tname.MakeQualifiedNameSpec(phpdoc.GetNamingContext());
                        if (elem.QualifiedName == qn)
                            return elem;
                    }
                }
            }

            // When no @use tag names qn, a spec wrapping qn alone is returned instead of null, so
            // callers always get a value.
            return new QualifiedNameSpec(qn);
        }

        #endregion

        /// <summary>
        /// typeArgs are the generic arguments written after the keyword. They are never null when
        /// called from TryGetKnownTypeMask, and most getters ignore them.
        /// </summary>
        delegate TypeRefMask TypeMaskGetter(ITypeRefContext ctx, TypeRefMask[] typeArgs);
    }
}
