using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;
using PHP.VisualStudio.Language.Ast;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Editor;
using PHP.VisualStudio.Language.Ast.Analysis;
using Microsoft.VisualStudio.Language.StandardClassification;
using System.Threading;
using Renvilia.VisualStudio.Shell;
using Renvilia.VisualStudio.Features;
using PHP.VisualStudio.Language.Nodes.Ast;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.Tags;
using Span = Microsoft.VisualStudio.Text.Span;

namespace PHP.VisualStudio.Language.Classify
{
    /// <summary>
    /// Lexical classifier providing classifications for TODO and FIXME tags in comments.
    /// </summary>
    public sealed class ToDoClassifier : IClassifier, IDisposable
    {
        /// <summary>
        /// Raised with the whole current snapshot as the changed span, so the editor re-asks for
        /// every line after an option change or a reparse.
        /// </summary>
        public event EventHandler<ClassificationChangedEventArgs> ClassificationChanged;

        public static string ToDoKeyword => "TODO";
        public static string FixMeKeyword => "FIXME";

        private readonly ITextBuffer _buffer;
        private readonly IOptionsService _options;
        /// <summary>
        /// Set once from 0 to 1 by a compare-and-swap, so the feature is reported at most once per
        /// classifier instance even when several threads classify.
        /// </summary>
        private int _tracked;

        public ToDoClassifier(ITextBuffer buffer)
        {
            ExceptionUtils.ThrowIfNull(buffer);

            _buffer = buffer;

            _options = OptionsService.GetOptions();
            if (_options != null)
                _options.AdvancedOptions.OnOptionChanged += AdvancedOptions_OnOptionChanged;

            // The subscription made here is removed in Dispose; without Dispose the provider keeps
            // this classifier alive through its event.
            var astprovider = AstProvider.GetProvider(buffer);
            astprovider.AstChanged += astprovider_AstChanged;
        }

        void AdvancedOptions_OnOptionChanged(object sender, OptionChangedEventArgs e)
        {
            // Only the to-do highlighting option affects output; other option changes do not
            // trigger a refresh.
            if (e.OptionName == "HighlightToDo")
                RaiseClassificationChanged();
        }

        private void astprovider_AstChanged(object sender, EventArgs e)
        {
            RaiseClassificationChanged();
        }

        private void RaiseClassificationChanged()
        {
            // Failures in subscriber handlers are reported and swallowed so that an option or tree
            // change never throws back into the raiser.
            try
            {
                var handler = ClassificationChanged;

                handler?.Invoke(this, new ClassificationChangedEventArgs(SpanUtils.SnapshotSpan(_buffer.CurrentSnapshot)));
            }
            catch (Exception ex)
            {
                TrackHelpers.TrackException(ex);
            }
        }

        /// <summary>
        /// Adds one classificaton for each <see cref="Span"/> in <paramref name="astSpans"/> to <paramref name="result"/>.
        /// </summary>
        /// <param name="result">List of classification spans to which new classification spans should be added.</param>
        /// <param name="resultSnapshot">Output <see cref="ITextSnapshot"/>.</param>
        /// <param name="astVersion">When <see cref="Span"/> instances are compared against each other, syntax tree 
        /// nodes store their <see cref="Span"/> instances in terms of the <see cref="ITextSnapshot"/> the parser was working with
        /// when the instances were created. This <see cref="ITextVersion"/> instance represent such snapshot.</param>
        /// <param name="astSpans">A collection of spans to map from <paramref name="astVersion"/> to <paramref name="resultSnapshot"/> 
        /// and then add as classification spans.</param>
        /// <param name="type">Classification type for our classifier.</param>
        private void Add(List<ClassificationSpan> result, ITextSnapshot resultSnapshot, ITextVersion astVersion, Renvilia.PHP.Text.Span[] astSpans, IClassificationType type)
        {
            // A null array adds nothing; spans that are not valid are skipped, not mapped.
            if (astSpans == null)
                return;

            for (int i = 0; i < astSpans.Length; i++)
            {
                var span = astSpans[i];
                if (span.IsValid)
                {
                    Add(result, resultSnapshot, astVersion, span.ToVsSpan(), type);
                }
            }
        }

        /// <summary>
        /// Adds one classification for <paramref name="astSpan"/> to <paramref name="result"/>.
        /// </summary>
        /// <param name="result">List of classification spans to which new classification spans should be added.</param>
        /// <param name="resultSnapshot">Output <see cref="ITextSnapshot"/>.</param>
        /// <param name="astVersion">When <see cref="Span"/> instances are compared against each other, syntax tree 
        /// nodes store their <see cref="Span"/> instances in terms of the <see cref="ITextSnapshot"/> the parser was working with
        /// when the instances were created. This <see cref="ITextVersion"/> instance represent such snapshot.</param>
        /// <param name="astSpan">Span to add as a classification span.</param>
        /// <param name="type">Classification type for our classifier.</param>
        private void Add(List<ClassificationSpan> result, ITextSnapshot resultSnapshot, ITextVersion astVersion, Span astSpan, IClassificationType type)
        {
            // Maps the span from the version the tree was parsed against to the version being
            // colored, so spans stay in place when the text was edited after parsing.
            var vsSpan = astSpan.TrackSpan(astVersion, resultSnapshot.Version);

            Add(result, resultSnapshot, vsSpan, type);
        }

        /// <summary>
        /// Adds one classification for <paramref name="span"/> to <paramref name="result"/>.
        /// </summary>
        /// <param name="result">List of classification spans to which new classification spans should be added.</param>
        /// <param name="resultSnapshot">Output <see cref="ITextSnapshot"/>.</param>
        /// <param name="span">Span to add as a classification span.</param>
        /// <param name="type">Classification type for our classifier.</param>
        private void Add(List<ClassificationSpan> result, ITextSnapshot resultSnapshot, Span span, IClassificationType type)
        {
            // A null classification type adds nothing, so callers may pass an unregistered type
            // without checks.
            if (type != null)
                result.Add(new ClassificationSpan(new SnapshotSpan(resultSnapshot, span), type));
        }

