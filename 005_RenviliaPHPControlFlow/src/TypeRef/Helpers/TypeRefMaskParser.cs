/*
 * Turns PHPDoc-style type text into TypeRefMask values by acting as the factory that
 * TypeNameParser calls back for each construct it recognises: named types, callables, arrays,
 * structured arrays and objects, literals, unions, nullables, template lookups and conditional
 * return types. GetTypeMask is the only public entry point. It packs the contexts into a
 * TypeNameParserData, which is passed unchanged to every callback. Named types are tried as known
 * types, then as template parameters under a per-thread recursion guard, then through namespace
 * aliases. Conditions are evaluated against the current call's arguments, constants or template
 * bindings, and both branches are merged when the result stays unknown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.DocComments.Parser;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using Renvilia.Text;

namespace Renvilia.PHP.ControlFlow.TypeRef.Helpers
{
    /// <summary>
    /// Parses TypeNames into TypeRefMask instances.
    /// </summary>
    public class TypeRefMaskParser : ITypeNameFactory<TypeRefMask, TypeRefMaskParser.TypeNameParserData>
    {
        /// <summary>
        /// Per-parse arguments passed by value to every factory callback: the context that builds
        /// masks, the type and template scope, an optional call-site binder, optional naming for
        /// alias translation, and whether names without a leading backslash count as fully
        /// qualified.
        /// </summary>
        internal struct TypeNameParserData
        {
            public ITypeRefContext context;
            public ITypeContext types;
            public ICallSiteContext binding;
            public NamingContext naming;
            public bool fullyQualified;

            /// <summary>
            /// Finds a FunctionCallContext behind either the type scope or the binder, preferring
            /// the type scope; conditions can only be checked against concrete arguments when this
            /// succeeds.
            /// </summary>
            public bool TryGetFunctionCallContext(out FunctionCallContext obj)
            {
                return (obj = (types as FunctionCallContext) ?? (binding as FunctionCallContext)) != null;
            }
        }

        /// <summary>
        /// Single shared factory handed to the parser; the constructor is private, so every parse
        /// goes through this instance and its recursion set.
        /// </summary>
        static readonly TypeRefMaskParser s_instance = new TypeRefMaskParser();

        /// <summary>
        /// Per-thread set of template names currently being resolved. Type adds an entry before
        /// asking the binder or the type scope and removes it in finally, so a template that leads
        /// back to itself yields AnyType instead of recursing. Because the set is thread-local,
        /// parses on different threads never see each other's entries.
        /// </summary>
        readonly ThreadLocal<HashSet<PendingTypeResolve>> _recursionCheck = new ThreadLocal<HashSet<PendingTypeResolve>>(() =>
            new HashSet<PendingTypeResolve>(PendingTypeResolve.s_EqualityComparer));

        TypeRefMaskParser()
        {
        }

        /// <summary>
        /// Parses the given type name as a type mask in the given context, <paramref name="ctx"/>.
        /// </summary>
        /// <remarks>To parse a type name as <see cref="TypeRefMask"/> in a more managed context use <see cref="PHPDocEntities.ReturnType"/> or another type property instead.</remarks>
        /// <returns>When <paramref name="typename"/> could not be fully parsed, the returned value is <see cref="TypeRefMask.AnyType"/>.</returns>
        public static TypeRefMask GetTypeMask(ITypeRefContext ctx, ReadOnlySpan<char> typename, NamingContext naming, ITypeContext types, ICallSiteContext binding = null, bool fullyQualified = false)
        {
            // An empty name returns the default mask before the types argument is checked, so an
            // empty name with null types returns without throwing.
            if (typename.IsEmpty) return default;

            // The parser calls back into s_instance for each construct and combines the returned
            // masks; it returns false when the text cannot be parsed completely.
            if (TypeNameParser.Parse<TypeRefMask, TypeNameParserData>(
                typename,
                s_instance,
                new TypeNameParserData()
                {
                    context = ctx,
                    naming = naming,
                    types = types ?? throw new ArgumentNullException(nameof(types)),
                    binding = binding,
                    fullyQualified = fullyQualified,
                }, out var mask))
            {
                return mask;
            }

            // A partial or failed parse becomes AnyType rather than an empty mask, so callers
            // never get a too-narrow type from broken text.
            return TypeRefMask.AnyType;
        }

        /// <summary>
        /// Resolves a condition's identifier to a type through the active call. A '$name' that
        /// matches a declared parameter with an available argument expression gives that
        /// expression's type. Otherwise, a name without spaces or backslashes is tried as a
        /// template type bound at the call. The expression is set only in the parameter case and is
        /// later passed to the assignability check.
        /// </summary>
        static bool TryResolveIdentifier(ITypeRefContext ctx, FunctionCallContext fncall, ReadOnlySpan<char> identifier, out TypeRefMask tmask, out Syntax.Ast.IExpression expression)
        {
            if (!identifier.IsEmpty && identifier[0] == '$')
            {
                // Without argument expressions the '$' path is skipped, and the name, dollar sign
                // included, still reaches the template check below.
                if (fncall.Parameters != null)
                {
                    var paramName = identifier.Slice(1).ToString(); // without $;
                    if (fncall.Function.TryGetParamByName(paramName, out int index))
                    {
                        var paramExpr = fncall.Parameters.GetParamExpr(index, paramName); // Source or Evaluated
                        if (paramExpr != null)
                        {
                            expression = paramExpr;
                            tmask = paramExpr.TypeInfoValue;
                            return true;
                        }
                    }
                }
            }

            if (CanBeTemplateTypeName(identifier))
            {
                if (fncall.TryBindTemplateType(new Name(identifier.ToString()), ctx, out tmask))
                {
                    expression = null;
                    return true;
                }
            }

            tmask = default;
            expression = null;
            return false;
        }

        /// <summary>
        /// A fully qualified name counts as a possible template only when its last segment starts
        /// with 'T'. An unqualified name counts when it is a simple name and not a reserved class
        /// name.
        /// </summary>
        static bool CanBeTemplateTypeName(QualifiedName qname)
            => qname.IsFullyQualifiedName
                ? (qname.Name.IsEmpty() == false && qname.Name.Value[0] == 'T')
                : qname.IsSimpleName && !qname.IsReservedClassName;

        /// <summary>
        /// Any non-empty identifier without a space or backslash qualifies, so 'T', 'TValue' and
        /// '$x' pass while 'A\B' does not.
        /// </summary>
        static bool CanBeTemplateTypeName(ReadOnlySpan<char> identifier)
             => !identifier.IsEmpty && identifier.IndexOfAny(" \\".AsSpan()) < 0;

        /// <summary>
        /// Resolves a named type, with optional generic arguments, by trying several steps in a
        /// fixed order; the first step that succeeds wins.
        /// </summary>
        TypeRefMask ITypeNameFactory<TypeRefMask, TypeNameParserData>.Type(TypeNameParserData arg, Span span, ReadOnlySpan<char> identifier, TypeRefMask[] arguments)
        {
            if (PHPDoc.TryGetKnownTypeMask(arg.context, identifier, arguments, out var type))
            {
                return type;
            }

            // A leading backslash is stripped and the known-type lookup is retried, so '\X' gets
            // the same known-type handling as 'X'.
            if (identifier[0] == '\\' && PHPDoc.TryGetKnownTypeMask(arg.context, identifier.Slice(1), arguments, out type))
            {
                return type;
            }

            // arg.fullyQualified decides whether a name without a leading backslash is parsed as
            // already fully qualified, which also skips alias translation below.
            var qname = QualifiedName.Parse(identifier, arg.fullyQualified);

            // try TEMPLATE type
            if (CanBeTemplateTypeName(qname))
            {
                // This thread's guard set, shared by all nested Type calls on the stack.
                var recursionCheck = _recursionCheck.Value;

                // The key combines the name with the identity of the types scope, so the same name
                // in a different scope is not treated as recursion.
                var pending = PendingTypeResolve.Create(qname.Name, arg.types);

                // Add fails only when this thread is already resolving the same pair further up
                // the stack.
                if (!recursionCheck.Add(pending))
                {
                    // recursion;
                    return TypeRefMask.AnyType;
                }

                // The call-site binder is asked first and the enclosing type scope second; if
                // either leads back into this method for the same pair, the guard above returns
                // AnyType.
                try
                {
                    // resolve type by call-site binder
                    // or resolve unresolved template type
                    if (arg.binding != null && arg.binding.TryBindTemplateType(qname.Name, arg.context, out type))
                    {
                        // resolved by binder
                        return type;
                    }

                    // try resolve template type name:
                    if (arg.types.TryGetTypeArgument(arg.context, qname.Name, arg.binding, out type))
                    {
                        // inferred from binding
                        return type;
                    }
                }
                finally
                {
                    // The entry is removed on every exit, including returns and exceptions, so a
                    // later occurrence of the same name in the text is resolved normally.
                    recursionCheck.Remove(pending);
                }
            }

            // translate alias; if the identifier is not qualified; do not resolve if identifier is already fullyqualified:
            if (arg.naming != null && !qname.IsFullyQualifiedName && !qname.IsReservedClassName)
            {
                // Only names that are neither fully qualified nor reserved are translated through
                // the file's aliases and current namespace.
                qname = QualifiedName.TranslateAlias(qname, AliasKind.Type, arg.naming.Aliases, arg.naming.CurrentNamespace);
            }

            // An empty resolved name cannot be looked up, so it is treated as unknown.
            if (qname.Name.Value.Length == 0)
            {
                return TypeRefMask.AnyType;
            }

            // Default context handling
            return arg.context.GetTypeMask(qname, arg.types, arg.binding, arguments).WithSubClasses;
        }

        /// <summary>
        /// Handles callable types. The bare names ending in 'callable' or 'Closure' map to built-in
        /// masks only when the parser saw neither an argument list nor a return type. Any written
        /// signature becomes a LambdaTypeRef built from the argument and return masks.
        /// </summary>
        TypeRefMask ITypeNameFactory<TypeRefMask, TypeNameParserData>.Callable(TypeNameParserData arg, Span span, ReadOnlySpan<char> identifier, NameElementPair<TypeRefMask>[] arguments, TypeRefMask returns)
        {
            // Built-in callable and Closure types
            if (returns.IsUninitialized && arguments == null)
            {
                if (identifier.EndsWith("callable".AsSpan(), StringComparison.Ordinal))
                {
                    // callable|string|^array
                    return arg.context.GetTypeMask(TypeRefContext.CallableTypeRef);
                }

                if (identifier.EndsWith("Closure".AsSpan(), StringComparison.Ordinal))
                {
                    return arg.context.GetTypeMask(NameUtils.SpecialNames.Closure, arg.types);
                }

                // callable|\Closure
            }

            // Custom callable type (Signature)
            return arg.context.GetTypeMask(LambdaTypeRef.Create(arg.context, returns, default(TypeRefMask), arguments));
        }

        /// <summary>
        /// An uninitialized element mask means no element type was written, so a plain array mask
        /// is returned instead of an array of an empty type.
        /// </summary>
        TypeRefMask ITypeNameFactory<TypeRefMask, TypeNameParserData>.Array(TypeNameParserData arg, Span span, TypeRefMask element)
        {
            if (!element.IsUninitialized)
            {
                return arg.context.GetArrayTypeMask(element);
            }

            return arg.context.GetArrayTypeMask();
        }

        /// <summary>
        /// Keyed entries from the structured array syntax are passed as they are, and the context
        /// builds the structured array type from them.
        /// </summary>
        TypeRefMask ITypeNameFactory<TypeRefMask, TypeNameParserData>.StructuredArray(TypeNameParserData arg, Span span, NameElementPair<TypeRefMask>[] items)
        {
            return arg.context.GetArrayTypeMask(items);
        }

        TypeRefMask ITypeNameFactory<TypeRefMask, TypeNameParserData>.Object(TypeNameParserData arg, Span span, NameElementPair<TypeRefMask>[] items)
        {
            // A null or empty entry list means the bare object type. Otherwise each name and type
            // pair is copied into a key-value array for a StructuredObjectTypeRef.
            if (items == null || items.Length == 0)
            {
                // object
                return arg.context.GetObjectTypeMask();
            }
            else
            {
                var structobjitems = new KeyValuePair<TypeRefElementKey, TypeRefMask>[items.Length];
                for (int i = 0; i < items.Length; i++)
                {
                    structobjitems[i] = new KeyValuePair<TypeRefElementKey, TypeRefMask>(items[i].name, items[i].type);
                }

                // structured object
                return arg.context.GetTypeMask(new StructuredObjectTypeRef(structobjitems));
            }
        }

        /// <summary>
        /// Evaluates an 'is' (instance-of) condition against the current call. It returns null when
        /// the identifier cannot be resolved or its type is not known yet, true when every
        /// component type of the resolved mask is assignable to the condition, and false when none
        /// of them is.
        /// </summary>
        bool? EvaluateIsCondition(TypeNameParserData arg, ReadOnlySpan<char> identifier, Span identifier_span, TypeRefMask condition)
        {
            if (arg.TryGetFunctionCallContext(out var fncall) && TryResolveIdentifier(arg.context, fncall, identifier, out var tmask, out var expression))
            {
                // A void mask marks an argument whose type is not inferred yet; answering now
                // would commit to a branch before the type is known.
                if (tmask.IsVoid) // the expression type hasn't been analyzed yet
                {
                    return null;
                }

                // An argument typed only as mixed settles the check as true only when the
                // condition itself is mixed; anything else stays undecided.
                if (tmask.IsMixedOnly(arg.context)) // the expression type cannot be analyzed
                {
                    return condition.IsMixedOnly(arg.context) // logically, this should be either "mixed" or "I don't care" comparison... but just to be outspoken... mixed
                        ? true
                        : null;
                }

                // Two accumulators: istrue collects the component types that pass the check, and
                // isfalse collects those that fail it.
                var istrue = default(TypeRefMask);
                var isfalse = default(TypeRefMask);

                // the "is" condition might be duplicated twice in the parenthesised expression:
                // (is(string|int) && is(int|string)) -> here we can statically resolve the condition
                if (tmask.WithoutFlags == condition.WithoutFlags)
                {
                    // Identical masks, flags ignored, pass outright without testing each
                    // component.
                    istrue = tmask.WithoutFlags;
                }
                else
                {
                    // one of the type-refs might be true when checked with the provided @phpstan-type-assert condition
                    var types = ((TypeRefContext)arg.context).GetTypes(tmask).GetEnumerator();
                    // Each component type of the argument is tested on its own; IsAssignableFrom
                    // receives the call's template bindings by ref and may update them.
                    while (types.MoveNext())
                    {
                        if (TypeRefHelpers.IsAssignableFrom(arg.context, condition, types.CurrentMask, expression, fncall.Graph, ref fncall.TypeRefBinding))
                        {
                            istrue |= types.CurrentMask;
                        }
                        else
                        {
                            isfalse |= types.CurrentMask;
                        }
                    }
                }

                // set the result
                switch ((istrue != default(TypeRefMask) ? 1 : 0) | (isfalse != default(TypeRefMask) ? 2 : 0))
                {
                    // The switch value packs both accumulators into bits: 1 means only passing
                    // types, 2 only failing types, and 3 a mix. For example, the argument
                    // int|string with the condition int gives istrue=int and isfalse=string, so
                    // the value is 3 and the result stays null, which makes the caller merge both
                    // branches.
                    case 1: return true;    // condition for all types is true
                    case 2: return false;   // all of the types do not assign the `is`
                    default: break;         // unresolved values
                }
            }

            //
            return null;
        }

        /// <summary>
        /// Produces a concrete value for the left side of a comparison. This can be a '$name'
        /// parameter's argument value, a PHP_* version or OS constant computed from the
        /// environment, or the value of a global constant found in the call's tables. Names
        /// containing '::' are not resolved and return false.
        /// </summary>
        bool TryGetValue(FunctionCallContext fncall, ReadOnlySpan<char> identifier, out object value)
        {
            if (identifier[0] == '$')
            {
                var paramName = identifier.Slice(1).ToString(); // without $;
                if (fncall.Function.TryGetParamByName(paramName, out int index))
                {
                    // The value comes from the argument expression, so the method succeeds only
                    // for arguments whose value ExpressionValue can determine.
                    var expression = fncall.Parameters.GetParamExpr(index, paramName); // Source or Evaluated
                    return ExpressionValue.TryGetValue(expression, out value);
                }
            }
            else
            {
                // constant
                int constant = identifier.IndexOf("::".AsSpan(), StringComparison.Ordinal);
                if (constant < 0)
                {
                    if (identifier.StartsWith("PHP_".AsSpan()))
                    {
                        // Version constants are answered only when the environment reports PHP
                        // with a known runtime version; otherwise the name falls through to the
                        // constant table.
                        if (fncall.Environment.RuntimeVersion is Version phpVer && fncall.Environment.IsPhp)
                        {
                            // PHP_MAJOR_VERSION
                            if (identifier.EqualsOrdinal("PHP_MAJOR_VERSION") && phpVer.Major != 0)
                            {
                                // A major version of 0 is treated as no version, so the name falls
                                // through to the table lookup.
                                value = phpVer.Major;
                                return true;
                            }

                            // PHP_MINOR_VERSION
                            if (identifier.EqualsOrdinal("PHP_MINOR_VERSION") && phpVer.Major != 0)
                            {
                                value = phpVer.Minor;
                                return true;
                            }

                            // PHP_VERSION_ID                       
                            if (identifier.EqualsOrdinal("PHP_VERSION_ID") && phpVer.Major != 0)
                            {
                                // For example, version 8.1.3 gives 8*10000 + 1*100 + 3 = 80103; an
                                // unset build component of -1 is clamped to 0 by Math.Max.
                                value = phpVer.Major * 10000 + phpVer.Minor * 100 + Math.Max(0, phpVer.Build) % 10;
                                return true;
                            }

                            if (identifier.EqualsOrdinal("PHP_OS"))
                            {
                                // The value comes from the OS of the current process. An
                                // unrecognised OS leaves value null, so the method returns false.
                                value =
                                    System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows) ? "WINNT" :
                                    System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX) ? "OSX" :
                                    System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux) ? "Linux" :
                                    null;
                                return value != null;
                            }

                            if (identifier.EqualsOrdinal("PHP_OS_FAMILY")) // Windows, Darwin, Linux
                            {
                                value =
                                    System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows) ? "Windows" :
                                    System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX) ? "Darwin" :
                                    System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux) ? "Linux" :
                                    null;
                                return value != null;
                            }
                        }
                    }

                    // Other names are parsed as not fully qualified and looked up as global
                    // constants. A constant that is found but has no known value returns false.
                    var qname = QualifiedName.Parse(identifier, false);
                    var tconstant = fncall.Tables.GetConstant(qname);
                    if (tconstant != null)
                    {
                        return tconstant.TryGetValue(out value);
                    }
                }
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Parses the right-hand literal of a comparison: null, true and false in any case, a
        /// decimal int whose first character is a digit, or a single-quoted string with its quotes
        /// removed. For example, 'abc' gives abc and 42 gives 42, while -1, 4.5 and double-quoted
        /// text all return false.
        /// </summary>
        static bool TryParseValue(ReadOnlySpan<char> literal, out object value)
        {
            if (literal.Equals("null", StringComparison.OrdinalIgnoreCase))
            {
                value = null;
                return true;
            }
            if (literal.Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                value = ExpressionValue.TrueObj;
                return true;
            }
            if (literal.Equals("false", StringComparison.OrdinalIgnoreCase))
            {
                value = ExpressionValue.FalseObj;
                return true;
            }

            // number
            if (!literal.IsEmpty && char.IsNumber(literal[0]) && int.TryParse(literal.ToString(), out var intvalue))
            {
                value = intvalue;
                return true;
            }

            // 'literal'
            if (literal.Length >= 2 && literal[0] == '\'' && literal[literal.Length - 1] == literal[0])
            {
                value = literal.Slice(1, literal.Length - 2).ToString();
                return true;
            }

            //
            value = null;
            return false;
        }

        /// <summary>
        /// Turns a Compare result into the truth of the operator, where 0 means equal and a
        /// negative value means the left side is smaller. For example, comparing 8 with 7 gives a
        /// positive result, so '&gt;=' is true and '&lt;' is false.
        /// </summary>
        bool? ResolveOperation(ReadOnlySpan<char> @operator, int comparison)
        {
            if (@operator.EqualsOrdinal("=="))
            {
                return comparison == 0;
            }
            if (@operator.EqualsOrdinal("!="))
            {
                return comparison != 0;
            }

            if (@operator.EqualsOrdinal("<="))
            {
                return comparison <= 0;
            }
            if (@operator.EqualsOrdinal(">="))
            {
                return comparison >= 0;
            }

            if (@operator.EqualsOrdinal("<"))
            {
                return comparison < 0;
            }
            if (@operator.EqualsOrdinal(">"))
            {
                return comparison > 0;
            }

            return null; // unknown operation
        }

        /// <summary>
        /// Called by the parser for each condition. 'is' tests go to EvaluateIsCondition. Other
        /// comparisons need a call context, a resolvable left identifier and a parseable right
        /// literal, and are compared with PhpValueComparer.
        /// </summary>
        bool? ITypeNameFactory<TypeRefMask, TypeNameParserData>.EvaluateCondition(TypeNameParserData arg, ConditionOperation<TypeRefMask> operation)
        {
            if (operation.IsInstanceOf)
            {
                return EvaluateIsCondition(arg, operation.identifier, operation.identifierSpan, operation.isOperand);
            }

            //
            if (arg.TryGetFunctionCallContext(out var fncall) &&
                TryGetValue(fncall, operation.identifier, out var valuel) &&
                TryParseValue(operation.literalOperand, out var valuer))
            {
                // A NotSupportedException from the comparison leaves the result null instead of
                // failing the parse.
                try
                {
                    return ResolveOperation(operation.@operator, PhpValueComparer.Instance.Compare(valuel, valuer));
                }
                catch (NotSupportedException)
                {
                    // false; the condition is not implemented
                }
            }

            //
            return null;
        }

        /// <summary>
        /// A decided condition picks one branch, and only false selects the false branch. An
        /// undecided condition merges both branch masks, so the return type covers both outcomes.
        /// </summary>
        TypeRefMask ITypeNameFactory<TypeRefMask, TypeNameParserData>.ConditionalReturn(TypeNameParserData arg, Span span, ConditionOperation<TypeRefMask> operation, bool? conditionResult, TypeRefMask @true, TypeRefMask @false)
        {
            if (conditionResult != null) // the result of the condition is known:
            {
                return conditionResult == false ? @false : @true;
            }
            else // merge both:
            {
                return arg.context.MergeMixedAware(@true, @false);
            }
        }

        /// <summary>
        /// Adds null to the element mask, so ?T becomes T|null.
        /// </summary>
        TypeRefMask ITypeNameFactory<TypeRefMask, TypeNameParserData>.Nullable(TypeNameParserData arg, Span span, TypeRefMask element) => element | arg.context.GetNullTypeMask();

        /// <summary>
        /// The negated type is returned unchanged; nothing is excluded.
        /// </summary>
        TypeRefMask ITypeNameFactory<TypeRefMask, TypeNameParserData>.Negation(TypeNameParserData arg, Span span, TypeRefMask element) => element;

        TypeRefMask ITypeNameFactory<TypeRefMask, TypeNameParserData>.Union(TypeNameParserData arg, TypeRefMask left, TypeRefMask right) => arg.context.MergeMixedAware(left, right);

        /// <summary>
        /// Intersection uses the same MergeMixedAware as Union, so A&amp;B yields the same mask as
        /// A|B.
        /// </summary>
        TypeRefMask ITypeNameFactory<TypeRefMask, TypeNameParserData>.Intersection(TypeNameParserData arg, TypeRefMask left, TypeRefMask right) => arg.context.MergeMixedAware(left, right);

        /// <summary>
        /// Parentheses only group, so the inner mask is returned as it is.
        /// </summary>
        TypeRefMask ITypeNameFactory<TypeRefMask, TypeNameParserData>.Enclosed(TypeNameParserData arg, Span span, TypeRefMask element, bool isInParentheses) => element;

        /// <summary>
        /// Maps a literal type to its general type. Quoted text becomes string, or the empty-string
        /// type when only the two quotes are present. Text starting with a digit becomes double if
        /// it contains '.', and int otherwise. true and false, in any case, become boolean.
        /// Anything else, including an empty value, becomes AnyType.
        /// </summary>
        TypeRefMask ITypeNameFactory<TypeRefMask, TypeNameParserData>.Literal(TypeNameParserData arg, Span span, ReadOnlySpan<char> value)
        {
            if (!value.IsEmpty)
            {
                if (value[0] == '\'' || value[0] == '"')
                {// 'literal'
                    // A length of 2 is just the opening and closing quote, as in ''.
                    if (value.Length == 2)
                        return arg.context.GetTypeMask(TypeRefContext.EmptyStringTypeRef); // ''
                    else
                        return arg.context.GetStringTypeMask(); // 'string'
                }

                if (char.IsNumber(value[0]))
                {// -1920,120,0.920
                    if (value.IndexOf('.') >= 0) // -1920,120,0.920
                        return arg.context.GetDoubleTypeMask();
                    else
                        return arg.context.GetIntTypeMask();
                }

                if (value.Equals("true", StringComparison.OrdinalIgnoreCase) || value.Equals("false", StringComparison.OrdinalIgnoreCase))
                {// true, false, TRUE, FALSE
                    return arg.context.GetBooleanTypeMask();
                }
            }

            //
            return TypeRefMask.AnyType;
        }

        /// <summary>
        /// Resolves templateTypeName as bound on an ancestor of the given type. The ancestor is the
        /// first object type of the ancestor mask. Template-argument types are unwrapped to their
        /// OfType and retried, for at most three rounds. With a call graph, every base type is
        /// searched. Without one, a direct match with exactly one type argument returns that
        /// argument. Failure yields AnyType.
        /// </summary>
        TypeRefMask ITypeNameFactory<TypeRefMask, TypeNameParserData>.TemplateType(
            TypeNameParserData arg, 
            Span span,
            TypeRefMask type,
            TypeRefMask ancestor,
            ReadOnlySpan<char> templateTypeName,
            Span templateTypeNameSpan)
        {
            var context = (TypeRefContext)arg.context;
            // When the ancestor mask has no object type, ancestorFile is null and the loop is
            // skipped.
            var ancestorFile = context.GetObjectTypes(ancestor).FirstOrDefault()?.QualifiedName;
            // The graph is available only when the binder is a FunctionCallContext.
            var graph = (arg.binding as FunctionCallContext)?.Graph;

            //
            int trycount = 0;
            // trycount caps the search at three rounds, so a chain of template types that keeps
            // pointing to other templates ends in AnyType.
            while (ancestorFile.HasValue && type.IsVoidOrAnyType == false && trycount++ < 3)
            {
                var ctypes = type;
                // type is reset every round and is set again only by a template-argument unwrap,
                // so a round that neither returns nor unwraps leaves type at its default for the
                // next loop check.
                type = default;

                // recursivelly resolve current type
                foreach (var f in context.GetTypes(ctypes))
                {
                    // A template argument is replaced by its bound type, and the next round starts
                    // over from that type.
                    if (f.IsTemplateArgument) // @TemplateType of T
                    {
                        type = ((ITemplateTypeRef)f).OfType;
                        break;
                    }

                    // f<U>
                    if (f.IsObject)
                    {
                        // look up T template type in all base types:
                        if (graph != null)
                        {
                            // The object type is bound with its own type arguments in the graph,
                            // then each base type is compared with the ancestor; a match that can
                            // bind templateTypeName ends the search.
                            foreach (var bt in graph.GetBaseTypes(graph[f.QualifiedName].Bind(graph, context, f.TypeArguments)))
                            {
                                if (ancestorFile.Equals(bt.QualifiedName) && bt.TryBindTemplateType(new Name(templateTypeName.ToString()), context, out var superArg))
                                {
                                    return superArg;
                                }
                            }
                        }
                        else
                        {
                            // assume type.args[0]
                            if (ancestorFile.Equals(f.QualifiedName))
                            {
                                // Without a graph only the type itself is compared with the
                                // ancestor, and only a single type argument is accepted, since
                                // nothing tells which of several arguments maps to
                                // templateTypeName.
                                if (f.TypeArguments.Length == 1)
                                {
                                    return f.TypeArguments[0];
                                }
                            }
                        }
                    }
                }
            }
            
            //
            return TypeRefMask.AnyType;
        }

        /// <summary>
        /// Key for the recursion guard: a template name together with the type scope it is being
        /// resolved in.
        /// </summary>
        struct PendingTypeResolve : IEquatable<PendingTypeResolve>
        {
            public readonly static IEqualityComparer<PendingTypeResolve> s_EqualityComparer = new EqualityComparer();

            sealed class EqualityComparer : IEqualityComparer<PendingTypeResolve>
            {
                public bool Equals(PendingTypeResolve x, PendingTypeResolve y) => x.Equals(y);

                public int GetHashCode(PendingTypeResolve obj) => obj.GetHashCode();
            }

            public Name Name;

            public ITypeContext Types;

            public static PendingTypeResolve Create(Name name, ITypeContext types) => new PendingTypeResolve { Name = name, Types = types };

            public override int GetHashCode() => GetHashCode(this);
            public override bool Equals(object obj) => obj is PendingTypeResolve t && Equals(t);

            /// <summary>
            /// The hash uses only the name, while equality also requires the very same Types
            /// instance, so keys that differ only in scope share a hash bucket but stay distinct.
            /// </summary>
            public static int GetHashCode(PendingTypeResolve obj) => obj.Name.GetHashCode();
            public bool Equals(PendingTypeResolve other) => Name.Equals(other.Name) && object.ReferenceEquals(Types, other.Types);
        }
    }
}
