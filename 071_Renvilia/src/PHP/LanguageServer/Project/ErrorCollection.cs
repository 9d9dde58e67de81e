/*
 * Gathers reported errors in a lazily created list and flags a fatal state on syntax errors; the
 * span overload wraps its arguments and reuses that path.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Text;
using Renvilia.LanguageServer.Utils;
using PHP.VisualStudio.Language.Nodes;
using Renvilia.PHP.ControlFlow;

namespace Renvilia.PHP.LanguageServer.Project
{
    internal class ErrorCollection : IErrorSink<Renvilia.PHP.Text.Span>
    {
        List<CommonError> _errors;

        public CommonError[] GetErrors ()
        {
            return _errors.ToArraySafe ();
        }

        /// <summary>
        /// Set only by syntax errors and never cleared afterward.
        /// </summary>
        public bool HasFatalError { get; private set; }

        public void Error (CommonError error)
        {
            // The list stays null until the first report.
            if (_errors == null) _errors = new List<CommonError> ();
            _errors.Add (error);

            if (error.ErrorInfo.Id == FatalErrors.SyntaxError.Id) HasFatalError = true;
        }

        public void Error (Span span, Renvilia.PHP.Errors.ErrorInfo info, params string [] argsOpt)
        {
            // Forwarding keeps the syntax-error check in one place.
            Error (CommonError.Create (span, info, argsOpt));
        }
    }
}
