/*
 * Supplies a node factory that builds syntax nodes for a source unit and reports construction
 * errors into a caller-supplied error sink instead of dropping them.
 */
using System;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.Text;
using Renvilia.PHP.Errors;

namespace PHP.VisualStudio.Language.Ast
{
    /// <summary>
    /// Factory that creates new nodes and checks for errors in their construction.
    /// </summary>
    public class BasicCheckingNodesFactory : Renvilia.PHP.Syntax.Ast.BasicNodesFactory
    {
        protected ErrorSink ErrorsCollection { get; }

        /// <summary>
        /// The base factory writes its errors through this property, so they end up in the
        /// collection passed to the constructor.
        /// </summary>
        protected override IErrorSink<Span> ErrorSink => this.ErrorsCollection;

        public BasicCheckingNodesFactory(SourceUnit sourceUnit, ErrorSink errorsink)
            : base(sourceUnit)
        {
            // A null sink is rejected here so that error reporting never has to check for it
            // later.
            ErrorsCollection = errorsink ?? throw new ArgumentNullException(nameof(errorsink));
        }
    }
}
