/*
 * Finds Smarty tags with one left-to-right scan for delimiter strings and adds a SmartyArtifact
 * per tag to a collection. The delimiters default to braces; once a project is found for the
 * document, they are replaced by the project's Smarty delimiter setting. Comment delimiters are
 * the plain ones plus an asterisk. A field keeps the closing delimiter the scan is waiting for, so
 * a comment is closed only by the comment terminator.
 */
#region Using

using System.Linq;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.VisualStudio.Editor.Htmlx.Artifacts;
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.WebTools.Languages.Html.Parser;
using Microsoft.WebTools.Languages.Html.Parser.Def;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.WebTools.Languages.Shared.Text;
using Microsoft.WebTools.Languages.Shared.Editor.Text;

#endregion

namespace Renvilia.VisualStudio.Editor.Htmlx.Smarty
{
    /// <summary>
    /// The runtime/general smarty artifact processor used by the editor.
    /// </summary>
    public class SmartyCodeArtifactProcessor : IArtifactProcessor, ISensitiveFragmentSeparatorsInfo, ICommentSeparatorInfo
    {
        private const string _defaultLeftSeparator = "{";

        private const string _defaultRightSeparator = "}";

        private Renvilia.PHP.Nodes.Project.IProject _project;

        private IProjectManagerService _service;

        private static bool IsSmartyCodeArtifactProcessor(IArtifactProcessor processor)
        {
            return processor is SmartyCodeArtifactProcessor;
        }

        /// <summary>
        /// Returns the first processor of this type registered on the collection, or null if there
        /// is none.
        /// </summary>
        public static SmartyCodeArtifactProcessor GetArtifactProcessor(ArtifactCollection artifacts)
        {
            return artifacts.ArtifactProcessors.FirstOrDefault(IsSmartyCodeArtifactProcessor) as
                SmartyCodeArtifactProcessor;
        }

        private string _leftSeparator = _defaultLeftSeparator;

        private string _rightSeparator = _defaultRightSeparator;

        /// <summary>
        /// The closing delimiter the scan waits for. It is set on each opening match and kept
        /// across GetArtifacts calls.
        /// </summary>
        private string _closingSeparator = _defaultRightSeparator;

        public SmartyCodeArtifactProcessor(IProjectManagerService _service)
        {
            this._service = _service;
        }

        #region IArtifactProcessor Members

        public ArtifactCollection CreateArtifactCollection()
        {
            return new SmartyCodeArtifactCollection(this);
        }

        /// <summary>
        /// If text occurs in str at position, returns that position and moves position onto the
        /// match's last character, so the caller's increment lands just past it. Otherwise returns
        /// -1 and leaves position unchanged.
        /// </summary>
        private int MatchText(string str, ref int position, string text)
        {
            if (str[position] == text[0] && str.Length >= position + text.Length)
            {
                int i = 1;
                for (; i < text.Length; i++)
                {
                    if (str[position + i] != text[i])
                    {
                        break;
                    }
                }

                var startPos = position;
                if (i == text.Length)
                {
                    position += i - 1;
                    return startPos;
                }
            }

            return -1;
        }

        /// <summary>
        /// Resolves the project only once. Text providers that are not backed by a snapshot are
        /// ignored.
        /// </summary>
        internal void TrySetTextDocument(ITextProvider text)
        {
            if (_project == null && text is ITextSnapshotProvider)
            {
                TrySetTextDocument(((ITextSnapshotProvider)text).Snapshot.TextBuffer);
            }
        }

        /// <summary>
        /// Looks up the buffer's ITextDocument and asks the project service for its project. If
        /// none is found, _project stays null and the lookup runs again on the next call.
        /// </summary>
        internal void TrySetTextDocument(ITextBuffer buffer)
        {
            if (_project == null && buffer != null)
            {
                ITextDocument document;
                buffer.Properties.TryGetProperty(typeof(ITextDocument), out document);
                _project = _service.TryGetProjectFromObject(document);
                SetDelimiters();
            }
        }

        private void SetDelimiters()
        {
            if (_project != null)
            {
                // The setting holds the left and right delimiters separated by a space; with fewer
                // than two parts the current delimiters stay. Example: "{{ }}" gives "{{" and
                // "}}".
                var delimiters = (_project.Settings.GetProperty(ProjectProperties.SmartyDelimiter) ?? ProjectProperties.SmartyDelimiter.DefaultValue).Split(' ');
                if (delimiters.Length >= 2)
                {
                    _leftSeparator = delimiters[0];
                    _rightSeparator = delimiters[1];
                }
            }
        }

        /// <summary>
        /// Rescans the whole text on every call.
        /// </summary>
        public void GetArtifacts(ITextProvider text, ArtifactCollection artifactCollection)
        {
            TrySetTextDocument(text);

            var str = text.GetText(new TextRange(0, text.Length));
            var startPos = -1;

            for (var position = 0; position < str.Length; position++)
            {
                // Each step first tries to close an open tag here, then opens a new one if none is
                // open. A closing delimiter is matched even when no tag is open, so a stray one is
                // skipped; an opening delimiter inside an open tag is ignored.
                var idx = MatchText(str, ref position, _closingSeparator);
                if (startPos >= 0 && idx >= 0)
                {
                    // Example: with braces, "a{$x}b" opens at 1 and closes at 4, giving range (1,
                    // 4) and text "{$x}".
                    var f = new TextRange(startPos, idx - startPos + _closingSeparator.Length);
                    artifactCollection.Add(new SmartyArtifact(f, LeftSeparator.Length, _closingSeparator.Length, str.Substring(f.Start, f.Length)));
                    startPos = -1;
                }
                if (startPos < 0)
                {
                    // The comment opening is tried first because it begins with the plain left
                    // delimiter, which would otherwise claim "{*" as an ordinary tag.
                    if ((startPos = MatchText(str, ref position, LeftCommentSeparator)) >= 0)
                    {
                        _closingSeparator = RightCommentSeparator;
                    }
                    else if ((startPos = MatchText(str, ref position, LeftSeparator)) >= 0)
                    {
                        _closingSeparator = RightSeparator;
                    }
                }
            }

            // A tag still open at the end of the text runs to the end, with a right delimiter
            // length of zero.
            if (startPos >= 0)
            {
                var f = new TextRange(startPos, str.Length - startPos);
                artifactCollection.Add(new SmartyArtifact(f, LeftSeparator.Length, 0, str.Substring(f.Start, f.Length)));
            }
        }

        public bool IsReady
        {
            get
            {
                return true;
            }
        }

        #endregion

        #region IHandleFragment Members

        public string LeftSeparator
        {
            get
            {
                return _leftSeparator;
            }
        }

        public string RightSeparator
        {
            get
            {
                return _rightSeparator;
            }
        }

        /// <summary>
        /// Derived from the current left delimiter, so the comment delimiters follow the project
        /// setting too.
        /// </summary>
        public string LeftCommentSeparator
        {
            get
            {
                return _leftSeparator + "*";
            }
        }

        public string RightCommentSeparator
        {
            get
            {
                return "*" + _rightSeparator;
            }
        }

        #endregion
    }
}
