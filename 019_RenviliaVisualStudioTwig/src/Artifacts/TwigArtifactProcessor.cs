/*
 * Finds Twig regions in an HTML buffer by lexing the whole text and turning each closing-delimiter
 * token into a TwigArtifact. It then raises ArtifactsChanged with the collection and the buffer's
 * current snapshot. The separator constants and properties describe the block and comment
 * delimiters to the HTML editor. TwigArtifactCollection scans for DelimiterCharacters to judge
 * whether an edit is destructive. A begin-with-trim token is held until the next end token, so
 * trimmed blocks carry the real lengths of both delimiters.
 */
namespace Renvilia.VisualStudio.Twig.Artifacts
{
    using System;
    using Renvilia.VisualStudio.Shell;
    using Renvilia.VisualStudio.Editor.Htmlx;
    using Microsoft.VisualStudio.Text;
    using Microsoft.WebTools.Languages.Html.Artifacts;
    using Microsoft.WebTools.Languages.Shared.Text;
    using static Renvilia.VisualStudio.Editor.Htmlx.TextProviderExtension;
    using Renvilia.VisualStudio.Twig.Common;
    using System.IO;
    using Renvilia.Twig.Parser;
    using Microsoft.WebTools.Languages.Html.Parser.Def;
    using Span = Renvilia.PHP.Text.Span;

    public class TwigArtifactProcessor : IArtifactProcessor, ISensitiveFragmentSeparatorsInfo, ICommentSeparatorInfo
    {
        /// <summary>
        /// Only its current snapshot is read, to stamp each artifact and the raised event.
        /// </summary>
        private ITextBuffer _buffer = null;

        public const string TrimSign = "-";

        public const string StartBlockSeparator = "{%";
        public const string StartBlockSeparatorTrim = "{%-";
        public const string EndBlockSeparator = "%}";
        public const string EndBlockSeparatorTrim = "-%}";

        public const string StartVarSeparator = "{{";
        public const string StartVarSeparatorTrim = "{{-";
        public const string EndVarSeparator = "}}";
        public const string EndVarSeparatorTrim = "-}}";


        public const string StartCommentSeparator = "{#";
        public const string StartCommentSeparatorTrim = "{#-";
        public const string EndCommentSeparator = "#}";
        public const string EndCommentSeparatorTrim = "-#}";

        public bool IsReady => true;

        /// <summary>
        /// The block delimiters serve as the general separators. The comment delimiters are
        /// reported separately through ICommentSeparatorInfo.
        /// </summary>
        public string LeftSeparator => StartBlockSeparator;

        public string RightSeparator => EndBlockSeparator;

        public string LeftCommentSeparator => StartCommentSeparator;

        public string RightCommentSeparator => EndCommentSeparator;


        public TwigArtifactProcessor(ITextBuffer textBuffer)
        {
            _buffer = textBuffer;
        }

        public event EventHandler<ArtifactsEventArgs> ArtifactsChanged;

        /// <summary>
        /// Every character used in the delimiters above. An edit window that holds none of them is
        /// never destructive.
        /// </summary>
        public static readonly char[] DelimiterCharacters = new char[] { '{', '%', '-', '#', '}' };

