/*
 * Turns analysis errors into language-server diagnostics and converts between three severity
 * scales. ToDiagnostic builds a protocol Diagnostic from a CommonError: the span becomes a range
 * through SpanUtils.ToRange, the id becomes a padded code, and the error's own severity picks the
 * diagnostic severity. IsErrorValid is a separate check that a caller can run first, so that spans
 * ending beyond the current text are left out. The three LanguageServerErrors descriptors give the
 * server its own error ids in the same ErrorInfo form as analysis errors.
 */
using System;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.Text;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax;
using Renvilia.LanguageServer.Protocol;
using Renvilia.PHP.Nodes;

namespace Renvilia.LanguageServer.Utils
{
    /// <summary>
    /// Specific errors only for Server in order to be binded into analysis results
    /// </summary>
    internal static class LanguageServerErrors
    {
        /// <summary>
        /// Through ToDiagnostic, ids 101, 102 and 103 show up as codes "PHP0101", "PHP0102" and
        /// "PHP0103".
        /// </summary>
        public static readonly ErrorInfo RefactoringSyntaxError = new ErrorInfo(101, PHP.LanguageServer.Resources.LanguageServerResources.RefactoringSyntaxError, ErrorSeverity.Error, ErrorGroup.Syntax);
        public static readonly ErrorInfo RefactoringConstructsError = new ErrorInfo(102, PHP.LanguageServer.Resources.LanguageServerResources.RefactoringConstructsError, ErrorSeverity.Error, ErrorGroup.Syntax);
        public static readonly ErrorInfo FormattingSyntaxError = new ErrorInfo(103, PHP.LanguageServer.Resources.LanguageServerResources.FormattingSyntaxError, ErrorSeverity.Error, ErrorGroup.Syntax);
    }


    internal static class ErrorUtils
    {
        internal static bool IsErrorValid(this ILineBreaks lines, CommonError error)
        {
            // A null error fails this check. So does an error whose span ends past the text
            // length. A span that ends exactly at TextLength still passes.
            return error != null && error.Span.End <= lines.TextLength;
        }

        internal static Diagnostic ToDiagnostic(this ILineBreaks lines, PHP.ControlFlow.Analysis.Errors.CommonError error)
        {
            // An invalid span turns into a default Range instead of a converted one.
            var range = error.Span.ToRange(lines);
            // The "D4" format pads the id to four digits, so id 7 gives "PHP0007". Message is the
            // error's ToString() text, not the ErrorInfo text.
            return new Diagnostic()
            {
                Range = range,
                Severity = ErrorDiagnosticSeverity(error),
                Code = "PHP" + error.ErrorInfo.Id.ToString("D4"),
                Source = "PHP",
                Message = error.ToString()
            };
        }

        /// <summary>
        /// Maps parser severities onto the analysis scale. FatalError becomes Severe, and both
        /// warning kinds become Warning. Any value not listed, including unknown ones, falls to
        /// Trivial.
        /// </summary>
        public static ErrorSeverity ToErrorSeverity(this Renvilia.PHP.Errors.ErrorSeverity severity)
        {
            switch (severity)
            {
                case Renvilia.PHP.Errors.ErrorSeverity.Error:
                    return ErrorSeverity.Error;
                case Renvilia.PHP.Errors.ErrorSeverity.FatalError:
                    return ErrorSeverity.Severe;
                case Renvilia.PHP.Errors.ErrorSeverity.Warning:
                case Renvilia.PHP.Errors.ErrorSeverity.WarningAsError:
                    return ErrorSeverity.Warning;
                default:
                    return ErrorSeverity.Trivial;
            }
        }

        /// <summary>
        /// Error and Severe both become MessageType.Error. Trivial and any value not listed become
        /// Info.
        /// </summary>
        public static MessageType ToMessageType(this ErrorSeverity severity)
        {
            switch (severity)
            {
                case ErrorSeverity.Warning:
                    return MessageType.Warning;
                case ErrorSeverity.Error:
                case ErrorSeverity.Severe:
                    return MessageType.Error;
                default:
                    return MessageType.Info;
            }
        }

        /// <summary>
        /// Returns the protocol's integer severity constant. Trivial maps to Information, and only
        /// values outside the four listed cases map to Hint.
        /// </summary>
        static int ErrorDiagnosticSeverity(PHP.ControlFlow.Analysis.Errors.CommonError error)
        {
            switch (error.ErrorInfo.Severity)
            {
                case ErrorSeverity.Trivial:
                    return DiagnosticSeverity.Information;
                case ErrorSeverity.Warning:
                    return DiagnosticSeverity.Warning;
                case ErrorSeverity.Error:
                case ErrorSeverity.Severe:
                    return DiagnosticSeverity.Error;
                default:
                    return DiagnosticSeverity.Hint;
            }
        }
    }
}
