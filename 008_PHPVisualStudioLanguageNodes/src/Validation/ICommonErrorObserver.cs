using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Syntax;
using Renvilia.Text;

namespace PHP.VisualStudio.Language.Nodes.Validation
{
    /// <summary>
    /// Represents a listener of <see cref="CommonError"/> analysis events on an <see cref="IProjectContainer"/>.
    /// </summary>
    internal interface ICommonErrorObserver : IErrorSink<Renvilia.PHP.Text.Span>
    {
        /// <summary>
        /// Called after a <see cref="CommonError"/> instance is completely initialized.
        /// </summary>
        /// <param name="error">The error.</param>
        void OnError(CommonError error);
    }
}
