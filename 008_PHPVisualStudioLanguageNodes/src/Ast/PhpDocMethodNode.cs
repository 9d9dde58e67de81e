/*
 * Exposes a method declared by a PHPDoc @method tag on a type as a node. Symbol tables, completion
 * and manual serialization can handle it like a declared method. All its data comes from the
 * stored MethodTag: name, static flag, return type name, parameters, description and span. Its
 * types exist only in doc comments, so requests that exclude DocComment fall back to the default
 * hint. IsWellKnownReturningStatic treats some trait "with" methods as returning the calling type.
 * When that holds, the table return mask gains the calling type and the serialized return type
 * gains "static".
 */
using System;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using PHP.VisualStudio.Language.Nodes.Common;
using PHP.VisualStudio.Language.Nodes.Helpers;

namespace PHP.VisualStudio.Language.Nodes.Ast
{
    /// <summary>
    /// Node resolved from PHPDoc method tag.
    /// </summary>
    public sealed class PhpDocMethodNode : BaseNode, IMethodNode, INodeFromDocComment, INodeWithCompletionProperties, ISerializableModel<Renvilia.PHP.Manual.Model.Function>
    {
        private readonly MethodTag _tag;

        public TypeNode TypeNode => (TypeNode)Scope;

        public NamingContext Naming => TypeNode.Naming;

        public PhpDocMethodNode(MethodTag tag, TypeNode scope)
            : base(scope)
        {
            _tag = tag;
        }

        private bool IsWellKnownReturningStatic()
        {
            // All checks are case-sensitive. A trait method "withName" typed "UserBuilder", or
            // with no type, gives true. "WithName", any method on a non-trait type, or a type of
            // "string" gives false.
            return TypeNode.IsTrait &&
                Name.StartsWith("with", StringComparison.Ordinal) &&
                (_tag.TypeName == null || _tag.TypeName.IndexOf("Builder", StringComparison.Ordinal) >= 0);
        }

        #region IFunctionNode

        public TypeHintValue GetReturnType(TypeHintKind kind = TypeHintKind.Strict | TypeHintKind.DocComment)
        {
            // Doc types only. When ReturnsStatic is set it takes priority over TypeName, and the
            // result is bound to the containing type.
            if (kind.IsDocComment())
            {
                if (_tag.ReturnsStatic)
                {
                    return new TypeHintValue(Renvilia.PHP.Syntax.Name.StaticClassName.Value, Naming, TypeNode);
                }

                if (_tag.TypeName != null)
                {
                    return new TypeHintValue(_tag.TypeName, Naming, TypeNode);
                }
            }

            return TypeHintValue.Default;
        }

        public string ReturnSummary => null;

        public string GetParameterName(int index)
        {
            var parameters = _tag.Parameters;
            // An out-of-range index gives null instead of throwing.
            if (index < 0 || index >= parameters.Length)
            {
                return null;
            }

            return _tag.Parameters[index].Name.Name.Value;
        }

        public bool IsParamByRef(int index)
        {
            // Tag parameters are never by reference here.
            return false;
        }

        public TypeHintValue GetParameterType(int index, TypeHintKind kind = TypeHintKind.Strict | TypeHintKind.DocComment)
        {
            if (kind.IsDocComment())
            {
                var parameters = _tag.Parameters;
                // An out-of-range index leaves param null, which ends in the default hint.
                var param = (index >= 0 && index < parameters.Length) ? parameters[index] : null;
                var tref = param?.TypeHint;
                if (tref != null)
                {
                    // InitValue.IsNull() is the same test that adds null to the mask in
                    // GetExpectedParamType.
                    return new TypeHintValue(tref, param.InitValue.IsNull(), TypeNode);
                }
            }

            return TypeHintValue.Default;
        }

        public string GetParameterSummary(int index)
        {
            return null;
        }

        public string GetParameterInitValue(int index)
        {
            var parameters = _tag.Parameters;
            if (index < 0 || index >= parameters.Length)
            {
                return null;
            }

            return AstHelpers.ToString(_tag.Parameters[index].InitValue);
        }

        public PhpMemberAttributes MemberAttributes
        {
            get
            {
                // Only the static flag is carried over; the tag adds no visibility or other
                // modifiers.
                var attrs = PhpMemberAttributes.None;
                if (_tag.IsStatic) attrs |= PhpMemberAttributes.Static;

                return attrs;
            }
        }

        #endregion

        #region ITableTypeMember

        /// <summary>
        /// A fresh Name is built from the tag's method name on each read.
        /// </summary>
        Name Renvilia.PHP.Nodes.Tables.ITableTypeMember.MemberName => new Name(Name);

        Renvilia.PHP.Syntax.QualifiedName Renvilia.PHP.Nodes.Tables.ITableTypeMember.MemberOf => TypeNode.QualifiedName;

        #endregion

        public override string Name => _tag.MethodName;

        public QualifiedName QualifiedName => new QualifiedName(new Name(Name));

        public bool? IsPure => null;

        public override bool TryGetSummary(out string summary)
        {
            summary = _tag.Description;
            // Returns true only for a non-empty description. An empty string is still assigned to
            // summary.
            return !string.IsNullOrEmpty(summary);
        }

        public override NodeKind Kind => NodeKind.Method;

        public Renvilia.PHP.Text.Span Span => _tag.Span;

        /// <summary>
        /// The tag span is anchored in the containing type's GlobalCode.
        /// </summary>
        public override INodeSpan NodeSpan => NodeSpanFactory.CreateSpanRef(TypeNode.GlobalCode, Span);

