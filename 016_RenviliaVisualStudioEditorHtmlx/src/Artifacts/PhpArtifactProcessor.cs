/*
 * Finds the PHP code regions in a document and reports each one as an artifact. The public
 * GetArtifacts reads the whole text and passes it to a private overload. That overload runs the
 * PHP tokenizer, remembers where each opening tag begins and adds an artifact when a matching
 * closing tag arrives. The properties supply fixed delimiter strings for code and comments.
 */
namespace Renvilia.VisualStudio.Editor.Htmlx.Artifacts
{
    using System;
    using System.IO;
    using Microsoft.WebTools.Languages.Html.Artifacts;
    using Microsoft.WebTools.Languages.Html.Parser.Def;
    using Microsoft.WebTools.Languages.Shared.Text;
    using PHP.Core.Parsers;

    /// <summary>
    /// Process artifacts for PHP language.
    /// </summary>
    internal class PhpArtifactProcessor : IArtifactProcessor, ISensitiveFragmentSeparatorsInfo, ICommentSeparatorInfo
    {
        public bool IsReady
        {
            get { return true; }
        }

        public string LeftCommentSeparator
        {
            get { return "<!--"; }
        }

        public string LeftSeparator
        {
            get { return "<?php"; }
        }

        public string RightCommentSeparator
        {
            get { return "-->"; }
        }

        public string RightSeparator
        {
            get { return "?>"; }
        }

        public void GetArtifacts(ITextProvider text, ArtifactCollection artifactCollection)
        {
            // Takes the range from 0 to text.Length, so the whole buffer is tokenized in one pass.
            GetArtifacts(text.GetText(new TextRange(0, text.Length)), artifactCollection);
        }

        private static void GetArtifacts(string text, ArtifactCollection artifactCollection)
        {
            const Tokenizer.Features flags = Tokenizer.Features.ProcessClosingPhpTags | Tokenizer.Features.ProcessProcessInstruction | Tokenizer.Features.ScriptIsHtml;

            var tokenizer = new Tokenizer(new StringReader(text), flags);

            // A start of -1 means no region is open, which the check after the loop depends on.
            int start = -1;
            string tag = null;

            Tokens token;
            while ((token = tokenizer.GetNextToken()) != Tokens.EOF)
            {
                switch (token)
                {
                    case Tokens.T_OPEN_TAG:
                    case Tokens.T_OPEN_TAG_WITH_ECHO:
                        start = tokenizer.TokenSpan.Start;
                        // The trimmed tag text decides which closing form must match, and its
                        // length becomes the left separator length.
                        tag = tokenizer.TokenText.TrimEnd(); // remove space at the end (back compatibility)
                        continue;

                    case Tokens.T_CLOSE_TAG:
                        // Leaves the switch to close the current region; every other token goes on
                        // to the next token.
                        break;

                    default:
                        continue;
                }

                int len = 0;
                var current = tokenizer.TokenText;

                // Counts trailing whitespace in the closing token, so "?>\n" gives len 1 and the
                // region ends just after "?>".
                while (current.Length > len && char.IsWhiteSpace(current[current.Length - len - 1]))
                {
                    len++;
                }

                int end = tokenizer.TokenSpan.End - len;

                // the closing tag has to match the opening one
                if (tag.StartsWith("<?", StringComparison.Ordinal))
                {
                    if (!current.StartsWith("?>", StringComparison.Ordinal))
                    {
                        // A mismatched closing tag returns at once, so the unclosed-region step
                        // below is skipped.
                        return;
                    }
                }
                else if (tag.StartsWith("<script", StringComparison.Ordinal))
                {
                    if (!current.StartsWith("</script>", StringComparison.Ordinal))
                    {
                        return;
                    }
                }

                artifactCollection.Add(new PhpArtifact(TextRange.FromBounds(start, end), tag.Length, current.Length - len));
                start = -1;
            }

            // unclosed php tag
            if (start >= 0)
            {
                // An unclosed region runs to the end of the text with a right separator length of
                // zero.
                artifactCollection.Add(new PhpArtifact(TextRange.FromBounds(start, text.Length), tag.Length, 0));
            }
        }
    }
}
