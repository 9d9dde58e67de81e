using System;

namespace Renvilia.PHP.ControlFlow.Analysis.Errors
{
    /// <summary>
    /// Readonly flags mean the enabled checks are fixed at construction. Handler stays settable
    /// even on a copy, and since this is a struct, a copy gets its own Handler.
    /// </summary>
    public struct ErrorAnalysisSettings
    {
        /// <summary>
        /// Error analysis settings flags.
        /// </summary>
        [Flags]
        public enum Flags
        {
            /// <summary>
            /// A default(ErrorAnalysisSettings) has these flags and a null Handler, so every
            /// property reads false.
            /// </summary>
            None = 0,

            /// <summary>
            /// Whether we should report for expressions with unknown type.
            /// </summary>
            ReportUnknown = 1,

            /// <summary>
            /// Whether we should report for warnings (e.g. uninitialized variable use).
            /// </summary>
            EnableCodeValidation = 2,

            /// <summary>
            /// Tighter uninitialized-variable checking. Stored independently of
            /// EnableCodeValidation, so setting it alone does not turn code validation on.
            /// </summary>
            StrictUninitializedVarsValidation = 4,

            /// <summary>
            /// Whether we should report for invalid inheritance.
            /// </summary>
            ClassInheritanceValidation = 1 << 3,

            /// <summary>
            /// Whether the file compiles with strict types.
            /// </summary>
            StrictTypes = 1 << 4,

            /// <summary>
            /// Type errors (Err.TypeError) are reported in files with <c>declare(strict_types = 1)</c>.
            /// </summary>
            ReportTypeErrors = StrictTypes,

            /// <summary>
            /// Flag values must stay distinct powers of two, because the properties test them with
            /// HasFlag.
            /// </summary>
            ReportUnknownProperties = 1 << 5,

            ReportUnnecessaryParentheses = 1 << 6,

            /// <summary>
            /// Whether calls of undefined functions are reported.
            /// </summary>
            ReportUndefinedFunction = 1 << 7,

            /// <summary>
            /// All omits StrictUninitializedVarsValidation, StrictTypes and
            /// ReportUnnecessaryParentheses, so callers must OR those in explicitly, e.g. All |
            /// StrictTypes = 0x3B.
            /// </summary>
            All = ReportUnknown | EnableCodeValidation | ClassInheritanceValidation | ReportUnknownProperties | ReportUndefinedFunction,

            /// <summary>
            /// The file is analysed in the background while it is edited.
            /// </summary>
            Async = 1 << 8,

            /// <summary>
            /// Reports of symbols that are not found (undefined classes and functions), which are
            /// only reliable when every file of the project is known.
            /// </summary>
            MissingDependency = ReportUnknown | ReportUndefinedFunction,
        }

        /// <summary>
        /// The handler to be called for every found diagnostic.
        /// </summary>
        public IErrorsHandler Handler { get; set; }

        readonly Flags _flags;

        /// <summary>
        /// Constructs and initializes error analysis settings.
        /// </summary>
        /// <param name="flags">Specifies how the analysis is being run.</param>
        /// <param name="handler">
        /// Optional. An externally provided errors handler to be notified
        /// when a diagnostic is reported.
        /// </param>
        public ErrorAnalysisSettings(Flags flags, IErrorsHandler handler)
        {
            _flags = flags;
            // Handler may be null, in which case no receiver is notified of findings.
            Handler = handler;
        }

        /// <summary>
        /// Whether we should report for expressions with unknown type.
        /// </summary>
        public bool ReportUnknown => _flags.HasFlag(Flags.ReportUnknown);

        /// <summary>
        /// Whether we should report for properties with unknown type.
        /// </summary>
        public bool ReportUnknownProperties => _flags.HasFlag(Flags.ReportUnknownProperties);

        /// <summary>
        /// Whether we should find and report warnings (e.g. uninitialized variable use).
        /// </summary>
        public bool EnableCodeValidation => _flags.HasFlag(Flags.EnableCodeValidation);

        public bool StrictUninitializedVarsValidation => _flags.HasFlag(Flags.StrictUninitializedVarsValidation);

        /// <summary>
        /// Whether we should report for invalid inheritance.
        /// </summary>
        public bool ClassInheritanceValidation => _flags.HasFlag(Flags.ClassInheritanceValidation);

        /// <summary>
        /// Whether the file compiles with strict types.
        /// </summary>
        public bool HasStrictTypes => _flags.HasFlag(Flags.StrictTypes);

        /// <summary>
        /// Whether we should report unnecessary parentheses.
        /// </summary>
        public bool ReportUndefinedFunction => _flags.HasFlag(Flags.ReportUndefinedFunction);

        public bool ReporntUnnecessaryParentheses => _flags.HasFlag(Flags.ReportUnnecessaryParentheses);
    }
}
