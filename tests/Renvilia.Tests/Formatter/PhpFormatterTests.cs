/*
 * Drives the PHP formatter on parsed source and compares its output with expected text. Each case
 * parses the code with the latest language features and wraps the same text in a token buffer.
 * Whole-document cases cover the default style, single settings, formatter off/on markers,
 * alternative syntax, anonymous classes and template tags. Selection cases get back a span and a
 * replacement string, which they splice into the source as an editor would. A token visitor is
 * also run on the tree alone to check the token texts it writes.
 */
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Formatter;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using Renvilia.Text.Snapshot;
using Xunit;

namespace Renvilia.Tests.Formatter
{
    public class PhpFormatterTests
    {
        /// <summary>
        /// Uses default settings unless some are given. CRLF is turned into LF so the expected
        /// strings can use \n whatever line ending the formatter emits.
        /// </summary>
        static string Format(string code, FormatSettings settings = null)
        {
            var unit = CodeSourceUnit.ParseCode(code, "test.php", null, null, LanguageFeatures.Latest);
            // The token buffer is built from the same text the tree was parsed from, so token
            // positions line up with the tree's spans.
            var tokens = new TokensBuffer(TextSnapFactory.CreateTextSnapshot(null, code));
            return PhpFormatter.Format(unit.Ast, tokens, settings ?? new FormatSettings()).Replace("\r\n", "\n");
        }

        /// <summary>
        /// Returns default settings with one setting changed, looked up by the definition's name.
        /// The generic T ties the value's type to that setting.
        /// </summary>
        static FormatSettings With<T>(FormatSettingDefinition<T> setting, T value)
        {
            var settings = new FormatSettings();
            settings.SetSettingValue(setting.Name, value);
            return settings;
        }

        /// <summary>
        /// The default style as expected output: braces on their own line for types and functions,
        /// braces on the header line for blocks, else on the line after the closing brace,
        /// four-space indents, and case bodies one level deeper than their case.
        /// </summary>
        const string WellFormatted =
            "<?php\n" +
            "namespace App;\n" +
            "class A extends B implements C\n" +
            "{\n" +
            "    public function f($a, $b)\n" +
            "    {\n" +
            "        if ($a) {\n" +
            "            return $a + $b;\n" +
            "        }\n" +
            "        else {\n" +
            "            // none\n" +
            "            echo $b;\n" +
            "        }\n" +
            "        switch ($a) {\n" +
            "            case 1:\n" +
            "                $y = 2;\n" +
            "                break;\n" +
            "        }\n" +
            "    }\n" +
            "}\n" +
            "function g(int $a): int\n" +
            "{\n" +
            "    return $a * 2;\n" +
            "}\n";

        [Fact]
        public void BadlyIndentedFileIsReformattedToTheDefaultStyle()
        {
            // Mixes the faults the default style corrects: wrong indent depths, braces on the
            // header lines of types and functions, missing spaces around operators and after
            // commas, a missing space after if, and extra spaces inside a parameter.
            var code =
                "<?php\n" +
                "namespace App;\n" +
                "class A extends B implements C {\n" +
                "public function f($a,$b) {\n" +
                "  if($a){\n" +
                "        return $a+$b;\n" +
                "} else {\n" +
                "// none\n" +
                "echo $b; }\n" +
                "switch ($a) {\n" +
                "case 1:\n" +
                "$y=2;\n" +
                "break;\n" +
                "}\n" +
                "      }\n" +
                "}\n" +
                "function g(int   $a):int {\n" +
                "return $a*2;\n" +
                "}\n";

            Assert.Equal(WellFormatted, Format(code));
        }

        [Fact]
        public void WellFormattedFileIsLeftUnchanged()
        {
            // Formatting the expected output again must change nothing, so the default style is a
            // fixed point.
            Assert.Equal(WellFormatted, Format(WellFormatted));
        }

