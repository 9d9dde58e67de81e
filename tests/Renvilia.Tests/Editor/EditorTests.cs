/*
 * Tests pin down how PhpExpressionInfo and PhalangerCodeParser read a single PHP watch expression.
 * They check whether it is valid, whether it is an auto-global or an object ID, whether it has
 * side effects, and how it splits into variable, object part and property path. They also check
 * how member access is rewritten into calls to the debugger helper class. A second class checks
 * how a list of prediction tokens becomes a snippet whose flagged tokens turn into tab stops.
 * Every case builds its own object from a literal string, so no state is shared between tests.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using PHP.Utils;
using Renvilia.IntelliPhp.CodeGeneration;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.VisualStudio.IntelliPhp.Helpers;
using Xunit;

namespace Renvilia.Tests.Editor
{
    // 075 (PHP.Utils) and 058 (Renvilia.VisualStudio.IntelliPhp) target net48; from net10.0 they are
    // referenced with warning NU1702 and these tests touch none of their Visual Studio types.
    public class PhpExpressionInfoTests
    {
        /// <summary>
        /// Removing every run of whitespace lets the generated code be compared without depending
        /// on how the generator spaces arguments, so "gp( $a , 'b' )" and "gp($a,'b')" compare
        /// equal.
        /// </summary>
        static string NoSpaces(string s) => Regex.Replace(s, @"\s+", "");

        [Fact]
        public void TryParseExpression_AcceptsOneEchoedExpressionOnly()
        {
            // The input is given behind an echo tag "<?=" with one trailing ";". A single property
            // access parses OK, and the node it yields is a DirectVarUse for $a->b, not a plain
            // variable.
            Assert.Equal(PhalangerCodeParser.ParseCode.OK, PhalangerCodeParser.TryParseExpression("<?= $a->b;", out var expr));
            Assert.IsType<DirectVarUse>(expr);

            // Two comma-separated echo operands count as malformed, so the parser reports Error
            // and leaves expr null.
            Assert.Equal(PhalangerCodeParser.ParseCode.Error, PhalangerCodeParser.TryParseExpression("<?= $a, $b;", out expr));
            Assert.Null(expr);

            // A well-formed expression followed by a second statement gets its own code,
            // EndOfExpressionExpected, rather than the generic Error.
            Assert.Equal(PhalangerCodeParser.ParseCode.EndOfExpressionExpected, PhalangerCodeParser.TryParseExpression("<?= $a; $b;", out expr));
        }

        [Fact]
        public void WatchOfAPropertyChain_GivesTheVariableTheObjectPartAndThePath()
        {
            // In a chain, the last name becomes DirectVarUseName and everything before the final
            // "->" becomes MemberExpression. The path rebuilds the whole chain.
            var info = new PhpExpressionInfo("$a->b->c");

            Assert.True(info.IsValid);
            Assert.Equal("c", info.DirectVarUseName);
            Assert.Equal("$a->b", info.MemberExpression);
            Assert.True(info.TryConvertToPropertyName(out var path));
            Assert.Equal("$a->b->c", path);
        }

        /// <summary>
        /// In these cases an index stays in the path. "$c::$x" becomes "$c::x", so the static
        /// property loses its dollar sign. A class-name target or a function call is refused, and
        /// path is then "".
        /// </summary>
        [Theory]
        [InlineData("$a->b[0]", true, "$a->b[0]")]
        [InlineData("$c::$x", true, "$c::x")]
        [InlineData("A::$x", false, "")]
        [InlineData("f($a)", false, "")]
        public void TryConvertToPropertyName_TakesOnlyAccessPathsFromVariables(string expression, bool expected, string expectedPath)
        {
            Assert.Equal(expected, new PhpExpressionInfo(expression).TryConvertToPropertyName(out var path));
            Assert.Equal(expectedPath, path);
        }

        /// <summary>
        /// An assignment, a call, a new and an increment are all flagged. A property read with an
        /// index plus arithmetic is not.
        /// </summary>
        [Theory]
        [InlineData("$a = 1", true)]
        [InlineData("f($a)", true)]
        [InlineData("new A()", true)]
        [InlineData("$i++", true)]
        [InlineData("$a->b[0] + 1", false)]
        public void HasSideEfects_FlagsAssignmentsCallsAndNew(string expression, bool expected)
        {
            Assert.Equal(expected, new PhpExpressionInfo(expression).HasSideEfects);
        }

        [Fact]
        public void AutoGlobalsAndTwoStatements()
        {
            Assert.True(new PhpExpressionInfo("$_GET").IsAutoGlobalVarUse);
            Assert.False(new PhpExpressionInfo("$a").IsAutoGlobalVarUse);

            // Two statements make the info invalid but set EndExpected, which matches the parser's
            // EndOfExpressionExpected case.
            var info = new PhpExpressionInfo("$a; $b");
            Assert.False(info.IsValid);
            Assert.True(info.EndExpected);
        }

        [Fact]
        public void TransformMemberAccessToFunctionCalls_RoutesReadsAndWritesThroughTheDebuggerHelpers()
        {
            // Each "->" read becomes a nested gp(target,'name',false) call with the innermost
            // access first. A write becomes sp(target,'name',false,value), with the right-hand
            // side passed as the last argument. "self::$x" uses get_class() as the target and true
            // as the third argument. An expression with no member access comes back unchanged.
            Assert.Equal("_RenviliaDebuggerTools::gp(_RenviliaDebuggerTools::gp($a,'b',false),'c',false)",
                NoSpaces(new PhpExpressionInfo("$a->b->c").TransformMemberAccessToFunctionCalls()));
            Assert.Equal("_RenviliaDebuggerTools::sp($this,'x',false,$y+1)",
                NoSpaces(new PhpExpressionInfo("$this->x = $y + 1").TransformMemberAccessToFunctionCalls()));
            Assert.Equal("_RenviliaDebuggerTools::gp(get_class(),'x',true)",
                NoSpaces(new PhpExpressionInfo("self::$x").TransformMemberAccessToFunctionCalls()));
            Assert.Equal("$a=1", NoSpaces(new PhpExpressionInfo("$a = 1").TransformMemberAccessToFunctionCalls()));
        }

        [Fact]
        public void ObjectId_IsParsedAsAVariableButHasNoPropertyName()
        {
            // "$12" names an object by number. It still parses as a valid variable, yields no
            // property path, and appears as $OBJ in the rewritten call.
            var info = new PhpExpressionInfo("$12->name");

            Assert.True(info.IsValid);
            Assert.True(info.IsObjectID);
            Assert.False(info.TryConvertToPropertyName(out _));
            Assert.Equal("_RenviliaDebuggerTools::gp($OBJ,'name',false)", NoSpaces(info.TransformMemberAccessToFunctionCalls()));
        }
    }

    public class PredictionSnippetTests
    {
        /// <summary>
        /// A minimal IPredictionTokens with fixed confidences whose text is the concatenation of
        /// its tokens' text.
        /// </summary>
        sealed class Prediction : List<PredictionToken>, IPredictionTokens
        {
            public double Confidence => 0.5;
            public double SequenceConfidence => 0.5;
            public string GetText() => string.Concat(this.ConvertAll(t => t.Text));
        }

        [Fact]
        public void AsSnippet_TurnsUnknownLiteralsIntoTabStops()
        {
            // Tokens built with true are the ones AsSnippet turns into placeholders, numbered in
            // list order.
            var prediction = new Prediction
            {
                new PredictionToken("$name", false),
                new PredictionToken(" =", false),
                new PredictionToken(" 'Bob'", true),
                new PredictionToken(" . ", false),
                new PredictionToken("suffix", true),
                new PredictionToken(";", false),
            };

            var snippet = prediction.AsSnippet(out int placeholders);

            Assert.Equal(2, placeholders);
            // the quotes stay around an empty stop; a bare literal is the stop's default text
            Assert.Equal("\\$name = '$1' . ${2:suffix};", snippet.GetTexMateSnippet());
            // In plain text the quoted stop is left empty and the bare one keeps its default text.
            Assert.Equal("$name = '' . suffix;", snippet.GetPlainText(false));
        }

        [Fact]
        public void AsSnippet_KnownTokensGiveThePlainText()
        {
            var prediction = new Prediction { new PredictionToken("return", false), new PredictionToken(" $a;", false) };

            var snippet = prediction.AsSnippet(out int placeholders);

            Assert.Equal(0, placeholders);
            Assert.Equal("return $a;", snippet.GetPlainText(false));
        }
    }
}
