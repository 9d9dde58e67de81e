/*
 * Pairs an error descriptor with the text span it covers and its message arguments; ToString
 * formats the message by passing those arguments to the descriptor.
 */
using Renvilia.PHP.Errors;
using Renvilia.PHP.Text;

namespace Renvilia.VisualStudio.Editor.Htmlx
{
    public class ErrorInstance
    {
        public Span Span;
        public ErrorInfo Error;
        public string[] Args;

        public ErrorInstance(Span span, ErrorInfo error, params string[] args)
        {
            this.Span = span;
            this.Error = error;
            this.Args = args;
        }

        public override string ToString()
        {
            return Error.ToString(Args);
        }
    }
}
