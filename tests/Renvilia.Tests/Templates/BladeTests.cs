/*
 * Checks Blade template support in three stages. BladeLexer.Tokenize turns text into tokens with
 * spans and optional argument spans. BladeBlockParser pairs those tokens into classified blocks
 * that carry a PHP prefix and suffix. BladeBlockProjectionHelper then turns blocks into PHP text,
 * or reads class names from @use. The Tokens and Blocks helpers reduce results to tuples of type
 * and source text, so expected results can be written out literally.
 */
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Blade;
using Renvilia.PHP.Text;
using Xunit;

namespace Renvilia.Tests.Templates
{
    public class BladeTests
    {
        const string Template =
            "<div class=\"a\">{{ $name }} {!! $html !!} {{-- note --}}\n" +
            "@if ($user->isAdmin())\n" +
            "<p>x</p>\n" +
            "@endif\n" +
            "@php\n$x = 1;\n@endphp\n" +
            "<?php echo 1; ?></div>";

        /// <summary>
        /// An invalid span gives null, so an absent inner span compares equal to null in the
        /// expected tuples.
        /// </summary>
        static string Text(string source, Span span) => span.IsValid ? source.Substring(span.Start, span.Length) : null;

        static List<(BladeTokenType, string, string)> Tokens(string source, bool allowStandaloneAtToken = false)
            => BladeLexer.Tokenize(source, allowStandaloneAtToken)
                .Select(t => (t.Token, Text(source, t.Span), t.HasArgs ? Text(source, t.ArgsSpan) : null))
                .ToList();

        /// <summary>
        /// Each block becomes its classification, outer text, inner text, Prefix and Suffix.
        /// </summary>
        static List<(BladeBlockType, string, string, string, string)> Blocks(string source)
            => new BladeBlockParser(source).ResolveBlocks()
                .Select(b => (b.Classification, Text(source, b.OuterSpan), Text(source, b.InnerSpan), b.Prefix, b.Suffix))
                .ToList();

        [Fact]
        public void LexerTokenizesEchoesCommentsDirectivesAndPhp()
        {
            // The code between @php and @endphp and all HTML text yield no tokens. The @if token's
            // arguments cover its whole parenthesised condition.
            Assert.Equal(new List<(BladeTokenType, string, string)>
            {
                (BladeTokenType.ContentTextOpen, "{{", null), (BladeTokenType.TextClose, "}}", null),
                (BladeTokenType.RawTextOpen, "{!!", null), (BladeTokenType.RawTextClose, "!!}", null),
                (BladeTokenType.CommentOpen, "{{--", null), (BladeTokenType.CommentClose, "--}}", null),
                (BladeTokenType.Tag, "@if", "($user->isAdmin())"),
                (BladeTokenType.Tag, "@endif", null),
                (BladeTokenType.Tag, "@php", null),
                (BladeTokenType.Tag, "@endphp", null),
                (BladeTokenType.PhpOpen, "<?php", null), (BladeTokenType.PhpClose, "?>", null),
            }, Tokens(Template));
        }

        [Fact]
        public void BlockParserPairsTokensAndTranslatesDirectives()
        {
            // Echo inners keep their spaces but drop the delimiters. Each directive first gives a
            // Directive block whose inner text is its name; @if and @endif then also give a PHP
            // block. For example, @if becomes "if" + condition + ":", and @endif becomes "endif;"
            // with a null inner. @php and @endphp give only Directive blocks.
            Assert.Equal(new List<(BladeBlockType, string, string, string, string)>
            {
                (BladeBlockType.PHP, "{{ $name }}", " $name ", "echo (", ")"),
                (BladeBlockType.PHP, "{!! $html !!}", " $html ", "echo (", ")"),
                (BladeBlockType.Comment, "{{-- note --}}", " note ", "{{--", "--}}"),
                (BladeBlockType.Directive, "@if", "if", "", ""),
                (BladeBlockType.PHP, "@if", "($user->isAdmin())", "if", ":"),
                (BladeBlockType.Directive, "@endif", "endif", "", ""),
                (BladeBlockType.PHP, "@endif", null, "endif;", ""),
                (BladeBlockType.Directive, "@php", "php", "", ""),
                (BladeBlockType.Directive, "@endphp", "endphp", "", ""),
                (BladeBlockType.PHP, "<?php echo 1; ?>", " echo 1; ", "\n", "\n"),
            }, Blocks(Template));
        }

        [Fact]
        public void EscapesAndMalformedDirectivesAreNotDirectives()
        {
            // "@@" escapes a directive, "@{{" is kept as text, and a name must not run into a digit.
            const string source = "@@if @{{ $raw }} @foo1 x";
            // "@@if" and "@foo1" yield nothing. "@{{" opens a TextOpen token, not ContentTextOpen,
            // and forms a String block that keeps "@{{" as its prefix.
            Assert.Equal(new List<(BladeTokenType, string, string)>
            {
                (BladeTokenType.TextOpen, "@{{", null), (BladeTokenType.TextClose, "}}", null),
            }, Tokens(source));
            Assert.Equal((BladeBlockType.String, "@{{ $raw }}", " $raw ", "@{{", "}}"), Assert.Single(Blocks(source)));

            // A lone "@" becomes a token of its own only when asked for.
            Assert.Empty(Tokens("a @ b"));
            Assert.Equal((BladeTokenType.At, "@", null), Assert.Single(Tokens("a @ b", allowStandaloneAtToken: true)));

            // @media is CSS, not a directive.
            Assert.Equal(new[] { "@section" }, Blocks("@media print @section(\"x\")").Where(b => b.Item1 == BladeBlockType.Directive).Select(b => b.Item2));
        }

