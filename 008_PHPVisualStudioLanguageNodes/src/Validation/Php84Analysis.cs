/*
 * Extends the inherited checks with syntax that needs PHP 8.5: the pipe operator "|>" and clone
 * calls written in the clone-with form are passed to the reporting helpers with version 8.5. The
 * base checks from Php85Analysis still run for both binary expressions and function calls.
 */
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.Syntax.Ast;

namespace PHP.VisualStudio.Language.Nodes.Validation
{
    internal class Php84Analysis : Php85Analysis
    {
        const string SupportingVersion = "8.5";

        public Php84Analysis(ClassRefGraph graph, bool reportUnknown)
            : base(graph, reportUnknown)
        {
        }

        /// <summary>
        /// The operator is reported first, then the base binary-expression checks run.
        /// </summary>
        protected override void CheckBinaryEx(BinaryEx x)
        {
            switch (x.Operation)
            {
                case Operations.Pipe:
                    ReportOperator(x, "|>", SupportingVersion);
                    break;
            }

            base.CheckBinaryEx(x);
        }

        protected override void CheckSimpleFunctionCall(DirectFcnCall fn)
        {
            base.CheckSimpleFunctionCall(fn);

            if (fn.SimpleName.Equals(Renvilia.PHP.Syntax.Name.CloneName))
            {
                if (fn.CallSignature.Span.IsValid)
                {
                    // "clone($obj)" passes; a second argument, as in "clone($obj, [...])", or the
                    // callable form "clone(...)" is reported.
                    if (fn.CallSignature.Parameters.Length > 1 || fn.CallSignature.IsCallableConvert)
                    {
                        UnsupportedConstruct(fn.CallSignature.Span, "'clone with'", SupportingVersion);
                    }
                }
            }
        }
    }
}
