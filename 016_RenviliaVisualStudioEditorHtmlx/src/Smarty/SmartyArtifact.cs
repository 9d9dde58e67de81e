/*
 * Holds one Smarty tag region found by SmartyCodeArtifactProcessor. It keeps the tag text as it
 * was when found, plus a variable table and an error list that the classifier clears and refills
 * on each pass; Prepend and Append are empty and the classification type is "Smarty".
 */
#region Using

using System.Collections.Generic;
using Renvilia.PHP.Nodes;
using Renvilia.VisualStudio.Editor.Htmlx.Artifacts;
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.WebTools.Languages.Shared.Text;

#endregion

namespace Renvilia.VisualStudio.Editor.Htmlx.Smarty
{
    /// <summary>
    /// A language artifact holding a Smarty block with its variables and errors.
    /// </summary>
    internal class SmartyArtifact : LanguageArtifact
    {
        private string _text;

        public string OriginalText
        {
            get
            {
                return _text;
            }
        }

        /// <summary>
        /// Keyed by the variable token text. SmartyClassifier clears and rebuilds it on each pass
        /// and keeps only the first occurrence of each non-empty name.
        /// </summary>
        public Dictionary<string, INode> Variables = new Dictionary<string, INode>();

        /// <summary>
        /// Cleared by the classifier just before it relexes this artifact.
        /// </summary>
        public List<ITagSpan<ErrorTag>> Errors = new List<ITagSpan<ErrorTag>>();

        public SmartyArtifact(ITextRange range, int leftLength, int rightLength, string text)
            : base(range, leftLength, rightLength)
        {
            Prepend = string.Empty;
            Append = string.Empty;
            ClassificationType = "Smarty";
            _text = text;
        }
    }
}
