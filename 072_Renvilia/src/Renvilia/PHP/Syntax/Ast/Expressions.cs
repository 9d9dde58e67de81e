using System;
using System.Collections.Generic;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Syntax.Ast
{
    #region Expression, variables

    /// <summary>
    /// Base class of expressions.
    /// </summary>
    public abstract class Expression : LangElement, IExpression
    {
        protected Expression(Span span)
            : base(span)
        {
        }

        /// <summary>Kind of the expression.</summary>
        public abstract Operations Operation { get; }

        /// <summary>The type of the expression found by the code analysis, as the bits of a type mask (0 when not analysed).</summary>
        public ulong TypeInfoValue { get; set; }
    }

    /// <summary>An assignment: <see cref="Target"/> gets <see cref="RValue"/>.</summary>
    public interface IAssignmentEx : IExpression
    {
        /// <summary>The assigned variable, field, item or list.</summary>
        IExpression Target { get; }

        /// <summary>The value.</summary>
        IExpression RValue { get; }
    }

    /// <summary>
    /// Base of variables, fields, items and calls: constructs that can be dereferenced.
    /// </summary>
    public abstract class VarLikeConstructUse : Expression
    {
        protected VarLikeConstructUse(Span span)
            : base(span)
        {
        }

        /// <summary>The object this is member of (<c>$obj-&gt;...</c>), or <c>null</c>.</summary>
        public Expression IsMemberOf { get; internal set; }

        /// <summary>Whether the member is accessed with <c>?-&gt;</c>.</summary>
        public bool IsNullSafeObjectOperation { get; internal set; }
    }

    /// <summary>
    /// A variable or an instance field named directly or by an expression.
    /// </summary>
    public abstract class SimpleVarUse : VarLikeConstructUse
    {
        protected SimpleVarUse(Span span)
            : base(span)
        {
        }
    }

    /// <summary>
    /// <c>$x</c>, or the field <c>$obj-&gt;x</c> when <see cref="VarLikeConstructUse.IsMemberOf"/> is set.
    /// </summary>
    public sealed class DirectVarUse : SimpleVarUse
    {
        public override Operations Operation => Operations.DirectVarUse;

        /// <summary>Name of the variable or field.</summary>
        public VariableName VarName { get; }

        /// <summary>Position of the name: the variable with its <c>$</c>, or the field name after <c>-&gt;</c>.</summary>
        public Span NameSpan => IsMemberOf == null || !Span.IsValid ? Span : new Span(Span.End - VarName.Value.Length, VarName.Value.Length);

        DirectVarUse(Span span, VariableName varName)
            : base(span)
        {
            VarName = varName;
        }

        /// <summary>Creates the use of a variable, or of a field of <paramref name="memberOf"/>.</summary>
        public static DirectVarUse Create(Span span, VariableName varName, Expression memberOf = null, bool nullsafe = false)
        {
            return new DirectVarUse(span, varName) { IsMemberOf = memberOf, IsNullSafeObjectOperation = nullsafe };
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitDirectVarUse(this);
    }

    /// <summary>
    /// <c>$$x</c>, <c>${expr}</c>, <c>$obj-&gt;$x</c>, <c>$obj-&gt;{expr}</c>.
    /// </summary>
    public sealed class IndirectVarUse : SimpleVarUse
    {
        public override Operations Operation => Operations.IndirectVarUse;

        /// <summary>Expression giving the name.</summary>
        public Expression VarNameEx { get; }

        public IndirectVarUse(Span span, Expression varNameEx, Expression memberOf = null)
            : base(span)
        {
            VarNameEx = varNameEx;
            IsMemberOf = memberOf;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitIndirectVarUse(this);
    }

    /// <summary>
    /// <c>$a[index]</c>, <c>$a[]</c>; <c>$a{index}</c> in old code.
    /// </summary>
    public sealed class ItemUse : VarLikeConstructUse
    {
        public override Operations Operation => Operations.ItemUse;

        /// <summary>The array.</summary>
        public Expression Array { get; }

        /// <summary>The index, <c>null</c> for <c>$a[]</c>.</summary>
        public Expression Index { get; }

        /// <summary>Whether the index is in braces (<c>$a{0}</c>).</summary>
        public bool IsBraces { get; }

        public ItemUse(Span span, Expression array, Expression index, bool isBraces = false)
            : base(span)
        {
            Array = array;
            Index = index;
            IsBraces = isBraces;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitItemUse(this);
    }

    /// <summary>
    /// Static field, <c>A::$x</c>.
    /// </summary>
    public abstract class StaticFieldUse : VarLikeConstructUse
    {
        protected StaticFieldUse(Span span, TypeRef targetType)
            : base(span)
        {
            TargetType = targetType;
        }

        /// <summary>The class.</summary>
        public TypeRef TargetType { get; }
    }

    /// <summary><c>A::$x</c>.</summary>
    public sealed class DirectStFldUse : StaticFieldUse
    {
        public override Operations Operation => Operations.DirectStaticFieldUse;

        /// <summary>Name of the field.</summary>
        public VariableName PropertyName { get; }

        /// <summary>Position of the field name.</summary>
        public Span NameSpan { get; }

        public DirectStFldUse(Span span, TypeRef targetType, VariableName propertyName, Span nameSpan)
            : base(span, targetType)
        {
            PropertyName = propertyName;
            NameSpan = nameSpan;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitDirectStFldUse(this);
    }

    /// <summary><c>A::$$x</c>, <c>A::${expr}</c>.</summary>
    public sealed class IndirectStFldUse : StaticFieldUse
    {
        public override Operations Operation => Operations.IndirectStaticFieldUse;

        /// <summary>Expression giving the field name.</summary>
        public Expression FieldNameExpr { get; }

        public IndirectStFldUse(Span span, TypeRef targetType, Expression fieldNameExpr)
            : base(span, targetType)
        {
            FieldNameExpr = fieldNameExpr;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitIndirectStFldUse(this);
    }

    #endregion

    #region Calls

    /// <summary>
    /// Arguments of a call.
    /// </summary>
    public struct CallSignature
    {
        /// <summary>The arguments.</summary>
        public ActualParam[] Parameters { get; }

        /// <summary>Position of the argument list including parentheses.</summary>
        public Span Span { get; }

        /// <summary>Whether the call is a first-class callable creation, <c>f(...)</c>.</summary>
        public bool IsCallableConvert { get; }

        /// <summary>Whether there are no arguments.</summary>
        public bool IsEmpty => Parameters == null || Parameters.Length == 0;

        public CallSignature(IList<ActualParam> parameters, Span span)
            : this(parameters, span, false)
        {
        }

        public CallSignature(IList<ActualParam> parameters, Span span, bool isCallableConvert)
        {
            Parameters = parameters switch
            {
                null => System.Array.Empty<ActualParam>(),
                ActualParam[] arr => arr,
                _ => new List<ActualParam>(parameters).ToArray(),
            };
            Span = span;
            IsCallableConvert = isCallableConvert;
        }

        /// <summary>The expression of argument <paramref name="index"/>, or <c>null</c>.</summary>
        public Expression GetParamExpr(int index) => Parameters != null && index >= 0 && index < Parameters.Length ? Parameters[index].Expression : null;
    }

    /// <summary>
    /// An argument of a call.
    /// </summary>
    public sealed class ActualParam : LangElement
    {
        [Flags]
        public enum Flags
        {
            Default = 0,
            /// <summary><c>&amp;$x</c>.</summary>
            IsByRef = 1,
            /// <summary><c>...$x</c>.</summary>
            IsUnpack = 2,
            /// <summary>The <c>...</c> of a first-class callable, <c>f(...)</c>.</summary>
            IsCallableConvert = 4,
        }

        /// <summary>The value.</summary>
        public Expression Expression { get; }

        readonly Flags _flags;

        /// <summary>Name of a named argument (<c>name: value</c>), or <c>null</c>.</summary>
        public VariableNameRef? Name { get; }

        /// <summary>Whether the argument is unpacked (<c>...$x</c>).</summary>
        public bool IsUnpack => (_flags & Flags.IsUnpack) != 0;

        /// <summary>Whether the argument is passed by reference.</summary>
        public bool Ampersand => (_flags & Flags.IsByRef) != 0;

        /// <summary>Whether the argument is the <c>...</c> of a first-class callable, <c>f(...)</c>.</summary>
        public bool IsCallableConvert => (_flags & Flags.IsCallableConvert) != 0;

        /// <summary>Whether the argument is named.</summary>
        public bool IsNamedArgument => Name.HasValue;

        /// <summary>Whether the argument has a value (it is not the <c>...</c> of a first-class callable).</summary>
        public bool Exists => Expression != null;

        /// <summary>No arguments.</summary>
        public static ActualParam[] EmptyArray => EmptyArray<ActualParam>.Instance;

        public ActualParam(Span span, Expression expression)
            : this(span, expression, Flags.Default, null)
        {
        }

        public ActualParam(Span span, Expression expression, Flags flags, VariableNameRef? nameOpt)
            : base(span)
        {
            Expression = expression;
            _flags = flags;
            Name = nameOpt;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitActualParam(this);
    }

    /// <summary>
    /// Base of calls.
    /// </summary>
    /// <summary>
    /// A call of a function or a method.
    /// </summary>
    public interface IFcnCall : IExpression
    {
        /// <summary>The arguments.</summary>
        CallSignature CallSignature { get; }

        /// <summary>The span of the called name.</summary>
        Span NameSpan { get; }
    }

    public abstract class FunctionCall : VarLikeConstructUse, IFcnCall
    {
        protected FunctionCall(Span span, CallSignature callSignature)
            : base(span)
        {
            CallSignature = callSignature;
        }

        /// <summary>The arguments.</summary>
        public CallSignature CallSignature { get; set; }

        /// <summary>Position of the function or method name (or of the expression giving it).</summary>
        public abstract Span NameSpan { get; }
    }

    /// <summary>
    /// <c>foo()</c>, or the method call <c>$obj-&gt;foo()</c> when <see cref="VarLikeConstructUse.IsMemberOf"/> is set.
    /// </summary>
    public sealed class DirectFcnCall : FunctionCall
    {
        public override Operations Operation => Operations.DirectCall;

        /// <summary>The namespace the element is written in, <c>null</c> in the global code.</summary>
        public NamespaceDecl ContainingNamespace => ContainingElement?.LookupContainingElement<NamespaceDecl>();

        /// <summary>The resolved name, the written one and the global fallback.</summary>
        public TranslatedQualifiedName FullName { get; }

        /// <summary>Position of the name.</summary>
        public override Span NameSpan => FullName.Span;

        /// <summary>The function or method name as written, without namespaces.</summary>
        public Name SimpleName => FullName.OriginalName.Name;

        public DirectFcnCall(Span span, TranslatedQualifiedName name, CallSignature signature, Expression memberOf = null, bool nullsafe = false)
            : base(span, signature)
        {
            FullName = name;
            IsMemberOf = memberOf;
            IsNullSafeObjectOperation = nullsafe;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitDirectFcnCall(this);
    }

    /// <summary>
    /// <c>$f()</c>, <c>$obj-&gt;$m()</c>.
    /// </summary>
    public sealed class IndirectFcnCall : FunctionCall
    {
        public override Operations Operation => Operations.IndirectCall;

        /// <summary>Expression giving the function.</summary>
        public Expression NameExpr { get; }

        public override Span NameSpan => NameExpr.Span;

        public IndirectFcnCall(Span span, Expression nameExpr, CallSignature signature, Expression memberOf = null, bool nullsafe = false)
            : base(span, signature)
        {
            NameExpr = nameExpr;
            IsMemberOf = memberOf;
            IsNullSafeObjectOperation = nullsafe;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitIndirectFcnCall(this);
    }

    /// <summary>
    /// Static method call, <c>A::foo()</c>.
    /// </summary>
    public abstract class StaticMtdCall : FunctionCall
    {
        protected StaticMtdCall(Span span, TypeRef targetType, CallSignature signature)
            : base(span, signature)
        {
            TargetType = targetType;
        }

        /// <summary>The class.</summary>
        public TypeRef TargetType { get; }
    }

    /// <summary><c>A::foo()</c>.</summary>
    public sealed class DirectStMtdCall : StaticMtdCall
    {
        public override Operations Operation => Operations.DirectStaticCall;

        /// <summary>The method name.</summary>
        public NameRef MethodName { get; }

        /// <summary>Position of the method name.</summary>
        public override Span NameSpan => MethodName.Span;

        public DirectStMtdCall(Span span, TypeRef targetType, NameRef methodName, CallSignature signature)
            : base(span, targetType, signature)
        {
            MethodName = methodName;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitDirectStMtdCall(this);
    }

    /// <summary><c>A::$m()</c>.</summary>
    public sealed class IndirectStMtdCall : StaticMtdCall
    {
        public override Operations Operation => Operations.IndirectStaticCall;

        /// <summary>Expression giving the method name.</summary>
        public Expression MethodNameExpression { get; }

        public override Span NameSpan => MethodNameExpression.Span;

        public IndirectStMtdCall(Span span, TypeRef targetType, Expression methodNameExpression, CallSignature signature)
            : base(span, targetType, signature)
        {
            MethodNameExpression = methodNameExpression;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitIndirectStMtdCall(this);
    }

    #endregion

    #region Constants

    /// <summary>
    /// A global constant, <c>FOO</c>.
    /// </summary>
    public sealed class GlobalConstUse : Expression
    {
        public override Operations Operation => Operations.GlobalConstUse;

        /// <summary>The namespace the element is written in, <c>null</c> in the global code.</summary>
        public NamespaceDecl ContainingNamespace => ContainingElement?.LookupContainingElement<NamespaceDecl>();

        /// <summary>The resolved name, the written one and the global fallback.</summary>
        public TranslatedQualifiedName FullName { get; }

        /// <summary>Position of the name.</summary>
        public Span NameSpan => FullName.Span;

        /// <summary>The resolved name.</summary>
        public QualifiedName Name => FullName.Name.QualifiedName;

        public GlobalConstUse(Span span, TranslatedQualifiedName name)
            : base(span)
        {
            FullName = name;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitGlobalConstUse(this);
    }

    /// <summary>
    /// A class constant, <c>A::FOO</c>.
    /// </summary>
    public abstract class ClassConstUse : Expression
    {
        protected ClassConstUse(Span span, TypeRef targetType)
            : base(span)
        {
            TargetType = targetType;
        }

        public override Operations Operation => Operations.ClassConstUse;

        /// <summary>The class.</summary>
        public TypeRef TargetType { get; }
    }

    /// <summary><c>A::FOO</c>.</summary>
    public class DirectClassConstUse : ClassConstUse
    {
        /// <summary>The constant name.</summary>
        public VariableNameRef Name { get; }

        /// <summary>Position of the constant name.</summary>
        public Span NameSpan => Name.Span;

        /// <summary>Position of the constant name.</summary>
        public Span NamePosition => Name.Span;

        public DirectClassConstUse(Span span, TypeRef targetType, VariableNameRef name)
            : base(span, targetType)
        {
            Name = name;
        }

        public DirectClassConstUse(Span span, TypeRef targetType, Span nameSpan, string name)
            : this(span, targetType, new VariableNameRef(nameSpan, name))
        {
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitDirectClassConstUse(this);
    }

    /// <summary><c>A::{expr}</c>.</summary>
    public sealed class IndirectClassConstUse : ClassConstUse
    {
        /// <summary>Expression giving the constant name.</summary>
        public Expression NameExpression { get; }

        public IndirectClassConstUse(Span span, TypeRef targetType, Expression nameExpression)
            : base(span, targetType)
        {
            NameExpression = nameExpression;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitIndirectClassConstUse(this);
    }

    /// <summary><c>A::class</c>.</summary>
    public sealed class PseudoClassConstUse : DirectClassConstUse
    {
        public enum Types
        {
            /// <summary><c>::class</c>.</summary>
            Class,
        }

        /// <summary>The pseudo constant.</summary>
        public Types Type { get; }

        public PseudoClassConstUse(Span span, TypeRef targetType, Types type, Span nameSpan)
            : base(span, targetType, new VariableNameRef(nameSpan, type.ToString().ToLowerInvariant()))
        {
            Type = type;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitPseudoClassConstUse(this);
    }

    /// <summary>
    /// <c>__LINE__</c>, <c>__FILE__</c>, ...
    /// </summary>
    public sealed class PseudoConstUse : Expression
    {
        public enum Types
        {
            Line,
            File,
            Class,
            Trait,
            Function,
            Method,
            Namespace,
            Dir,
            Property,
        }

        public override Operations Operation => Operations.PseudoConstUse;

        /// <summary>The pseudo constant.</summary>
        public Types Type { get; }

        public PseudoConstUse(Span span, Types type)
            : base(span)
        {
            Type = type;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitPseudoConstUse(this);
    }

    #endregion

    #region Literals

    /// <summary>
    /// A literal expression (number, string, boolean, null).
    /// </summary>
    public interface ILiteral : IExpression
    {
    }

    /// <summary>
    /// Base of literals.
    /// </summary>
    public abstract class Literal : Expression, ILiteral
    {
        protected Literal(Span span)
            : base(span)
        {
        }

        /// <summary>Text of the literal as written, when the parser keeps it.</summary>
        public string SourceText { get; set; }

        /// <summary>Creates the literal of a value: <c>null</c>, bool, long, int, double, string or byte[].</summary>
        public static Literal Create(Span span, object value, ReadOnlySpan<char> originalValue = default)
        {
            Literal lit = value switch
            {
                null => new NullLiteral(span),
                bool b => new BoolLiteral(span, b),
                long l => new LongIntLiteral(span, l),
                int i => new LongIntLiteral(span, i),
                double d => new DoubleLiteral(span, d),
                string s => new StringLiteral(span, s),
                byte[] bytes => new BinaryStringLiteral(span, bytes),
                _ => throw new ArgumentException(nameof(value)),
            };

            if (!originalValue.IsEmpty)
            {
                lit.SourceText = originalValue.ToString();
            }

            return lit;
        }

        /// <summary>Creates the literal of a long.</summary>
        public static Literal Create(Span span, long value, ReadOnlySpan<char> originalValue = default)
            => new LongIntLiteral(span, value) { SourceText = originalValue.IsEmpty ? null : originalValue.ToString() };

        /// <summary>Creates the literal of a double.</summary>
        public static Literal Create(Span span, double value, ReadOnlySpan<char> originalValue = default)
            => new DoubleLiteral(span, value) { SourceText = originalValue.IsEmpty ? null : originalValue.ToString() };
    }

    /// <summary>
    /// How a number literal is written in the source.
    /// </summary>
    [Flags]
    public enum NumberLiteralFlags
    {
        None = 0,

        /// <summary>Digits are separated by underscores (<c>1_000</c>, PHP 7.4).</summary>
        UnderscoreInNumber = 1,

        /// <summary>Octal number with the explicit <c>0o</c> prefix (<c>0o17</c>, PHP 8.1).</summary>
        OctalNotationEx = 2,
    }

    static class NumberLiteralFlagsExtensions
    {
        public static NumberLiteralFlags FromSourceText(string text)
        {
            var flags = NumberLiteralFlags.None;
            if (text != null)
            {
                if (text.IndexOf('_') >= 0) flags |= NumberLiteralFlags.UnderscoreInNumber;
                var digits = text.TrimStart('-', '+');
                if (digits.Length > 1 && digits[0] == '0' && (digits[1] == 'o' || digits[1] == 'O')) flags |= NumberLiteralFlags.OctalNotationEx;
            }

            return flags;
        }
    }

    public sealed class LongIntLiteral : Literal
    {
        public override Operations Operation => Operations.IntLiteral;
        public long Value { get; }
        public LongIntLiteral(Span span, long value) : base(span) { Value = value; }
        /// <summary>How the number is written, read from <see cref="Literal.SourceText"/>.</summary>
        public NumberLiteralFlags Flags => NumberLiteralFlagsExtensions.FromSourceText(SourceText);
        public override void VisitMe(TreeVisitor visitor) => visitor.VisitLongIntLiteral(this);
    }

    public sealed class DoubleLiteral : Literal
    {
        public override Operations Operation => Operations.DoubleLiteral;
        public double Value { get; }
        public DoubleLiteral(Span span, double value) : base(span) { Value = value; }
        /// <summary>How the number is written, read from <see cref="Literal.SourceText"/>.</summary>
        public NumberLiteralFlags Flags => NumberLiteralFlagsExtensions.FromSourceText(SourceText);
        public override void VisitMe(TreeVisitor visitor) => visitor.VisitDoubleLiteral(this);
    }

    public sealed class StringLiteral : Literal, IStringLiteralValue
    {
        public override Operations Operation => Operations.StringLiteral;
        public string Value { get; }
        public StringLiteral(Span span, string value) : base(span) { Value = value; }

        /// <summary>Creates a string literal.</summary>
        public static StringLiteral Create(Span span, string value) => new StringLiteral(span, value);

        /// <summary>The value of the literal.</summary>
        public override string ToString() => Value;

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitStringLiteral(this);
    }

    public sealed class BinaryStringLiteral : Literal
    {
        public override Operations Operation => Operations.BinaryStringLiteral;
        public byte[] Value { get; }
        public BinaryStringLiteral(Span span, byte[] value) : base(span) { Value = value; }
        public override void VisitMe(TreeVisitor visitor) => visitor.VisitBinaryStringLiteral(this);
    }

    public sealed class BoolLiteral : Literal
    {
        public override Operations Operation => Operations.BoolLiteral;
        public bool Value { get; }
        public BoolLiteral(Span span, bool value) : base(span) { Value = value; }
        public override void VisitMe(TreeVisitor visitor) => visitor.VisitBoolLiteral(this);
    }

    public sealed class NullLiteral : Literal
    {
        public override Operations Operation => Operations.NullLiteral;
        public NullLiteral(Span span) : base(span) { }
        public override void VisitMe(TreeVisitor visitor) => visitor.VisitNullLiteral(this);
    }

    #endregion

    #region Arrays

    /// <summary>
    /// <c>array(...)</c>, <c>[...]</c>; with <see cref="Operations.List"/> the target of a destructuring assignment, <c>list(...)</c>.
    /// </summary>
    public sealed class ArrayEx : VarLikeConstructUse, IArrayExpression
    {
        readonly Operations _operation;

        public override Operations Operation => _operation;

        /// <summary>The items; an item is <c>null</c> where a list skips a position.</summary>
        public ArrayItem[] Items { get; }

        /// <summary>Whether the array has any item.</summary>
        public bool HasItems => Items.Length != 0;

        /// <summary>Whether written with brackets.</summary>
        public bool IsShortSyntax { get; }

        public static ArrayEx CreateArray(Span span, IList<ArrayItem> items, bool isShortSyntax) => new ArrayEx(span, items, isShortSyntax);

        public ArrayEx(Span span, IList<ArrayItem> items, bool isShortSyntax, bool isList = false)
            : base(span)
        {
            Items = items is ArrayItem[] arr ? arr : new List<ArrayItem>(items ?? System.Array.Empty<ArrayItem>()).ToArray();
            IsShortSyntax = isShortSyntax;
            _operation = isList ? Operations.List : Operations.Array;
        }

        public override void VisitMe(TreeVisitor visitor)
        {
            if (_operation == Operations.List)
            {
                visitor.VisitListEx(this);
            }
            else
            {
                visitor.VisitArrayEx(this);
            }
        }
    }

    /// <summary>
    /// An item of an array: <c>value</c>, <c>key =&gt; value</c>, <c>&amp;$ref</c>, <c>...$spread</c>.
    /// </summary>
    public sealed class ArrayItem : LangElement
    {
        /// <summary>The key, or <c>null</c>.</summary>
        public Expression Index { get; }

        /// <summary>The value.</summary>
        public Expression Value { get; }

        /// <summary>Whether the value is taken by reference.</summary>
        public bool IsByRef { get; }

        /// <summary>Whether the value is spread (<c>...$x</c>).</summary>
        public bool IsSpreadItem { get; }

        /// <summary>Whether the item is an empty place of a list, <c>list($a, , $b)</c>.</summary>
        public bool IsDefault => Value == null && Index == null;

        public ArrayItem(Span span, Expression index, Expression value, bool isByRef = false, bool isSpread = false)
            : base(span)
        {
            Index = index;
            Value = value;
            IsByRef = isByRef;
            IsSpreadItem = isSpread;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitArrayItem(this);
    }

    #endregion

    #region Operators

    /// <summary>A binary operation.</summary>
    /// <summary>An array literal, <c>[...]</c> or <c>array(...)</c>.</summary>
    public interface IArrayExpression : IExpression
    {
        /// <summary>The items.</summary>
        ArrayItem[] Items { get; }
    }

    /// <summary>A string literal; <see cref="object.ToString"/> gives its value.</summary>
    public interface IStringLiteralValue : IExpression
    {
    }

    public interface IBinaryExpression : IExpression
    {
        /// <summary>The left operand.</summary>
        IExpression Left { get; }

        /// <summary>The right operand.</summary>
        IExpression Right { get; }
    }

    /// <summary>A binary operation.</summary>
    public sealed class BinaryEx : Expression, IBinaryExpression
    {
        readonly Operations _operation;
        public override Operations Operation => _operation;

        IExpression IBinaryExpression.Left => LeftExpr;
        IExpression IBinaryExpression.Right => RightExpr;

        public Expression LeftExpr { get; }
        public Expression RightExpr { get; }

        /// <summary>
        /// The operator's token; <c>and</c>, <c>or</c> give the tokens of <c>&amp;&amp;</c>, <c>||</c>.
        /// </summary>
        public Tokens Token => SyntaxFacts.GetBinaryOperatorToken(_operation);

        public BinaryEx(Span span, Operations operation, Expression leftExpr, Expression rightExpr)
            : base(span)
        {
            _operation = operation;
            LeftExpr = leftExpr;
            RightExpr = rightExpr;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitBinaryEx(this);
    }

    /// <summary>A unary operation, a cast, <c>@</c>, <c>print</c>, <c>clone</c>.</summary>
    public sealed class UnaryEx : Expression
    {
        readonly Operations _operation;
        public override Operations Operation => _operation;

        public Expression Expr { get; }

        public UnaryEx(Span span, Operations operation, Expression expr)
            : base(span)
        {
            _operation = operation;
            Expr = expr;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitUnaryEx(this);
    }

    /// <summary><c>++$x</c>, <c>$x--</c>, ...</summary>
    public sealed class IncDecEx : Expression
    {
        public override Operations Operation => Operations.IncDec;

        /// <summary>Increment (else decrement).</summary>
        public bool Inc { get; }

        /// <summary>Postfix (else prefix).</summary>
        public bool Post { get; }

        public VarLikeConstructUse Variable { get; }

        public IncDecEx(Span span, bool inc, bool post, VarLikeConstructUse variable)
            : base(span)
        {
            Inc = inc;
            Post = post;
            Variable = variable;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitIncDecEx(this);
    }

    /// <summary>Base of assignments.</summary>
    public abstract class AssignEx : Expression
    {
        protected AssignEx(Span span, Expression lValue)
            : base(span)
        {
            LValue = lValue;
        }

        /// <summary>The target.</summary>
        public Expression LValue { get; }

        /// <summary>The assigned value.</summary>
        public abstract Expression RValue { get; }
    }

    /// <summary><c>$x = value</c>, <c>$x += value</c>, ...; <c>[$a, $b] = value</c>.</summary>
    public sealed class ValueAssignEx : AssignEx, IAssignmentEx
    {
        IExpression IAssignmentEx.Target => LValue;
        IExpression IAssignmentEx.RValue => RValue;

        readonly Operations _operation;
        public override Operations Operation => _operation;

        /// <summary>The value.</summary>
        public override Expression RValue { get; }

        public ValueAssignEx(Span span, Operations operation, Expression lValue, Expression rValue)
            : base(span, lValue)
        {
            _operation = operation;
            RValue = rValue;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitValueAssignEx(this);
    }

    /// <summary><c>$x =&amp; $y</c>.</summary>
    public sealed class RefAssignEx : AssignEx, IAssignmentEx
    {
        IExpression IAssignmentEx.Target => LValue;
        IExpression IAssignmentEx.RValue => RValue;

        public override Operations Operation => Operations.AssignRef;

        public override Expression RValue { get; }

        public RefAssignEx(Span span, Expression lValue, Expression rValue)
            : base(span, lValue)
        {
            RValue = rValue;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitRefAssignEx(this);
    }

    /// <summary>Pieces of an interpolated string or heredoc.</summary>
    public sealed class ConcatEx : Expression
    {
        public override Operations Operation => Operations.ConcatN;

        public Expression[] Expressions { get; }

        public ConcatEx(Span span, IList<Expression> expressions)
            : base(span)
        {
            Expressions = expressions is Expression[] arr ? arr : new List<Expression>(expressions).ToArray();
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitConcatEx(this);
    }

    /// <summary><c>cond ? a : b</c>, <c>cond ?: b</c>.</summary>
    public sealed class ConditionalEx : Expression
    {
        public override Operations Operation => Operations.Conditional;

        public Expression CondExpr { get; }

        /// <summary>Value when true, <c>null</c> for <c>?:</c>.</summary>
        public Expression TrueExpr { get; }

        public Expression FalseExpr { get; }

        public ConditionalEx(Span span, Expression condExpr, Expression trueExpr, Expression falseExpr)
            : base(span)
        {
            CondExpr = condExpr;
            TrueExpr = trueExpr;
            FalseExpr = falseExpr;
        }

        public ConditionalEx(Expression condExpr, Expression trueExpr, Expression falseExpr)
            : this(Span.Combine(condExpr.Span, falseExpr.Span), condExpr, trueExpr, falseExpr)
        {
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitConditionalEx(this);
    }

    /// <summary>
    /// An expression enclosed in delimiters: parentheses, <c>{$...}</c> or <c>${...}</c> in a string,
    /// or the quotes of an interpolated string or heredoc.
    /// </summary>
    public abstract class EncapsedExpression : Expression
    {
        protected EncapsedExpression(Span span, Expression expression)
            : base(span)
        {
            Expression = expression;
        }

        public override Operations Operation => Operations.Parenthesis;

        /// <summary>The enclosed expression.</summary>
        public Expression Expression { get; }

        /// <summary>The opening token.</summary>
        public abstract Tokens OpenToken { get; }

        /// <summary>The closing token.</summary>
        public abstract Tokens CloseToken { get; }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitEncapsedExpression(this);

        /// <summary>Creates the enclosure opened by <paramref name="openToken"/>.</summary>
        public static EncapsedExpression Create(Span span, Expression expression, Tokens openToken)
        {
            switch (openToken)
            {
                case Tokens.T_LPAREN:
                    return new ParenthesisExpression(span, expression);
                case Tokens.T_LBRACE:
                case Tokens.T_CURLY_OPEN:
                case Tokens.T_DOLLAR_OPEN_CURLY_BRACES:
                    return new BracesExpression(span, expression, openToken);
                case Tokens.T_DOUBLE_QUOTES:
                case Tokens.T_BACKQUOTE:
                    return new DoubleQuotedExpression(span, expression, openToken);
                case Tokens.T_START_HEREDOC:
                    return new HereDocExpression(span, expression);
                default:
                    throw new ArgumentException(nameof(openToken));
            }
        }

        /// <summary><c>(expr)</c></summary>
        public sealed class ParenthesisExpression : EncapsedExpression
        {
            public ParenthesisExpression(Span span, Ast.Expression expression)
                : base(span, expression)
            {
            }

            public override Tokens OpenToken => Tokens.T_LPAREN;

            public override Tokens CloseToken => Tokens.T_RPAREN;
        }

        /// <summary><c>{$expr}</c> or <c>${expr}</c> in a string.</summary>
        public sealed class BracesExpression : EncapsedExpression
        {
            readonly Tokens _openToken;

            public BracesExpression(Span span, Ast.Expression expression, Tokens openToken)
                : base(span, expression)
            {
                _openToken = openToken;
            }

            public override Tokens OpenToken => _openToken;

            public override Tokens CloseToken => Tokens.T_RBRACE;
        }

        /// <summary>The quotes or labels of a string with interpolated parts.</summary>
        public abstract class StringEncapsedExpression : EncapsedExpression
        {
            protected StringEncapsedExpression(Span span, Ast.Expression expression)
                : base(span, expression)
            {
            }

            /// <summary>Text of the opening delimiter: <c>"</c>, <c>`</c>, <c>&lt;&lt;&lt;LABEL</c> or <c>&lt;&lt;&lt;'LABEL'</c>.</summary>
            public string OpenLabel { get; internal set; }

            /// <summary>Text of the closing delimiter.</summary>
            public string CloseLabel { get; internal set; }
        }

        /// <summary><c>"...$x..."</c>, or <c>`...`</c></summary>
        public sealed class DoubleQuotedExpression : StringEncapsedExpression
        {
            readonly Tokens _quote;

            public DoubleQuotedExpression(Span span, Ast.Expression expression, Tokens quote)
                : base(span, expression)
            {
                _quote = quote;
                OpenLabel = CloseLabel = ((char)quote).ToString();
            }

            public override Tokens OpenToken => _quote;

            public override Tokens CloseToken => _quote;
        }

        /// <summary>A heredoc or nowdoc.</summary>
        public sealed class HereDocExpression : StringEncapsedExpression
        {
            public HereDocExpression(Span span, Ast.Expression expression)
                : base(span, expression)
            {
            }

            public override Tokens OpenToken => Tokens.T_START_HEREDOC;

            public override Tokens CloseToken => Tokens.T_END_HEREDOC;
        }
    }

    #endregion

    #region Objects

    /// <summary><c>new A(args)</c>, <c>new class(args) {...}</c>.</summary>
    public sealed class NewEx : VarLikeConstructUse
    {
        public override Operations Operation => Operations.New;

        /// <summary>The class.</summary>
        public TypeRef ClassNameRef { get; }

        public CallSignature CallSignature { get; }

        public NewEx(Span span, TypeRef classNameRef, IList<ActualParam> parameters, Span parametersSpan)
            : base(span)
        {
            ClassNameRef = classNameRef;
            CallSignature = new CallSignature(parameters, parametersSpan);
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitNewEx(this);
    }

    /// <summary><c>$x instanceof A</c>.</summary>
    public sealed class InstanceOfEx : Expression
    {
        public override Operations Operation => Operations.InstanceOf;

        public Expression Expression { get; }

        public TypeRef ClassNameRef { get; }

        public InstanceOfEx(Span span, Expression expression, TypeRef classNameRef)
            : base(span)
        {
            Expression = expression;
            ClassNameRef = classNameRef;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitInstanceOfEx(this);
    }

    #endregion

    #region Language constructs

    /// <summary><c>isset($a, $b)</c>.</summary>
    public sealed class IssetEx : Expression
    {
        public override Operations Operation => Operations.Isset;

        public IList<VarLikeConstructUse> VarList { get; }

        public IssetEx(Span span, IList<VarLikeConstructUse> varList)
            : base(span)
        {
            VarList = varList;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitIssetEx(this);
    }

    /// <summary><c>empty($x)</c>.</summary>
    public sealed class EmptyEx : Expression
    {
        public override Operations Operation => Operations.Empty;

        public Expression Expression { get; }

        public EmptyEx(Span span, Expression expression)
            : base(span)
        {
            Expression = expression;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitEmptyEx(this);
    }

    /// <summary><c>exit</c>, <c>die(status)</c>.</summary>
    public sealed class ExitEx : Expression
    {
        public override Operations Operation => Operations.Exit;

        /// <summary>The status, or <c>null</c>.</summary>
        public Expression ResulExpr { get; }

        public ExitEx(Span span, Expression resultExpr)
            : base(span)
        {
            ResulExpr = resultExpr;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitExitEx(this);
    }

    /// <summary><c>eval(code)</c>.</summary>
    public sealed class EvalEx : Expression
    {
        public override Operations Operation => Operations.Eval;

        public Expression Code { get; }

        public EvalEx(Span span, Expression code)
            : base(span)
        {
            Code = code;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitEvalEx(this);
    }

    /// <summary>Kind of inclusion.</summary>
    public enum InclusionTypes
    {
        Include,
        IncludeOnce,
        Require,
        RequireOnce,
    }

    /// <summary><c>include</c>, <c>require</c>, <c>include_once</c>, <c>require_once</c>.</summary>
    public sealed class IncludingEx : Expression
    {
        public override Operations Operation => Operations.Inclusion;

        public InclusionTypes InclusionType { get; }

        /// <summary>The included file.</summary>
        public Expression Target { get; }

        /// <summary>Whether the inclusion is in a conditional block.</summary>
        public bool IsConditional { get; }

        public IncludingEx(Span span, bool isConditional, InclusionTypes inclusionType, Expression target)
            : base(span)
        {
            IsConditional = isConditional;
            InclusionType = inclusionType;
            Target = target;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitIncludingEx(this);
    }

    /// <summary>Backtick shell command.</summary>
    public sealed class ShellEx : Expression
    {
        public override Operations Operation => Operations.ShellCommand;

        public Expression Command { get; }

        public ShellEx(Span span, Expression command)
            : base(span)
        {
            Command = command;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitShellEx(this);
    }

    /// <summary><c>assert(expression)</c> as a language construct; the assertion holds after it.</summary>
    public sealed class AssertEx : Expression
    {
        public override Operations Operation => Operations.Assert;

        /// <summary>The asserted condition.</summary>
        public Expression CodeEx { get; }

        public AssertEx(Span span, Expression codeEx)
            : base(span)
        {
            CodeEx = codeEx;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitAssertEx(this);
    }

    /// <summary>A character of a string literal, <c>"abc"[0]</c>.</summary>
    public sealed class StringLiteralDereferenceEx : Expression
    {
        public override Operations Operation => Operations.StringLiteralDereference;

        /// <summary>The string literal.</summary>
        public Expression StringExpr { get; }

        /// <summary>The offset.</summary>
        public Expression KeyExpr { get; }

        public StringLiteralDereferenceEx(Span span, Expression stringExpr, Expression keyExpr)
            : base(span)
        {
            StringExpr = stringExpr;
            KeyExpr = keyExpr;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitStringLiteralDereferenceEx(this);
    }

    /// <summary>An expression that makes its function a generator: <see cref="YieldEx"/> or <see cref="YieldFromEx"/>.</summary>
    public interface IYieldLikeEx
    {
    }

    /// <summary><c>yield</c>, <c>yield value</c>, <c>yield key =&gt; value</c>.</summary>
    public sealed class YieldEx : Expression, IYieldLikeEx
    {
        public override Operations Operation => Operations.Yield;

        public Expression KeyExpr { get; }

        public Expression ValueExpr { get; }

        public YieldEx(Span span, Expression keyExpr, Expression valueExpr)
            : base(span)
        {
            KeyExpr = keyExpr;
            ValueExpr = valueExpr;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitYieldEx(this);
    }

    /// <summary><c>yield from expr</c>.</summary>
    public sealed class YieldFromEx : Expression, IYieldLikeEx
    {
        public override Operations Operation => Operations.Yield;

        public Expression ValueExpr { get; }

        public YieldFromEx(Span span, Expression valueExpr)
            : base(span)
        {
            ValueExpr = valueExpr;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitYieldFromEx(this);
    }

    /// <summary><c>throw expr</c> as an expression.</summary>
    public sealed class ThrowEx : Expression
    {
        public override Operations Operation => Operations.Throw;

        public Expression Expression { get; }

        public ThrowEx(Span span, Expression expression)
            : base(span)
        {
            Expression = expression;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitThrowEx(this);
    }

    /// <summary>A <c>match</c> expression (<see cref="MatchEx"/>).</summary>
    public interface IMatchEx : IExpression
    {
    }

    /// <summary><c>match (value) { conds =&gt; expr, default =&gt; expr }</c>.</summary>
    public sealed class MatchEx : Expression, IMatchEx
    {
        public override Operations Operation => Operations.Match;

        public Expression MatchValue { get; }

        public MatchArm[] MatchItems { get; }

        public MatchEx(Span span, Expression matchValue, IList<MatchArm> matchItems)
            : base(span)
        {
            MatchValue = matchValue;
            MatchItems = new List<MatchArm>(matchItems).ToArray();
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitMatchEx(this);
    }

    /// <summary>An arm of <see cref="MatchEx"/>.</summary>
    public interface IMatchArm : ILangElement
    {
        /// <summary>The conditions, empty for <c>default</c>.</summary>
        Expression[] ConditionList { get; }

        bool IsDefault { get; }
    }

    /// <summary>An arm of <see cref="MatchEx"/>.</summary>
    public sealed class MatchArm : LangElement, IMatchArm
    {
        /// <summary>The conditions, empty for <c>default</c>.</summary>
        public Expression[] ConditionList { get; }

        /// <summary>The result.</summary>
        public Expression Expression { get; }

        /// <summary>Whether this is the <c>default</c> arm.</summary>
        public bool IsDefault => ConditionList.Length == 0;

        public MatchArm(Span span, IList<Expression> conditionList, Expression expression)
            : base(span)
        {
            ConditionList = conditionList == null ? System.Array.Empty<Expression>() : new List<Expression>(conditionList).ToArray();
            Expression = expression;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitMatchItem(this);
    }

    #endregion

    #region Closures

    /// <summary>
    /// A closure, <c>function (params) use (vars) { ... }</c>.
    /// </summary>
    public class LambdaFunctionExpr : Expression, ILambdaExpression
    {
        IBlockStatement IFunctionDeclaration.Body => Body;

        public override Operations Operation => Operations.Closure;

        /// <summary>Parameters and whether the result is returned by reference.</summary>
        public Signature Signature { get; }

        /// <summary>Variables of the <c>use</c> clause, or <c>null</c>.</summary>
        public IList<FormalParam> UseParams { get; }

        /// <summary>Return type, or <c>null</c>.</summary>
        public TypeRef ReturnType { get; }

        /// <summary>The body, <c>null</c> for arrow functions.</summary>
        public BlockStmt Body { get; protected set; }

        /// <summary>The returned expression of an arrow function, <c>null</c> for closures.</summary>
        public Expression Expression { get; protected set; }

        /// <summary>From the start to the end of the heading (before the body).</summary>
        public Span HeadingSpan { get; }

        /// <summary>Position of the parameter list including parentheses.</summary>
        public Span ParametersSpan => Signature.Span;

        /// <summary>Modifiers (<c>static</c>).</summary>
        public PhpMemberAttributes Modifiers { get; internal set; }

        /// <summary>Whether declared <c>static</c>.</summary>
        public bool IsStatic => (Modifiers & PhpMemberAttributes.Static) != 0;

        /// <summary>PHPDoc block of the closure.</summary>
        public Renvilia.PHP.Ast.DocBlock.IDocBlock PHPDoc => this.GetPHPDoc();

        public LambdaFunctionExpr(Span span, Span headingSpan, Signature signature, FormalParam[] useParams, TypeRef returnType, BlockStmt body)
            : base(span)
        {
            HeadingSpan = headingSpan;
            Signature = signature;
            UseParams = useParams;
            ReturnType = returnType;
            Body = body;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitLambdaFunctionExpr(this);
    }

    /// <summary>
    /// An arrow function, <c>fn (params) =&gt; expr</c>.
    /// </summary>
    public sealed class ArrowFunctionExpr : LambdaFunctionExpr
    {
        public override Operations Operation => Operations.ArrowFunc;

        public ArrowFunctionExpr(Span span, Span headingSpan, Signature signature, TypeRef returnType, Expression expression)
            : base(span, headingSpan, signature, null, returnType, null)
        {
            Expression = expression;
        }
    }

    #endregion
}
