using Renvilia.PHP.Text;
using Renvilia.PHP.Syntax;
using System;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.ControlFlow.Analysis.Errors
{
    /// <summary>
    /// Error reporting that class-name does not match the file name as described by PSR-0, PSR-4 or similar rules
    /// per name-spacing PHP project guidlines (http://www.php-fig.org/psr/).
    /// </summary>
    public class PsrClassNameMissmatchError : CommonError
    {
        public QualifiedName ActualFQN { get; }

        public QualifiedName ExpectedFQN {get; }

        public string ExpectedFullFilePath { get; }


        public override void Accept(ErrorVisitor visitor) => visitor.AcceptPsrClassNameMissmatch(this);

        public PsrClassNameMissmatchError(Span span, QualifiedName actualFQN, QualifiedName expectedFQN, string expectedFullFilePath)
            : base(span, Err.PsrClassNameMismatch, actualFQN.Name.Value, expectedFQN.Name.Value, PathUtils.GetFileName(expectedFullFilePath.AsSpan()).ToString())
        {
            ActualFQN = actualFQN;
            ExpectedFQN = expectedFQN;
            ExpectedFullFilePath = expectedFullFilePath;
        }
    }
}
