/*
 * Finds Smarty tags and comments in template text and supplies the separators used by the rest of
 * the Smarty editor. Separators start as "{" and "}" and are replaced from the project's
 * SmartyDelimiter setting at construction and whenever that setting changes. Comment separators
 * are derived by adding '*' inside them. GetArtifacts scans the whole text once and adds a
 * SmartyArtifact per tag, and a tag with no closing separator runs to the end of the text.
 */
using Renvilia.PHP.Nodes.Project;
using Renvilia.VisualStudio.Shell;
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.WebTools.Languages.Html.Parser.Def;
using Microsoft.WebTools.Languages.Shared.Text;
using System;
using System.Linq;
using Microsoft.VisualStudio.Text;

namespace Renvilia.VisualStudio.Editor.Smarty
{
    /// <summary>
    /// Artifact processor implementation for Smarty
    /// </summary>
    public class SmartyCodeArtifactProcessor : IArtifactProcessor, ISensitiveFragmentSeparatorsInfo, ICommentSeparatorInfo
    {
        #region Private

        const string _defaultLeftSeparator = "{";
        const string _defaultRightSeparator = "}";
        IProject _project;

        #endregion

        #region Static Helpers

        private static bool IsSmartyCodeArtifactProcessor(IArtifactProcessor processor)
        {
            return processor is SmartyCodeArtifactProcessor;
        }

        /// <summary>
        /// Returns <see cref="SmartyCodeArtifactProcessor"/> associated with given <see cref="ArtifactCollection"/>.
        /// </summary>
        public static SmartyCodeArtifactProcessor GetArtifactProcessor(ArtifactCollection artifacts)
        {            
            // Returns the first processor of this type registered with the collection, or null
            // when there is none, which callers check for.
            return artifacts.ArtifactProcessors.FirstOrDefault(IsSmartyCodeArtifactProcessor) as SmartyCodeArtifactProcessor;
        }
        #endregion

        #region Properties
        public bool IsReady { get { return true; } }

        private string _leftSeparator = _defaultLeftSeparator;
        public string LeftSeparator { get { return _leftSeparator; } }

        private string _rightSeparator = _defaultRightSeparator;
        public string RightSeparator { get { return _rightSeparator; } }

        public string LeftCommentSeparator { get { return _leftSeparator + '*'; } }

        public string RightCommentSeparator { get { return '*' + _rightSeparator; } }
        #endregion

        public SmartyCodeArtifactProcessor(IProject project)
        {
            _project = project;

            SetDelimiters();
            _project.Settings.PropertyChanged += Settings_PropertyChanged;
            // Both subscriptions are detached by the Closed handler.
            _project.Closed += _project_Closed;
        }

        private void _project_Closed(object sender, EventArgs e)
        {
            _project.Settings.PropertyChanged -= Settings_PropertyChanged;
            _project.Closed -= _project_Closed;
        }

        private void Settings_PropertyChanged(object sender, Renvilia.PHP.Nodes.Project.ProjectPropertyChangedEventArgs e)
        {
            if (e.PropertyKey.Equals(ProjectProperties.SmartyDelimiter))
            {
                SetDelimiters();
            }
        }

        public ArtifactCollection CreateArtifactCollection()
        {
            return new SmartyCodeArtifactCollection(this);
        }

        /// <summary>
        /// Returns position when text occurs in str at that index, then moves position to the
        /// match's last character so the caller's loop resumes right after it. On no match it
        /// returns -1 and leaves position unchanged; e.g. matching "{*" at 3 returns 3 and sets
        /// position to 4.
        /// </summary>
        private int MatchText(string str, ref int position, string text)
        {
            if (str[position] == text[0] && str.Length >= position + text.Length)
            {
                int j = 1;
                for (; j < text.Length; j++)
                {
                    if (str[position + j] != text[j])
                        break;
                }
                int res = position;
                if (j == text.Length)
                {
                    position = position + (j - 1);
                    return res;
                }
            }
            return -1;
        }

        private void SetDelimiters()
        {
            // The setting holds both separators split by a single space, e.g. "{{ }}" gives "{{"
            // and "}}". With fewer than two parts the current separators are kept, and parts
            // beyond the second are ignored.
            string[] delimiters = _project.Settings.GetProperty<string>(ProjectProperties.SmartyDelimiter).Split(' ');
            if (delimiters.Length >= 2)
            {
                _leftSeparator = delimiters[0];
                _rightSeparator = delimiters[1];
            }
        }

        public void GetArtifacts(ITextProvider text, ArtifactCollection artifactCollection)
        {
            string smartyCode = text.GetText(new TextRange(0, text.Length));
            int startIdx = -1;
            string endString = _defaultRightSeparator;
            // At each index the pending closing string is tried first. Only when no tag is open is
            // the comment opener tried, before the plain opener, since "{*" also starts with "{".
            // Trace for "a{$x}b": "{" matches at 1, so startIdx is 1 and endString is "}"; "}"
            // matches at 4, and the artifact covers 1 to 4, "{$x}".
            for (int i = 0; i < smartyCode.Length; i++)
            {
                int idx = MatchText(smartyCode, ref i, endString);
                if (startIdx >= 0 && idx >= 0)
                {
                    TextRange range = new TextRange(startIdx, idx - startIdx + endString.Length);
                    // Comment artifacts also get the plain separator lengths as their left and
                    // right lengths.
                    artifactCollection.Add(new SmartyArtifact(range, LeftSeparator.Length, RightSeparator.Length, smartyCode.Substring(range.Start, range.Length)));
                    startIdx = -1;
                }
                if (startIdx < 0)
                {
                    if ((startIdx = MatchText(smartyCode, ref i, LeftCommentSeparator)) >= 0)
                        endString = RightCommentSeparator;
                    else if ((startIdx = MatchText(smartyCode, ref i, LeftSeparator)) >= 0)
                        endString = RightSeparator;
                }
            }

            // A tag still open at the end runs to the end of the text and gets a right length of
            // 0, which SmartyArtifact turns into InnerRange content inclusion.
            if (startIdx >= 0)
            {
                TextRange range = new TextRange(startIdx, smartyCode.Length - startIdx);
                artifactCollection.Add(new SmartyArtifact(range, LeftSeparator.Length, 0, smartyCode.Substring(range.Start, range.Length)));
            }
        }

    }
}