        [Fact]
        public void SelectionFormatsOnlyTheCodeInTheRange()
        {
            var code = "<?php\nfunction f($a){\nreturn $a;\n}\nfunction g($b){\nreturn $b;\n}\n";
            var unit = CodeSourceUnit.ParseCode(code, "test.php", null, null, LanguageFeatures.Latest);
            var tokens = new TokensBuffer(TextSnapFactory.CreateTextSnapshot(null, code));
            // The selection runs from "function g" up to the last character, which leaves out the
            // trailing newline.
            var start = code.IndexOf("function g", System.StringComparison.Ordinal);

            var edit = PhpFormatter.FormatSelection(unit.Ast, tokens, new FormatSettings(), Span.FromBounds(start, code.Length - 1));

            Assert.True(edit.Key.IsValid);
            // The edit must start after the first "}\n", that is, after the end of f, so f keeps
            // its original layout.
            Assert.True(edit.Key.Start >= code.IndexOf("}\n", System.StringComparison.Ordinal) + 1);
            // Applies the edit: the text before its start, the replacement, then the text from its
            // end on.
            var result = code.Substring(0, edit.Key.Start) + edit.Value + code.Substring(edit.Key.End);
            Assert.Equal("<?php\nfunction f($a){\nreturn $a;\n}\nfunction g($b)\n{\n    return $b;\n}\n", result.Replace("\r\n", "\n"));
        }

        [Fact]
        public void FunctionBraceStaysOnTheHeaderLineWhenTheSettingIsOff()
        {
            var code = "<?php\nfunction f()\n{\nreturn 1;\n}\n";

            Assert.Equal("<?php\nfunction f() {\n    return 1;\n}\n", Format(code, With(KnownSettings.OpenBraceOnNewLineForFunctions, false)));
        }

        [Fact]
        public void TypeBraceStaysOnTheHeaderLineWhenTheSettingIsOff()
        {
            var code = "<?php\nclass A\n{\nconst X = 1;\n}\n";

            Assert.Equal("<?php\nclass A {\n    const X = 1;\n}\n", Format(code, With(KnownSettings.OpenBraceOnNewLineForTypes, false)));
        }

        [Fact]
        public void BlockBraceGoesOnANewLineWhenTheSettingIsOn()
        {
            var code = "<?php\nwhile ($a) {\n$a--;\n}\n";

            Assert.Equal("<?php\nwhile ($a)\n{\n    $a--;\n}\n", Format(code, With(KnownSettings.OpenBraceOnNewLineForBlocks, true)));
        }

        [Fact]
        public void ElseFollowsTheClosingBraceWhenElseOnNewLineIsOff()
        {
            var code = "<?php\nif ($a) {\necho 1;\n}\nelse {\necho 2;\n}\n";

            Assert.Equal("<?php\nif ($a) {\n    echo 1;\n} else {\n    echo 2;\n}\n", Format(code, With(KnownSettings.ElseOnNewLine, false)));
        }

        [Fact]
        public void NoSpaceBeforeControlParenthesesWhenTheSettingIsOff()
        {
            var code = "<?php\nforeach ($a as $b) {\nif ($b) {\necho $b;\n}\n}\n";

            // The setting applies to both foreach and the nested if.
            Assert.Equal("<?php\nforeach($a as $b) {\n    if($b) {\n        echo $b;\n    }\n}\n", Format(code, With(KnownSettings.SpaceBeforeParenthesesInControlStatements, false)));
        }

        [Fact]
        public void IndentsWithTabsWhenSpacesAreOff()
        {
            var code = "<?php\nfunction f()\n{\nif (1) {\nreturn 2;\n}\n}\n";

            // Each nesting level adds one tab, so the return inside the if gets two.
            Assert.Equal("<?php\nfunction f()\n{\n\tif (1) {\n\t\treturn 2;\n\t}\n}\n", Format(code, With(KnownSettings.InsertSpaces, false)));
        }

        [Fact]
        public void CodeBetweenFormatterOffAndOnIsKeptAsWritten()
        {
            var code = "<?php\n// @formatter:off\n$a=[1,2];\n// @formatter:on\n$b=[1,2];\n";

            // Only the statement between the markers keeps its spacing. The one after the on
            // marker gains spaces around = and after each comma.
            Assert.Equal("<?php\n// @formatter:off\n$a=[1,2];\n// @formatter:on\n$b = [1, 2];\n", Format(code));
        }

        [Fact]
        public void DoubleArrowsGetSpacesAndMatchArmsAreIndented()
        {
            var code = "<?php\n$a = ['a'=>1, 'b' =>2];\n$m = match ($x) {\n1=>'a',\ndefault=>'b',\n};\n";

            Assert.Equal("<?php\n$a = ['a' => 1, 'b' => 2];\n$m = match ($x) {\n    1 => 'a',\n    default => 'b',\n};\n", Format(code));
        }

