/*
 * Handles a PHP block inside JavaScript. It is created with the Script location. Before the base
 * sanitization runs, the last character of every non-empty line is replaced with a backslash. The
 * PHP open and close tags are swapped for JavaScript comment markers of matching length where
 * possible.
 */
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.WebTools.Languages.Shared.Text;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Renvilia.VisualStudio.Editor.Htmlx.Artifacts { 
    public class PhpArtifactInJs : PhpArtifact {

        private static readonly Regex _sanitizeJs = new Regex(@".$", RegexOptions.Multiline);

        public PhpArtifactInJs(ITextRange range, int leftLength, int rightLength)
            : base(range, leftLength, rightLength, HtmlLocationKind.Script, true) {
        }

        protected override string SanitizePhpCode(string text) {
            text = _sanitizeJs.Replace(text, @"\");
            return base.SanitizePhpCode(text);
        }

        protected override string GetOpenTag(ReadOnlySpan<char> openTag) {
            switch (openTag.Length) {
                case 2: return "/*";
                case 3: return "x/*";
            }
            string s = "x/*ph";
            return s + new string('?', Math.Max(0, openTag.Length - s.Length));
        }

        protected override string GetCloseTag(ReadOnlySpan<char> closeTag) {
            string s = new string('?', Math.Max(0, closeTag.Length - "*/".Length));
            return s + "*/";
        }
    }
}