        [Fact]
        public void TextAfterStaticAccessAndAfterAFailedDirectiveIsRead()
        {
            // "::" skips no more than itself, so the echo closer right after it is read.
            Assert.Equal(new[] { "{{", "}}", "@csrf" }, Tokens("{{ Status::A}} @csrf").Select(t => t.Item2));

            // An "@" that starts no directive stands at its own position.
            Assert.Equal((BladeTokenType.At, "@", null), Assert.Single(Tokens("mail x@host1.com", allowStandaloneAtToken: true)));
        }

        [Fact]
        public void HtmlAndPhpContextDecideWhatIsBlade()
        {
            // An "@" inside an unquoted attribute value is text, elsewhere it starts a directive.
            Assert.Equal(new[] { "@csrf" }, Tokens("<a href=mailto:x@y.com>@csrf</a>").Select(t => t.Item2));

            // Blade is not read inside PHP code.
            Assert.Equal(new[] { "{{", "}}", "<?php", "?>", "{{", "}}" },
                Tokens("{{ $a }} <?php echo \"{{\"; ?> {{ $b }}").Select(t => t.Item2));

            // An unclosed comment makes no block; the text after it is read as usual.
            Assert.Equal(new[] { BladeTokenType.CommentOpen, BladeTokenType.ContentTextOpen, BladeTokenType.TextClose }, Tokens("{{-- open {{ $x }}").Select(t => t.Item1));
            // Only the echo after the unclosed comment becomes a block.
            Assert.Equal("{{ $x }}", Assert.Single(Blocks("{{-- open {{ $x }}")).Item2);

            // ":name" attributes are read on component tags only; the quoted value becomes PHP.
            const string component = "<x-alert :type=\"$type\" :dismissible class=\"a\" /> <div :x=\"1\">";
            Assert.Equal(new List<(BladeTokenType, string, string)>
            {
                (BladeTokenType.Attribute, ":type", "\"$type\""),
                (BladeTokenType.Attribute, ":dismissible", null),
            }, Tokens(component));
            // Only the attribute with a value yields a block. Its quotes are dropped and "$type"
            // is wrapped as "['type' => $type]".
            Assert.Equal((BladeBlockType.PHP, ":type=\"$type\"", "$type", "['type' => ", "]"), Assert.Single(Blocks(component)));
        }

        [Fact]
        public void TransformProjectsCodeBlocksAsPhp()
        {
            // Only PHP-projected blocks are kept, each as "<?php\n" + prefix + inner + suffix +
            // ";\n?>\n". HTML and the comment disappear. For example, @endif gives "endif;" + "" +
            // ";" = "endif;;".
            Assert.Equal(
                "<?php\necho ( $name );\n?>\n" +
                "<?php\nif($user->isAdmin()):;\n?>\n" +
                "<?php\nendif;;\n?>\n",
                BladeBlockProjectionHelper.TransformBladeTemplate("<p>{{ $name }}</p>@if($user->isAdmin())<b>{{-- c --}}</b>@endif"));
        }

        [Fact]
        public void UseBlockProjectsClassNameAndAlias()
        {
            const string source = "@use('App\\Models\\User', 'U')";
            // The block is built by hand. Its inner span starts after "@use", at offset 4, so it
            // covers the parenthesised arguments.
            var block = new BladeBlock(BladeBlockType.Use, new Span(0, source.Length), Span.FromBounds(4, source.Length), "", "");

            // The class name and alias spans point back into the source, covering the text inside
            // the quotes.
            Assert.True(BladeBlockProjectionHelper.TryProjectUseBlock(source, block, out var className, out var alias));
            Assert.Equal("App\\Models\\User", className.QualifiedName.ToString());
            Assert.Equal("App\\Models\\User", Text(source, className.Span));
            Assert.True(alias.HasValue);
            Assert.Equal("U", alias.Name.Value);
            Assert.Equal("U", Text(source, alias.Span));

            // Without a comma there is no alias.
            const string plain = "@use(\"App\\User\")";
            // Double quotes are read as well as single quotes.
            Assert.True(BladeBlockProjectionHelper.TryProjectUseBlock(plain, new BladeBlock(BladeBlockType.Use, new Span(0, plain.Length), Span.FromBounds(4, plain.Length), "", ""), out className, out alias));
            Assert.Equal("App\\User", className.QualifiedName.ToString());
            Assert.False(alias.HasValue);

            // An empty name gives an empty span; only use blocks with more than delimiters in them are projected.
            Assert.True(BladeBlockProjectionHelper.TryProjectUseBlock("@use('')", new BladeBlock(BladeBlockType.Use, new Span(0, 8), Span.FromBounds(4, 8), "", ""), out className, out _));
            Assert.Equal(0, className.Span.Length);
            Assert.False(BladeBlockProjectionHelper.TryProjectUseBlock("@use('", new BladeBlock(BladeBlockType.Use, new Span(0, 6), Span.FromBounds(4, 6), "", ""), out _, out _));
            Assert.False(BladeBlockProjectionHelper.TryProjectUseBlock(source, new BladeBlock(BladeBlockType.PHP, block.OuterSpan, block.InnerSpan, "", ""), out _, out _));
        }
    }
}