        [Fact]
        public void SelectionWithoutRangeGivesTheWholeDocument()
        {
            var code = "<?php\nif ($a){\necho 1;\n}\n";
            var unit = CodeSourceUnit.ParseCode(code, "test.php", null, null, LanguageFeatures.Latest);
            var tokens = new TokensBuffer(TextSnapFactory.CreateTextSnapshot(null, code));

            // Span.Invalid asks for the whole document. The returned key is invalid as well, and
            // the value holds the full formatted text.
            var edit = PhpFormatter.FormatSelection(unit.Ast, tokens, new FormatSettings(), Span.Invalid);

            Assert.False(edit.Key.IsValid);
            Assert.Equal("<?php\nif ($a) {\n    echo 1;\n}\n", edit.Value.Replace("\r\n", "\n"));
        }

        /// <summary>
        /// Keeps only the text of each token the visitor emits and ignores its kind and position.
        /// </summary>
        sealed class TokenTexts : Renvilia.PHP.Formatter.Visitor.ITokenComposer
        {
            public readonly System.Collections.Generic.List<string> Texts = new System.Collections.Generic.List<string>();
            public void ConsumeToken(Tokens token, string text, Span position) => Texts.Add(text);
        }

        [Fact]
        public void WithoutSourceTokensTheTreeIsWrittenOutAsTokens()
        {
            var code = "<?php\nforeach ($items as $k => $v) { $r[$k] = $o->f($v, [1, 'x' => -2]) ?? null; }";
            var unit = CodeSourceUnit.ParseCode(code, "test.php", null, null, LanguageFeatures.Latest);
            var texts = new TokenTexts();

            // The visitor gets only a TreeContext over the tree and no TokensBuffer, so every
            // token text it emits is rebuilt from the AST.
            new Renvilia.PHP.Formatter.Visitor.TokenVisitor(new Renvilia.PHP.Formatter.Visitor.TreeContext(unit.Ast), texts).VisitElement(unit.Ast);

            // The opening tag is absent from the joined texts, and -2 comes out as two tokens, "-"
            // and "2".
            Assert.Equal("foreach ( $items as $k => $v ) { $r [ $k ] = $o -> f ( $v , [ 1 , 'x' => - 2 ] ) ?? null ; }", string.Join(" ", texts.Texts));
        }

        [Fact]
        public void BlockCommentIsReindentedWithTheCode()
        {
            var code = "<?php\nfunction f()\n{\n        /*\n         * note\n         */\n$x = 1;\n}\n";

            // The comment's first line moves from eight spaces to four, and its continuation lines
            // keep their one-space offset under it.
            Assert.Equal("<?php\nfunction f()\n{\n    /*\n     * note\n     */\n    $x = 1;\n}\n", Format(code));
        }

        [Fact]
        public void TrailingCommaIsAddedAfterTheLastMultilineArrayElementWhenTheSettingIsOn()
        {
            var code = "<?php\n$a = [\n    1,\n    2\n];\n";

            Assert.Equal("<?php\n$a = [\n    1,\n    2,\n];\n", Format(code, With(KnownSettings.AddCommaAfterLastArrayElement, true)));
        }

        [Fact]
        public void BooleanAndNullConstantsAreRecasedBySettings()
        {
            var settings = With(KnownSettings.BooleanConstantCasing, Casing.Lowercase);
            // A second setting is set on the same object, so both casings apply in one pass: TRUE
            // and False become lowercase and null becomes NULL.
            settings.SetSettingValue(KnownSettings.NullConstantCasing.Name, Casing.Uppercase);

            Assert.Equal("<?php\n$a = [true, false, NULL];\n", Format("<?php\n$a = [TRUE, False, null];\n", settings));
        }

        [Fact]
        public void SelectionInsideABlockIsIndentedToItsLevel()
        {
            var code = "<?php\nfunction f()\n{\nif ($a) {\nreturn 1;\n}\n}\n";
            var unit = CodeSourceUnit.ParseCode(code, "test.php", null, null, LanguageFeatures.Latest);
            var tokens = new TokensBuffer(TextSnapFactory.CreateTextSnapshot(null, code));
            var start = code.IndexOf("return", System.StringComparison.Ordinal);

            // The selection covers exactly "return 1;", starting at the return keyword.
            var edit = PhpFormatter.FormatSelection(unit.Ast, tokens, new FormatSettings(), new Span(start, "return 1;".Length));

            var result = code.Substring(0, edit.Key.Start) + edit.Value + code.Substring(edit.Key.End);
            // Only the selected line changes: return is indented for its depth of two, eight
            // spaces, while the unselected lines keep no indent at all.
            Assert.Equal("<?php\nfunction f()\n{\nif ($a) {\n        return 1;\n}\n}\n", result.Replace("\r\n", "\n"));
        }

