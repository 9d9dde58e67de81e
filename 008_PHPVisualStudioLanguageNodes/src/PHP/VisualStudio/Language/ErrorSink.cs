using System.Collections.Generic;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Text;
using Renvilia.PHP.Utilities;

namespace PHP.VisualStudio.Language
{
    /// <summary>
    /// Collects the errors reported while a file is parsed and checked.
    /// </summary>
    public class ErrorSink : IErrorSink<Span>
    {
        /// <summary>
        /// Pool of sinks; a sink is emptied when it goes back.
        /// </summary>
        public static readonly ObjectPool<ErrorSink> Pool = new ObjectPool<ErrorSink>(() => new ErrorSink(), sink => sink.Clear());

        readonly List<CommonError> _errors = new List<CommonError>();
        bool _hasSyntaxError;

        /// <summary>
        /// Number of the errors collected.
        /// </summary>
        public int Count => _errors.Count;

        /// <summary>
        /// Reports an error of the parser or the nodes factory.
        /// </summary>
        public void Error(Span span, Renvilia.PHP.Errors.ErrorInfo info, params string[] argsOpt)
        {
            if (ReferenceEquals(info, FatalErrors.SyntaxError))
            {
                _hasSyntaxError = true;
            }

            Error(CommonError.Create(span, info, (object[])argsOpt ?? new object[0]));
        }

        /// <summary>
        /// Adds an error.
        /// </summary>
        public virtual void Error(CommonError error)
        {
            if (error != null)
            {
                _errors.Add(error);
            }
        }

        /// <summary>
        /// Gets the errors in the order they were reported.
        /// </summary>
        public CommonError[] Errors() => _errors.Count != 0 ? _errors.ToArray() : CommonError.EmptyArray;

        /// <summary>
        /// Whether an error (not a warning nor a message) was reported.
        /// </summary>
        public bool HasError() => _errors.Exists(e => e.IsError);

        /// <summary>
        /// Whether the parser reported a syntax error.
        /// </summary>
        public bool HasSyntaxError() => _hasSyntaxError;

        /// <summary>
        /// Removes all errors.
        /// </summary>
        public virtual void Clear()
        {
            _errors.Clear();
            _hasSyntaxError = false;
        }
    }
}
