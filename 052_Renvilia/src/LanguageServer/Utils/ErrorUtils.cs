/*
 * Turns analyzer errors and code actions into language-server Diagnostic objects. ToDiagnostic
 * maps the error span through a TextMapping and fills in the code, message, tags and severity.
 * Severity is settled in two steps: conventions from an optional IConventionContext adjust the
 * ErrorSeverity, then ErrorDiagnosticSeverity maps the result onto DiagnosticSeverity. The two
 * static tables are read-only lookups keyed by error id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.LanguageServer.Protocol;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.LanguageServer.Resources;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.Utils.EditorConfig;
using Renvilia.PHP.LanguageServer.Project.Errors;
using Renvilia.PHP.Refactoring.CodeActions;

namespace Renvilia.LanguageServer.Utils
{
    static class LanguageServerErrors
    {
        /// <summary>
        /// Shared ErrorInfo for formatting syntax errors; its RuntimeError severity maps to
        /// DiagnosticSeverity.Error in ErrorDiagnosticSeverity.
        /// </summary>
        public static readonly ErrorInfo FormattingSyntaxError = new ErrorInfo(104, Resources.FormattingSyntaxError, ErrorSeverity.RuntimeError, ErrorGroup.Parser);
    }

    static class ErrorUtils
    {
        /// <summary>
        /// Maps error ids to Unnecessary or Deprecated diagnostic tags; ids not listed get null
        /// tags.
        /// </summary>
        private static readonly Dictionary<int, DiagnosticTag[]> s_legacyErrorTags = new Dictionary<int, DiagnosticTag[]>()
        {
            {Err.UnreachableCode.Id, DiagnosticTags.s_Unnecessary },
            {Err.UnusedLabel.Id, DiagnosticTags.s_Unnecessary },
            {Err.UnusedVariable.Id, DiagnosticTags.s_Unnecessary },
            {Err.RemovedConstruct.Id, DiagnosticTags.s_Unnecessary },
            {Err.DeprecatedConstruct.Id, DiagnosticTags.s_Deprecated },
            {Err.UserDeprecated.Id, DiagnosticTags.s_Deprecated },
            {Err.UnusedUse.Id, DiagnosticTags.s_Unnecessary },
            {Err.UnnecessaryParentheses.Id, DiagnosticTags.s_Unnecessary },
            {Err.UnnecessarySymbol.Id, DiagnosticTags.s_Unnecessary },
        };

        /// <summary>
        /// Ids whose Notice or Warning severity is shown as Hint, so UnreachableCode at Warning
        /// becomes Hint rather than Warning.
        /// </summary>
        private static readonly HashSet<int> s_errorsAsHints = new HashSet<int>() {
            Err.UnreachableCode.Id
        };



        internal static Diagnostic ToDiagnostic(this CommonError error, PhpSourceUnit unit, IConventionContext conventionContext = null)
        {
            return ToDiagnostic(error, unit.TextMapping, conventionContext);
        }

        internal static Diagnostic ToDiagnostic(this CommonError error, TextMapping mapping, IConventionContext conventionContext = null)
        {
            // Tags are attached only when the error's own severity is not Information, so an error
            // lowered to Information loses its Unnecessary or Deprecated tag.
            return new Diagnostic()
            {
                // Position (in code units)
                Range = mapping.MapToSourceRange(error.Span, false, true),
                // Severity
                Severity = ErrorDiagnosticSeverity(error, conventionContext),
                // Code
                Code = error.ErrorInfo.ErrorCode,
                // Tags
                Tags = (error.Severity != ErrorSeverity.Information) ? GetErrorTags(error.ErrorInfo) : null,
                // Source
                Source = "PHP",
                // Message
                Message = error.ToString()
            };
        }

        private static DiagnosticTag[] GetErrorTags(ErrorInfo errorInfo)
        {
            return s_legacyErrorTags.TryGetValue(errorInfo.Id, out var tags) ? tags : null;
        }

        private static bool TryGetSeverity(this IConventionContext conventionContext, CommonError error, out ErrorSeverity severity)
        {
            // An error instance lowered to Information while its ErrorInfo default is higher keeps
            // Information, and no convention can change it.
            if (error.Severity == ErrorSeverity.Information && error.ErrorInfo.Severity != ErrorSeverity.Information)
            {
                severity = ErrorSeverity.Information;
                return true;
            }

            return conventionContext.TryGetSeverity(error.Severity, error.ErrorInfo, out severity);
        }

        public static bool TryGetSeverity(this IConventionContext conventionContext, ErrorInfo errorInfo, out ErrorSeverity severity)
        {
            return conventionContext.TryGetSeverity(errorInfo.Severity, errorInfo, out severity);
        }

        private static bool TryGetSeverity(this IConventionContext conventionContext, ErrorSeverity severity, ErrorInfo errorInfo, out ErrorSeverity result)
        {
            // Starts from the given severity. A per-id convention, or failing that the general
            // "php_diagnostic" one, replaces it via ParseSeverity, with the current value as the
            // second argument. A null context leaves the value unchanged, and true is returned in
            // every case.
            result = severity;

            if (conventionContext != null)
            {
                // Get severity by convention context
                if (conventionContext.TryGetConvention(ConventionUtils.ConventionName(errorInfo.Id), out var severityText) || conventionContext.TryGetConvention("php_diagnostic", out severityText))
                {
                    result = ConventionUtils.ParseSeverity(severityText, result);
                }

                // Get severity by hint convention context
                if (errorInfo.Id == 7103 && errorInfo is HintError hintError)
                {
                    if (conventionContext.TryGetConvention(hintError.CodeAction.Info.ConventionName, out severityText))
                    {
                        result = ConventionUtils.ParseSeverity(severityText, result);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Gets the diagnostic severity of the error.
        /// </summary>
        static DiagnosticSeverity ErrorDiagnosticSeverity(CommonError error, IConventionContext conventionContext)
        {
            // The return value is ignored because the severity is set on every path; it equals
            // error.Severity when no convention applies.
            conventionContext.TryGetSeverity(error, out var errorSeverity);

            switch (errorSeverity)
            {
                case ErrorSeverity.Notice: // ... does not break the execution
                    return s_errorsAsHints.Contains(error.ErrorInfo.Id)
                        ? DiagnosticSeverity.Hint
                        : DiagnosticSeverity.Information;

                case ErrorSeverity.Warning: // ... does not break the execution
                    return s_errorsAsHints.Contains(error.ErrorInfo.Id)
                        ? DiagnosticSeverity.Hint
                        : DiagnosticSeverity.Warning;

                case ErrorSeverity.RuntimeError: // ... breaks the execution
                case ErrorSeverity.Fatal:
                    return DiagnosticSeverity.Error;

                case ErrorSeverity.Information:
                    // An Information error whose ErrorInfo severity is -1 or default yields -1
                    // cast to DiagnosticSeverity; any other Information error falls through to
                    // Hint.
                    if ((error.ErrorInfo.Severity == unchecked((ErrorSeverity)(-1))) || error.ErrorInfo.Severity == default)
                        return unchecked((DiagnosticSeverity)(-1));
                    break;
            }

            // Reached by Information errors not returned above and by any severity the switch does
            // not list.
            return DiagnosticSeverity.Hint;
        }

        public static CommonError ToCommonError(this ICodeAction action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            // Wraps the action in a HintError placed at its AppliableSpan, so it can go through
            // ToDiagnostic like other CommonError values.
            var span = action.AppliableSpan;

            return new HintError(action).At(span);
        }
    }
}
