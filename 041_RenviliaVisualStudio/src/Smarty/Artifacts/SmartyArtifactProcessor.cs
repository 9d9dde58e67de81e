/*
 * Finds Smarty blocks in a document's text and adds one SmartyArtifact per block to an artifact
 * collection, using the project's configured delimiters. The delimiters are loaded lazily on the
 * first GetArtifacts call where either one is still empty. They are reloaded whenever the
 * project's Smarty delimiter setting changes. The settings and close subscriptions are removed
 * when the project closes. The comment separators come from the same delimiters, with an asterisk
 * added on the inner side of each.
 */
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Smarty;
using Renvilia.VisualStudio.Editor.Htmlx;
using Renvilia.VisualStudio.Smarty.Utils;
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.WebTools.Languages.Html.Parser.Def;
using Microsoft.WebTools.Languages.Shared.Text;
using System;
using System.Linq;

namespace Renvilia.VisualStudio.Smarty.Artifacts
{
    public class SmartyArtifactProcessor : IArtifactProcessor, ISensitiveFragmentSeparatorsInfo, ICommentSeparatorInfo
    {
        public const string DefaultLeftSeparator = "{";       // To be deprecated
        public const string DefaultRightSeparator = "}";      // To be deprecated

        /// <summary>
        /// May be null; in that case the constructor subscribes to nothing.
        /// </summary>
        private IProject _project;

        /// <summary>
        /// An empty string means the delimiters have not been loaded yet, and GetArtifacts then
        /// loads both of them.
        /// </summary>
        private string _leftSeparator = string.Empty;
        private string _rightSeparator = string.Empty;

        private const string _literal = "literal";

        private static bool IsSmartyCodeArtifactProcessor(IArtifactProcessor processor)
        {
            return processor is SmartyArtifactProcessor;
        }

        /// <summary>
        /// Returns the first processor in the collection that is a SmartyArtifactProcessor, or null
        /// when there is none. The collection's destructive-change check skips its
        /// comment-separator test when this is null.
        /// </summary>
        public static SmartyArtifactProcessor GetArtifactProcessor(ArtifactCollection artifacts)
        {
            return artifacts.ArtifactProcessors.FirstOrDefault(IsSmartyCodeArtifactProcessor) as SmartyArtifactProcessor;
        }

        public SmartyArtifactProcessor(IProject project)
        {
            _project = project;
            // Subscribing keeps the delimiters current after the user edits the project setting.
            if (_project != null)
            {
                _project.Settings.PropertyChanged += Settings_PropertyChanged;
                _project.Closed += _project_Closed;
            }
        }


        /// <summary>
        /// Occurs when project is closed
        /// </summary>
        private void _project_Closed(object sender, EventArgs e)
        {
            // Removes both handlers so the closed project's events no longer reference this
            // processor.
            _project.Settings.PropertyChanged -= Settings_PropertyChanged;
            _project.Closed -= _project_Closed;
        }

        private void Settings_PropertyChanged(object sender, Renvilia.PHP.Nodes.Project.ProjectPropertyChangedEventArgs e)
        {
            // Only the delimiter setting matters here. Both fields are refreshed by ref, so later
            // GetArtifacts calls and the separator properties see the new values.
            if (e.PropertyKey.Equals(ProjectProperties.SmartyDelimiter))
            {
                SmartyUtils.GetSmartyDelimiters(_project, ref _leftSeparator, ref _rightSeparator);
            }
        }

        #region IArtifactProcessor Members

        /// <summary>
        /// Gets the artifacts.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="artifactCollection">The artifact collection.</param>
        public void GetArtifacts(ITextProvider text, ArtifactCollection artifactCollection)
        {
            // If either delimiter is empty, both are reloaded together.
            if (string.IsNullOrEmpty(_leftSeparator) || string.IsNullOrEmpty(_rightSeparator))
            {
                // Load the delimiters.
                SmartyUtils.GetSmartyDelimiters(_project, ref _leftSeparator, ref _rightSeparator);
            }

            //Phase 1: Analyze 
            var blocks = SmartyBlocks.LocateSmartyBlocks(text.GetText_Workaround(0, text.Length),
                _leftSeparator, _rightSeparator);

            // Each block's start and length become a TextRange. Its separator lengths are passed
            // on so that the artifact's inner range leaves out the delimiters.
            foreach (var block in blocks)
                artifactCollection.Add(new SmartyArtifact(new TextRange(block.Range.Start, block.Range.Length),
                    block.LeftSeparatorLength, block.RightSeparatorLength));
        }

        /// <summary>
        /// Gets whether this artifact processor is ready to process artifacts.
        /// </summary>
        public bool IsReady
        {
            // Always reports ready, so the processor has no pending load state.
            get { return true; }
        }

        #endregion

        #region ISensitiveFragmentSeparatorsInfo Members

        /// <summary>
        /// Gets the left separator.
        /// </summary>
        public string LeftSeparator
        {
            get { return _leftSeparator; }
        }

        /// <summary>
        /// Gets the right separator.
        /// </summary>
        public string RightSeparator
        {
            get { return _rightSeparator; }
        }

        #endregion

        #region ICommentSeparatorInfo Members

        /// <summary>
        /// Gets the comment left separator.
        /// </summary>
        public string LeftCommentSeparator
        {
            // For example, a left delimiter "{" gives "{*".
            get { return _leftSeparator + "*"; }
        }

        /// <summary>
        /// Gets the comment right separator.
        /// </summary>
        public string RightCommentSeparator
        {
            // For example, a right delimiter "}" gives "*}".
            get { return "*" + _rightSeparator; }
        }

        #endregion
    }
}
