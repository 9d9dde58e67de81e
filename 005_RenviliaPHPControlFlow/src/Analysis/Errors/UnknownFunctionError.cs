/*
 * Reports a call to a function that cannot be resolved. The error's span is the name's own span.
 * WithSpan therefore rebuilds the translated name around the new span, and Accept dispatches the
 * error to a visitor.
 */
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using System;
using System.Collections.Generic;

namespace Renvilia.PHP.ControlFlow.Analysis.Errors
{
    public class UnknownFunctionError : CommonError
    {
        public TranslatedQualifiedName Name { get; private set; }

        public IReadOnlyCollection<QualifiedName> OfType { get; private set; }

        /// <summary>
        /// The message shows the name as written in the source, not its translated form.
        /// </summary>
        public UnknownFunctionError(TranslatedQualifiedName name, IReadOnlyCollection<QualifiedName> ofType = null)
            : base(name.Span, Err.UnknownFunction, name.OriginalName.ToString())
        {
            this.Name = name;
            this.OfType = ListUtils.AsArray(ofType);
        }

        public override string ToString() => base.ToString();

        public override CommonError WithSpan(Span span)
        {
            if (span == this.Span)
            {
                return this;
            }

            // Keeps the resolved, original and fallback names and changes only the span.
            return new UnknownFunctionError(new TranslatedQualifiedName(Name.Name, span, Name.OriginalName, Name.FallbackName), OfType);
        }

        public override void Accept(ErrorVisitor visitor)
        {
            visitor.AcceptUnknownFunctionError(this);
        }
    }
}
