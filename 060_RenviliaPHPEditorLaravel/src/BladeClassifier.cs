/*
 * Colours Blade tokens in the editor. Each request reads the parsed blocks from the buffer's
 * shared BladeTokenCache and maps each block type to a registered classification. Strings,
 * comments and keywords get their matching colours. Code blocks get no colour unless IsTest is
 * set.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Utilities;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Editor.Laravel.Code;
using Renvilia.PHP.Blade;

namespace Renvilia.PHP.Editor.Laravel
{
    class BladeClassifier : IClassifier
    {
        const string Keyword = "keyword";
        const string Comment = "comment";
        const string String = "string";
        const string Text = "text";

        /// <summary>
        /// Looked up once per classifier from the registry, using the standard names above.
        /// </summary>
        readonly IClassificationType _keyword;
        readonly IClassificationType _comment;
        readonly IClassificationType _string;
        readonly IClassificationType _text;

        public BladeClassifier(ITextBuffer buffer, IClassificationTypeRegistryService registry)
        {
            _keyword = registry.GetClassificationType(Keyword);
            _comment = registry.GetClassificationType(Comment);
            _string = registry.GetClassificationType(String);
            _text = registry.GetClassificationType(Text);
        }

        /// <summary>
        /// The event has empty accessors, so the classifier never signals changes itself.
        /// </summary>
        public event EventHandler<ClassificationChangedEventArgs> ClassificationChanged { add { } remove { } }

        public IList<ClassificationSpan> GetClassificationSpans(SnapshotSpan span)
        {
            // The cache parses the whole snapshot, so tokens cover the entire document rather than
            // just the requested span.
            var tokens = BladeTokenCache.GetInstance(span.Snapshot.TextBuffer).GetTokens(span.Snapshot);
            if (tokens == null || tokens.Count == 0)
            {
                return EmptyArray<ClassificationSpan>.Instance;
            }

            var result = new List<ClassificationSpan>(tokens.Count);
            for (int i = 0; i < tokens.Count; i++)
            {
                var token = tokens[i];
                var classification = BladeToClassification(token.Classification);
                if (classification != null)
                {
                    // Every token with a valid inner span is returned, even when it lies outside
                    // the requested span.
                    if (token.InnerSpan.IsValid)
                    {
                        result.Add(new ClassificationSpan(new SnapshotSpan(span.Snapshot, token.InnerSpan.Start, token.InnerSpan.Length), classification));
                    }
                }
            }

            return result;
        }

        IClassificationType BladeToClassification(BladeBlockType type)
        {
            switch (type)
            {
                case BladeBlockType.String: return _string;
                case BladeBlockType.Comment: return _comment;
                case BladeBlockType.Keyword: return _keyword;
                // Code blocks and any unlisted type map to null and are dropped, unless IsTest
                // makes them plain text.
                case BladeBlockType.Code:
                default:
                    return IsTest ? _text : null;
            }
        }

        public bool IsTest { get; set; }
    }

    /// <summary>
    /// Ordered after the HTML classifier provider for the Blade content type.
    /// </summary>
    [Export(typeof(IClassifierProvider))]
    [ContentType("Blade")]
    [Order(After = "Microsoft.WebTools.Languages.Html.Editor.Classification.HtmlClassificationProvider")]
    class BladeClassifierProvider : IClassifierProvider
    {
        [Import]
        public IClassificationTypeRegistryService Registry { get; set; }

        public IClassifier GetClassifier(ITextBuffer textBuffer)
        {
            return new BladeClassifier(textBuffer, Registry);
        }
    }

    public class BladeContentTypeDefinition
    {
        /// <summary>
        /// Defines the Blade content type as derived from both projection and code.
        /// </summary>
        [Export]
        [Name("Blade")]
        [BaseDefinition("projection")]
        [BaseDefinition("code")]
        internal static ContentTypeDefinition ContentTypeDefinition { get; set; }
    }
}
