/*
 * Node factory for Twig parsing, built on the PHP basic factory with a placeholder source unit and
 * overrides for creating variables and blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.Twig.Parser
{
    public class TwigNodesFactory : BasicNodesFactory
    {
        public TwigNodesFactory()
            : base(new DummySourceUnit())
        {
        }

        /// <summary>
        /// Satisfies the base constructor with an empty line-break table; it cannot parse, and its
        /// Close does nothing.
        /// </summary>
        private sealed class DummySourceUnit : SourceUnit
        {
            public DummySourceUnit()
                : base("dummy.twig", Encoding.UTF8, Renvilia.PHP.Text.LineBreaks.Create(string.Empty))
            {

            }
            public override void Close() { }
            public override void Parse(INodesFactory<LangElement, Span> factory, IErrorSink<Span> errors, IErrorRecovery recovery = null) { throw new NotSupportedException(); }
        }

        /// <summary>
        /// memberOfOpt may be null; a non-null value that is not a VarLikeConstructUse throws on
        /// the cast.
        /// </summary>
        public override LangElement Variable(Span span, string name, LangElement memberOfOpt, bool hasDollar = true)
        {
            return DirectVarUse.Create(span, new VariableName(name), (VarLikeConstructUse)memberOfOpt);
        }

        public override LangElement Block(Span span, IEnumerable<LangElement> statements)
        {
            // ToList enumerates at once, so any element that is not a Statement throws here rather
            // than later.
            return new BlockStmt(span, statements.Cast<Statement>().ToList());
        }
    }
}
