using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.ControlFlow.Analysis.Errors
{
    /// <summary>
    /// Represents an error description <see cref="ErrorInfo"/> and its location.
    /// </summary>
    public class CommonError : IEquatable<CommonError>
    {
        public static CommonError[] EmptyArray => Renvilia.PHP.Syntax.EmptyArray<CommonError>.Instance;

        /// <summary>
        /// Only Error and FatalError count; every other severity gives false.
        /// </summary>
        public bool IsError => (Severity == ErrorSeverity.Error || Severity == ErrorSeverity.FatalError);

        public ErrorSeverity Severity { get; private set; }

        public Span Span { get; set; }

        /// <summary>
        /// Suggestion for a fix for this error.
        /// </summary>
        /// <remarks>
        /// A suggested fix should only be included when doing so has minimal risk of producing incorrect code.
        /// The diagnostics producing it must have high confidence that the fix will not produce a compilation error.
        /// </remarks>
        public string Suggestion { get; set; }

        /// <summary>
        /// Associates CommonError with an error information.
        /// </summary>
        public readonly ErrorInfo ErrorInfo;
        protected readonly object _paramObj;

        /// <summary>
        /// Convention name associated with the error.
        /// </summary>
        /// <remarks>ID is fixed.</remarks>
        /// <value>String ID.</value>
        public virtual string ConventionName => ConventionUtils.ConventionName(ErrorInfo.Id);

        /// <summary>
        /// Calls specific "Accept(object)" method of the visitor.
        /// </summary>
        /// <param name="visitor"><see cref="ErrorVisitor"/> visitor to accept this <see cref="CommonError"/>.</param>
        public virtual void Accept(ErrorVisitor visitor) => visitor.AcceptCommonError(this);

        private CommonError(Span span, ErrorInfo error)
        {
            this.Span = span;
            this.ErrorInfo = error;
            this.Severity = error.Severity;
            _paramObj = null;
        }

        protected CommonError(Span span, ErrorInfo error, string param0)
            : this(span, error)
        {
            _paramObj = param0;
        }

        protected internal CommonError(Span span, ErrorInfo error, object paramObj)
            : this(span, error)
        {
            _paramObj = paramObj;
        }

        /// <summary>
        /// Normalises the arguments so ToString can tell the shapes apart: none gives null, one is
        /// stored as the value itself, and two or more keep the array. For example ("a", "b") with
        /// "{0} in {1}" renders "a in b".
        /// </summary>
        protected CommonError(Span span, ErrorInfo error, params object[] parameters)
            : this(span, error)
        {
            if (parameters == null || parameters.Length == 0)
                _paramObj = null;
            else if (parameters.Length == 1)
                _paramObj = parameters[0];
            else
                _paramObj = parameters;
        }

        /// <summary>
        /// Changes this instance in place and returns it for chaining; no copy is made.
        /// </summary>
        public CommonError WithSuggestion(string suggestion)
        {
            this.Suggestion = suggestion;
            return this;
        }

        /// <summary>
        /// Overrides the severity taken from ErrorInfo for this instance only.
        /// </summary>
        public CommonError WithSeverity(ErrorSeverity severity)
        {
            Severity = severity;
            return this;
        }

        public virtual CommonError WithSpan(Span span)
        {
            // The copy takes its severity from ErrorInfo again, so a value set by WithSeverity is
            // not carried over.
            if (span == this.Span)
                return this;
            else
                return new CommonError(span, ErrorInfo, _paramObj) { Suggestion = Suggestion };
        }

        public static CommonError Create(Span span, ErrorInfo err) => new CommonError(span, err);

        public static CommonError Create(Span span, ErrorInfo err, string param0) => new CommonError(span, err, param0);

        /// <summary>
        /// Create a new error info from legacy syntax analysis error descriptor.
        /// </summary>
        public static CommonError Create(Span span, Renvilia.PHP.Errors.ErrorInfo err, string param0) => ErrorInfo.FromLegacy(err, null).At(span, param0);

        public static CommonError Create(Span span, ErrorInfo err, params object[] parameters) => new CommonError(span, err, parameters);

        /// <summary>
        /// Create a new error info from legacy syntax analysis error descriptor.
        /// </summary>
        public static CommonError Create(Span span, Renvilia.PHP.Errors.ErrorInfo err, params object[] parameters) => ErrorInfo.FromLegacy(err, null).At(span, parameters);

        /// <summary>
        /// A stored object[] is spread over the placeholders, any other value fills only {0}, and
        /// with no parameter the format string is returned unformatted.
        /// </summary>
        public override string ToString() =>
            (_paramObj != null) ? (_paramObj is object[] p ? string.Format(ErrorInfo.FormatString, p) : string.Format(ErrorInfo.FormatString, _paramObj))
                                : ErrorInfo.FormatString;

        /// <summary>
        /// Checks if Id of this error and Id of that error is the same, and if their Span is intersecting.
        /// </summary>
        public bool Equals(CommonError other)
        {
            // Two errors with the same Id and overlapping spans count as duplicates even when
            // their spans or messages differ.
            return other != null && ErrorInfo.Id == other.ErrorInfo.Id && Span.IntersectsWith(other.Span);
        }
    }

    public sealed class ErrorComparer : IEqualityComparer<CommonError>
    {
        /// <summary>
        /// Unlike CommonError.Equals, this needs identical spans and identical rendered messages.
        /// </summary>
        public bool Equals(CommonError x, CommonError y) => x.Span == y.Span && x.ToString() == y.ToString();
        public int GetHashCode(CommonError obj) => obj.Span.GetHashCode() ^ (obj.ErrorInfo.Id << 8);
    }
}
