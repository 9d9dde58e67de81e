/*
 * Checks the Smarty lexers and the block locator. Lex drives an ISmartyLexer by calling Start on
 * the text at offset 0 and then GetNextToken until End. For each token it checks that GetTokenText
 * equals the source under GetTokenPosition, so every lexing test also verifies positions.
 * SmartyLexer joins words and symbols into keywords and operators, while SmartySimpleLexer leaves
 * them apart. SmartyBlocks.LocateSmartyBlocks finds delimited blocks in raw text, with the default
 * separators or with the ones given.
 */
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Smarty;
using Xunit;

namespace Renvilia.Tests.Templates
{
    public class SmartyTests
    {
        static List<(SmartyTokens, string)> Lex(ISmartyLexer lexer, string text)
        {
            var tokens = new List<(SmartyTokens, string)>();
            lexer.Start(text, 0);
            // The End token stops the loop and is not recorded.
            for (SmartyTokens t; (t = lexer.GetNextToken()) != SmartyTokens.End;)
            {
                var span = lexer.GetTokenPosition();
                Assert.Equal(lexer.GetTokenText(), text.Substring(span.Start, span.Length));
                tokens.Add((t, lexer.GetTokenText()));
            }
            return tokens;
        }

        static List<(SmartyTokens, string)> Lex(string text) => Lex(new SmartyLexer(), text);

        [Fact]
        public void LexerTokenizesASmallTemplate()
        {
            // A comment is a single token. "$user.age" splits into variable, delimiter and
            // identifier, and "is not odd" joins into one ModifierKeyword. The string keeps its
            // escaping backslash. The closing "{/if}" reads "/" as an operator followed by the
            // keyword.
            Assert.Equal(new List<(SmartyTokens, string)>
            {
                (SmartyTokens.Comment, "{* note *}"),
                (SmartyTokens.OpenSeparator, "{"), (SmartyTokens.Keyword, "if"),
                (SmartyTokens.Variable, "$user"), (SmartyTokens.Delimiter, "."), (SmartyTokens.Identifier, "age"),
                (SmartyTokens.ModifierKeyword, "gt"), (SmartyTokens.Number, "18"),
                (SmartyTokens.ModifierKeyword, "and"), (SmartyTokens.Variable, "$x"), (SmartyTokens.ModifierKeyword, "is not odd"),
                (SmartyTokens.CloseSeparator, "}"),
                (SmartyTokens.OpenSeparator, "{"), (SmartyTokens.Variable, "$name"), (SmartyTokens.Delimiter, "|"),
                (SmartyTokens.Identifier, "upper"), (SmartyTokens.Delimiter, ":"), (SmartyTokens.String, "\"a\\\"b\""),
                (SmartyTokens.CloseSeparator, "}"),
                (SmartyTokens.OpenSeparator, "{"), (SmartyTokens.Operator, "/"), (SmartyTokens.Keyword, "if"), (SmartyTokens.CloseSeparator, "}"),
            }, Lex("{* note *}{if $user.age gt 18 and $x is not odd}{$name|upper:\"a\\\"b\"}{/if}"));
        }

        /// <summary>
        /// "= =" with a space between still joins into one LogicOperator. "is" followed by "x"
        /// matches no sequence and falls back to Identifier. "(int)" yields a Type between two
        /// parenthesis operators.
        /// </summary>
        [Fact]
        public void LexerMatchesLongestWordSequencesAndTypes()
        {
            // Words and symbols join into the longest listed sequence; a partial one falls back word by word.
            Assert.Equal(new List<(SmartyTokens, string)>
            {
                (SmartyTokens.ModifierKeyword, "is div by"), (SmartyTokens.Number, "3"),
                (SmartyTokens.LogicOperator, "= ="), (SmartyTokens.LogicOperator, "!="), (SmartyTokens.LogicOperator, "&&"),
                (SmartyTokens.Delimiter, "::"), (SmartyTokens.Operator, "++"),
                (SmartyTokens.Identifier, "is"), (SmartyTokens.Identifier, "x"),
                (SmartyTokens.Operator, "("), (SmartyTokens.Type, "int"), (SmartyTokens.Operator, ")"), (SmartyTokens.Variable, "$a"),
            }, Lex("is div by 3 = = != && :: ++ is x (int)$a"));

            // The simple lexer leaves them as plain delimiters and identifiers.
            Assert.Equal(new[] { SmartyTokens.Delimiter, SmartyTokens.Delimiter, SmartyTokens.Identifier, SmartyTokens.Identifier },
                Lex(new SmartySimpleLexer(), "!= if gt").Select(t => t.Item1));
        }

        /// <summary>
        /// "0x1f" splits into Number "0x1" and Identifier "f". The escaped quote keeps 'it\'s' as
        /// one string, and the unclosed backtick string runs to the end of the text.
        /// </summary>
        [Fact]
        public void LexerReadsNumbersStringsCommentsAndSection()
        {
            // Only decimal digits follow "0x".
            Assert.Equal(new List<(SmartyTokens, string)>
            {
                (SmartyTokens.Number, "0x1"), (SmartyTokens.Identifier, "f"), (SmartyTokens.Number, "07"),
                (SmartyTokens.String, "'it\\'s'"), (SmartyTokens.String, "`open"),
            }, Lex("0x1f 07 'it\\'s' `open"));

            // An unclosed comment extends to the end of the text.
            Assert.Equal((SmartyTokens.Comment, "{* never closed"), Assert.Single(Lex("{* never closed")));
            // A string left open by a final backslash ends with the text.
            Assert.Equal((SmartyTokens.String, "\"a\\"), Assert.Single(Lex("\"a\\")));

            // "section" is a keyword at the start of a block, not as a property.
            Assert.Equal((SmartyTokens.Keyword, "section"), Lex("{section name=i loop=$items}")[1]);
            // After "{", "$smarty" and ".", the word "section" at index 3 is a property name
            // rather than the keyword it is at index 1 of a block.
            Assert.Equal((SmartyTokens.Identifier, "section"), Lex("{$smarty.section.i.index}")[3]);
        }

        [Fact]
        public void LocatesBlocksSkippingLiteralsAndStrings()
        {
            // "{b}" inside the literal is no block, though the literal tags are. "{c}" inside an
            // HTML attribute value is still found. The unclosed "{d" runs to the end of the text,
            // so its right separator length is 0.
            const string code = "<p>{$a}</p>{literal}{b}{/literal}<i title=\"{c}\">{* x *}{d";
            var blocks = SmartyBlocks.LocateSmartyBlocks(code);

            Assert.Equal(new[] { "{$a}", "{literal}", "{/literal}", "{c}", "{* x *}", "{d" },
                blocks.Select(b => code.Substring(b.Range.Start, b.Range.Length)));
            Assert.Equal(new[] { 1, 1, 1, 1, 1, 0 }, blocks.Select(b => b.RightSeparatorLength));

            // Other separators are honoured.
            var custom = SmartyBlocks.LocateSmartyBlocks("a {{$x}} {b}", "{{", "}}");
            // With "{{" and "}}" as separators, only "{{$x}}" is found, at start 2 with length 6;
            // "{b}" is ignored.
            Assert.Equal((2, 6, 2), (custom.Single().Range.Start, custom.Single().Range.Length, custom.Single().LeftSeparatorLength));
        }
    }
}
