using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.PHP.Utilities;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Helpers;
using System;
using System.Collections.Generic;
using System.Threading;

namespace PHP.VisualStudio.Language.Nodes.Validation
{
    /// <summary>
    /// Provides helper methods for component that checks class member overrides.
    /// </summary>
    internal sealed partial class OverloadHelper : ICallSiteContext, IDisposable
    {
        #region Fields & Properties & Constructor

        /// <summary>
        /// Member dictionaries are pooled and cleared on return, so each helper must be disposed
        /// exactly once to hand its dictionary back.
        /// </summary>
        static readonly ObjectPool<Dictionary<MemberName, MemberInfo>> s_dict_pool = new(() => new(), d => d.Clear());

        private readonly TypeNode _type;
        private readonly Dictionary<MemberName, MemberInfo> _members;
        private readonly List<CommonError> _errors;
        private readonly ClassRefGraph _graph;
        private int _disposed;

        private PhpMemberAttributes _baseMembersAttrs;
        /// <summary>
        /// A bit above the ordinary member attribute flags, stored in the same field, that records
        /// an unresolved base type.
        /// </summary>
        private const PhpMemberAttributes UnknownBaseAttribute = (PhpMemberAttributes)(1 << 14);

        private NamingContext Naming => _type.Naming;

        public TypeNode TypeNode => _type;

        /// <summary>
        /// Creates instance of <see cref="OverloadHelper"/>.
        /// </summary>
        public OverloadHelper(ClassRefGraph graph, TypeNode type, List<CommonError> errorSink)
        {
            _graph = graph ?? throw new ArgumentNullException(nameof(graph));
            _type = type ?? throw new ArgumentNullException(nameof(type));
            _members = s_dict_pool.Allocate();
            _errors = errorSink ?? throw new ArgumentNullException(nameof(errorSink));
        }

        public void Dispose()
        {
            // The exchange makes repeated or concurrent Dispose calls free the dictionary only
            // once. A double free would share one dictionary between two helpers.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                s_dict_pool.Free(_members);
            }
        }

        /// <summary>
        /// Abstract classes, interfaces and traits may leave abstract members unimplemented.
        /// </summary>
        public bool AllowsAbstracts => (_type.TypeDecl.MemberAttributes & (PhpMemberAttributes.Abstract | PhpMemberAttributes.Interface | PhpMemberAttributes.Trait)) != 0;

        static bool IsAbstract(ITableTypeMember m) => m.MemberAttributes.IsAbstract();

        /// <summary>
        /// Detects that some base type/trait was not resolved.
        /// Propagate the value down the inheritance chain.
        /// </summary>
        public void MarkUnknownBase()
        {
            _baseMembersAttrs |= UnknownBaseAttribute;
        }

        private bool HasUnknownBase()
        {
            return (_baseMembersAttrs & UnknownBaseAttribute) == UnknownBaseAttribute;
        }

        #endregion

        #region AddImplementation

        /// <summary>
        /// Detects whether new member overrides a declared-complete member in base class or trait.
        /// </summary>
        public void AddImplementationMethod(MethodNode method)
        {
            var name = MemberName.Create<IMethodNode>(method);
            var nameRef = method.MethodDecl.Name;
            IMethodNode memberOverrides = null;

            if (_members.TryGetValue(name, out var member))
            {
                memberOverrides = (IMethodNode)member.MemberNode;

                // same typenode, redeclaration
                if (memberOverrides is MethodNode existingMethodNode && existingMethodNode.TypeNode == this._type)
                {
                    _errors.Add(ErrorInfo.FromLegacy(Renvilia.PHP.Errors.Errors.MethodRedeclared).At(nameRef.Span, _type.QualifiedName.Name.Value, nameRef.Name.Value));
                    return;
                }

                CheckOverrides(memberOverrides, method, null);
            }

            // Traits are skipped because #[Override] in a trait is only meaningful in the class
            // that uses it.
            if (!method.TypeNode.IsTrait && method.MethodDecl.GetAttributes().TryGetOverride(out var overrideAttr))
            {
                // unexpected attribute annotation
                if (method.MemberAttributes.Visibility() == PhpMemberAttributes.Private)
                {
                    _errors.Add(new OverrideAttributeError(Err.OverrideIgnoredOnPrivateMethod, overrideAttr, method.Name));
                }
                else if (memberOverrides is null || method.MethodDecl.IsPhp5Constructor())
                {
                    _errors.Add(new OverrideAttributeError(Err.OverrideNotSatisfied, overrideAttr, method.Name));
                }
                else if (memberOverrides.MemberAttributes.Visibility() == PhpMemberAttributes.Private)
                {
                    _errors.Add(new OverrideAttributeError(Err.PrivateMethodDoesNotSatisfyOverride, overrideAttr, memberOverrides.Name));
                }
            }

            // The override replaces the base entry and is never ignored. Later trait members and
            // abstract checks see this implementation.
            _members[name] = new MemberInfo(method, false);
        }

