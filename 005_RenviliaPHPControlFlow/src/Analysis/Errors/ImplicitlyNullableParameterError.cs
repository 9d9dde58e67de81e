/*
 * Reports a typed parameter whose default value makes it nullable without saying so. The error
 * sits on the default value, and the type hint's span is kept separately. WithSpan moves only the
 * main span.
 */
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using System;

namespace Renvilia.PHP.ControlFlow.Analysis.Errors
{
    public class ImplicitlyNullableParameterError : CommonError
    {
        public Span TypeRefSpan { get; }

        /// <summary>
        /// Rebuilds the name from the stored message argument.
        /// </summary>
        public VariableName ParameterName => new VariableName((string) _paramObj);

        /// <summary>
        /// Expects a parameter that has both a default value and a type hint, since both spans are
        /// read.
        /// </summary>
        public ImplicitlyNullableParameterError(FormalParam fp)
            : this(fp.InitValue.Span, fp.TypeHint.Span, fp.Name.Name)
        {
        }

        ImplicitlyNullableParameterError(Span span, Span typeHintSpan, VariableName name)
            : base(span, Err.ImplicitlyNullableParameter, name.Value)
        {
            this.TypeRefSpan = typeHintSpan;
        }

        public override CommonError WithSpan(Span span)
        {
            if (span.Equals(Span) == false)
            {
                return new ImplicitlyNullableParameterError(span, TypeRefSpan, ParameterName);
            }

            return this;
        }
    }
}
