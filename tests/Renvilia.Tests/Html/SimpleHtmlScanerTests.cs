/*
 * Drives SimpleHtmlScaner over short HTML strings and compares each token's category and covered
 * text with an expected sequence. The scanner is initialized with a text and the absolute offset
 * of its first character, then pulled token by token while TokensAvailable holds. Its State
 * survives a new Initialize call, so a tag left unfinished on one line continues on the next. The
 * cases cover attributes, comments, script and style bodies, CDATA and case sensitivity.
 */
using System.Collections.Generic;
using Renvilia.Html;
using Xunit;
using Category = Renvilia.Html.SimpleHtmlScaner.HtmlTokenCategory;

namespace Renvilia.Tests.Html
{
    public class SimpleHtmlScanerTests
    {
        /// <summary>
        /// Collects every token of text. Spans are absolute, so the offset is subtracted before
        /// taking the substring: with offset 100, a span starting at 103 maps to index 3.
        /// </summary>
        static List<(Category, string)> Scan(string text, int offset = 0)
        {
            var scanner = new SimpleHtmlScaner().Initialize(text, offset);
            var tokens = new List<(Category, string)>();
            while (scanner.TokensAvailable)
            {
                var token = scanner.GetNextToken();
                tokens.Add((token.Category, text.Substring(token.Span.Start - offset, token.Span.Length)));
            }
            return tokens;
        }

        [Fact]
        public void ScansASmallPageIntoTags()
        {
            var tokens = Scan("<p class=\"a b\" id=x>Hi<!-- note --></p><br/>");

            Assert.Equal(new List<(Category, string)>
            {
                (Category.StartTag, "<"), (Category.TagName, "p"), (Category.InTagWhitespace, " "),
                (Category.AttributeName, "class"), (Category.Operator, "="), (Category.AttributeValue, "\"a b\""),
                (Category.InTagWhitespace, " "),
                (Category.AttributeName, "id"), (Category.Operator, "="), (Category.AttributeValue, "x"),
                (Category.EndTag, ">"),
                (Category.Text, "Hi"),
                (Category.Comment, "<!-- note -->"),
                (Category.ClosingTagSign, "</"), (Category.TagName, "p"), (Category.EndTag, ">"),
                (Category.StartTag, "<"), (Category.TagName, "br"), (Category.EndTag, "/>"),
            }, tokens);
        }

        [Fact]
        public void ScriptBodyIsTextUpToItsClosingTag()
        {
            var tokens = Scan("<script>if (a<b) go();</script><style>p{}</style>");

            // Inside script the '<' of "a<b" only splits the body into two Text tokens, "if (a<"
            // and "b) go();". No tag starts there.
            Assert.Equal(new List<(Category, string)>
            {
                (Category.StartTag, "<"), (Category.TagName, "script"), (Category.EndTag, ">"),
                (Category.Text, "if (a<"), (Category.Text, "b) go();"),
                (Category.ClosingTagSign, "</"), (Category.TagName, "script"), (Category.EndTag, ">"),
                (Category.StartTag, "<"), (Category.TagName, "style"), (Category.EndTag, ">"),
                (Category.Text, "p{}"),
                (Category.ClosingTagSign, "</"), (Category.TagName, "style"), (Category.EndTag, ">"),
            }, tokens);
        }

        [Fact]
        public void ScriptWithAValuelessAttributeKeepsItsBodyAsText()
        {
            // The valueless async attribute must not keep the scanner from treating the script
            // body as text.
            var tokens = Scan("<script async src=\"a.js\">a<b</script>");

            Assert.Contains((Category.Text, "a<"), tokens);
            Assert.DoesNotContain((Category.TagName, "b"), tokens);
        }

        [Fact]
        public void OffsetMovesSpansAndStateResumesAcrossCalls()
        {
            var scanner = new SimpleHtmlScaner().Initialize("<a href='x'>", 100);
            var spans = new List<(int, int)>();
            while (scanner.TokensAvailable)
            {
                var token = scanner.GetNextToken();
                spans.Add((token.Span.Start, token.Span.Length));
            }
            // For "<a href='x'>" at offset 100: '<' at 100, 'a' at 101, the space at 102, href at
            // 103 with length 4, '=' at 107, 'x' with its quotes at 108 with length 3, and '>' at
            // 111.
            Assert.Equal(new[] { (100, 1), (101, 1), (102, 1), (103, 4), (107, 1), (108, 3), (111, 1) }, spans);

            // A tag left open at the end of one line goes on in the next.
            scanner.Initialize("<div class=\"long", 0);
            while (scanner.TokensAvailable) scanner.GetNextToken();
            Assert.Equal(SimpleHtmlScaner.HtmlState.AttributeValue, scanner.State);

            // Initialize returns the scanner, so the first token of the new line is read at once.
            // It is the rest of the quoted value, "value" plus the closing quote, 6 characters.
            var next = scanner.Initialize("value\">", 0).GetNextToken();
            Assert.Equal(Category.AttributeValue, next.Category);
            Assert.Equal(6, next.Span.Length);
            Assert.Equal(Category.EndTag, scanner.GetNextToken().Category);
        }

        [Fact]
        public void CDataAndUpperCaseScriptAreNotSpecial()
        {
            var tokens = Scan("<![CDATA[x<y]]><SCRIPT>a<b</SCRIPT>");

            // "<!" is one StartTag token, and the section body up to but not including the final
            // '>' is one CData token.
            Assert.Equal((Category.StartTag, "<!"), tokens[0]);
            Assert.Equal((Category.CData, "[CDATA[x<y]]"), tokens[1]);
            Assert.Equal((Category.EndTag, ">"), tokens[2]);
            // Tag names match case-sensitively, so "SCRIPT" content is scanned as markup.
            Assert.Contains((Category.TagName, "b"), tokens);
        }
    }
}
