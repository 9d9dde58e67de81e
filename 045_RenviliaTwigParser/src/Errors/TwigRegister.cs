using Renvilia.PHP;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using System;

namespace Renvilia.Twig.Parser.Errors
{
    /// <summary>
    /// One reported parser diagnostic: where it occurred, which error it is, and the arguments that
    /// fill its message.
    /// </summary>
    public struct TwigErrorInstance
    {
        /// <summary>Span of source code. Cannot be <c>null</c>.</summary>
        public readonly Span Span;

        /// <summary>
        /// Error infromation. Cannot be <c>null</c>.
        /// </summary>
        public readonly ErrorInfo Error;

        /// <summary>
        /// List of arguments for error message.
        /// </summary>
        private readonly string[] Args;

        /// <summary>
        /// Creates new instance of <see cref="TwigErrorInstance"/>.
        /// </summary>
        /// <param name="span">Source code positions of error. Cannot be <c>null</c>.</param>
        /// <param name="error">Error description. Cannot be <c>null</c>.</param>
        /// <param name="args">Additional arguments used for parsing error message.</param>
        public TwigErrorInstance(Span span, ErrorInfo error, params string[] args)
        {
            Span = span;
            Error = error;
            // Args is kept as given, so a call without arguments stores an empty array, not null.
            Args = args;
        }

        public override string ToString()
        {
            // The message is built only when asked for, by filling the error's format string with
            // Args.
            return Error.ToString(Args);
        }
    }

    /// <summary>
    /// Error descriptor whose message text is looked up by key in the Strings resources rather than
    /// stored here.
    /// </summary>
    internal sealed class ErrorInfo_ : ErrorInfo
    {
        private readonly int _id;
        private readonly string _messageid;
        private readonly ErrorSeverity _severity;

        public ErrorInfo_(int id, string messageid, ErrorSeverity severity)
        {
            _id = id;
            _messageid = messageid;
            _severity = severity;
        }

        /// <summary>
        /// Error message format string. Generally, from resources. Cannot be <c>null</c>.
        /// </summary>
        public override string FormatString
        {
            // Read on every access, so the text follows the resource lookup each time; a key
            // missing from the resources gives null.
            get { return Strings.ResourceManager.GetString(_messageid); }
        }

        public override int Id
        {
            get { return this._id; }
        }

        public override ErrorSeverity Severity
        {
            get { return this._severity; }
        }
    }

    /// <summary>
    /// Known parser errors; ids start at 1000 and each message key must exist in the Strings
    /// resources.
    /// </summary>
    public static class Errors
    {
        public static readonly ErrorInfo SyntaxError = new ErrorInfo_(1000, "unexpected_token", ErrorSeverity.Error);
        public static readonly ErrorInfo BracketsMissmatch = new ErrorInfo_(1001, "brackets_missmatch", ErrorSeverity.Error);
        public static readonly ErrorInfo InvalidLineNumber = new ErrorInfo_(1002, "invalid_line_number", ErrorSeverity.Error);
        public static readonly ErrorInfo UnknownReservedName = new ErrorInfo_(1003, "unknown_reserved_name", ErrorSeverity.Error);
        public static readonly ErrorInfo InvalidExtendsBlock = new ErrorInfo_(1004, "invalid_extends_block", ErrorSeverity.Error);
        public static readonly ErrorInfo BlockDefinedParameters = new ErrorInfo_(1005, "block_defined_parameters", ErrorSeverity.Error);
        public static readonly ErrorInfo DisplayBlockParameters = new ErrorInfo_(1006, "display_block_parameters", ErrorSeverity.Error);
        /// <summary>
        /// Only an unknown function name is a warning; every other error here has Error severity.
        /// </summary>
        public static readonly ErrorInfo UnknownFunctionName = new ErrorInfo_(1007, "unknown_function_name", ErrorSeverity.Warning);

    }
}