        public void AddImplementationProperty(FieldNode field)
        {
            var name = MemberName.Create<IFieldNode>(field);
            IFieldNode memberOverrides = null;

            // lookup overrides
            if (_members.TryGetValue(name, out var member))
            {
                memberOverrides = (IFieldNode)member.MemberNode;

                // same typenode, redeclaration
                if (memberOverrides is FieldNode existingFieldNode && existingFieldNode.TypeNode == this._type)
                {
                    return;
                }
                else
                {
                    CheckOverrides(memberOverrides, field, null);
                }
            }

            _members[name] = new MemberInfo(field, false);
        }

        #endregion

        #region CheckOverride

        public void CheckOverrides(IMethodNode @base, IMethodNode @override, Span? traitUseSpan)
        {
            if (@override is MethodNode overrideMethod)
            {
                CommonError err = null; // get override error
                // For a merged base (several possible declarations), one compatible candidate is
                // enough. Only the last candidate's error is reported when none match.
                if (MergedTableNode<MergedFunction, ITableFunction>.IsMerged(@base, out var members))
                {
                    for (int i = 0; i < members.Count; i++)
                    {
                        // Each pass checks one candidate declaration of the merged base.
                        CheckOverrides((IMethodNode)members[i], overrideMethod, traitUseSpan, out err);

                        if (err == null)
                        {
                            return; // at least one of merged members matched, no error to report for @override
                        }
                    }
                }
                else
                {
                    CheckOverrides(@base, overrideMethod, traitUseSpan, out err);
                }

                // report the error here
                if (err != null)
                {
                    _errors.Add(err);
                }
            }
        }

        public void CheckOverrides(IMethodNode @base, MethodNode @override, Span? traitUseSpan, out CommonError err)
        {
            err = null;

            // A PHP 5 style constructor is exempt from all signature rules.
            if (@override.MethodDecl.IsPhp5Constructor())
            {
                // constructor always overrides
                return;
            }

            if (@base.MemberAttributes.IsFinal())
            {
                // no error to trait in derived class
                if (traitUseSpan != null && @override.MemberAttributes.IsAbstract())
                {
                    // no error
                    return;
                }

                // error
                err = Err.OverridingFinal.At(
                    traitUseSpan ?? @override.MethodDecl.HeadingSpan,
                    new string[] { @base.MemberOf.ToString(), @base.Name });
                return;
            }

            // .visibility
            if (!CheckOverrideVisibility(@base.MemberAttributes, @override.MemberAttributes))
            {
                if (traitUseSpan != null && @override.MemberAttributes.IsAbstract())
                {
                    // no error
                    return;
                }

                err = Err.OverrideVisibilityMismatch.At(
                    traitUseSpan ?? @override.MethodDecl.HeadingSpan,
                    new string[]
                    { @override.TypeNode.Name, @override.Name + "()", @base.MemberOf.ToString(), @base.MemberAttributes.VisibilityString() });

                return;
            }

            // .params, return type
            if (!CheckOverrideCompatibility(@base, @override, out var suggestion))
            {
                // error
                err = Err.OverrideMismatch.At(
                    traitUseSpan ?? (suggestion.Span.IsValid ? suggestion.Span : @override.MethodDecl.HeadingSpan),
                    new string[]
                    { @override.TypeNode.QualifiedName.Name.Value, FnHeader(@override, Naming), @base.MemberOf.Name.Value, FnHeader(@base, Naming) });

                // Fix text is attached only for errors in this class's own declaration, where the
                // suggested span lies.
                if (!(traitUseSpan != null) && suggestion.Span.IsValid && !string.IsNullOrEmpty(suggestion.NewText)) // only if it is not a trait
                {
                    err.Suggestion = suggestion.NewText;
                }
            }
        }

