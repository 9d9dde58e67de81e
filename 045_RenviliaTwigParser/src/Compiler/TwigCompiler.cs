/*
 * Turns a parsed Twig template's aggregate PHP syntax tree into PHP source text. A token visitor
 * walks the tree and feeds a composer that starts from a PHP open tag, and the composer's span
 * mapping is exposed afterwards through SpanMapping.
 */
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using System.Collections.Generic;

namespace Renvilia.Twig.Parser.Compiler
{
    public class TwigCompiler
    {
        TwigSpanMapping _spanMapping;
        public TwigSpanMapping SpanMapping => _spanMapping;

        public string Compile(TwigTemplate template, ILineBreaks lines, List<CompliantTwigLexer.LineBlock> lineBlokcs)
        {
            GlobalCode globCode = template.AggregateAST;

            var ctx = new PHP.Formatter.Visitor.TreeContext(globCode);
            var composer = new TwigTokenComposer(ctx, "<?php\r\n\r\n");

            composer.Reset(0, 3);
            var sourceCode = new TwigTokenVisitor(ctx, composer);

            _spanMapping = composer.SpanMapping;

            sourceCode.VisitElement(globCode);

            return composer.SourceCode;
        }
    }
}