        [Fact]
        public void AnonymousClassBodyIsIndentedAndClosedInline()
        {
            var code = "<?php\n$o = new class extends B{\npublic function m() {\nreturn 1;\n}\n};\n";

            // The formatter adds a space before the class brace, puts the method's brace on its
            // own line and keeps "};" together on the closing line.
            Assert.Equal("<?php\n$o = new class extends B {\n    public function m()\n    {\n        return 1;\n    }\n};\n", Format(code));
        }

        [Fact]
        public void FormattingKeepsEveryTokenAndIsStable()
        {
            var code =
                "<?php\ndeclare(strict_types=1);\nnamespace App;\nuse Lib\\{A, B as C};\n#[Entity(table: 'u')]\n" +
                "final class U extends Base implements \\JsonSerializable {\nuse T1, T2 { T1::hi insteadof T2; }\n" +
                "public function __construct(private readonly int $id) {}\n" +
                "public static function make(int|string $id = 0): static { return new static($id); }\n}\n" +
                "enum Suit: string { case H = 'H'; }\nif ($a):\necho 1;\nelse:\necho 2;\nendif;\n" +
                "$f = static fn(int $x): int => $x + 1;\n$s = \"x {$a['k']} $b\";\n[$p, [$q]] = [1, [2]];\n" +
                "try { throw new \\Exception('x'); } catch (A|B $e) {} finally {}\n?>\n<p><?= $x ?></p>\n";

            var once = Format(code);

            // Comparing input and output with all whitespace removed shows that no token was
            // added, dropped or changed. Formatting the output a second time checks that it is
            // stable.
            Assert.Equal(System.Text.RegularExpressions.Regex.Replace(code, @"\s", ""), System.Text.RegularExpressions.Regex.Replace(once, @"\s", ""));
            Assert.Equal(once, Format(once));
        }

        [Fact]
        public void CodeInTemplateTagsStaysOnTheTagLinesAndHtmlIsIndentedByTheBlock()
        {
            var code = "<p><?php echo $x; ?></p>\n<?php if ($a) { ?>\n<b>x</b>\n<?php } ?>\n";

            // The echo line is left as it is, and <b>x</b> is indented one level because it sits
            // inside the if block that was opened in a template tag.
            Assert.Equal("<p><?php echo $x; ?></p>\n<?php if ($a) { ?>\n    <b>x</b>\n<?php } ?>\n", Format(code));
        }

        [Fact]
        public void BracesStayAfterALineComment()
        {
            var code = "<?php\nfunction a() // c\n{\n}\nfunction e()\n{\n}\n";

            // Under the PER style an empty body closes as {}. After a line comment, the brace
            // stays on its own line, since moving it onto the comment's line would turn it into
            // comment text. A blank line is also added after the opening tag.
            Assert.Equal("<?php\n\nfunction a() // c\n{}\nfunction e() {}\n", Format(code, (FormatSettings)new FormatSettings().With(CodeStyle.PER)));

            var block = "<?php\nif ($a) // c\n{\n    echo 1;\n}\n";
            // With default settings, a block brace after a line comment also stays put, so the
            // input comes back unchanged.
            Assert.Equal(block, Format(block));
        }

        [Fact]
        public void ParameterTypesAreSpacedFromVariadicAndReferenceParameters()
        {
            var code = "<?php\nfunction h(int...$a, string   &$b): void\n{\n}\n";

            // A space is put between the type and ...$a, and the run of spaces before &$b shrinks
            // to one.
            Assert.Equal("<?php\nfunction h(int ...$a, string &$b): void\n{\n}\n", Format(code));
        }

        [Fact]
        public void AlternativeSyntaxBodiesAreIndentedAndTheirEndKeywordsAligned()
        {
            var code = "<?php\nif ($a):\necho 1;\n  elseif ($b):\n echo 2;\nelse:\n      echo 3;\n      endif;\nwhile ($a):\n$a--;\n    endwhile;\n";

            // elseif, else and endif line up with if, bodies are indented one level, and endwhile
            // lines up with while.
            Assert.Equal("<?php\nif ($a):\n    echo 1;\nelseif ($b):\n    echo 2;\nelse:\n    echo 3;\nendif;\nwhile ($a):\n    $a--;\nendwhile;\n", Format(code));
        }
    }
}
