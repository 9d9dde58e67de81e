/*
 * Builds an editor session over a PHP snippet whose cursor is marked by '|'. It then checks the
 * extended completion context taken from that session and the verdicts of
 * SimplePredictionValidator on predicted text. Session lexes the snippet once into a token list
 * and parses it into a syntax tree, serving both the token view and the syntax view. Validate
 * wraps the validator so a test sees null for an accepted prediction or the rejection message
 * otherwise. A closing theory checks the line filter that decides whether the cursor sits mid-line
 * outside brackets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Renvilia.IntelliPhp.Context;
using Renvilia.IntelliPhp.Context.PredictionValidator;
using Renvilia.IntelliPhp.Context.Tokens;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Query;
using Renvilia.PHP.Text;
using Xunit;

namespace Renvilia.Tests.IntelliPhp
{
    /// <summary>
    /// The AI completion context of a PHP file with the cursor at '|', and the checks of a predicted text at that cursor.
    /// </summary>
    public class ContextTests
    {
        /// <summary>
        /// Swallows parse errors, since snippets cut at the cursor are often incomplete code.
        /// </summary>
        sealed class IgnoreErrors : IErrorSink<Span>
        {
            public void Error(Span span, ErrorInfo info, params string[] argsOpt) { }
        }

        /// <summary>
        /// The session of an editor: the file's tokens (the end of file past the last one), the index of the first
        /// token at or after the cursor, and the innermost syntax element at the cursor.
        /// </summary>
        sealed class Session : IIntelliPhpSessionContext, ITokensSource
        {
            /// <summary>
            /// One entry per lexed token with its text, line and category, followed by a trailing
            /// EOF entry.
            /// </summary>
            readonly List<(Tokens Token, string Text, int Line, TokenCategory Category)> _tokens = new();

            public Session(string code)
            {
                // The '|' is removed before lexing so it never becomes a token, and position
                // becomes the cursor offset in the remaining code.
                var position = code.IndexOf('|');
                code = code.Remove(position, 1);

                var lines = LineBreaks.Create(code);
                CurrentTokenIndex = -1;
                using (var lexer = new Lexer(code.AsMemory()))
                {
                    Tokens token;
                    while ((token = lexer.GetNextToken()) != Tokens.EOF)
                    {
                        // The first token that starts at or after the cursor becomes the current
                        // token. Tokens before it form the context before the cursor.
                        if (CurrentTokenIndex < 0 && lexer.TokenSpan.Start >= position) CurrentTokenIndex = _tokens.Count;
                        _tokens.Add((token, lexer.TokenText, lines.GetLineFromPosition(lexer.TokenSpan.Start), token.GetTokenCategory(lexer)));
                    }
                }
                // When no token follows the cursor, the current index points at the EOF entry
                // added next.
                if (CurrentTokenIndex < 0) CurrentTokenIndex = _tokens.Count;
                // The EOF entry has empty text and takes the line count as its line.
                _tokens.Add((Tokens.EOF, string.Empty, lines.Count, TokenCategory.Unknown));

                var unit = CodeSourceUnit.ParseCode(code, "/src/file.php", new IgnoreErrors(), null, LanguageFeatures.Latest, Lexer.LexicalStates.INITIAL, 0);
                // the code model keeps the file's functions on its source unit
                unit.SetProperty(unit.Ast.ElementsOfType<FunctionDecl>().ToArray());
                // ElementsAtPosition yields the innermost element with a valid span covering the
                // cursor last. When there is none, the whole tree is used.
                CurrentElement = unit.Ast.ElementsAtPosition(position).Where(e => e.Span.IsValid).LastOrDefault() ?? unit.Ast;
            }

            ITokensSource IIntelliPhpSessionContext.Tokens => this;

            public int CurrentTokenIndex { get; }

            public string Suffix => string.Empty;

            public string TypedText => string.Empty;

            public ILangElement CurrentElement { get; }

            public string PathOrUri => "/src/file.php";

            public TokenValue this[int index]
            {
                get
                {
                    // Indexes past the end are clamped to the last entry, so reads beyond the file
                    // return EOF instead of throwing. Negative indexes are not clamped.
                    var t = _tokens[Math.Min(index, _tokens.Count - 1)];
                    return new TokenValue { Token = t.Token, Category = t.Category, Line = t.Line, Value = t.Text.AsSpan() };
                }
            }
        }

        /// <summary>
        /// Writes each token but whitespace and the opening tag, followed by a space.
        /// </summary>
        sealed class SpacedNormalizer : ITokenNormalizer
        {
            public void NormalizeToken(StringBuilder sb, Tokens token, Func<string> value)
            {
                if (token != Tokens.T_WHITESPACE && token != Tokens.T_OPEN_TAG)
                {
                    sb.Append(value()).Append(' ');
                }
            }
        }

        static string Validate(string code, string prediction, bool duplicateFilter = true)
        {
            using var validator = new SimplePredictionValidator(new Session(code), prediction, duplicateFilter);
            // Null means the prediction was accepted; otherwise the validator's message is
            // returned.
            return validator.Validate(out var error) ? null : error;
        }

        [Fact]
        public void ExtendedContextHoldsTheTokensBeforeTheCursorAndTheOpenBracketsOfItsLine()
        {
            var session = new Session("<?php\n$name = 'id';\nif ($a) { foo(bar(1), |");

            Assert.True(session.TryGetExtendedContext(new SpacedNormalizer(), out var context));

            // The context begins with "<s> ". The normalizer drops the opening tag and follows
            // every other token with a space.
            Assert.Equal("<s> $name = 'id' ; if ( $a ) { foo ( bar ( 1 ) , ", context.PrimaryContext);
            Assert.Null(context.SecondaryContext);
            // Counts are taken on the cursor's line only. One "{" is open. The "(" after if is
            // closed, foo( stays open and bar(1) is closed, leaving 1.
            Assert.Equal(1, context.OpenBracesOnCurrentLine);
            Assert.Equal(1, context.OpenedParenthesesOnCurrentLine);
            // The last string literal before the cursor is 'id', so single quotes are preferred.
            Assert.True(context.PreferSingleQuotes);
        }

        [Fact]
        public void ClosedBracketsOfTheLineCountNegativeAndTheLastStringDecidesTheQuotes()
        {
            Assert.True(new Session("<?php\n$a = 'x';\n$b = \"y\";\nfoo(1)); |").TryGetExtendedContext(new SpacedNormalizer(), out var context));

            // "foo(1))" opens one parenthesis and closes two, giving -1. The last string, "y", is
            // double-quoted, so single quotes are not preferred.
            Assert.Equal(-1, context.OpenedParenthesesOnCurrentLine);
            Assert.Equal(0, context.OpenBracesOnCurrentLine);
            Assert.False(context.PreferSingleQuotes);
        }

        [Fact]
        public void ValidPredictionIsAccepted()
        {
            Assert.Null(Validate("<?php\nfunction f() {\n    $x = 1;\n    |\n}", "return $x;"));
        }

        [Fact]
        public void ReturnBeforeFurtherCodeIsRejectedAsUnreachable()
        {
            // The cursor sits before "$x = 1;", so a return there would leave that statement
            // unreachable.
            var error = Validate("<?php\nfunction f() {\n    |$x = 1;\n}", "return 1;");

            Assert.Equal("return 1; will cause unreachable code. Rejecting the prediction.", error);
        }

        [Fact]
        public void CommentBeforeTheFirstPredictedTokenIsSkipped()
        {
            // The leading line comment is skipped, and the return after it is still what gets
            // judged.
            Assert.Contains("unreachable code", Validate("<?php\nfunction f() {\n    |$x = 1;\n}", "// done\nreturn 1;"));
        }

        [Fact]
        public void ElseNotAfterABlockIsRejected()
        {
            // Here else follows a plain top-level statement, not a closed block.
            Assert.Contains("unreachable code", Validate("<?php\n$x = 1;\n|$y = 2;", "else { }"));
        }

        [Fact]
        public void PredictionRepeatingTheFollowingCodeIsRejectedUnlessDuplicatesAreAllowed()
        {
            const string code = "<?php\nfunction f() {\n    |$x = 1;\n}";

            // "$x = 2;" at a cursor followed by "$x = 1;" is reported as a duplicate, while with
            // the filter off the same text passes.
            Assert.Equal("$x = 2; is duplicate of the following code. Rejecting the prediction.", Validate(code, "$x = 2;"));
            Assert.Null(Validate(code, "$x = 2;", duplicateFilter: false));
        }

        [Fact]
        public void RedeclaredMethodIsRejected()
        {
            // run is already a method of C, so predicting it again is rejected with its name.
            var error = Validate("<?php\nclass C {\n    function run() {}\n    |\n}", "function run() {}");

            Assert.Equal("function run() {} redeclares existing member run. Rejecting the prediction.", error);
        }

        [Fact]
        public void RedeclaredFunctionOfTheFileIsRejected()
        {
            // Top-level functions are found through the FunctionDecl array stored on the source
            // unit. A function with another name passes.
            Assert.Contains("redeclares existing member helper", Validate("<?php\nfunction helper() {}\n|", "function helper() {}"));
            Assert.Null(Validate("<?php\nfunction helper() {}\n|", "function other() {}"));
        }

        [Fact]
        public void PropertyPromotedByTheConstructorIsNotDeclaredAgain()
        {
            const string code = "<?php\nclass C {\n    public $id;\n    public function __construct(private $name) {}\n    |\n}";

            // The promoted constructor parameter $name counts as an existing member just like the
            // declared $id. Either one is rejected even when the new declaration uses a different
            // visibility.
            Assert.Contains("redeclares existing member name", Validate(code, "private $name;"));
            Assert.Contains("redeclares existing member id", Validate(code, "protected $id;"));
            Assert.Null(Validate(code, "private $other;"));
        }

        [Theory]
        [InlineData("$a = foo();", "$a = foo(", false)]   // the prediction goes between matching brackets
        [InlineData("$x + 1;", "$x", true)]
        [InlineData("$x   ", "$x", false)]                // only whitespace follows
        [InlineData("$x", "$x", false)]                   // end of line
        [InlineData("foo(]", "foo(", true)]               // the closing bracket does not match
        public void CursorInTheMiddleOfTheLine(string line, string prefix, bool expected)
        {
            // What follows the prefix on the line decides. Further code outside balanced brackets,
            // as in " + 1;", gives true. A closing bracket that balances the prefix, only
            // whitespace, or nothing at all gives false.
            Assert.Equal(expected, PredictionLocationFilter.IsCursorInMiddleOfLineOutsideBraces(line.AsSpan(), prefix.AsSpan()));
        }
    }
}