        public void CheckOverrides(IFieldNode @base, IFieldNode @override, Span? traitUseSpan)
        {
            if (@override is FieldNode overrideField)
            {
                CommonError err = null; // get override error
                if (MergedTableNode<MergedProperty, IFieldNode>.IsMerged(@base, out var members))
                {
                    for (int i = 0; i < members.Count; i++)
                    {
                        CheckOverrides(members[i], overrideField, traitUseSpan, out err);

                        if (err == null)
                        {
                            return; // at least one of merged members matched, no error to report for @override
                        }
                    }
                }
                else
                {
                    CheckOverrides(@base, overrideField, traitUseSpan, out err);
                }

                // report the error here
                if (err != null)
                {
                    _errors.Add(err);
                }
            }
        }

        public void CheckOverrides(IFieldNode @base, FieldNode @override, Span? traitUseSpan, out CommonError err)
        {
            err = null;

            // For properties, only the final-base trait exemption is evaluated. No property error
            // is ever produced, so `err` always stays null.
            if (@base.MemberAttributes.IsFinal())
            {
                // no error to trait in derived class
                if (traitUseSpan != null)
                {
                    if (@override.MemberAttributes.IsAbstract())  // redefine abstract final property derived from trait used here
                    {
                        // no error
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Return string header of method in format "function name(type $bar = DEFAULT, ...)".
        /// </summary>
        static string FnHeader(IMethodNode m, NamingContext naming)
        {
            return FunctionHelpers.HeaderString(
                m,
                functionKeyword: false,
                TypeHintKind.None,
                TypeHintKind.None,
                splitParametersMaxLineLength: 0,
                naming: naming);
        }

        /// <summary>
        /// Detects if override is allowed by its visibility.
        /// </summary>
        /// <param name="baseAttrs">Base member for which override is checked.</param>
        /// <param name="overrideAttrs">Overriden member.</param>
        /// <returns>Whether overriden member has valid visibility.</returns>
        static bool CheckOverrideVisibility(PhpMemberAttributes baseAttrs, PhpMemberAttributes overrideAttrs)
        {
            switch (overrideAttrs.Visibility())
            {
                // Visibility may only widen. A public override always passes, a protected
                // override fails only against a public base, and a private override needs a
                // private base. Unspecified visibility never fails.
                case PhpMemberAttributes.Public: return true;
                case PhpMemberAttributes.Protected: return baseAttrs.Visibility() != PhpMemberAttributes.Public;
                case PhpMemberAttributes.Private: return baseAttrs.Visibility() == PhpMemberAttributes.Private;
                default: return true;
            }
        }

        /// <summary>
        /// Gets whether return type compatibility check on the <paramref name="base"/> method should be skipped.
        /// </summary>
        private bool IsIgnoredBaseMethodReturnType(IMethodNode @base)
        {
            // ignore default array access interface implementation in PHP8 and less
            if (@base.MemberOf == NameUtils.SpecialNames.ArrayAccess)
            {
                // ArrayAccess return types are skipped when the PHP version is below 8.1 or
                // unknown, because GetValueOrDefault turns an unknown version into false.
                return !_type.Project.IsPhp81OrGreater().GetValueOrDefault();
            }

            return false;
        }

        bool CheckOverrideCompatibility(IMethodNode @base, MethodNode @override, out OverrideCheckSuggestion suggestion)
        {
            suggestion = new OverrideCheckSuggestion { Span = Span.Invalid };

            // return type test
            if (!this.CheckOverrideCompatibility(
                @base.GetReturnType(TypeHintKind.None),
                @override.GetReturnType(TypeHintKind.None),
                returnSemantic: true) && !IsIgnoredBaseMethodReturnType(@base) &&
                !SemanticUtils.HasAttribute(@override.MethodDecl.GetAttributes(), "ReturnTypeWillChange", out _)) // skip return type incompatible override checking if #[ReturnTypeWillChange] is used
            {
                if (@override.MethodDecl.ReturnType != null)
                {
                    suggestion = new OverrideCheckSuggestion { Span = @override.MethodDecl.ReturnType.Span };
                }
                else
                {
                    // With no return type written, the fix inserts ": Type" right after the
                    // closing parenthesis of the signature.
                    var span = new Span(@override.GetSignature().Span.End, 0);
                    var text = ": " + @base.GetReturnType(TypeHintKind.None).ToString();
                    suggestion = new OverrideCheckSuggestion { Span = span, NewText = text };
                }

                return false;
            }

            // check argument compability

            // check argument type
            var overrideArgs = @override.ParamsCount;
            var baseArgs = @base.ParamsCount;
            for (int i = 0; i < baseArgs; i++)
            {
                // A trailing nameless base parameter comes from doc-block tags. It is dropped from
                // the count so later checks do not require it.
                if (i == baseArgs - 1 && string.IsNullOrEmpty(@base.GetParameterName(i)))
                {
                    // the last parameter has no name, ignore it as it is a fake parameter (generated from doc-block tags)
                    baseArgs--;
                    break;
                }

                // An override with fewer parameters, or with a nameless one at this index, gets a
                // fix that appends every remaining base parameter with its defaults.
                if (i >= overrideArgs || string.IsNullOrEmpty(@override.GetParameterName(i)))
                {
                    // override is missing parameters, suggest the remaining ones of the base signature
                    var signature = @override.GetSignature();
                    var insertion = signature.FormalParams.Length != 0 ? ", " : string.Empty;
                    var span = Span.FromBounds((signature.FormalParams.Length == 0
                            ? signature.Span.Start + 1
                            : (signature.FormalParams[signature.FormalParams.Length - 1] is null
                                ? signature.FormalParams[signature.FormalParams.Length - 2].Span.End
                                : signature.FormalParams[signature.FormalParams.Length - 1].Span.End)),
                        signature.Span.End);

                    var newsignature_sb = StringBuilderPool.Allocate();
                    newsignature_sb.Append(insertion);

                    for (int j = i; j < baseArgs; j++)
                    {
                        // parameter at index j doesn't have a valid name
                        if (string.IsNullOrEmpty(@base.GetParameterName(j)))
                        {
                            break;
                        }

                        // A separator is added only once something has been appended after the
                        // leading insertion.
                        if (newsignature_sb.Length > insertion.Length)
                        {
                            newsignature_sb.Append(',');
                            newsignature_sb.Append(' ');
                        }

                        FunctionHelpers.ParameterString(
                            @base,
                            newsignature_sb,
                            parameter: j,
                            TypeHintKind.None,
                            showInitialValue: true,
                            naming: @override.Naming,
                            fqnType: default);
                    }

                    suggestion = new OverrideCheckSuggestion { Span = span, NewText = StringBuilderPool.GetStringAndFree(newsignature_sb) };
                    return false;
                }

                if (!CheckOverrideCompatibility(@base.GetParameterType(i, TypeHintKind.None), @override.GetParameterType(i, TypeHintKind.None), false))
                {
                    // describe the expected argument in the suggestion
                    var newtype = StringBuilderPool.Allocate();
                    FunctionHelpers.ParameterString(
                        @override,
                        newtype,
                        i,
                        TypeHintKind.None,
                        showInitialValue: true,
                        naming: @override.Naming,
                        fqnType: default,
                        newTypeHint: @base.GetParameterType(i, TypeHintKind.None));

                    suggestion = new OverrideCheckSuggestion { Span = @override.GetSignature().FormalParams[i]?.Span ?? Span.Invalid, NewText = StringBuilderPool.GetStringAndFree(newtype) };
                    return false;
                }

                // check variadic arg
                if (@base.IsParamVariadic(i) != @override.IsParamVariadic(i))
                    return false;

                // check arg initialization, base initalized => overriden initialized
                if (@base.GetParameterInitValue(i) != null && @override.GetParameterInitValue(i) == null)
                {
                    suggestion = new OverrideCheckSuggestion { Span = @override.GetSignature().FormalParams[i]?.Name.Span ?? Span.Invalid, NewText = $"${@override.GetParameterName(i)}" + " = " + @base.GetParameterInitValue(i) };
                    return false;
                }
            }

            // check initialized args
            for (int i = baseArgs; i < overrideArgs; i++)
            {
                if (@override.GetParameterInitValue(i) == null && !@override.IsParamVariadic(i) && !string.IsNullOrEmpty(@override.GetParameterName(i)))
                {
                    var newtype = StringBuilderPool.Allocate();
                    FunctionHelpers.ParameterString(
                        @override,
                        newtype,
                        i,
                        TypeHintKind.None,
                        showInitialValue: false,
                        naming: @override.Naming,
                        fqnType: default);

                    newtype.Append(' ');
                    newtype.Append('=');
                    newtype.Append(' ');
                    newtype.Append("null");

                    suggestion = new OverrideCheckSuggestion { Span = @override.GetSignature().FormalParams[i].Span, NewText = StringBuilderPool.GetStringAndFree(newtype) };
                    return false;
                }
            }

            // OK
            return true;
        }

        /// <summary>
        /// Return types are covariant: the override's types must fit into the base's. Parameters
        /// are contravariant: the base's types must fit into the override's. `returnSemantic`
        /// selects which side is "from".
        /// </summary>
        bool CheckOverrideCompatibility(TypeHintValue @base, TypeHintValue @override, bool returnSemantic)
        {
            // both are void
            if (!@base.HasValue && !@override.HasValue)
            {
                return true;
            }

            // Covariance and contra-variance
            if (returnSemantic)
            {
                // override has no type, but base had, NOT OK
                if (!@override.HasValue)
                {
                    return false;
                }

                // base has no type, OK
                if (!@base.HasValue)
                {
                    return true;
                }

                // override is never
                if (@override.IsNever())
                {
                    return true;
                }
            }
            else
            {
                // parameter without type hint accepts anything
                if (!@override.HasValue)
                {
                    return true;
                }
            }

            // simple similar types
            // null, bool, int, float, string, array
            if (@base.TypeRefOptional is Renvilia.PHP.Syntax.Ast.PrimitiveTypeRef pbase &&
                @override.TypeRefOptional is Renvilia.PHP.Syntax.Ast.PrimitiveTypeRef poverride &&
                pbase.PrimitiveTypeName == poverride.PrimitiveTypeName)
            {
                return true;
            }

            // identical qualified name
            if (@base.TypeRefOptional is INamedTypeRef nbase &&
                @override.TypeRefOptional is INamedTypeRef noverride &&
                nbase.ClassName == noverride.ClassName)
            {
                return true;
            }

            // static:static match
            if (@base.TypeRefOptional.IsStatic() && @override.TypeRefOptional.IsStatic())
            {
                return true;
            }

            // self:self match
            if (@base.TypeRefOptional.IsSelf() && @override.TypeRefOptional.IsSelf())
            {
                return true;
            }

            // override uses some relax rules
            var ctx = new TypeRefContext();

            var from = Renvilia.PHP.ControlFlow.TypeRef.Helpers.TypeHelpers.GetTypeMask(returnSemantic ? @override : @base, ctx, null, this);
            var to = Renvilia.PHP.ControlFlow.TypeRef.Helpers.TypeHelpers.GetTypeMask(returnSemantic ? @base : @override, ctx, null, this);

            // to accepts any type
            if (to.IsAnyType) return true;

            // from accepts any type
            if (from.IsAnyType) return false;

            // to accepts void
            if (to.IsVoid)
                return from.IsVoid; // remember, both cannot be void

            // if derived type is void:
            // to can only be void
            if (from.IsVoid)
                return to.IsVoid;

            // from types could be implicitly incompatible
            var from_matches = true;
            // Every component of a union on the "from" side must be accepted by "to". One failing
            // component rejects the whole override.
            foreach (var t in ctx.GetTypes(from))
            {
                if (!OverrideTypeCheck(ctx, t, to))
                    return false; // type in "from" is not present in "to" types even after relax rules
            }

            //
            return from_matches;
        }

        private bool OverrideTypeCheck(TypeRefContext ctx, ITypeRef from, TypeRefMask to_mask)
        {
            // anytype: always valid
            if (to_mask.IsAnyType)
                return true;

            // types match, or is a base class/interface
            var from_mask = ctx.GetTypeMask(from);
            // Subset test on masks. For example, a from of int and a to of int|string leaves from
            // unchanged after the AND.
            if ((from_mask & to_mask) == from_mask)
                return true;

            // find probably implicitly incompatible types:
            var code = from.TypeCode;
            switch (code)
            {
                case PhpDataType.Object:
                    if (ctx.IsAnObject(to_mask))
                        return true; // anything can be converted to object
                    if (ctx.IsMixed(to_mask))
                        return true; // anything can be converted to object
                    // A primitive type cannot satisfy a class type, even through assignability.
                    if (from.IsPrimitiveType) return false; // anything but an object can never match given expression
                    foreach (var t in ctx.GetObjectTypes(to_mask))
                    {
                        // Class compatibility is resolved through the class graph, so a subclass
                        // matches a declared parent or interface.
                        if (_graph.IsAssignableFrom(t.QualifiedName, from.QualifiedName))
                            return true; // named type object is compatible with base/derived class
                    }
                    return false; // cannot be converted to object implicitly
                case PhpDataType.Mixed:
                    return true; // mixed can be converting to anything
                default:
                    return false; // badtype
            }
        }

        /// <summary>
        /// Gets type mask of the call site overload context.
        /// </summary>
        TypeRefMask ICallSiteContext.GetCallingTypeRef(ITypeRefContext ctx, TypeRefMask[] typeArgs)
        {
            // Inside a trait, self and static are unknown until use, so they accept any type and
            // are not reported.
            if (_type.IsTrait)
            {
                // refer to the current type self/static via a trait
                return TypeRefMask.AnyType;
            }
            else
            {
                // refer to the overriding class
                return ctx.GetTypeMask(_type.QualifiedName, TypeContextExtensions.EmptyTypeContext, null, typeArgs);
            }
        }

        /// <summary>
        /// Get actual type mask of a template type.
        /// </summary>
        bool ICallSiteContext.TryBindTemplateType(Name tname, ITypeRefContext ctx, out TypeRefMask tmask)
        {
            // Template types are never bound here. Generic type hints resolve without
            // substitution.
            tmask = default;
            return false;
        }

        #endregion

        #region Nested types

        private readonly partial struct MemberName : IEquatable<MemberName>
        {
            public readonly Name Name;
            private readonly Type Type; // Function, Constant, Property

            public static MemberName Create<TMember>(TMember member) where TMember : class, ITableTypeMember => new(member.MemberName, typeof(TMember));

            private MemberName(Name name, Type type)
            {
                Name = name;
                Type = type;
            }

            public override bool Equals(object obj)
            {
                if (obj is MemberName)
                {
                    return Equals((MemberName)obj);
                }

                return false;
            }

            /// <summary>
            /// Members are the same when their names match (case-insensitively) and they are of the same kind.
            /// </summary>
            public bool Equals(MemberName other) => Name.Equals(other.Name) && Type == other.Type;

            public override int GetHashCode() => Name.GetHashCode() ^ (Type?.GetHashCode() ?? 0);
        }

        private readonly struct MemberInfo
        {
            public readonly ITableTypeMember MemberNode;
            public readonly bool Ignored;

            public MemberInfo(ITableTypeMember member, bool ignored)
            {
                MemberNode = member;
                Ignored = ignored;
            }
        }

        private struct OverrideCheckSuggestion
        {
            public Span Span;
            public string NewText;
        }

        #endregion
    }
}
