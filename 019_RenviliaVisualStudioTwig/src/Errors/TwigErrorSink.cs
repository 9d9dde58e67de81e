/*
 * Collects parser errors in the order they are reported, each wrapped with its span, error info
 * and arguments; Errors returns a fresh array copy, so later reports don't change an array already
 * taken.
 */
using System.Collections.Generic;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Text;
using Renvilia.Twig.Parser.Errors;

namespace Renvilia.VisualStudio.Twig.Errors
{
    public class TwigErrorSink : IErrorSink<Span>
    {
        public TwigErrorInstance[] Errors => _errors.ToArray();
        readonly List<TwigErrorInstance> _errors = new List<TwigErrorInstance>();

        public void Error(Span span, ErrorInfo info, params string[] argsOpt)
        {
            _errors.Add(new TwigErrorInstance(span, info, argsOpt));
        }
    }
}
