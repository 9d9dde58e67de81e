/*
 * Tests the PHP lexer, checking token kinds, spans, text and semantic values for mixed HTML and
 * PHP, string interpolation, heredoc and nowdoc, numbers, casts, operators and keywords under
 * different language versions. Lex pulls tokens with GetNextToken until EOF and reads the span,
 * text and value right after each call, because those properties describe only the current token.
 * Significant starts inside PHP code and drops whitespace so that sequences of token kinds stay
 * short. Other tests cover open tags, reporting of unterminated comments, saving and restoring
 * lexer state across separate lines, and a starting offset added to spans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using Xunit;

namespace Renvilia.Tests.Syntax
{
    public class LexerTests
    {
        /// <summary>
        /// Lex starts in INITIAL by default, so input counts as inline HTML until an open tag.
        /// Whitespace and comment tokens are kept.
        /// </summary>
        static List<(Tokens Token, Span Span, string Text, SemanticValueType Value)> Lex(string code, Lexer.LexicalStates state = Lexer.LexicalStates.INITIAL, IErrorSink<Span> errors = null)
        {
            var result = new List<(Tokens, Span, string, SemanticValueType)>();
            // The lexer is built with PHP 8.4 features, no doc block factory and a starting offset
            // of 0.
            using var lexer = new Lexer(code.AsMemory(), null, errors, LanguageFeatures.Php84Set, null, 0, state);
            for (Tokens t; (t = lexer.GetNextToken()) != Tokens.EOF;)
            {
                result.Add((t, lexer.TokenSpan, lexer.TokenText, lexer.TokenValue));
            }
            return result;
        }

        /// <summary>
        /// The default ST_IN_SCRIPTING state lets snippets skip "&lt;?php". Only whitespace tokens
        /// are removed, and comments are kept.
        /// </summary>
        static Tokens[] Significant(string code, Lexer.LexicalStates state = Lexer.LexicalStates.ST_IN_SCRIPTING)
            => Lex(code, state).Select(t => t.Token).Where(t => t != Tokens.T_WHITESPACE).ToArray();

        /// <summary>
        /// The ErrorInfo is kept without formatting, so a test can check it by identity with
        /// Assert.Same.
        /// </summary>
        sealed class ErrorList : IErrorSink<Span>
        {
            public readonly List<(Span, ErrorInfo)> Errors = new List<(Span, ErrorInfo)>();
            public void Error(Span span, ErrorInfo info, params string[] argsOpt) => Errors.Add((span, info));
        }

        [Fact]
        public void MixedFileGivesTokensAndPositions()
        {
            var code =
                "<p>Hi</p>\n" +
                "<?php\n" +
                "// note\n" +
                "/** @var int */\n" +
                "$a = 'x' . \"y $b\";\n" +
                "$h = <<<EOT\n" +
                "  v $c\n" +
                "  EOT;\n" +
                "?>\n" +
                "<b><?= $a ?></b>";

            var tokens = Lex(code);

            // every character is in exactly one token, in order
            Assert.Equal(code, string.Concat(tokens.Select(t => t.Text)));
            Assert.All(tokens, t => Assert.Equal(t.Text, code.Substring(t.Span.Start, t.Span.Length)));

            Assert.Equal(new[]
            {
                Tokens.T_INLINE_HTML, Tokens.T_OPEN_TAG, Tokens.T_COMMENT, Tokens.T_WHITESPACE, Tokens.T_DOC_COMMENT, Tokens.T_WHITESPACE,
                Tokens.T_VARIABLE, Tokens.T_WHITESPACE, Tokens.T_EQ, Tokens.T_WHITESPACE, Tokens.T_CONSTANT_ENCAPSED_STRING, Tokens.T_WHITESPACE, Tokens.T_DOT, Tokens.T_WHITESPACE,
                Tokens.T_DOUBLE_QUOTES, Tokens.T_ENCAPSED_AND_WHITESPACE, Tokens.T_VARIABLE, Tokens.T_DOUBLE_QUOTES, Tokens.T_SEMI, Tokens.T_WHITESPACE,
                Tokens.T_VARIABLE, Tokens.T_WHITESPACE, Tokens.T_EQ, Tokens.T_WHITESPACE, Tokens.T_START_HEREDOC, Tokens.T_ENCAPSED_AND_WHITESPACE, Tokens.T_VARIABLE, Tokens.T_ENCAPSED_AND_WHITESPACE, Tokens.T_END_HEREDOC, Tokens.T_SEMI, Tokens.T_WHITESPACE,
                Tokens.T_CLOSE_TAG, Tokens.T_INLINE_HTML, Tokens.T_OPEN_TAG_WITH_ECHO, Tokens.T_WHITESPACE, Tokens.T_VARIABLE, Tokens.T_WHITESPACE, Tokens.T_CLOSE_TAG, Tokens.T_INLINE_HTML,
            }, tokens.Select(t => t.Token));

            // "<p>Hi</p>\n" is 10 characters, so the first HTML token covers offsets 0 to 9, line
            // break included.
            Assert.Equal(new Span(0, 10), tokens[0].Span);
            Assert.Equal("<?php\n", tokens[1].Text);
            Assert.Equal(new Span(16, 7), tokens[2].Span);                      // "// note" without its line break
            Assert.Equal("/** @var int */", tokens[4].Text);
            Assert.Equal("x", tokens[10].Value.String);                         // 'x' unquoted
            Assert.Equal("b", tokens[16].Value.String);                         // $b without '$'
            // The heredoc start token includes the line break after its label.
            Assert.Equal("<<<EOT\n", tokens[24].Text);
            Assert.Equal("v ", tokens[25].Value.String);                        // indentation of the closing label removed
            Assert.Equal("  EOT", tokens[28].Text);
            Assert.Equal("?>\n", tokens[31].Text);                              // the close tag takes one line break
            // The last token is "</b>", which is 4 characters and ends the input.
            Assert.Equal(code.Length - 4, tokens.Last().Span.Start);
        }

        sealed class DocFactory : IDocBlockFactory<Span>
        {
            public readonly List<(Span, string)> Created = new List<(Span, string)>();
            /// <summary>
            /// Returning null is enough here, because the test only records which comments reach
            /// the factory and where.
            /// </summary>
            public IDocBlock CreateDocBlock(Span span, string source) { Created.Add((span, source)); return null; }
        }

        [Fact]
        public void OnlyDocCommentsGoToTheDocBlockFactory()
        {
            var factory = new DocFactory();
            using var lexer = new Lexer("<?php /** Doc */ /**/ /* c */".AsMemory(), null, null, LanguageFeatures.Php84Set, factory);
            var tokens = new List<Tokens>();
            for (Tokens t; (t = lexer.GetNextToken()) != Tokens.EOF;)
            {
                if (t != Tokens.T_WHITESPACE) tokens.Add(t);
            }

            // "/**/" has no whitespace after "/**", so it is an ordinary comment
            Assert.Equal(new[] { Tokens.T_OPEN_TAG, Tokens.T_DOC_COMMENT, Tokens.T_COMMENT, Tokens.T_COMMENT }, tokens);
            Assert.Equal((new Span(6, 10), "/** Doc */"), factory.Created.Single());
        }

        [Fact]
        public void InterpolationSplitsStrings()
        {
            Assert.Equal(new[]
            {
                Tokens.T_DOUBLE_QUOTES, Tokens.T_VARIABLE, Tokens.T_OBJECT_OPERATOR, Tokens.T_STRING, Tokens.T_ENCAPSED_AND_WHITESPACE,
                Tokens.T_VARIABLE, Tokens.T_LBRACKET, Tokens.T_NUM_STRING, Tokens.T_RBRACKET, Tokens.T_ENCAPSED_AND_WHITESPACE,
                Tokens.T_CURLY_OPEN, Tokens.T_VARIABLE, Tokens.T_LBRACKET, Tokens.T_CONSTANT_ENCAPSED_STRING, Tokens.T_RBRACKET, Tokens.T_RBRACE, Tokens.T_ENCAPSED_AND_WHITESPACE,
                Tokens.T_DOLLAR_OPEN_CURLY_BRACES, Tokens.T_STRING_VARNAME, Tokens.T_RBRACE, Tokens.T_DOUBLE_QUOTES,
            }, Significant("\"$o->p $a[0] {$b['k']} ${c}\""));

            // escapes are replaced in the value, not in the text
            var s = Lex("\"a\\tb\\u{41}\\x42\\$c\"", Lexer.LexicalStates.ST_IN_SCRIPTING).Single();
            Assert.Equal(Tokens.T_CONSTANT_ENCAPSED_STRING, s.Token);
            Assert.Equal("a\tbAB$c", s.Value.String);

            // a keyword after -> is a name
            Assert.Equal(new[] { Tokens.T_VARIABLE, Tokens.T_OBJECT_OPERATOR, Tokens.T_STRING, Tokens.T_NULLSAFE_OBJECT_OPERATOR, Tokens.T_STRING },
                Significant("$a->class?->list"));
        }

        [Fact]
        public void NowdocIsNotInterpolatedUnlikeHeredoc()
        {
            // A label in double quotes still opens an interpolated heredoc, so $x becomes a
            // variable token.
            Assert.Equal(new[] { Tokens.T_START_HEREDOC, Tokens.T_ENCAPSED_AND_WHITESPACE, Tokens.T_VARIABLE, Tokens.T_ENCAPSED_AND_WHITESPACE, Tokens.T_END_HEREDOC },
                Significant("<<<\"EOT\"\nA $x B\nEOT"));

            // The closing label is indented 4 spaces, so 4 are removed from every body line. "
            // B" becomes "  B", and \n stays as literal text because a nowdoc has no escapes.
            var nowdoc = Lex("<<<'EOT'\n    A $x \\n\n      B\n    EOT;", Lexer.LexicalStates.ST_IN_SCRIPTING);
            Assert.Equal(new[] { Tokens.T_START_HEREDOC, Tokens.T_ENCAPSED_AND_WHITESPACE, Tokens.T_END_HEREDOC, Tokens.T_SEMI }, nowdoc.Select(t => t.Token));
            // The line break before the closing label is not part of the value.
            Assert.Equal("A $x \\n\n  B", nowdoc[1].Value.String);
            Assert.Equal("    EOT", nowdoc[2].Text);
        }

        [Fact]
        public void CastsNumbersAndOperators()
        {
            // "(foo)" is not a cast, spaces inside the parentheses are allowed, and "(BOOLEAN)"
            // matches case-insensitively.
            Assert.Equal(new[] { Tokens.T_INT_CAST, Tokens.T_VARIABLE, Tokens.T_LPAREN, Tokens.T_STRING, Tokens.T_RPAREN, Tokens.T_STRING_CAST, Tokens.T_BOOL_CAST },
                Significant("(int)$a (foo) ( string ) (BOOLEAN)"));

            var numbers = Lex("0x1F 0b11 0o17 017 1_000 1.5e3 .5 9223372036854775808", Lexer.LexicalStates.ST_IN_SCRIPTING).Where(t => t.Token != Tokens.T_WHITESPACE).ToArray();
            // 0x1F is 31, 0b11 is 3, and both 0o17 and the leading-zero 017 are octal 15. The
            // underscore separator is dropped from 1_000.
            Assert.Equal(new long[] { 31, 3, 15, 15, 1000 }, numbers.Take(5).Select(t => t.Value.Long));
            Assert.All(numbers.Take(5), t => Assert.Equal(Tokens.T_LNUMBER, t.Token));
            // 9223372036854775808 is one more than long.MaxValue, so it becomes a floating-point
            // number rather than an integer.
            Assert.Equal(new[] { 1500.0, 0.5, 9223372036854775808.0 }, numbers.Skip(5).Select(t => t.Value.Double));
            Assert.All(numbers.Skip(5), t => Assert.Equal(Tokens.T_DNUMBER, t.Token));

            // "#[" is a single attribute token, and "&" is split into two kinds depending on
            // whether a variable follows it.
            Assert.Equal(new[]
            {
                Tokens.T_COALESCEEQUAL, Tokens.T_COALESCE, Tokens.T_SPACESHIP, Tokens.T_POW_EQUAL, Tokens.T_ELLIPSIS, Tokens.T_IS_NOT_IDENTICAL,
                Tokens.T_ATTRIBUTE, Tokens.T_RBRACKET, Tokens.T_AMPERSAND_FOLLOWED_BY_VAR_OR_VARARG, Tokens.T_VARIABLE, Tokens.T_AMPERSAND_NOT_FOLLOWED_BY_VAR_OR_VARARG, Tokens.T_DOUBLE_COLON,
            }, Significant("??= ?? <=> **= ... !== #[] &$x & ::"));
        }

        [Fact]
        public void KeywordsAreCaseInsensitiveAndFollowTheLanguageVersion()
        {
            // Keywords match in any case, "yield  from" with two spaces is still one token, and
            // "enum" followed by a name is the enum keyword.
            Assert.Equal(new[] { Tokens.T_FUNCTION, Tokens.T_ECHO, Tokens.T_CLASS, Tokens.T_NEW, Tokens.T_STRING, Tokens.T_YIELD_FROM, Tokens.T_FN, Tokens.T_MATCH, Tokens.T_ENUM, Tokens.T_STRING },
                Significant("FUNCTION Echo cLaSs new Foo yield  from fn match enum Suit"));

            // "enum" is a name where no declaration follows, "readonly(" is a call
            Assert.Equal(new[] { Tokens.T_STRING, Tokens.T_LPAREN, Tokens.T_RPAREN, Tokens.T_STRING, Tokens.T_LPAREN },
                Significant("enum() readonly("));

            // before PHP 8.0 "match" is a name and "#[" starts a comment
            using var lexer = new Lexer("match #[x]".AsMemory(), null, null, LanguageFeatures.Php74Set, null, 0, Lexer.LexicalStates.ST_IN_SCRIPTING);
            Assert.Equal(Tokens.T_STRING, lexer.GetNextToken());
            Assert.Equal(Tokens.T_WHITESPACE, lexer.GetNextToken());
            // Under PHP 7.4 "#" begins a line comment, so "#[x]" is a single comment token.
            Assert.Equal(Tokens.T_COMMENT, lexer.GetNextToken());
        }

        [Fact]
        public void OpenTagsAndShortTags()
        {
            // Without short open tags, "<?xml" is not an open tag, and the whole declaration stays
            // inline HTML.
            Assert.Equal(new[] { Tokens.T_INLINE_HTML }, Lex("<?xml version=\"1.0\"?>").Select(t => t.Token));

            using var lexer = new Lexer("<? echo 1;".AsMemory(), null, null, LanguageFeatures.Php84Set | LanguageFeatures.ShortOpenTags);
            Assert.Equal(Tokens.T_OPEN_TAG, lexer.GetNextToken());
            // The short open tag takes only "<?", and the space after it becomes a separate
            // whitespace token.
            Assert.Equal("<?", lexer.TokenText);
            Assert.Equal(Tokens.T_WHITESPACE, lexer.GetNextToken());
            Assert.Equal(Tokens.T_ECHO, lexer.GetNextToken());
        }

        [Fact]
        public void UnterminatedCommentIsReportedAndContinuesOnNextLine()
        {
            var errors = new ErrorList();
            var tokens = Lex("<?php\n/* open\n$x", errors: errors);
            // An unterminated comment runs to the end of the input, swallowing "$x", and the
            // warning is reported once.
            Assert.Equal(Tokens.T_COMMENT, tokens.Last().Token);
            Assert.Equal("/* open\n$x", tokens.Last().Text);
            Assert.Same(Warnings.UnterminatedComment, errors.Errors.Single().Item2);

            // line by line: the state saved at the end of a line continues the comment on the next one
            var code = "<?php /* a\nb */ $c";
            // The lexer starts on an empty buffer and gets each line through Initialize.
            using var lexer = new Lexer(string.Empty.AsMemory());
            lexer.Initialize(code.AsMemory(0, 11), Lexer.LexicalStates.INITIAL);
            while (lexer.GetNextToken() != Tokens.EOF) { }
            // The compressed state records that the lexer is inside a comment, which a fresh
            // INITIAL state on the next line would lose.
            var state = lexer.GetCompressedState();

            // Restoring the state after Initialize makes the second slice continue the comment
            // instead of starting again as HTML.
            lexer.Initialize(code.AsMemory(11), Lexer.LexicalStates.INITIAL);
            lexer.RestoreCompressedState(state);
            Assert.Equal(Tokens.T_COMMENT, lexer.GetNextToken());
            Assert.Equal("b */", lexer.TokenText);
            Assert.Equal(Tokens.T_WHITESPACE, lexer.GetNextToken());
            Assert.Equal(Tokens.T_VARIABLE, lexer.GetNextToken());
        }

        [Fact]
        public void PositionShiftMovesSpans()
        {
            // The offset of 100 is added to every span, so "$a" starts at 100 with length 2 and
            // ";" starts at 102.
            using var lexer = new Lexer("$a;".AsMemory(), null, null, LanguageFeatures.None, null, 100, Lexer.LexicalStates.ST_IN_SCRIPTING);
            lexer.GetNextToken();
            Assert.Equal(new Span(100, 2), lexer.TokenSpan);
            lexer.GetNextToken();
            Assert.Equal(new Span(102, 1), lexer.TokenSpan);
        }
    }
}