        private void AddClassificationSpans(List<ClassificationSpan> result, ITextSnapshot resultSnapshot, IDocBlock phpdoc, ITextVersion astVersion)
        {
            var tagCollection = phpdoc.GetEnumerator();
            while (tagCollection.MoveNext())
            {
                var tag = tagCollection.Current;
                if (tag is TodoTag todo)
                {
                    Add(result, resultSnapshot, astVersion, todo.Span.ToVsSpan(), PhpClassificationRegistry.ToDoKeyword);
                }
                else if (tag is UnknownTag unrecognized && string.Equals(unrecognized.Name, FixMeKeyword, StringComparison.OrdinalIgnoreCase))
                {
                    Add(result, resultSnapshot, astVersion, unrecognized.Span.ToVsSpan(), PhpClassificationRegistry.ToDoKeyword);
                }
            }
        }

        private static bool IsCommentPrefix(char c) => c is '/' or '#' or ' ' or '\t';

        /// <summary>
        /// Finds spans that should be classified.
        /// </summary>
        /// <param name="comments">Source comments from syntax tree.</param>
        /// <param name="astVersion">The version of the source buffer.</param>
        /// <param name="astSpan">Currently reported span over source version.</param>
        /// <param name="targetSnapshot">Target version of the buffer to highlight.</param>
        /// <returns>List of found classificaitons that should be shown for <paramref name="astSpan"/>.</returns>
        private IList<ClassificationSpan> GetClassificationSpans(ICodeComments comments, ITextVersion astVersion, Renvilia.PHP.Text.Span astSpan, ITextSnapshot targetSnapshot)
        {
            var result = new List<ClassificationSpan>();
            var blocks = comments.PhpDocBlocks;
            int i;

            for (i = 0; i < blocks.Count; i++)
            {
                var phpdoc = blocks[i];

                // Doc blocks are filtered by the requested span, but every matching tag inside a
                // block is added, even tags outside the requested span.
                if (astSpan.IntersectsWith(phpdoc.Span))
                {
                    AddClassificationSpans(result, targetSnapshot, phpdoc, astVersion);
                }
            }

            var linecomments = comments.PhpLineComments;
            for (i = 0; i < linecomments.Count; i++)
            {
                var linecomment = linecomments[i];

                if (astSpan.IntersectsWith(linecomment))
                {
                    var commentSpan = linecomment.ToVsSpan().TrackSpan(astVersion, targetSnapshot.Version);
                    // A start below zero means the comment no longer maps into the target
                    // snapshot. Fewer than 5 characters cannot hold an opener plus the four-letter
                    // keyword.
                    if (commentSpan.Start >= 0 && commentSpan.Length >= 5)
                    {
                        var comment = targetSnapshot.GetText(commentSpan.Start, Math.Min(10, commentSpan.Length));

                        // skip comment tokens
                        int j = 0; 
                        for (; j < comment.Length && IsCommentPrefix(comment[j]); j++);

                        if (j < comment.Length && comment.AsSpan(j).StartsWith(ToDoKeyword.AsSpan(), StringComparison.OrdinalIgnoreCase))
                        {
                            Add(result, targetSnapshot, new Span(commentSpan.Start + j, commentSpan.Length - j), PhpClassificationRegistry.ToDoKeyword);
                        }
                    }
                }
            }

            if (result.Count > 0)
            {
                // Doc block and line comment spans are added in two separate passes, so they are
                // sorted by start to keep the list in document order.
                result.Sort((a, b) => a.Span.Start - b.Span.Start);

                if (Interlocked.CompareExchange(ref _tracked, 1, 0) == 0)
                {
                    TrackHelpers.TrackFeature(KnownPhpFeatures.HighlightToDo);
                }

                return result;
            }

            return EmptyArray<ClassificationSpan>.Instance;
        }

        /// <summary>
        /// Gets classification spans for the given line.
        /// </summary>
        /// <param name="span">Text snapshot line.</param>
        /// <returns>Classification spans for line.</returns>
        public IList<ClassificationSpan> GetClassificationSpans(SnapshotSpan span)
        {
            var globalCode = AstProvider.GetProvider(_buffer).Ast;

            if (globalCode != null &&
                _options != null &&
                _options.AdvancedOptions.HighlightToDo &&
                PhpLanguage.IsPackageLicensed(KnownPhpFeatures.HighlightToDo, true))
            {
                var astVersion = globalCode.GetTextVersion();

                // A tree parsed from another buffer would give offsets that cannot be mapped onto
                // this buffer, so classification is skipped.
                if (astVersion != null && astVersion.TextBuffer == _buffer)
                {
                    var comments = globalCode.GetCodeComments();
                    // The requested span is mapped back to the tree's version so it can be
                    // compared with the comment spans stored in the tree.
                    var astSpan = span.Span.TrackSpan(span.Snapshot.Version, astVersion).ToSpan();

                    try
                    {
                        return GetClassificationSpans(comments, astVersion, astSpan, span.Snapshot);
                    }
                    catch (Exception ex)
                    {
                        TrackHelpers.TrackException(ex);
                    }
                }
            }

            return EmptyArray<ClassificationSpan>.Instance;
        }

        public void Dispose()
        {
            if (_options != null)
                _options.AdvancedOptions.OnOptionChanged -= AdvancedOptions_OnOptionChanged;

            AstProvider.GetProvider(_buffer).AstChanged -= astprovider_AstChanged;
        }
    }
}
