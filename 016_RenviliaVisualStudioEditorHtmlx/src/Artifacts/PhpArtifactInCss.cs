/*
 * PHP artifact for code inside style content: when the document is sanitized, its separators are
 * replaced by CSS comment markers, so the PHP code reads as a CSS comment.
 */
using System;
using Microsoft.WebTools.Languages.Shared.Text;

namespace Renvilia.VisualStudio.Editor.Htmlx.Artifacts
{
    public class PhpArtifactInCss : PhpArtifact
    {
        public PhpArtifactInCss(ITextRange range, int leftLength, int rightLength)
            : base(range, leftLength, rightLength, HtmlLocationKind.Style)
        {
        }

        protected override string GetOpenTag(ReadOnlySpan<char> openTag)
        {
            return openTag switch
            {
                { Length: 2 } => "/*",
                { Length: 3 } => "/*=",
                { Length: 5 } => "x/*ph",
                _ => "/*php" + new string('?', Math.Max(0, openTag.Length - "/*php".Length))
            };
        }

        protected override string GetCloseTag(ReadOnlySpan<char> closeTag)
        {
            return new string('?', Math.Max(0, closeTag.Length - ("*/").Length)) + "*/";
        }
    }
}
