using System;
using System.Text.RegularExpressions;
using Renvilia.PHP.DocComments.ObjectPool;
using Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Common;
using Microsoft.WebTools.Languages.Shared.Text;

namespace Renvilia.VisualStudio.Editor.Htmlx.Artifacts
{
    /// <summary>
    /// This class identifies an artifact within an HTML document that is handled as PHP code.
    /// </summary>
    public class PhpArtifact : LanguageArtifact
    {
        /// <summary>
        /// Matches double quote, single quote, angle brackets and ampersand, the characters that
        /// could change how the HTML around the block parses.
        /// </summary>
        static readonly Regex _sanitizePattern = new Regex("\"|\\'|\\<|\\>|\\&");

        /// <summary>
        /// Identifies the argument <see cref="ILanguageProjectionSTSupportEx.LocationInLanguageStatement"/> of PHP artifacts.
        /// </summary>
        public HtmlLocationKind LocationKind;

        /// <summary>
        /// Creates a new instance of the class and sets up defaults.
        /// </summary>
        /// <param name="outerRange">The range this artifact will replace. This refers to the entire code fragment.</param>
        /// <param name="leftSeparator">The left separator.</param>
        /// <param name="rightSeparator">The right separator.</param>
        /// <param name="locationKind">Kind of artifact (what tag is used to identify artifacts).</param>
        public static PhpArtifact Create(ITextRange outerRange, ReadOnlySpan<char> leftSeparator, ReadOnlySpan<char> rightSeparator, HtmlLocationKind locationKind = HtmlLocationKind.Unknown) => locationKind switch
        {
            HtmlLocationKind.Style => new PhpArtifactInCss(outerRange, leftSeparator.Length, rightSeparator.Length),
            HtmlLocationKind.Script => new PhpArtifactInJs(outerRange, leftSeparator.Length, rightSeparator.Length),
            _ => new PhpArtifact(outerRange, leftSeparator.Length, rightSeparator.Length, locationKind, true),
        };

        /// <summary>
        /// Creates a new instance of the class and sets up defaults.
        /// </summary>
        /// <param name="outerRange">The range this artifact will replace. This refers to the entire code fragment.</param>
        /// <param name="leftLength">The length of the left separator.</param>
        /// <param name="rightLength">The length of the right separator.</param>
        /// <param name="locationKind">Kind of artifact (what tag is used to identify artifacts).</param>
        /// <param name="includeSeparatorsInProjection">Indicates whether php code inbetween <c>&lt;?php</c> and <c>?&gt;</c> is going to be included in the projection.</param>
        public PhpArtifact(ITextRange outerRange, int leftLength, int rightLength = 0, HtmlLocationKind locationKind = HtmlLocationKind.Unknown, bool includeSeparatorsInProjection = true) :
            base(outerRange, leftLength, rightLength, includeSeparatorsInProjection)
        {
            // The marker comment and trailing newline go around the code in the projection,
            // keeping the block on its own lines.
            Prepend = "<!-- PHP BLOCK -->\n";
            Append = "\n";
            ClassificationType = "Phalanger";
            LocationKind = locationKind;
        }

        /// <summary>
        /// Sanitize string range with a whole document html code.
        /// </summary>
        /// <param name="code">The input html.</param>
        /// <param name="from">Begin of artifact.</param>
        public string SanitizeCode(string code, int from)
        {
            // Slices below assume from is where this artifact starts in code; offsets past the
            // text throw.
            var sourceCode = code.AsSpan();

            // Example: from 10 with a 5-char left separator starts the PHP code at 15 and takes
            // InnerRange.Length chars.
            var phpCode = sourceCode.Slice(from + LeftSeparator.Length, InnerRange.Length);
            var leftSeparator = sourceCode.Slice(from, LeftSeparator.Length);
            // The right separator is the last RightSeparator.Length chars of the artifact, ending
            // at from + Length.
            var rightSeparator = sourceCode.Slice(from + Length - RightSeparator.Length, RightSeparator.Length);

            var sb = StringBuilderPool.Allocate();
            // Text outside the artifact is copied unchanged, so the result has the same length as
            // the input when every replacement keeps length.
            sb.Append(sourceCode.Slice(0, from).ToString());

            sb.Append(GetOpenTag(leftSeparator));

            sb.Append(SanitizePhpCode(phpCode));

            sb.Append(GetCloseTag(rightSeparator));

            sb.Append(sourceCode.Slice(from + Length).ToString());

            return sb.GetStringAndFree();
        }

        protected virtual string GetCloseTag(ReadOnlySpan<char> closeTag)
        {
            return closeTag.ToString();
        }

        protected virtual string SanitizePhpCode(string phpCode)
        {
            // Each match becomes one "?", so offsets after the block stay the same.
            return _sanitizePattern.Replace(phpCode, "?");
        }

        protected virtual string SanitizePhpCode(ReadOnlySpan<char> phpCode)
        {
            return SanitizePhpCode(phpCode.ToString());
        }

        protected virtual string GetOpenTag(ReadOnlySpan<char> openTag)
        {
            return openTag.ToString();
        }
    }
}
