using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.ControlFlow.Analysis
{
    /// <summary>
    /// Wraps a method declaration; an abstract method has no body.
    /// </summary>
    internal sealed class MethodRoutine : TypeMemberRoutine
    {
        readonly MethodDecl _code;

        public MethodRoutine(MethodDecl code)
        {
            _code = code;
        }

        public override LangElement Element => _code;

        public override Signature Signature => _code.Signature;

        public override Statement[] Body => _code.Body?.Statements ?? EmptyArray<Statement>.Instance;

        public override Text.Span BodySpan => _code.Body != null ? _code.Body.Span : Text.Span.Invalid;

        public override Syntax.Ast.TypeRef ReturnType => _code.ReturnType;

        public override QualifiedNameRef Name => new QualifiedNameRef(_code.Name.Span, new QualifiedName(_code.Name.Name));
    }

    /// <summary>
    /// Wraps a property hook (<c>get</c> or <c>set</c>); a short hook <c>get =&gt; expr;</c> has its expression statement as the body.
    /// </summary>
    internal sealed class PropertyHookRoutine : TypeMemberRoutine
    {
        public PropertyHookDecl PropertyHook { get; }

        public PropertyHookRoutine(PropertyHookDecl hook)
        {
            PropertyHook = hook;
        }

        public override LangElement Element => PropertyHook;

        public override Signature Signature => PropertyHook.Signature;

        public override Statement[] Body => PropertyHook.Body is BlockStmt block
            ? block.Statements
            : PropertyHook.Body != null ? new[] { PropertyHook.Body } : EmptyArray<Statement>.Instance;

        public override Text.Span BodySpan => PropertyHook.Body != null ? PropertyHook.Body.Span : Text.Span.Invalid;

        /// <summary>
        /// The getter returns the property's type; the setter returns nothing.
        /// </summary>
        public override Syntax.Ast.TypeRef ReturnType =>
            PropertyHook.Name.Name.Equals("get") && SyntaxFacts.TryGetPropertyDesc(PropertyHook, out _, out var type) ? type : null;

        public override QualifiedNameRef Name => new QualifiedNameRef(PropertyHook.Name.Span, new QualifiedName(PropertyHook.Name.Name));
    }
}
