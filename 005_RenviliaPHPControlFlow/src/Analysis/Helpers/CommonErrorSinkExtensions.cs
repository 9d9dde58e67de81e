/*
 * Shorthands that build a CommonError from an error description, a source span and optional
 * message parameters, add it to the sink and return it; a single string argument binds to the
 * param0 overload.
 */
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.ControlFlow.Analysis.Helpers
{
    internal static class CommonErrorSinkExtensions
    {
        public static CommonError AddError(this ICommonErrorSink sink, ErrorInfo error, Span span) => sink.Add(CommonError.Create(span, error));
        public static CommonError AddError(this ICommonErrorSink sink, ErrorInfo error, Span span, string param0) => sink.Add(CommonError.Create(span, error, param0));
        public static CommonError AddError(this ICommonErrorSink sink, ErrorInfo error, Span span, params object[] parameters) => sink.Add(CommonError.Create(span, error, parameters));
    }
}
