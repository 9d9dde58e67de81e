/*
 * Finds PHP blocks in HTML-like text and reports each one as a PhpArtifact. GetArtifacts first
 * tries to attach the buffer's ITextDocument, whose PHP features configure the lexer.
 * GetPhpArtifacts then walks the PHP tokens, remembers the last open tag's span, and emits an
 * artifact at each close tag or at the end of the text. Inline HTML between blocks is rescanned to
 * decide whether the next block sits in plain HTML, an attribute, a style or a script.
 */
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.WebTools.Languages.Html.Parser.Def;
using Microsoft.WebTools.Languages.Shared.Editor.Text;
using Microsoft.WebTools.Languages.Shared.Text;
using Microsoft.VisualStudio.Text;
using System;
using System.Text;
using PHP.VisualStudio.Language.Editor;
using PHP.VisualStudio.Language.Nodes;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;

namespace Renvilia.VisualStudio.Editor.Htmlx.Artifacts {
    /// <summary>
    /// Also reports "&lt;?php" and "?&gt;" as the sensitive separators, with empty comment
    /// separators.
    /// </summary>
    internal class PhpLanguageArtifactProcessor : IArtifactProcessor, ISensitiveFragmentSeparatorsInfo, ICommentSeparatorInfo {

        public bool IsReady {
            get {
                return true;
            }
        }

        public string LeftCommentSeparator {
            get { return string.Empty; }
        }

        public string LeftSeparator {
            get { return @"<?php"; }
        }

        public string RightCommentSeparator {
            get { return string.Empty; }
        }

        public string RightSeparator {
            get { return @"?>"; }
        }

        /// <summary>
        /// Reads the whole text into one string and builds artifacts for all of it.
        /// </summary>
        public void GetArtifacts(ITextProvider text, ArtifactCollection artifactCollection) {
            this.TrySetTextDocument(text);
            string s = text.GetText_Workaround(0, text.Length);
            this.GetPhpArtifacts(s, artifactCollection);
        }

        /// <summary>
        /// Only the first document found is kept, and later calls do nothing once TextDocument is
        /// set.
        /// </summary>
        internal void TrySetTextDocument(ITextProvider text) {
            if (TextDocument == null) {
                if (text is ITextSnapshotProvider tsp) {
                    TrySetTextDocument(tsp.Snapshot.TextBuffer);
                }
            }
        }

        internal void TrySetTextDocument(ITextBuffer buffer) {
            if (TextDocument == null) {
                if (buffer != null) {
                    // If the buffer has no ITextDocument property, doc stays null, so a later call
                    // can try again.
                    buffer.Properties.TryGetProperty(typeof(ITextDocument), out ITextDocument doc);
                    TextDocument = doc;
                }
            }
        }

        public ITextDocument TextDocument { get; internal set; }

        /// <summary>
        /// Falls back to a fixed feature set when no document is attached.
        /// </summary>
        LanguageFeatures TokenizerFeatures => TextDocument?.GetPhpLanguageFeatures() ?? (LanguageFeatures)131056;

        void GetPhpArtifacts(string text, ArtifactCollection artifactCollection)
        {
            var features = this.TokenizerFeatures;

            var scanner = new Renvilia.PHP.Syntax.Lexer(text.AsMemory(), Encoding.UTF8, null, features, null);

            ReadOnlySpan<char> attribName = ReadOnlySpan<char>.Empty;
            var pos = Renvilia.PHP.Text.Span.Invalid;

            // The location carries over between tokens, so each block gets the location left by
            // the HTML before it.
            var loc = HtmlLocationKind.HTML;

            var attrScaner = new Renvilia.Html.SimpleHtmlScaner();

            while (true) {
                var token = scanner.GetNextToken();

                if (token == Tokens.EOF) {
                    break;
                }

                if (token == Tokens.T_OPEN_TAG || token == Tokens.T_OPEN_TAG_WITH_ECHO) {
                    // A second open tag seen before any close tag replaces the remembered start.
                    pos = scanner.TokenSpan;
                    continue;
                }

                if (token == Tokens.T_CLOSE_TAG) {

                    //trim the trailing whitespace covered by the close tag
                    int trimcount = 0;
                    // Example: a close token "?>\n" gives trimcount 1, so the artifact ends one
                    // character early and its close tag is "?>".
                    var texttoken = scanner.TokenTextSpan;
                    while (texttoken.Length > trimcount && (char.IsWhiteSpace(texttoken[texttoken.Length - trimcount - 1])))
                        trimcount++;

                    // This is the text under the open-tag span, with trailing whitespace removed.
                    ReadOnlySpan<char> inner = text.AsSpan(pos).TrimEnd();
                    int cut = scanner.TokenSpan.End - trimcount;
                    artifactCollection.Add(PhpArtifact.Create(TextRange.FromBounds(pos.Start, cut), inner, texttoken.Slice(0, texttoken.Length - trimcount), loc));
                    // Resetting pos keeps the end-of-text check from emitting this block a second
                    // time.
                    pos = Renvilia.PHP.Text.Span.Invalid;

                }

                if (token == Tokens.T_INLINE_HTML) {
                    attrScaner.Initialize(scanner.TokenText, 0);
                    // Reset for each inline HTML token, set by an operator token, and cleared by
                    // whitespace inside a tag.
                    bool priorEquals = false;

                    while (attrScaner.TokensAvailable) {
                        var htTok = attrScaner.GetNextToken();
                        switch (htTok.Category) {
                            case Renvilia.Html.SimpleHtmlScaner.HtmlTokenCategory.AttributeName:
                                attribName = scanner.TokenTextSpan.Slice(htTok.Span.Start, htTok.Span.Length);
                                loc = HtmlLocationKind.HtmlAttribute;
                                break;
                            case Renvilia.Html.SimpleHtmlScaner.HtmlTokenCategory.TagName:
                                // On a tag name, the last recorded attribute name decides the
                                // location. "style" or "script" give Style or Script unless an
                                // operator was seen since the last in-tag whitespace; anything
                                // else gives HTML.
                                if (attribName.Equals("style", StringComparison.OrdinalIgnoreCase))
                                    loc = priorEquals ? HtmlLocationKind.HTML : HtmlLocationKind.Style;
                                else
                                    if (attribName.Equals("script", StringComparison.OrdinalIgnoreCase))
                                    loc = priorEquals ? HtmlLocationKind.HTML : HtmlLocationKind.Script;
                                else
                                    loc = HtmlLocationKind.HTML;
                                break;
                            case Renvilia.Html.SimpleHtmlScaner.HtmlTokenCategory.InTagWhitespace:
                                priorEquals = false;
                                break;
                            case Renvilia.Html.SimpleHtmlScaner.HtmlTokenCategory.Operator:
                                priorEquals = true;
                                break;
                        }
                    }
                }
            }

            // A block still open at the end of the text runs to the end and gets a default close
            // tag.
            if (pos.IsValid) {
                ReadOnlySpan<char> inner = text.AsSpan(pos).TrimEnd();
                artifactCollection.Add(PhpArtifact.Create(TextRange.FromBounds(pos.Start, text.Length),  inner, default, loc));
            }

            scanner.Dispose();

            return;
        }
    }


    /// <summary>
    /// Tells where a PHP block sits in the surrounding markup; Unknown is the zero default.
    /// </summary>
    public enum HtmlLocationKind {
        Unknown = 0,
        HTML = 1,
        HtmlAttribute = 2,
        Style = 3,
        Script = 4
    }
}
