/*
 * Runs a Twig template through lexing, parsing and compilation, then checks the PHP source it
 * produces and the span mapping kept between the two texts. The steps go in a fixed order: the
 * lexer and the line breaks feed a TwigTemplate, Parse must run before Compile, and the compiler's
 * SpanMapping is read only after Compile. A second test feeds TwigSpanMapping directly to check
 * how overlapping and invalid spans are stored.
 */
using System.IO;
using System.Linq;
using Renvilia.PHP.Text;
using Renvilia.Twig.Parser;
using Renvilia.Twig.Parser.Compiler;
using Xunit;

namespace Renvilia.Tests.Twig
{
    public class TwigCompilerTests
    {
        [Fact]
        public void TemplateCompilesToPhpClassWithLineCommentsAndSpanMapping()
        {
            const string source = "<h1>{{ title }}</h1>\n{% if count > 1 %}many{% endif %}\n{% for user in users %}<li>{{ user.name }}</li>{% endfor %}";
            var lexer = new CompliantTwigLexer(new TwigLexer(new StringReader(source)));
            var lines = LineBreaks.Create(source);
            // The same line-break table is used for both the template and the compiler, so each
            // "// line N" comment is counted against the same source.
            var template = new TwigTemplate("index", null, "page.twig", lexer, lines, null);
            template.Parse(new TwigNodesFactory(), null);

            var compiler = new TwigCompiler();
            var php = compiler.Compile(template, lines, null);

            Assert.StartsWith("<?php\r\n\r\nclass __TwigTemplate_", php);
            // The output uses "\r\n" line breaks and indents its code, so each line is trimmed of
            // the '\r' and the indentation before whole lines are compared.
            var code = php.Split('\n').Select(l => l.Trim()).ToList();
            Assert.Contains("echo twig_escape_filter($this->env, ($context[\"title\"] ?? null), \"html\", null, true);", code);
            // the if header, its braces on own lines, the body indented one step deeper
            var ifLine = code.IndexOf("if ((($context[\"count\"] ?? null) > 1))");
            Assert.Equal(new[] { "{", "echo 'many';", "}" }, code.Skip(ifLine + 1).Take(3));
            // This check is on untrimmed lines and pins the nested body at twelve spaces of
            // indentation.
            Assert.Contains("            echo 'many';", php.Split('\n'));
            Assert.Contains("foreach ($context['_seq'] as $context[\"_key\"] => $context[\"user\"])", code);
            Assert.Contains("echo twig_escape_filter($this->env, twig_get_attribute($this->env, $this->getSourceContext(), $context[\"user\"], \"name\", array()), \"html\", null, true);", code);
            Assert.Contains("return \"page.twig\";", code);

            // one "// line N" comment where the template line changes
            Assert.Equal(new[] { "// line 1", "// line 2", "// line 3" }, code.Where(l => l.StartsWith("// line")));

            // a template position maps to the PHP text of its innermost expression, and back
            var title = compiler.SpanMapping.MapAstToText(source.IndexOf("title")).OrderBy(p => p.Value.Length).First();
            // A position can fall inside several mapped spans, so the shortest PHP span is the
            // innermost expression: here the coalesce that reads title, not the escape call around
            // it.
            Assert.Equal("($context[\"title\"] ?? null)", php.Substring(title.Value.Start, title.Value.Length));
            var back = compiler.SpanMapping.MapTextToAst(php.IndexOf("twig_get_attribute")).OrderBy(p => p.Key.Length).First();
            Assert.Equal("user.name", source.Substring(back.Key.Start, back.Key.Length));
        }

        [Fact]
        public void SpanAtTheSameTemplateStartIsMergedAndInvalidSpansAreDropped()
        {
            var mapping = new TwigSpanMapping();
            // Both spans start at template offset 5, so the second one merges into the first
            // instead of being added next to it.
            mapping.AddSpan(new Span(5, 3), new Span(10, 5));
            mapping.AddSpan(new Span(5, 7), new Span(12, 8));
            mapping.AddSpan(Span.Invalid, new Span(0, 1));
            mapping.AddSpan(new Span(0, 1), Span.Invalid);

            var pair = Assert.Single(mapping.SpanMap);
            Assert.Equal(new Span(5, 7), pair.Key);
            // The merged key is the later span (5,7), and the value is the union of 10..15 and
            // 12..20, which is 10..20. Pairs with Span.Invalid on either side leave no entry.
            Assert.Equal(Span.FromBounds(10, 20), pair.Value);
        }
    }
}