        #region INodeWithCompletionProperties

        /// <summary>
        /// Always offered after an instance access; offered after a static access only when the tag
        /// says static.
        /// </summary>
        bool INodeWithCompletionProperties.CompleteAsInstanceMember => true;

        bool INodeWithCompletionProperties.CompleteAsStaticMember => _tag.IsStatic;

        #endregion

        #region ITableFunction

        private TypeRefMask GetTypeMask(ITypeRefContext ctx, TypeRef tref)
        {
            // A missing type hint means any type. Masks here are computed without a call-site
            // binding.
            if (tref == null)
                return TypeRefMask.AnyType;
            else
                return ctx.GetTypeMask(tref, TypeNode, binding: null);
        }

        TypeRefMask ITableFunction.GetReturnType(ITypeRefContext ctx, ICallSiteContext binding, ref AnalysisContext state)
        {
            // The base mask comes from the doc return type. With a binding and the trait "with"
            // heuristic, the calling type is added. So a call made on a subtype yields a mask that
            // includes that subtype.
            var mask = this.GetReturnType(TypeHintKind.Strict | TypeHintKind.DocComment).GetTypeMask(ctx, null, binding);

            if (binding != null && IsWellKnownReturningStatic())
            {
                mask |= binding.GetCallingTypeRef(ctx);
            }

            return mask;
        }

        TypeAliasRef[] ITableWithTypeArguments.TypeArguments => TypeAliasRef.EmptyArray;

        /// <summary>
        /// Only a return type exactly equal to PHPDoc.NeverTypeName marks the method as never
        /// returning.
        /// </summary>
        NoReturnFlags ITableFunction.NoReturnFlags => (_tag.TypeName == PHPDoc.NeverTypeName) ? NoReturnFlags.Complete : NoReturnFlags.None;

        bool ITableFunction.ReturnsStatic => _tag.ReturnsStatic;

        bool ITableFunction.ReturnsByRef => false;

        public int ParamsCount => _tag.Parameters.Length;

        int ITableFunction.RequiredParamsCount
        {
            get
            {
                var ps = _tag.Parameters;
                int count = 0;
                // Counts leading parameters with no default that are not variadic, and stops at
                // the first one that fails. For example, (a, b = 1, c) gives 1.
                while (count < ps.Length && ps[count].InitValue == null && !ps[count].IsVariadic)
                {
                    count++;
                }

                return count;
            }
        }

        bool ITableFunction.TryGetParamByName(string name, out int index)
        {
            var ps = _tag.Parameters;
            for (int i = 0; i < ps.Length; i++)
            {
                // The first matching parameter wins. When none match, index is 0 and the result is
                // false, so callers must check the return value.
                if (ps[i].Name.Name.Equals(name))
                {
                    index = i;
                    return true;
                }
            }

            index = 0;
            return false;
        }

        TypeRefMask ITableFunction.GetExpectedParamType(ITypeRefContext ctx, int index, ICallSiteContext binding)
        {
            var ps = _tag.Parameters;
            if (index >= 0 && index < ps.Length)
            {
                var p = ps[index];
                if (p != null)
                {
                    var mask = GetTypeMask(ctx, p.TypeHint);
                    if (p.InitValue.IsNull())
                    {
                        mask |= ctx.GetNullTypeMask();
                    }

                    return mask;
                }
            }

            // An out-of-range index, or a null entry, allows any type.
            return TypeRefMask.AnyType;
        }

        bool ITableFunction.IsParamByRef(int index)
        {
            return false;
        }

        bool ITableFunction.IsParamVariadic(int index)
        {
            var ps = _tag.Parameters;
            return index >= 0 && index < ps.Length && ps[index].IsVariadic;
        }

        #endregion

        #region ISerializableModel<Function>

        Renvilia.PHP.Manual.Model.Function ISerializableModel<Renvilia.PHP.Manual.Model.Function>.Serialize()
        {
            // Built directly from the tag and always marked Virtual. The Uri is "#line" taken from
            // the tag span and the source unit's line breaks.
            var model = new Renvilia.PHP.Manual.Model.Function()
            {
                Name = this.Name,
                Summary = this.Summary.AsLocalizedString("en"),
                ReturnSummary = this.ReturnSummary.AsLocalizedString("en"),
                ReturnType = this.GetReturnType().ToString(null, null, false, true, null, TypeRefContext.QualifiedNameToStringType.OnlyFullyQualified),
                TypeArguments = this.GetTypeArgumentsName(),
                Attributes = this.MemberAttributes.AsMemberAttributes() | Renvilia.PHP.Manual.Model.MemberAttributes.Virtual,
                Parameters = _tag.Parameters.GetFunctionParametersModel(),
                Uri = NodeHelpers.TryGetPosition(_tag.Span, TypeNode.GlobalCode.ContainingSourceUnit.LineBreaks, out int line, out int _)
                    ? $"#{line}"
                    : null,
            };

            // Under the heuristic, "static" is prepended unless the text already contains it. For
            // example, "UserBuilder" becomes "static|UserBuilder", and null becomes "static".
            if (this.IsWellKnownReturningStatic())
            {
                if ((model.ReturnType ?? string.Empty).IndexOf("static", StringComparison.Ordinal) < 0)
                {
                    model.ReturnType = (model.ReturnType != null) ? "static|" + model.ReturnType : "static";
                }
            }

            return model;
        }

        #endregion
    }
}