        public void GetArtifacts(ITextProvider text, ArtifactCollection artifactCollection)
        {
            //has to parse the whole document again, because it can change the structure of the document

            var lexer = new TwigLexer(new StringReader(text.GetText_Workaround(0, text.Length)), null, 0, TwigLexer.LexicalStates.ST_START);



            TwigTokens type;

            // Span of the last begin-with-trim token that no end token has matched yet; it is
            // Span.Invalid when there is none.
            Span previousSpan = Span.Invalid;

            // A token type of 0 ends the input.
            while ((type = (TwigTokens)lexer.GetNextToken()) != 0)
            {
                var span = lexer.TokenPosition; ;
                var tokenText = lexer.TokenText;


                switch (type)
                {
                    case TwigEditorTokens.VARIABLE_BLOCK_END:
                        // The range starts at the end token and covers its text minus trailing
                        // whitespace. Both delimiter lengths are fixed at 2, and any pending trim
                        // start is dropped.
                        var _varBlockRange = new TextRange(span.Start, tokenText.TrimEnd(EngineUtils.Whitespaces).Length);
                        artifactCollection.Add(new TwigArtifact(_buffer.CurrentSnapshot, _varBlockRange, 2, 2));
                        previousSpan = Span.Invalid;
                        break;

                    case TwigEditorTokens.CONTROL_BLOCK_END:
                        var _blockRange = new TextRange(span.Start, tokenText.TrimEnd(EngineUtils.Whitespaces).Length);
                        artifactCollection.Add(new TwigArtifact(_buffer.CurrentSnapshot, _blockRange, 2, 2));
                        previousSpan = Span.Invalid;
                        break;

                    case TwigEditorTokens.COMMENT_BLOCK_END:
                        var _commentRange = new TextRange(span.Start, tokenText.TrimEnd(EngineUtils.Whitespaces).Length);
                        artifactCollection.Add(new TwigArtifact(_buffer.CurrentSnapshot, _commentRange, 2, 2));
                        previousSpan = Span.Invalid;
                        break;

                    case TwigEditorTokens.VARIABLE_BLOCK_BEGIN_WITH_TRIM:
                    case TwigEditorTokens.CONTROL_BLOCK_BEGIN_WITH_TRIM:
                    case TwigEditorTokens.COMMENT_BLOCK_BEGIN_WITH_TRIM:
                        // Only the start is recorded here; the artifact is created when the
                        // matching end token arrives.
                        previousSpan = span;
                        break;

                    case TwigEditorTokens.VARIABLE_BLOCK_END_WITH_TRIM:
                    case TwigEditorTokens.CONTROL_BLOCK_END_WITH_TRIM:
                    case TwigEditorTokens.COMMENT_BLOCK_END_WITH_TRIM:
                        // Starts the artifact at the pending trimmed begin token, or at the end
                        // token itself when none is pending.
                        var _trimStart = previousSpan.Equals(Span.Invalid) ? span : previousSpan;
                        // The length runs to the end of the trimmed end token. A 3-character begin
                        // token at 10 and an end token of trimmed length 3 at 20 give range (10,
                        // 13), with delimiter lengths 3 and 3.
                        var _trimcommentRange = new TextRange(_trimStart.Start, span.Start + tokenText.TrimEnd(EngineUtils.Whitespaces).Length - _trimStart.Start);

                        // Without a trimmed begin token, the left delimiter is taken as the plain
                        // 2-character form.
                        var startDelimitierLength = previousSpan.Equals(Span.Invalid) ? 2 : previousSpan.Length;
                        var endDelimitierLenght = tokenText.Trim(EngineUtils.Whitespaces).Length;
                        artifactCollection.Add(new TwigArtifact(_buffer.CurrentSnapshot, _trimcommentRange, startDelimitierLength, endDelimitierLenght));
                        previousSpan = Span.Invalid;
                        break;

                    default:
                        break;
                }


            }

            // Text with no Twig tokens gets one placeholder artifact at (-1, 1) with zero
            // delimiter lengths, so the collection is never empty here.
            if (artifactCollection.Count == 0)
            {
                artifactCollection.Add(new TwigArtifact(_buffer.CurrentSnapshot, new TextRange(-1, 1), 0, 0));
            }

            // The event reports the buffer's current snapshot as the version of the collection.
            GuardedOperations.RaiseEvent(this, ArtifactsChanged, new ArtifactsEventArgs(artifactCollection, _buffer.CurrentSnapshot));
        }

        /// <summary>
        /// Helper class for artifact processor event args
        /// </summary>
        public class ArtifactsEventArgs : EventArgs
        {
            /// <summary>
            /// Artifact collection attached to the event
            /// </summary>
            public ArtifactCollection ArtifactCollection => _artifactCollection;
            ArtifactCollection _artifactCollection;


            /// <summary>
            /// The version of the text buffer that the artifact collection was produced from.
            /// </summary>
            public ITextSnapshot Version => _version;
            ITextSnapshot _version;

            /// <summary>
            /// Creates an artifact processor event argument
            /// </summary>
            /// <param name="artifactCollection">The artifact collection attached to the event</param>
            /// <param name="version">The version of the text buffer that the artifact collection was produced from</param>
            public ArtifactsEventArgs(ArtifactCollection artifactCollection, ITextSnapshot version)
            {
                _artifactCollection = artifactCollection;
                _version = version;
            }
        }

    }
}
