namespace Renvilia.PHP.Syntax
{
    /// <summary>
    /// How a parser goes on after a syntax error; given to <see cref="Ast.SourceUnit.Parse(Ast.INodesFactory{Ast.LangElement, Text.Span}, Errors.IErrorSink{Text.Span}, IErrorRecovery)"/>.
    /// </summary>
    public interface IErrorRecovery
    {
    }
}
