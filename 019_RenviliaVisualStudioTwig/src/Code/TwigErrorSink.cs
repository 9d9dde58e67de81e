/*
 * Collects parse errors for a template, each with its span, error info, format arguments and the
 * snapshot it was found in. This lets the error tagger later map them into a newer snapshot.
 */
using Renvilia.PHP.Errors;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using Microsoft.VisualStudio.Text;
using System;
using System.Collections.Generic;
using Span = Renvilia.PHP.Text.Span;

namespace Renvilia.VisualStudio.Twig.Code
{
    public class TwigErrorSink : IErrorSink<Span>
    {
        public class ErrorInstance
        {
            public Span Span;
            public ErrorInfo Error;
            public string[] Args;
            public ITextSnapshot Version;

            public override string ToString()
            {
                return Error.ToString(Args);
            }
        }
        List<ErrorInstance> _errors = new List<ErrorInstance>();
        public List<ErrorInstance> Errors { get { return this._errors; } }
        public int Count { get { return Errors.Count; } }

        private ITextSnapshot _version;

        /// <summary>
        /// Sets the snapshot used by the overload without a version. Call it before parsing, since
        /// the tagger reads Version to translate spans.
        /// </summary>
        public void Init(ITextSnapshot version)
        {
            this._version = version;
        }

        /// <summary>
        /// Empties the list but keeps the snapshot set by Init.
        /// </summary>
        public void Clear()
        {
            Errors.Clear();
        }

        public void Error(Span span, ITextSnapshot version, ErrorInfo info, params string[] argsOpt)
        {
            Errors.Add(new ErrorInstance() { Span = span, Error = info, Args = argsOpt, Version = version });
        }

        public void Error(Span span, ErrorInfo info, params string[] argsOpt)
        {
            Error(span, _version, info, argsOpt);
        }
    }
}
