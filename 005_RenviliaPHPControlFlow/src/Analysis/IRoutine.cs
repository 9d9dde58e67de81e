using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.ControlFlow.Analysis
{
    /// <summary>
    /// Represents a PHP script or a routine inside a PHP script which has its own control flow graph.
    /// </summary>
    public interface IRoutine : ITypeContext
    {
        /// <summary>
        /// Members describing the routine: its syntax element, the enclosing type, the signature,
        /// the body statements and span, the return type, the name, the naming context and the
        /// source unit.
        /// </summary>
        LangElement Element { get; }
        TypeDecl TypeCtx { get; }
        QualifiedName? NewScope { get; }
        Signature Signature { get; }
        Statement[] Body { get; }
        Span BodySpan { get; }
        Renvilia.PHP.Syntax.Ast.TypeRef ReturnType { get; }
        QualifiedNameRef Name { get; }
        NamingContext NamingCtx { get; }
        SourceUnit SourceUnit { get; }
    }
}
